using System.Windows;
using System.Windows.Threading;
using Utils;

namespace TaskLauncher
{
	/// <summary>The WPF application of TaskLauncher.exe: starts MainWindow (StartupUri), holds the OAuth sign-in parts.</summary>
	public partial class TLApp : Application
	{
		public enum OAuthHelperNotification { TokenChanged, WindowClosed }

		internal static TokenManager tokenMgr = new TokenManager();

		static OAuthHelperWindow oauthWnd;
		internal static OAuthHelperWindow OAuthHelperWindow
		{
			get
			{
				if (oauthWnd == null)
				{
					oauthWnd = new OAuthHelperWindow();
					oauthWnd.Closed += (s, e) => oauthWnd = null;
				}
				return oauthWnd;
			}
		}

		internal static void ActivateZ_OAuthHelperWindow(bool blink)
		{
			var w = OAuthHelperWindow;
			w.Show();
			if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
			w.Activate();
			w.Topmost = true; // to the top of the Z order
			w.Topmost = false;
			if (blink) w.Blink();
		}

		/// <summary>Waits, keeping the UI running, until the sign-in in the OAuth helper window ends.</summary>
		internal static OAuthHelperNotification WaitForTokenInChache()
		{
			var frame = new DispatcherFrame();
			OAuthHelperWindow.Closed += (s, e) => frame.Continue = false;
			Dispatcher.PushFrame(frame);
			return OAuthHelperNotification.WindowClosed;
		}
	}
}
