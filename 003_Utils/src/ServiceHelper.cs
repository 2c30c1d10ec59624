/*
 * Wraps Windows service control and configuration in static methods that return a success flag and
 * report failure text through an errorDetails out parameter instead of throwing. Start, stop,
 * restart and status calls use ServiceController. Install, uninstall, configuration changes and
 * configuration queries work on native SCM handles, opened mostly by the private Open helper and
 * always released by Close in a finally block. A separate start-up routine, SetServiceInitials,
 * prepares the host for a service process: it creates profile and shell folders, checks TEMP and
 * TMP and redirects them where needed, writes DCOM RunAs values and picks a default printer if
 * none is set, logging each step to an optional XmlLogger.
 */
using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;
using Utils;

namespace Utils
{
	public static class ServiceHelper
	{
		/// <summary>
		/// Shared default wait for the start, stop and restart methods, converted with
		/// TimeSpan.FromMilliseconds.
		/// </summary>
		public const int DefaultTimeout = 20000; // 20 seconds

		// Managing status
		public static bool StartService(string serviceName, out string errorDetails, int timeoutMilliseconds = DefaultTimeout)
		{
			errorDetails = null;

			// IsRunning counts pending states as running, so a service in StartPending also
			// returns true here without waiting for Running. A status that cannot be read counts
			// as not running, so Start is attempted and its exception lands in the catch.
			if (IsRunning(serviceName))
				return true;

			try {
				var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
				var service = new ServiceController(serviceName);
				service.Start();
				// WaitForStatus throws a TimeoutException when the wait expires, so a slow start
				// returns false with that message rather than hanging.
				service.WaitForStatus(ServiceControllerStatus.Running, timeout);
				return true;

			} catch (Exception e) {
				errorDetails = e.Message;
			}

			return false;
		}

		public static bool StopService(string serviceName, out string errorDetails, int timeoutMilliseconds = DefaultTimeout)
		{
			errorDetails = null;

			// Stopped, Paused, or an unreadable status counts as not running and returns true at
			// once; StopPending still counts as running, so Stop is issued again.
			if (!IsRunning(serviceName))
				return true;

			try {
				var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
				var service = new ServiceController(serviceName);
				service.Stop();
				service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
				return true;

			} catch (Exception e) {
				errorDetails = e.Message;
			}

			return false;
		}

		/// <summary>
		/// Stop and Start are issued without checking the current status, and both waits share a
		/// single timeout budget.
		/// </summary>
		public static bool RestartService(string serviceName, out string errorDetails, int timeoutMilliseconds = DefaultTimeout)
		{
			errorDetails = null;

			try {
				var service = new ServiceController(serviceName);
				var millisec1 = Environment.TickCount;
				var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

				service.Stop();
				service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

				// count the rest of the timeout
				var millisec2 = Environment.TickCount;
				// Example: with timeoutMilliseconds 20000 and a stop wait that took 3000 ms by
				// TickCount, the start wait gets 17000 ms.
				timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (millisec2 - millisec1));

				service.Start();
				service.WaitForStatus(ServiceControllerStatus.Running, timeout);
				return true;

			} catch (Exception e) {
				errorDetails = e.Message;
			}

			return false;
		}

		public static bool IsServiceInstalled(string serviceName, out string errorDetails)
		{
			errorDetails = null;

			try {
				var services = ServiceController.GetServices();

				foreach (var service in services)
					if (service.ServiceName == serviceName)
						return true;

				// Not found returns false with errorDetails null, while a failure returns false
				// with errorDetails set; callers tell the two apart by errorDetails.
				return false;

			} catch (Exception e) {
				errorDetails = e.Message;
			}

			return false;
		}

		public static bool Install(string name, string displayName, string path, out string errorDetails)
		{
			errorDetails = null;

			var hSCManager = IntPtr.Zero;
			var hService = IntPtr.Zero;

			bool ok = false;

			try {
				hSCManager = NativeMethods.OpenSCManager(null, null, NativeMethods.SC_MANAGER_ALL_ACCESS);

				if (hSCManager == IntPtr.Zero) {
					errorDetails = OsError.GetErrorMessage();
					return false;
				}

				// Example: C:\Program Files\svc.exe is wrapped in double quotes; a path without
				// spaces, or one already quoted at both ends, is passed unchanged.
				if (path.Contains(" "))
					if (! (path.StartsWith("\"") && path.EndsWith("\"")))
						path = "\"" + path + "\"";

				// Creates an own-process service with manual start. The five trailing nulls leave
				// load order group, tag, dependencies, account and password unset.
				hService = NativeMethods.CreateService(hSCManager, name, displayName,
				                                       NativeMethods.SERVICE_ALL_ACCESS,
				                                       NativeMethods.SERVICE_WIN32_OWN_PROCESS,
				                                       (uint) ServiceStartMode.Manual,
				                                       NativeMethods.SERVICE_ERROR_NORMAL,
				                                       path,
				                                       null, null, null, null, null);

				if (hService != IntPtr.Zero)
					ok = true;
				else
					errorDetails = OsError.GetErrorMessage();

			} catch (Exception e) {
				errorDetails = e.Message;

			} finally {
				// Close skips zero handles, so after an early failure it closes only what was
				// actually opened.
				Close(hSCManager, hService);
			}

			return ok;
		}

