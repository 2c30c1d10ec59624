using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Linq;

namespace Utils
{
	/// <summary>
	/// Terminates the running processes of known applications.
	/// </summary>
	public class KnownAppsCleaner : AppsInfo
	{
		public List<AppId>						apps = new List<AppId>(7) {
			AppId.Word, AppId.Excel, AppId.PowerPoint, AppId.Outlook, AppId.Publisher, AppId.Visio, AppId.CorelDRAW
		};
		public List<string>						processNames = new List<string>();
		public List<Tuple<string, bool, string>>	result = new List<Tuple<string, bool, string>>();

		/// <summary>
		/// Default constructor.
		/// </summary>
		public KnownAppsCleaner()
		{ }
		/// <summary>
		/// Collects the process names of the known applications that can be used.
		/// </summary>
		private void CollectInfo()
		{
			foreach (AppId appId in this.apps)
			{
				AppItemInfo info = this.GetAppInfo(appId);

				// Only applications with CanUsed status are listed; if none qualify the list stays
				// empty and every KillAll call collects again.
				if (info != null && info.status == AppStatus.CanUsed)
				{
					// Keeps only the file name with its extension, since the process lookup works
					// by name rather than full path.
					this.processNames.Add(System.IO.Path.GetFileName(info.exePath));
				}
			}
		}

		/// <summary>
		/// Terminates all known running application processes.
		/// </summary>
		/// <returns>Returns the number of successfully terminated applications.</returns>
		public int KillAll()
		{
			// Check out empty list.
			if (this.processNames.IsEmpty())
				this.CollectInfo();
			
			// Replaces result with the per-process outcomes of this call.
			return Win32.KillProcessesByName(
				     processNames, out result);
		}

		/// <summary>
		/// Terminates all known running application processes.
		/// </summary>
		/// <param name="log">The error log.</param>
		/// <param name="from">Creator of the log as free form text.</param>
		/// <returns>Returns the number of successfully terminated applications.</returns>
		public static int KillAll(XmlLogger log, string from)
		{
			KnownAppsCleaner instance = new KnownAppsCleaner();

			int result = instance.KillAll();

			if (log != null)
				if (result > 0)
				{
					var redirect = log.RedirectOutputTo(log.NewRec(String.Format(
						"From: \"{0}\". Try to kill ({1}) unused process(es):", from, instance.result.Count), "w"));
					
					foreach (var item in instance.result)
						log.Warning("\t" + item.Item1 + "\t" + (item.Item2 ? "Terminated" : "Can't terminate") + "\t" + item.Item3);
					
					// Undoes the redirect made above, so later records are not nested under this
					// one.
					log.RestoreOutput(redirect, null);
				}
				else
				{
					// Nothing was terminated, so any of these processes still running is reported
					// as one that could not be killed.
					try
					{
						// Try to read processNames privileges
						List<string> processes = new List<string>();

						foreach (var item in instance.processNames)
						{
							// Process.GetProcessesByName expects the name without its extension,
							// so "winword.exe" becomes "WINWORD".
							var ps = Process.GetProcessesByName(item.ToUpperInvariant().TrimEnd(".EXE", true, StringComparison.OrdinalIgnoreCase));

							if (!ps.IsNullOrEmpty())
								if (ps.Length > 0)
									processes.Add(item);
						}

						if (processes.Count > 0)
						{
							string msg = String.Format("From: \"{0}\". {1} unused process(es) unable to kill\n",
								from, processes.Count);

							foreach (var item in processes)
								msg += "\t" + item + "\t unauthorized to kill\n";

							log.Warning(msg);
						}
					}
					catch (Exception exc)
					{
						log.Error(exc.ToString());
					}
				}


			return result;
		}
	}
}
