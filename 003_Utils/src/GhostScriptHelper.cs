using System;
using System.IO;

namespace Utils
{
	public static class GhostScriptHelper
	{
		/// <summary>
		/// Path of the Ghostscript console executable: the installed GPL Ghostscript (AppsInfo), else gswin64c/gswin32c/gs
		/// found on PATH; null if there is none.
		/// </summary>
		public static string GetGhostScriptExePath()
		{
			try {
				var app = new AppsInfo().GetAppInfo(AppId.GhostScript);
				if (app != null && app.status != AppStatus.NotInstalled && !app.exePath.IsNullOrEmpty() && File.Exists(app.exePath))
					return app.exePath;
			} catch { }		// no registry (not Windows)
			// On Windows the 64-bit console binary is tried before the 32-bit one.
			var names = Environment.OSVersion.Platform == PlatformID.Win32NT ? new[] { "gswin64c.exe", "gswin32c.exe" } : new[] { "gs" };
			foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
				foreach (var name in names) {
					// For an empty PATH entry, Path.Combine would return the bare file name, and
					// File.Exists would then look for it in the current directory.
					if (dir.Length == 0)
						continue;
					var path = Path.Combine(dir, name);
					if (File.Exists(path))
						return path;
				}
			return null;
		}
	}
}