		public static bool Uninstall(string name, out string errorDetails)
		{
			errorDetails = null;

			var hSCManager = IntPtr.Zero;
			var hService = IntPtr.Zero;

			bool ok = false;

			try {
				string err;
				// The stop result and its message are discarded; deletion goes ahead even if the
				// service could not be stopped.
				StopService(name, out err); // Try stop it first

				// When Open fails after the manager was opened, hSCManager is still set and the
				// finally block closes it.
				if (!Open(
					name, NativeMethods.SC_MANAGER_ALL_ACCESS, NativeMethods.SERVICE_ALL_ACCESS,
					out hSCManager, out hService,
					out errorDetails))
					return false;

				// Remove this service from the SCM's database.
				ok = NativeMethods.DeleteService(hService);

				if (!ok)
					errorDetails = OsError.GetErrorMessage();

			} catch (Exception e) {
				errorDetails = e.Message;

			} finally {
				Close(hSCManager, hService);
			}

			return ok;
		}

		public static bool GetStatus(string name, out ServiceControllerStatus status, out string errorDetails)
		{
			errorDetails = null;
			// The default value is 0, which is no defined ServiceControllerStatus member;
			// IsRunning relies on it to recognise a failed read.
			status = default(ServiceControllerStatus);

			try {
				var service = new ServiceController(name);
				// An unknown service name surfaces as an exception on reading Status and is caught
				// below.
				status = service.Status;
				return true;

			} catch (Exception e) {
				errorDetails = e.Message;
			}

			return false;
		}

		public static bool IsRunning(string name)
		{
			ServiceControllerStatus status;
			string err;

			if (!GetStatus(name, out status, out err))
				return false;

			// Example: StartPending, Running, StopPending, ContinuePending and PausePending yield
			// true. Stopped, Paused and the 0 left by a failed read yield false.
			return
				status != default(ServiceControllerStatus) &&
				status != ServiceControllerStatus.Stopped &&
				status != ServiceControllerStatus.Paused;
		}

		// Installation
		public static bool ChangeStartMode(string name, ServiceStartMode mode, out string errorDetails)
		{
			errorDetails = null;

			var hSCManager = IntPtr.Zero;
			var hService = IntPtr.Zero;

			bool ok = false;

			try {
				// The service is opened only with query and change-config rights, while the
				// manager gets full access.
				if (!Open(
					name, NativeMethods.SC_MANAGER_ALL_ACCESS, NativeMethods.SERVICE_QUERY_CONFIG | NativeMethods.SERVICE_CHANGE_CONFIG,
					out hSCManager, out hService,
					out errorDetails))
					return false;

				// ServiceStartMode values equal the Win32 start-type codes (Automatic 2, Manual 3,
				// Disabled 4), so the cast passes the right code. Binary path, load order group,
				// tag, dependencies and display name are null or 0 and keep their current values.
				ok = NativeMethods.ChangeServiceConfig(
					hService,
					NativeMethods.SERVICE_NO_CHANGE,
					(uint) mode, // if this parameter is SERVICE_NO_CHANGE, the start type does not change
					NativeMethods.SERVICE_NO_CHANGE, // if this parameter is SERVICE_NO_CHANGE, the error control does not change
					null,
					null,
					0,
					null,
					null, // this parameter can be an empty string (L"") for a service that runs in the LocalSystem account.
					null, // must be an empty string for a kernel-mode driver
					null);

				if (!ok)
					errorDetails = OsError.GetErrorMessage();

			} catch (Exception e) {
				errorDetails = e.Message;

			} finally {
				Close(hSCManager, hService);
			}

			return ok;
		}

