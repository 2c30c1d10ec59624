using System;
using System.Windows;

namespace Utils.Controls
{
	// Message box of the pickers: text, caption, buttons and icon; the answer as a Result.
	public static class RichMsgBox
	{
		public enum ButtonKind { OK, YesNo }
		public enum Result { None, OK, Yes, No }

		[Flags]
		public enum Flags { None = 0 }

		public static Result Show(string text, string caption, ButtonKind buttons, MessageBoxImage icon, Window owner = null, Flags flags = Flags.None)
		{
			// Only OK and Yes/No buttons exist, so Cancel never appears.
			var mb = buttons == ButtonKind.YesNo ? MessageBoxButton.YesNo : MessageBoxButton.OK;
			var r = owner != null ? MessageBox.Show(owner, text, caption, mb, icon) : MessageBox.Show(text, caption, mb, icon);
			switch (r)
			{
				case MessageBoxResult.OK: return Result.OK;
				case MessageBoxResult.Yes: return Result.Yes;
				case MessageBoxResult.No: return Result.No;
				// Any other result, such as None or Cancel, maps to Result.None.
				default: return Result.None;
			}
		}
	}
}
