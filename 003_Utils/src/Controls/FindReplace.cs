using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Utils.Controls
{
	// A find bar for a read-only RichTextBox: Ctrl+F in the owner shows it, Enter / F3 selects the next match, Escape hides it.
	public class FindReplace : DockPanel
	{
		private readonly TextBox text_edt = new TextBox { MinWidth = 150, Margin = new Thickness(2) };
		private RichTextBox rtb;

		public FindReplace()
		{
			Visibility = Visibility.Collapsed;
			// Docked right and added before the text box, so the text box, as last child, fills
			// the rest.
			var next_btn = new Button { Content = "Find next", Margin = new Thickness(2), Padding = new Thickness(6, 0, 6, 0) };
			SetDock(next_btn, Dock.Right);
			Children.Add(next_btn);
			Children.Add(text_edt);
			next_btn.Click += (s, e) => FindNext();
			text_edt.KeyDown += (s, e) =>
			{
				if (e.Key == Key.Enter) { FindNext(); e.Handled = true; }
				else if (e.Key == Key.Escape) { Visibility = Visibility.Collapsed; rtb?.Focus(); e.Handled = true; }
			};
		}

		public void Connect(UIElement owner, RichTextBox richTextBox)
		{
			rtb = richTextBox;
			// The handler sits on the owner's PreviewKeyDown, so Ctrl+F and F3 work anywhere
			// inside the owner.
			owner.PreviewKeyDown += (s, e) =>
			{
				if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
				{
					Visibility = Visibility.Visible;
					text_edt.Focus();
					text_edt.SelectAll();
					e.Handled = true;
				}
				else if (e.Key == Key.F3)
				{
					FindNext();
					e.Handled = true;
				}
			};
		}

		// Selects the next occurrence after the selection, wrapping to the start once.
		public void FindNext()
		{
			if (rtb == null || string.IsNullOrEmpty(text_edt.Text))
				return;
			// Starting at the selection end lets repeated finds move forward. The second search
			// restarts from the top once.
			var found = Find(rtb.Selection.End) ?? Find(rtb.Document.ContentStart);
			if (found != null)
			{
				rtb.Selection.Select(found.Start, found.End);
				rtb.Focus();
			}
		}

		private TextRange Find(TextPointer from)
		{
			// Each text run is searched on its own, so a match spanning a formatting boundary is
			// not found.
			for (var p = from; p != null; p = p.GetNextContextPosition(LogicalDirection.Forward))
			{
				if (p.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text)
					continue;
				string run = p.GetTextInRun(LogicalDirection.Forward);
				// i is a character offset within this run, so it is also the offset from p.
				int i = run.IndexOf(text_edt.Text, StringComparison.CurrentCultureIgnoreCase);
				if (i >= 0)
				{
					var start = p.GetPositionAtOffset(i);
					return new TextRange(start, start.GetPositionAtOffset(text_edt.Text.Length));
				}
			}
			return null;
		}
	}
}