		public static bool ChangeAccount(string name, string username, string password, out string errorDetails)
		{
			errorDetails = null;

			var hSCManager = IntPtr.Zero;
			var hService = IntPtr.Zero;

			bool ok = false;

			try {
				if (!Open(
					name, NativeMethods.SC_MANAGER_ALL_ACCESS, NativeMethods.SERVICE_QUERY_CONFIG | NativeMethods.SERVICE_CHANGE_CONFIG,
					out hSCManager, out hService, out errorDetails))
					return false;

				// Binary path, load order group, tag, dependencies and display name are null or 0
				// and stay as they are, so only the account name and password are written.
				ok = NativeMethods.ChangeServiceConfig(
					hService,
					NativeMethods.SERVICE_NO_CHANGE, // if this parameter is SERVICE_NO_CHANGE, the type of service does not change
					NativeMethods.SERVICE_NO_CHANGE, // if this parameter is SERVICE_NO_CHANGE, the start type does not change
					NativeMethods.SERVICE_NO_CHANGE, // if this parameter is SERVICE_NO_CHANGE, the error control does not change
					null,
					null,
					0,
					null,
					username, // this parameter can be an empty string (L"") for a service that runs in the LocalSystem account.
					password, // must be an empty string for a kernel-mode driver
					null);

				if (!ok)
					errorDetails = OsError.GetErrorMessage();

			} catch (Exception e) {
				errorDetails = e.Message;

			} finally {
				Close(hSCManager, hService);
			}

			return ok;
		}

		/// <summary>
		/// Switches the start type to Automatic, so the service starts with Windows.
		/// </summary>
		public static bool SetStartOnWindows(string name, out string errorDetails)
		{
			return ChangeStartMode(name, ServiceStartMode.Automatic, out errorDetails);
		}

		public static bool SetStartOnDemand(string name, out string errorDetails)
		{
			return ChangeStartMode(name, ServiceStartMode.Manual, out errorDetails);
		}

		public static bool GetServiceInfo(string name,
		                                  out string errorDetails,
		                                  out NativeMethods.QUERY_SERVICE_CONFIG queryServiceConfig,
		                                  out string serviceDescription)
		{
			// Queries with SC_MANAGER_ALL_ACCESS on the manager.
			return GetServiceInfo(name, NativeMethods.SC_MANAGER_ALL_ACCESS, out errorDetails, out queryServiceConfig, out serviceDescription);
		}

		/// <summary>
		/// Same query as GetServiceInfo but with the narrower manager rights listed below instead
		/// of SC_MANAGER_ALL_ACCESS.
		/// </summary>
		public static bool GetServiceInfoAsLocalUser(string name,
		                                             out string errorDetails,
		                                             out NativeMethods.QUERY_SERVICE_CONFIG queryServiceConfig,
		                                             out string serviceDescription)
		{
			// STANDARD_RIGHTS_READ | SC_MANAGER_CONNECT | SC_MANAGER_ENUMERATE_SERVICE | SC_MANAGER_QUERY_LOCK_STATUS
			return GetServiceInfo(name, 0x00020015u, out errorDetails, out queryServiceConfig, out serviceDescription);
		}

		public static bool GetServiceInfo(string name,
		                                  uint access,
		                                  out string errorDetails,
		                                  out NativeMethods.QUERY_SERVICE_CONFIG queryServiceConfig,
		                                  out string serviceDescription)
		{
			errorDetails = null;
			// Every out value stays null on any failure path.
			queryServiceConfig = null;
			serviceDescription = null;

			var hSCManager = IntPtr.Zero;
			var hService = IntPtr.Zero;
			IntPtr ptr1 = IntPtr.Zero;
			IntPtr ptr2 = IntPtr.Zero;

			bool ok = false;

			try {
				// The manager is opened with the caller's access mask, and the service with
				// SC_MANAGER_CONNECT as its mask.
				if (!Open(
					name, access, NativeMethods.SC_MANAGER_CONNECT,
					out hSCManager, out hService, out errorDetails))
					return false;

				// Each query runs twice. The first call, with a null buffer and size 0, is
				// expected to fail with ERROR_INSUFFICIENT_BUFFER and report bytesNeeded.
				// LocalAlloc then makes a block of that size for the second call, and any other
				// error ends the method.
				int error;
				uint bytesNeeded;

				// Retrieving the configuration parameters of the service
				if (! NativeMethods.QueryServiceConfig(hService, IntPtr.Zero, 0, out bytesNeeded)) {
					error = OsError.GetLastError();

					if (error == NativeMethods.ERROR_INSUFFICIENT_BUFFER)
						ptr1 = NativeMethods.LocalAlloc(NativeMethods.LMEM_FIXED, (IntPtr) (long) bytesNeeded);
					else {
						errorDetails = OsError.GetErrorMessage(error);
						return false;
					}
				}

				if (!NativeMethods.QueryServiceConfig(hService, ptr1, bytesNeeded, out bytesNeeded)) {
					errorDetails = OsError.GetErrorMessage();
					return false;
				}

				// The structure is marshalled out of the native block here, before the finally
				// block frees ptr1.
				queryServiceConfig = (NativeMethods.QUERY_SERVICE_CONFIG) Marshal.PtrToStructure(ptr1, typeof(NativeMethods.QUERY_SERVICE_CONFIG));

				// Retrieving the optional configuration parameters of the service
				if (! NativeMethods.QueryServiceConfig2(hService, NativeMethods.SERVICE_CONFIG_DESCRIPTION, IntPtr.Zero, 0, out bytesNeeded )) {
					error = OsError.GetLastError();

					if (error == NativeMethods.ERROR_INSUFFICIENT_BUFFER)
						ptr2 = NativeMethods.LocalAlloc(NativeMethods.LMEM_FIXED, (IntPtr) (long) bytesNeeded);
					else {
						errorDetails = OsError.GetErrorMessage(error);
						return false;
					}
				}

				if (!NativeMethods.QueryServiceConfig2(hService, NativeMethods.SERVICE_CONFIG_DESCRIPTION, ptr2, bytesNeeded, out bytesNeeded)) {
					errorDetails = OsError.GetErrorMessage();
					return false;
				}

				// Only the lpDescription text of the SERVICE_DESCRIPTION block is passed back to
				// the caller.
				var serviceDesc = (NativeMethods.SERVICE_DESCRIPTION) Marshal.PtrToStructure(ptr2, typeof(NativeMethods.SERVICE_DESCRIPTION));
				serviceDescription = serviceDesc.lpDescription;

				ok = true;

			} catch (Exception e) {
				errorDetails = e.Message;

			} finally {
				// Both blocks are freed whichever step returned; pointers still zero are skipped.
				if (ptr1 != IntPtr.Zero) NativeMethods.LocalFree(ptr1);
				if (ptr2 != IntPtr.Zero) NativeMethods.LocalFree(ptr2);
				Close(hSCManager, hService);
			}

			return ok;
		}

