using System;

namespace TaskLauncher
{
	/// <summary>The application window that TLCore drives (TLCore.tlapp).</summary>
	internal interface ITLApp
	{
		bool IsMainWindowVisible { get; }
		IntPtr QueueWindowHWND { get; }
		/// <summary>
		/// PrintListWrapper calls this after each print attempt that finishes without throwing,
		/// whether or not it succeeded.
		/// </summary>
		void ForceRefreshUI();
		void DoEvents();
		void SetMainWindowTitle(string title);
		void SetBuildInfoText(string text);
		void AddWndProcHook(Utils.FakeWindow.WndProcHook hook);
		void BeginInvokeMethod(Action method);
		void ShowApp();
		void HideApp();
		void QuitApp();
	}
}
