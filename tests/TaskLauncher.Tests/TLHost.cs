using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Utils;
using Xunit;

// TLCore is one instance per process, as in the program: tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaskLauncher.Tests
{
	/// <summary>What the WPF window gives TLCore, without WPF: a window that is "shown" and a console that keeps its text.</summary>
	internal class TestApp : ITLApp
	{
		public bool IsMainWindowVisible => true;
		public IntPtr QueueWindowHWND => IntPtr.Zero;
		public string Title;
		public void ForceRefreshUI() { }
		public void DoEvents() { }
		public void SetMainWindowTitle(string title) { Title = title; }
		public void SetBuildInfoText(string text) { }
		public void AddWndProcHook(FakeWindow.WndProcHook hook) { }
		public void BeginInvokeMethod(Action method) { method(); }
		public void ShowApp() { }
		public void HideApp() { }
		public void QuitApp() { }
	}

	internal class TestConsole : ConsoleBase
	{
		public readonly StringBuilder Text = new StringBuilder();
		public override void Cls() { Text.Clear(); }
		public override void Print(string text, uint back = 0xFFFFFFFF, uint fore = 0xFF000000) { lock (Text) Text.Append(text); }
	}

	/// <summary>TLCore started as the main window starts it (standalone); one per test run.</summary>
	public static class TLHost
	{
		static readonly object sync = new object();
		static TestConsole con;
		internal static TLCore Core => TLCore.Instance;

		internal static TestConsole Start()
		{
			lock (sync) {
				if (con == null) {
					con = new TestConsole();
					TLCore.Instance.Startup(new TestApp(), con);
					// The same order the main window uses; the job calls below need both steps
					// done.
					TLCore.Instance.SetupMainWindow();
					// Under Mono the first job with [LoadingSettings] stops at ole32 (AppsInfo asks CLSIDFromProgID for
					// eDrawings' CLSID), once per process: it is made here, so that no test depends on the order they run in
					LoadingSettingsStop = Record.Exception(() => Call("[LoadingSettings]\nDOC.MarkupMode=1\n", out _))?.InnerException;
				}
				return con;
			}
		}

		/// <summary>Types a command; returns what the console printed for it.</summary>
		internal static string Cmd(string cmdLine)
		{
			var c = Start();
			lock (sync) {
				// The console is cleared under the lock so the returned text belongs to this
				// command only.
				c.Text.Clear();
				TLCore.Instance.RunCmd(cmdLine);
				return c.Text.ToString();
			}
		}

		/// <summary>What the first job with [LoadingSettings] threw (see Start).</summary>
		internal static Exception LoadingSettingsStop;

		/// <summary>Runs a job INI as RunJob runs it (Call_TaskProcessor) and returns the answer INI that slave mode sends to the owner.</summary>
		internal static IniFile Job(string jobIni)
		{
			Start();
			TLCore.Instance.Init_Standalone();
			lock (sync) {
				var rc = Call(jobIni, out string result);
				// An empty or unreadable result gives an empty answer rather than null.
				var answer = IniFile.FromString(result) ?? new IniFile();
				// The returned code is used only when the verb wrote no Retcode of its own.
				if (!answer.EntryExists("Result", "Retcode"))
					answer.SetInt("Result", "Retcode", (int)rc);
				return answer;
			}
		}

		static RC Call(string jobIni, out string result)
		{
			// Call_TaskProcessor is private; index 1 receives the result text through the out
			// parameter.
			var args = new object[] { jobIni, "", "", "", false };
			try {
				return (RC)typeof(TLCore).GetMethod("Call_TaskProcessor", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(TLCore.Instance, args);
			} finally {
				// Invoke copies out parameters back into args, so the result is read even when the
				// call throws.
				result = (string)args[1];
			}
		}

		internal static string TempDir(string name)
		{
			// The same name always gives the same folder, emptied first, so each run and each
			// theory case starts clean.
			var d = Path.Combine(Path.GetTempPath(), "tltests", name);
			if (Directory.Exists(d))
				Directory.Delete(d, true);
			Directory.CreateDirectory(d);
			return d;
		}
	}
}