		public static int GetStartType(string name, out string errorDetails)
		{
			errorDetails = null;

			var hSCManager = IntPtr.Zero;
			var hService = IntPtr.Zero;
			IntPtr ptr = IntPtr.Zero;

			// -1 marks failure. On success the value is the Win32 start-type code, e.g. 2 for
			// automatic and 3 for demand start.
			int startType = -1;

			try {
				if (!Open(
					name, 0x80000000u /* GENERIC_READ */, NativeMethods.SERVICE_QUERY_CONFIG,
					out hSCManager, out hService, out errorDetails))
					return startType;

				// The first attempt uses a buffer of exactly the struct size. If the service's
				// configuration strings need more, the call fails with ERROR_INSUFFICIENT_BUFFER
				// and bytesRequired holds the full size.
				var bytesNeeded = Marshal.SizeOf(typeof(NativeMethods.QUERY_SERVICE_CONFIG));
				ptr = NativeMethods.LocalAlloc(NativeMethods.LMEM_FIXED, (IntPtr) bytesNeeded);

				uint bytesRequired;

				if (! NativeMethods.QueryServiceConfig(hService, ptr, (uint) bytesNeeded, out bytesRequired)) {
					// Any other error, or a required size of 0, ends with -1 and the system
					// message.
					if (OsError.GetLastError() != NativeMethods.ERROR_INSUFFICIENT_BUFFER || bytesRequired == 0) {
						errorDetails = OsError.GetErrorMessage(OsError.GetLastError());
						return startType;
					}

					// The small block is freed before reallocation, so the finally block frees
					// only the current one.
					NativeMethods.LocalFree(ptr);
					ptr = NativeMethods.LocalAlloc(NativeMethods.LMEM_FIXED, (IntPtr) (long) bytesRequired);

					if (! NativeMethods.QueryServiceConfig(hService, ptr, bytesRequired, out bytesRequired)) {
						errorDetails = OsError.GetErrorMessage();
						return startType;
					}
				}

				var queryServiceConfig = (NativeMethods.QUERY_SERVICE_CONFIG) Marshal.PtrToStructure(ptr, typeof(NativeMethods.QUERY_SERVICE_CONFIG));
				startType = (int) queryServiceConfig.dwStartType;

			} catch (Exception e) {
				errorDetails = e.Message;

			} finally {
				if (ptr != IntPtr.Zero) NativeMethods.LocalFree(ptr);
				Close(hSCManager, hService);
			}

			return startType;
		}

