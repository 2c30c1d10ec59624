using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace TaskLauncher
{
	/// <summary>Shows the authorization page of the OAuth 2.0 sign-in.</summary>
	internal class OAuthHelperWindow : Window
	{
		readonly WebBrowser browser = new WebBrowser();

		public OAuthHelperWindow()
		{
			Title = "TaskLauncher: sign in";
			Width = 600;
			Height = 700;
			Content = browser;
		}

		public void SetAuthorizationPageUrl(string url)
		{
			browser.Navigate(new Uri(url));
		}

		internal void Blink()
		{
			FlashWindow(new WindowInteropHelper(this).Handle, true);
		}

		[DllImport("user32.dll")]
		static extern bool FlashWindow(IntPtr hWnd, bool bInvert);
	}
}
