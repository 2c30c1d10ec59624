using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Utils
{
	// WPF helpers of Func used by the pickers.
	public static partial class Func
	{
		// Replaces the selection with text as one undo step and puts the caret after it.
		public static void InsertTextAtCursorPosUndoable(this TextBox tb, string text)
		{
			// Setting SelectedText replaces the selection and leaves the new text selected.
			tb.SelectedText = text;
			// The caret goes to the end of that selection, which is just after the inserted text.
			tb.CaretIndex = tb.SelectionStart + tb.SelectionLength;
			// Collapse the selection so the inserted text is not left highlighted.
			tb.SelectionLength = 0;
		}

		public static IntPtr GetWindowHandle(this Window window)
		{
			return new WindowInteropHelper(window).Handle;
		}
	}
}
