using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Utils
{
	public static partial class FSExtensions
	{
		/// <summary>Deletes the file; if it is locked, kills the locking processes first (killResult: process name, terminated, error details)</summary>
		public static bool TryDeleteLockedFile(this string path, ref List<Tuple<string, bool, string>> killResult)
		{
			if (path.DeleteFile())
				return true;
			// killResult is allocated only when a locker is found; otherwise it stays as passed,
			// possibly null.
			if (ProcessExtensions.WhoIsLocking(path, out List<Process> procs, out _))
				foreach (var proc in procs)
				{
					// Read before killing, because ProcessName throws once the process has exited.
					string name = proc.ProcessName;
					bool killed = proc.KillProcess(out string details, true);
					(killResult ??= new List<Tuple<string, bool, string>>()).Add(Tuple.Create(name, killed, details));
				}
			return path.DeleteFile();
		}
	}
}