		public static bool IsDelayedAutoStart(string name, out string errorDetails)
		{
			errorDetails = null;

			var hSCManager = IntPtr.Zero;
			var hService = IntPtr.Zero;
			IntPtr ptr = IntPtr.Zero;

			try {
				if (!Open(
					name, 0x80000000u /* GENERIC_READ */, NativeMethods.SERVICE_QUERY_CONFIG,
					out hSCManager, out hService, out errorDetails))
					return false;

				var bytesNeeded = Marshal.SizeOf(typeof(NativeMethods.SERVICE_DELAYED_AUTO_START_INFO));
				ptr = NativeMethods.LocalAlloc(NativeMethods.LMEM_FIXED, (IntPtr) bytesNeeded);

				uint bytesRequired;

				if (! NativeMethods.QueryServiceConfig2(hService, NativeMethods.SERVICE_CONFIG_DELAYED_AUTO_START_INFO, ptr, (uint) bytesNeeded, out bytesRequired)) {
					if (OsError.GetLastError() != NativeMethods.ERROR_INSUFFICIENT_BUFFER || bytesRequired == 0) {
						errorDetails = OsError.GetErrorMessage(OsError.GetLastError());
						return false;
					}
				}

				var queryAutoStart = (NativeMethods.SERVICE_DELAYED_AUTO_START_INFO) Marshal.PtrToStructure(ptr, typeof(NativeMethods.SERVICE_DELAYED_AUTO_START_INFO));
				// Any failure also returns false, so false alone does not mean the service lacks
				// delayed start; errorDetails is non-null only on failure.
				return queryAutoStart.fDelayedAutostart;

			} catch (Exception e) {
				errorDetails = e.Message;

			} finally {
				if (ptr != IntPtr.Zero) NativeMethods.LocalFree(ptr);
				Close(hSCManager, hService);
			}

			return false;
		}

		// Service management routine

		static bool Open(string name, uint manFlg, uint srvFlg,
		                 out IntPtr hSCManager, out IntPtr hService,
		                 out string errorDetails)
		{
			// Zeroing the out handles first means a caller's finally block sees zeros if
			// OpenSCManager fails.
			hSCManager = IntPtr.Zero;
			hService = IntPtr.Zero;
			errorDetails = null;

			hSCManager = NativeMethods.OpenSCManager(null, null, manFlg);

			if (hSCManager == IntPtr.Zero) {
				errorDetails = OsError.GetErrorMessage();
				return false;
			}

			// If this fails, hSCManager stays open in the out parameter, so callers must still
			// pass it to Close.
			hService = NativeMethods.OpenService(hSCManager, name, srvFlg);

			if (hService == IntPtr.Zero) {
				errorDetails = OsError.GetErrorMessage();
				return false;
			}

			return true;
		}

		static void Close(IntPtr hSCManager, IntPtr hService)
		{
			// The service handle is closed before the manager handle it was opened from.
			if (hService != IntPtr.Zero)
				NativeMethods.CloseServiceHandle(hService);

			if (hSCManager != IntPtr.Zero)
				NativeMethods.CloseServiceHandle(hSCManager);
		}

		public static bool IsRunningAsService()
		{
			// UserInteractive is false in a process without an interactive desktop, which is how a
			// service normally runs; any other non-interactive host also reads as a service.
			return ! Environment.UserInteractive;
		}

		// on service start
		public static RC SetServiceInitials(XmlLogger log)
		{
			// local functions
			void TrySetDefaultPrinterIfNotSet()
			{
				// With no printers installed it only warns. Otherwise the first installed printer
				// is made default only when GetDefaultPrinter yields null or empty.
				if (PrinterSettings.InstalledPrinters.Count == 0) {
					log?.Warning("There are no installed printers found!");
					return;
				}

				var defaultPrinter = PrinterWrapper.GetDefaultPrinter();
				log?.Info("Default printer: \"" + defaultPrinter + "\"");

				if (defaultPrinter.IsNullOrEmpty()) {
					var firstPrinter = PrinterSettings.InstalledPrinters[0];
					log?.Info("Try to set default printer: \"" + firstPrinter + "\"");

					if (PrinterWrapper.SetDefaultPrinter(firstPrinter)) {
						log?.Info("There was no default printer. Now Default printer is: \"" + firstPrinter + "\"");
						return;
					}

					log?.Error("There is no default printer. Attempt to set default printer failed!");
				}
			}

			void ConfigMsOfficeDCOMAsInteractiveUser()
			{
				// For each listed AppID key that exists under HKEY_LOCAL_MACHINE, RunAs is set to
				// Interactive User; keys that are absent are skipped.
				var appIdKeys = new string[] {
					"SOFTWARE\\Classes\\AppID\\{00020812-0000-0000-C000-000000000046}",
					"SOFTWARE\\Classes\\AppID\\{00020812-0000-0000-C000-000000000046}",
					"SOFTWARE\\Classes\\AppID\\{048EB43E-2059-422F-95E0-557DA96038AF}",
					"SOFTWARE\\Classes\\AppID\\{0006F04A-0000-0000-C000-000000000046}",
					"SOFTWARE\\Classes\\AppID\\{0002123D-0000-0000-C000-000000000046}"
				};

				try {
					foreach (var keyPath in appIdKeys)
						using (var key = Registry.LocalMachine.OpenSubKey(keyPath)) {
							// The key is opened read-only. Its ToString gives the full name with
							// the hive prefix, which Registry.SetValue needs to pick the hive and
							// open the key for writing itself.
							if (key != null)
								Registry.SetValue(key.ToString(), "RunAs", "Interactive User");
						}

					// The first exception stops the loop, so later keys stay unwritten, and the
					// success line is logged only after every key was handled.
					log?.Ok("DCOM configured succesfully");
				} catch (Exception x) {
					log?.Error("Edit DCOM config failed:\n" + x.ToString());
				}
			}

			// rc comes only from SetServiceInitials2; the DCOM and printer steps log their own
			// outcome. If SetServiceInitials2 throws, rc stays UndefinedError and the later steps
			// are skipped.
			var rc = RC.UndefinedError;
			try {
				log?.Info("SSI.SetServiceInitials2()");
				rc = SetServiceInitials2(log);
				log?.Info($"SSI.rc: {rc}");
				log?.Info("SSI.ConfigMsOfficeDCOMAsInteractiveUser()");
				ConfigMsOfficeDCOMAsInteractiveUser();
				log?.Info("SSI.DCOM done");
				log?.Info("SSI.TrySetDefaultPrinterIfNotSet()");
				TrySetDefaultPrinterIfNotSet();
				log?.Info("SSI.DefPrn done");
			} catch (Exception e) {
				log?.Error(e.ToString());
			}
			return rc;
		}

