/*
 * Logs the results of several independent ways of locating Word: an AppsInfo lookup, the OLE
 * automation helper's application path, and the App Paths registry value. On a 64-bit process the
 * 32-bit registry view is also read. It then tries to attach to a running instance or create a new
 * one. Each failure is logged and the method still returns true.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Utils.Debug
{
	public static class DetectMsWord
	{
		private const string filename = "Winword.exe";
		private const string progId = "Word.Application";

		public static bool Go(IXLogger log)
		{
			log.Info("Detect MsWord\n\n");

			// Check with AppsInfo.

			var ai = new AppsInfo();
			var appinfo = ai.GetAppInfo(AppId.Word);
			if(appinfo == null) {
				log.Error("TaskProc method: Word not found\n");
			}
			else {
				log.Ok($"TaskProc method: found. Path={appinfo.exePath}, Status={appinfo.status}\n");
			}

			// Check with OLE.

			log.Info("\n");
			log.Info("1-st method with OLE:\n");
			var app = new Win32.OLEAutomationHelper(progId, null);
			if(app.GetApplicationPath()) {
				string appname = app.applicationPath;
				log.Ok($"\"{appname}\"\n");
				if(appname.FileExists()) {
					log.Info("File exists\n");
					GetFileVer(appname, log);
				}
				else {
					log.Error("Not exists\n");
				}
			}
			else {
				log.Error("Get app path failed\n");
			}

			// Check registry.

			log.Info("\n2-nd method:\n");
			log.Info("Try get from \"" + @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Winword.exe" + "\"\n");

			var exepath = TryGetFromAppPaths(filename, RegistryView.Default);
			log.Ok($"\"{exepath}\"\n");

			if(exepath.FileExists()) {
				log.Info("File exists\n");
				GetFileVer(exepath, log);
			}
			else {
				log.Error("Not exists\n");
			}

			log.Info("\n");

			// A pointer size of 8 means a 64-bit process, so the 32-bit registry view is read as
			// well.
			if(IntPtr.Size == 8) {
				log.Info("Try get from 32-bit registry \"" + @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Winword.exe" + "\"\n");
				var exepathX86 = TryGetFromAppPaths(filename, RegistryView.Registry32);
				log.Ok($"\"{exepathX86}\"\n");
				if(exepathX86.FileExists()) {
					log.Info("File exists\n");
					GetFileVer(exepathX86, log);
				}
				else {
					log.Error("Not exists\n");
				}
			}

			// Check CreateInstance().

			log.Info("\n3-nd method with CreateInstance():\n");

			try {
				// GetActiveObject throws COMException when no instance is registered as running,
				// which leads to the CreateInstance attempt. Other exception types are not caught
				// here.
				Marshal.GetActiveObject(progId);
				log.Ok("GetInstance Ok\n");
			}
			catch(COMException) {
				try {
					Activator.CreateInstance(Type.GetTypeFromProgID(progId));
					log.Ok("CreateInstance Ok\n");
				}
				catch(Exception e) {
					log.Error(e + "\n");
				}
			}

			log.Info("\nDone\n");

			return true;
		}

		private static bool GetFileVer(string exePath, IXLogger log)
		{
			try {
				var vi = FileVersionInfo.GetVersionInfo(exePath);
				log.Info("Get version OK.");
				decimal ver = 1;
				Version version = null;
				if(vi.FileMajorPart != 0 || vi.FileMinorPart != 0) {
					// The minor part becomes a fraction by its digit count. 16.0 gives denominator
					// 10 and 16.0; 16.12 gives denominator 100 and 16.12. When both parts are 0,
					// the version falls back to 1.0.
					var denom = (decimal)Math.Pow(10, $"{vi.FileMinorPart}".Length);
					ver = vi.FileMajorPart + vi.FileMinorPart / denom;
					version = new Version(vi.FileMajorPart, vi.FileMinorPart);
				}
				else {
					version = new Version((int)ver, (int)((ver - (int)ver) * 10));
				}
				log.Info($" Version={version}\n");
				return true;
			}
			catch(Exception e) {
				log.Error(e + "\n");
			}
			return false;
		}

		/// <summary>
		/// Reads the App Paths value for the executable from HKLM in the given view. It returns an
		/// empty string when the lookup throws or does not give a string.
		/// </summary>
		private static string TryGetFromAppPaths(string exename, RegistryView rw)
		{
			try {
				var key = Win32.RegGetValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exename, "", "", rw) as string;
				if(key != null)
					return key;
			}
			catch { }
			return "";
		}
	}
}
