using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Utils;

namespace TaskLauncher
{
	/// <summary>The console window of TaskLauncher: typed commands go to TLCore.RunCmd.</summary>
	public partial class MainWindow : Window, ITLApp
	{
		public MainWindow()
		{
			InitializeComponent();
			SourceInitialized += (s, e) =>
			{
				var console = new WPFConsole(Doc_rtb, Cmd_cbx, TLCore.Instance.RunCmd);
				TLCore.Instance.Startup(this, console);
				TLCore.Instance.SetupMainWindow();
			};
			Closed += (s, e) => TLCore.Instance.Cleanup();
			if (!TLCore.Instance.IsStandalone && !TLCore.Instance.isVisibleInSlaveMode)
			{
				Visibility = Visibility.Hidden; // slave mode: the app does not show the StartupUri window
				new WindowInteropHelper(this).EnsureHandle();
			}
		}

		public bool IsMainWindowVisible => Dispatcher.Invoke(() => IsVisible);

		public IntPtr QueueWindowHWND => new WindowInteropHelper(this).EnsureHandle();

		public void ForceRefreshUI() => Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

		public void DoEvents() => Dispatcher.Invoke(() => { }, DispatcherPriority.Background);

		public void SetMainWindowTitle(string title) => Dispatcher.Invoke(() => Title = title);

		public void SetBuildInfoText(string text) => Dispatcher.Invoke(() => Info_txt.Text = text);

		public void AddWndProcHook(FakeWindow.WndProcHook hook) => HwndSource.FromHwnd(QueueWindowHWND).AddHook(new HwndSourceHook(hook));

		public void BeginInvokeMethod(Action method) => Dispatcher.BeginInvoke(method);

		public void ShowApp() => Show();

		public void HideApp() => Hide();

		public void QuitApp() => Close();
	}
}