		static RC SetServiceInitials2(XmlLogger log)
		{
			// These locals are shared by the local functions below. Each must be assigned before a
			// function that reads it runs: both system32 paths before the first folder creation,
			// rootKey before each CheckEnvironmentVariable loop, and EVNames before
			// SetAlternateTemp.
			string system32RedirectFolder;
			string system32Folder;
			RegistryHive rootKey;
			System.Collections.Generic.List<string> EVNames;
			bool valueChanged;

			// local functions
			string TryGetSpecialFolder(Environment.SpecialFolder fid)
			{
				try {
					// DoNotVerify returns the path even when the folder does not exist yet, which
					// lets callers create it; on exception null is returned.
					return Environment.GetFolderPath(fid, Environment.SpecialFolderOption.DoNotVerify);
				} catch (Exception x) {
					log?.Error(x.ToString());
				}
				return null;
			}

			void CreateFolderIfNotExistsByFid(Environment.SpecialFolder fid)
			{
				var path = TryGetSpecialFolder(fid);
				if (path != null)
					CreateFolderIfNotExists(path);
			}

			// Returns true only when the folder, and its mirror under the redirect folder if one
			// applies, exists or was created.
			bool CreateFolderIfNotExists(string folder)
			{
				bool rc = true, rc2 = true;

				if (folder.FolderExists())
					log?.Info("Folder \"" + folder + "\" already exists");
				else
					rc = folder.CreateFolder_Logged(log);

				if (system32RedirectFolder != null)
					if (folder.StartsWith(system32Folder, StringComparison.InvariantCultureIgnoreCase))
						if (folder.Length > system32Folder.Length + 2) // someSubFolder
						{
							// Example: with system32Folder C:\Windows\system32 and folder
							// C:\Windows\system32\config\systemprofile\Desktop, the relative part
							// config\systemprofile\Desktop is also created under
							// system32RedirectFolder. The Length check skips system32 itself and a
							// single-character remainder.
							var folder2 = LongPath.Combine(system32RedirectFolder, folder.Substring(system32Folder.Length + 1));

							if (folder2.FolderExists())
								log?.Info("Folder \"" + folder2 + "\" already exists");
							else
								rc2 = folder2.CreateFolder_Logged(log);
						}

				return rc && rc2;
			}

			bool CheckEnvironmentVariable(string keyPath, string strEnvCheck)
			{
				// A missing or blank value returns false, which makes the caller's overall result
				// fail.
				var s = Win32.RegGetStringOrExpandString(rootKey, keyPath, strEnvCheck, "", RegistryView.Default).Trim();
				if (s.IsNullOrEmpty()) return false;

				bool folderOk = s.FolderExists();
				if (!folderOk)
				{
					// Fallback order: create the missing folder, and if that fails, redirect the
					// variable through SetAlternateTemp.
					folderOk = CreateFolderIfNotExists(s);
					if (!folderOk)
						folderOk = SetAlternateTemp(keyPath, strEnvCheck);
				}
				return folderOk;
			}

			bool SetAlternateTemp(string keyPath, string sEnvCheck)
			{
				string sRoot = "";
				bool found = false;
				// Candidates are tried in EVNames order, and the loop stops at the first one whose
				// TEMP subfolder exists or can be created.
				for (int i = 0; (!found && (i < EVNames.Count)); i++) {
					// A leading * marks an environment variable name. Example: *SystemRoot reads
					// SystemRoot, and a value C:\Windows gives the candidate C:\Windows\TEMP;
					// entries without * are used as literal paths.
					if (EVNames[i].StartsWith("*"))
						sRoot = GetEnvVariable(EVNames[i].Substring(1));
					else
						sRoot = EVNames[i];

					if (!sRoot.IsNullOrEmpty()) {
						sRoot = LongPath.Combine(sRoot, "TEMP");

						found = sRoot.FolderExists();
						if (!found) {
							found = CreateFolderIfNotExists(sRoot);
						}

						if (found) {
							// The rewritten value keeps ExpandString kind if it had it; otherwise
							// it is stored as a plain string.
							if (Win32.RegGetValueKind(rootKey, keyPath, sEnvCheck, RegistryView.Default) == RegistryValueKind.ExpandString)
								Win32.RegSetValue(rootKey, keyPath, sEnvCheck, sRoot, RegistryValueKind.ExpandString, RegistryView.Default);
							else
								Win32.RegSetValue(rootKey, keyPath, sEnvCheck, sRoot, RegistryValueKind.String, RegistryView.Default);

							// Also updates the process copy and sets valueChanged, which later
							// triggers the settings broadcast.
							SetEnvVariable(sEnvCheck, sRoot);
						}
					}
				}

				return found;
			}

			string GetEnvVariable(string name)
			{
				try {
					return Environment.GetEnvironmentVariable(name);
				} catch (Exception e) {
					log?.Info(e.ToString());
				}
				// Returns "" only on exception; an unset variable comes back as null from
				// GetEnvironmentVariable, so callers test with IsNullOrEmpty.
				return "";
			}

			void SetEnvVariable(string name, string value)
			{
				try {
					// Without a target argument this changes only the current process's
					// environment.
					Environment.SetEnvironmentVariable(name, value);
					valueChanged = true;
					log?.Info($"SetEnvVar: name={name} value=\"{value}\"");
				} catch (Exception e) {
					log?.Error($"SetEnvVar: name={name} value=\"{value}\":\n {e.ToString()}");
				}
			}

			string[] EVNamesA;
			var sb = new System.Text.StringBuilder(2048);
			bool ok;

			// WINDIR is used only when SYSTEMROOT is empty or unset.
			string EnvRoot = GetEnvVariable("SYSTEMROOT");
			if (EnvRoot.IsNullOrEmpty())
				EnvRoot = GetEnvVariable("WINDIR");

			log?.Info($"EnvRoot=\"{EnvRoot}\"");
			system32Folder = LongPath.Combine(EnvRoot, "system32");

			// When no redirect path is produced, the mirroring in CreateFolderIfNotExists is
			// skipped.
			Win32.TryGetSysWow64RedirectedPath(out system32RedirectFolder);

			CreateFolderIfNotExistsByFid(Environment.SpecialFolder.Desktop);
			CreateFolderIfNotExistsByFid(Environment.SpecialFolder.DesktopDirectory);

			/* USER */ var myDocsPath = TryGetSpecialFolder(Environment.SpecialFolder.Personal);
			if (myDocsPath != null)
				CreateFolderIfNotExists(LongPath.Combine(myDocsPath, "My Shapes"));

			// Desktop and My Shapes folders of the system profile are created under SYSWOW64 and
			// system32, each only when that directory exists.
			if (LongPath.Combine(EnvRoot, "SYSWOW64").FolderExists()) {
				CreateFolderIfNotExists(LongPath.Combine(EnvRoot, "SYSWOW64", "config\\systemprofile\\Desktop"));
				CreateFolderIfNotExists(LongPath.Combine(EnvRoot, "SYSWOW64", "config\\systemprofile\\My Documents", "My Shapes"));
			}

			if (system32Folder.FolderExists()) {
				CreateFolderIfNotExists(LongPath.Combine(EnvRoot, "system32", "config\\systemprofile\\Desktop"));
				CreateFolderIfNotExists(LongPath.Combine(EnvRoot, "system32", "config\\systemprofile\\My Documents", "My Shapes"));
			}

			// Desktop and Personal shell-folder paths from the current user's registry are created
			// if those values are present as strings.
			var desktopPath = Win32.RegGetValue(RegistryHive.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", "Desktop", null, RegistryView.Default) as string;
			if (desktopPath != null)
				CreateFolderIfNotExists(desktopPath);

			var path2 = Win32.RegGetValue(RegistryHive.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", "Personal", null, RegistryView.Default) as string;
			if (path2 != null)
				CreateFolderIfNotExists(path2);

			var EvCheckA = new String[] {"TEMP", "TMP"};
			// Candidate order for SetAlternateTemp: these four variables first, then up to three
			// folders derived from shell paths below.
			EVNamesA = new string[] {"*SystemRoot", "*APPDATA", "*USERPROFILE", "*Systemdrive"};
			EVNames = new System.Collections.Generic.List<string>(EVNamesA);

			// Flag 0 asks for the current path and 1 for the default one as a fallback. The same
			// StringBuilder is reused, so each call overwrites it.
			if (NativeMethods.SUCCEEDED(NativeMethods.SHGetFolderPath(IntPtr.Zero, 0x0020 /* CSIDL_INTERNET_CACHE */, IntPtr.Zero, 0, sb)) ||
				NativeMethods.SUCCEEDED(NativeMethods.SHGetFolderPath(IntPtr.Zero, 0x0020 /* CSIDL_INTERNET_CACHE */, IntPtr.Zero, 1 /* SHGFP_TYPE_DEFAULT */, sb))) {
				var sTest2 = sb.ToString().Trim();
				if ((sTest2 != null) && !sTest2.IsNullOrEmpty()) {
					// A non-null GetPrevLevelFolder result is appended without a *, so it is used
					// as a literal path.
					var res = FSExtensions.GetPrevLevelFolder(sTest2);
					if (res != null)
						EVNames.Add(res);
				}
			}

			if (NativeMethods.SUCCEEDED(NativeMethods.SHGetFolderPath(IntPtr.Zero, 0x001C /* CSIDL_LOCAL_APPDATA */, IntPtr.Zero, 0, sb)) ||
				NativeMethods.SUCCEEDED(NativeMethods.SHGetFolderPath(IntPtr.Zero, 0x001C /* CSIDL_LOCAL_APPDATA */, IntPtr.Zero, 1 /* SHGFP_TYPE_DEFAULT */, sb))) {
				var sTest2 = sb.ToString().Trim();
				if ((sTest2 != null) && !sTest2.IsNullOrEmpty()) {
					var res = FSExtensions.GetPrevLevelFolder(sTest2);
					if (res != null)
						EVNames.Add(res);
				}
			}

			if (NativeMethods.SUCCEEDED(NativeMethods.SHGetFolderPath(IntPtr.Zero, 0x0022 /* CSIDL_HISTORY */, IntPtr.Zero, 0, sb)) ||
				NativeMethods.SUCCEEDED(NativeMethods.SHGetFolderPath(IntPtr.Zero, 0x0022 /* CSIDL_HISTORY */, IntPtr.Zero, 1 /* SHGFP_TYPE_DEFAULT */, sb))) {
				var sTest2 = sb.ToString().Trim();
				if ((sTest2 != null) && !sTest2.IsNullOrEmpty()) {
					var res = FSExtensions.GetPrevLevelFolder(sTest2);
					if (res != null)
						EVNames.Add(res);
				}
			}

			// The machine-wide Environment key is checked first, then rootKey switches to the
			// current user for the second pass.
			rootKey = RegistryHive.LocalMachine;
			ok = true;

			valueChanged = false;
			if (Win32.RegKeyExists(rootKey, "System\\CurrentControlSet\\Control\\Session Manager\\Environment", RegistryView.Default)) {
				log?.Ok("SK2 open ok");
				// The && short-circuits: once one check fails, the rest are skipped. Example: if
				// machine TEMP fails, machine TMP and both user checks are never run.
				for (int i = 0; i < EvCheckA.Length; i++)
					ok = ok && CheckEnvironmentVariable("System\\CurrentControlSet\\Control\\Session Manager\\Environment", EvCheckA[i]);
			} else {
				ok = false;
				log?.Error("Can't open System Environment key");
			}
			log?.Info($"Result1={ok}");

			rootKey = RegistryHive.CurrentUser;
			if (Win32.RegKeyExists(rootKey, "Environment", RegistryView.Default)) {
				log?.Ok("Env open ok");
				for (int i = 0; i < EvCheckA.Length; i++)
					ok = ok && CheckEnvironmentVariable("Environment", EvCheckA[i]);
			} else {
				// Without a user Environment key, the process values of TEMP and TMP are created
				// as folders and set again; this branch does not affect ok.
				log?.Info("!Env");
				for (int i = 0; i < EvCheckA.Length; i++) {
					var s = GetEnvVariable(EvCheckA[i]);
					if (!s.IsNullOrEmpty())
						if (CreateFolderIfNotExists(s))
							SetEnvVariable(EvCheckA[i], s);
				}
			}
			log?.Info($"Result2={ok}");

			// Only when some variable was set, WM_SETTINGCHANGE with Environment is broadcast,
			// waiting at most 5000 ms per window and skipping hung ones; its result is not
			// checked.
			if (valueChanged) {
				NativeMethods.SendMessageTimeout(
					(IntPtr) NativeMethods.HWND_BROADCAST,
					NativeMethods.WM_SETTINGCHANGE,
					UIntPtr.Zero,
					"Environment",
					NativeMethods.SMTO_ABORTIFHUNG,
					5000,
					out var dwResult);
			}

			// Error means some TEMP or TMP check failed or the machine Environment key was
			// missing.
			if (!ok) return RC.Error;

			return RC.Ok;
		}
	} // static class ServiceHelper
} // namespace Utils
