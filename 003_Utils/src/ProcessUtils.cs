/*
 * Helpers that kill processes and find which processes hold a file or folder open. WhoIsLocking
 * picks a path by OS. On Windows, WhoIsLockingWindows uses a Restart Manager session: start the
 * session, register the one path, query the list once for its size and again to fill it, then end
 * the session. On Linux and macOS, WhoIsLockingUnix runs lsof and maps each printed PID to a
 * Process. WhoIsLockingAsString turns the result into a one-line message. The KillProcess
 * overloads all lead into the version with two out parameters, which disposes the Process it is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;


namespace Utils
{
	public static class ProcessExtensions
	{
		public static bool KillProcess(this Process proc, bool waitForExit = false)
		{
			// The two shorter overloads discard the out values they do not expose.
			return proc.KillProcess(out _, out _, waitForExit);
		}
		public static bool KillProcess(this Process proc, out string errorDetails, bool waitForExit = false)
		{
			return proc.KillProcess(out errorDetails, out _, waitForExit);
		}
		/// <summary>
		/// Returns false for a null proc, for a process that has already exited (alreadyExited
		/// set), or when Kill or the wait throws (errorDetails gets the exception text). For a
		/// non-null proc the finally block disposes it on every path, so the caller must not use
		/// the object afterwards.
		/// </summary>
		public static bool KillProcess(this Process proc, out string errorDetails, out bool alreadyExited, bool waitForExit)
		{
			errorDetails = "";
			alreadyExited = false;
			if( proc == null )
				return false;
			try
			{
				// If HasExited itself throws, the error is ignored and Kill is still attempted.
				try{
					if( proc.HasExited )
					{
						errorDetails = "The process has already exited";
						alreadyExited = true;
						return false;
					}
				} catch{}
				proc.Kill();
				if( waitForExit )
					proc.WaitForExit();
				return true;
			}
			catch( Exception e )
			{
				errorDetails = e.ToString();
			}
			finally
			{
				proc.Dispose();
			}
			return false;
		}

		/// <summary>
		/// Any exception from the lookup (for example no process with that id), from Kill or from
		/// the wait gives false.
		/// </summary>
		public static bool KillProcessById(int pid, bool waitForExit = false)
		{
			try
			{
				var proc = Process.GetProcessById(pid);
				proc.Kill();
				if( waitForExit )
					proc.WaitForExit();
				return true;
			}
			catch {}
			return false;
		}

		public static void KillCurrentProcess(int retCode )
		{
			Environment.Exit(retCode);
		}

		/// <summary>
		/// Returns true only when at least one process was found. Errors reported by the platform
		/// helpers arrive in errorDetails, and anything they throw is caught here and turned into a
		/// message.
		/// </summary>
		public static bool WhoIsLocking(string path, out List<Process> processes, out string errorDetails)
		{
			processes = new List<Process>();
			errorDetails = "";
			try
			{
				if( Os.IsWindows() )
				{
					return WhoIsLockingWindows(path, out processes, out errorDetails);
				}
				else if( Os.IsLinux() || Os.IsOSX() )
				{
					return WhoIsLockingUnix(path, out processes, out errorDetails);
				}
				else
				{
					errorDetails = "Unsupported OS";
					return false;
				}
			}
			catch(Exception e)
			{
				errorDetails = "Find blocking processed failed: " + e.Message;
				return false;
			}
		}
		static bool WhoIsLockingUnix(string path, out List<Process> processes, out string errorDetails)
		{
			processes = new List<Process>();
			errorDetails = "";
			
			// A path that is neither an existing file nor an existing folder is rejected before
			// lsof is started.
			if( !path.FileExists() && !path.FolderExists() )
			{
				errorDetails = "The specified path does not exist";
				return false;
			}

			try
			{
				using(Process process = new Process())
				{
					// Embedded double quotes are escaped so the path stays a single quoted
					// argument.
					string quotedPath = path.Replace("\"", "\\\"");
					// With -t, lsof prints only PIDs, one per line.
					process.StartInfo.FileName = "lsof";
					process.StartInfo.Arguments = $"-t \"{quotedPath}\"";
					process.StartInfo.RedirectStandardOutput = true;
					process.StartInfo.RedirectStandardError = true;
					process.StartInfo.UseShellExecute = false;
					process.StartInfo.CreateNoWindow = true;
					
					process.Start();
					
					string output = process.StandardOutput.ReadToEnd();
					string error = process.StandardError.ReadToEnd();
					
					process.WaitForExit();
					
					// stderr counts as failure only when stdout is empty, so PIDs printed next to
					// warnings are still used. When lsof finds nothing and writes no error, the
					// method falls through to false with empty errorDetails.
					if( !error.IsNullOrEmpty() && string.IsNullOrWhiteSpace(output) )
					{
						errorDetails = $"Error lsof: {error.Trim()}";
						return false;
					}
					
					string[] pids = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

					foreach(string pidStr in pids)
					{
						// Lines that do not parse as integers are skipped. A process that ended
						// between lsof and this lookup throws ArgumentException and is skipped
						// too.
						if( int.TryParse(pidStr.Trim(), out int pid) )
						{
							try
							{
								Process proc = Process.GetProcessById(pid);
								processes.Add(proc);
							}
							catch(ArgumentException) 
							{ 
							}
						}
					}
					
					return processes.Count > 0;
				}
			}
			catch(Exception e)
			{
				// This also catches the failure to start lsof when it is not installed.
				errorDetails = $"Failed to start lsof. Make sure the utility is installed. Error: {e.Message}";
			}
			
			return false;
		}

		const int CCH_RM_MAX_APP_NAME = 255;
		const int CCH_RM_MAX_SVC_NAME = 63;
		const int RmRebootReasonNone = 0;
		private enum RM_APP_TYPE
		{
			RmUnknownApp = 0,
			RmMainWindow = 1,
			RmOtherWindow = 2,
			RmService = 3,
			RmExplorer = 4,
			RmConsole = 5,
			RmCritical = 1000
		}

		/// <summary>
		/// The field order and sizes must match the native Restart Manager record, because arrays
		/// of it are filled by RmGetList.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct RM_PROCESS_INFO
		{
			public RM_UNIQUE_PROCESS Process;

			/// <summary>
			/// ByValTStr SizeConst counts the terminating null character, hence the +1.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
			public string strAppName;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
			public string strServiceShortName;

			public RM_APP_TYPE ApplicationType;
			public uint AppStatus;
			public uint TSSessionId;
			[MarshalAs(UnmanagedType.Bool)]
			public bool bRestartable;
		}

		private struct RM_UNIQUE_PROCESS
		{
			public int dwProcessId;
			public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
		}

		[DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
		static extern int RmRegisterResources(uint pSessionHandle, UInt32 nFiles, string[] rgsFilenames, UInt32 nApplications, [In] RM_UNIQUE_PROCESS[] rgApplications, UInt32 nServices, string[] rgsServiceNames);

		[DllImport("rstrtmgr.dll", CharSet = CharSet.Auto)]
		static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);
		[DllImport("rstrtmgr.dll")]
		static extern int RmEndSession(uint pSessionHandle);

		[DllImport("rstrtmgr.dll")]
		static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);

		public static bool WhoIsLockingWindows(string path, out List<Process> processes, out string errorDetailes)
		{
			processes = null;
			errorDetailes = "";
			// A fresh GUID string is used as the session key, so each call runs its own session.
			string key = Guid.NewGuid().ToString();
			if( RmStartSession(out uint resourceManagerHandle, 0, key) != 0 )
			{
				errorDetailes = "RmStartSession: Could not begin restart session. Unable to determine file locker";
				return false;
			}

			try
			{
				const int ERROR_MORE_DATA = 234;
				uint pnProcInfo = 0,
				lpdwRebootReasons = RmRebootReasonNone;

				string[] resources = { path }; // Just checking on one resource.

				// Only the one path is registered; no applications or services are.
				if( RmRegisterResources(resourceManagerHandle, (UInt32)resources.Length, resources, 0, null, 0, null) != 0 )
				{
					errorDetailes = "RmRegisterResources: Could not register resource";
					return false;
				}

				// The first call passes a null array with capacity 0 and only asks for the count.
				// It returns 0 when nothing holds the file, leaving processes null so the method
				// returns false. Example: with two lockers it returns ERROR_MORE_DATA and needed =
				// 2.
				int res = RmGetList(resourceManagerHandle, out uint pnProcInfoNeededNew, ref pnProcInfo, null, ref lpdwRebootReasons);
				if( res == ERROR_MORE_DATA )
				{
					// Create an array to store the process results
					RM_PROCESS_INFO[] processInfo = new RM_PROCESS_INFO[pnProcInfoNeededNew];
					// pnProcInfo is in/out: it carries the array capacity in and the number of
					// entries filled out.
					pnProcInfo = pnProcInfoNeededNew;

					// Get the list
					res = RmGetList(resourceManagerHandle, out pnProcInfoNeededNew, ref pnProcInfo, processInfo, ref lpdwRebootReasons);
					if( res == 0 )
					{
						processes = new List<Process>((int)pnProcInfo);
						for( int i = 0; i < pnProcInfo; i++ )
						{
							try{
							// A locker that exited since the list was taken throws
							// ArgumentException and is left out.
							processes.Add(Process.GetProcessById(processInfo[i].Process.dwProcessId));
							}catch(ArgumentException){}
						}
					}
					else
					{
						errorDetailes = "RmGetList: Could not list processes locking resource";
						return false;
					}
				}
				else if( res != 0 )
				{
					errorDetailes = "RmGetList: Could not list processes locking resource. Failed to get size of result";
					return false;
				}
			}
			finally
			{
				// Runs on every exit after RmStartSession succeeded, including the early returns
				// above.
				RmEndSession(resourceManagerHandle);
			}

			return !processes.IsNullOrEmpty();
		}

		/// <summary>
		/// Returns an empty string when nothing is found or on any error. Only local processes are
		/// named. Example: two lockers "a" and "b" give: 2 processes are locking the file "p": "a",
		/// "b".
		/// </summary>
		public static string WhoIsLockingAsString(this string filepath)
		{
			string ret = "";
			try
			{
				if( ProcessExtensions.WhoIsLocking(filepath, out List<Process> procs, out _) )
				{
					List<string> locking = new List<string>();
					foreach(var proc in procs)
					{
						try{
						// MachineName "." marks a process on this machine.
						if( proc.MachineName == "." ) // exclude remote processes
							locking.Add(proc.ProcessName);
						} catch {}
					}
					if( locking.Count > 1 )
					{
						ret = $"{locking.Count} processes are locking the file \"{filepath}\": ";
						for( int i = 0; i < locking.Count; i++ )
						{
							if( i > 0 )
								ret += ", ";
							ret += "\"" + locking[i] + "\"";
						}
					}
					else if( locking.Count == 1 )
					{
						ret = $"Process \"{locking[0]}\" is locking the file \"{filepath}\"";
					}
				}
			}catch{}
			return ret;
		}
	}
}
