using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Utils.Controls
{
	// Macro menus: a macro list is (display name, macro name) pairs; the second item may be a sub-list, a null pair is a separator.
	public static class ContextMenuMacrosHelper
	{
		public static void AddMacrosToContextMenu(ItemCollection items, IEnumerable<Tuple<string, object>> macros, RoutedEventHandler onClick)
		{
			if (macros == null)
				return;
			foreach (var m in macros)
			{
				if (m == null)
					items.Add(new Separator());
				else if (m.Item2 is IEnumerable<Tuple<string, object>> sub)
				{
					var mi = new MenuItem { Header = m.Item1 };
					AddMacrosToContextMenu(mi.Items, sub, onClick);
					items.Add(mi);
				}
				else
				{
					var mi = new MenuItem { Header = m.Item1, Tag = m.Item2 as string };
					mi.Click += onClick;
					items.Add(mi);
				}
			}
		}

		// Passes every macro name of the list (sub-lists included) to add.
		public static void AddMacroNamesTo(Action<string> add, IEnumerable<Tuple<string, object>> macros)
		{
			if (macros == null)
				return;
			foreach (var m in macros)
			{
				// Null pairs are separators and carry no name, so ?. skips them.
				if (m?.Item2 is string name)
					add(name);
				else if (m?.Item2 is IEnumerable<Tuple<string, object>> sub)
					AddMacroNamesTo(add, sub);
			}
		}

		// The macro as it is written in a template: SrcFileName → {SrcFileName}.
		public static string ReplaceToLocalPattern(this string macro)
		{
			return "{" + macro + "}";
		}
	}

	// A text box whose context menu inserts the macros of MacrosList at the caret.
	public class MacrosTextBox : TextBox
	{
		public static readonly DependencyProperty MacrosListProperty = DependencyProperty.Register("MacrosList", typeof(List<Tuple<string, object>>), typeof(MacrosTextBox));

		public List<Tuple<string, object>> MacrosList
		{
			get { return (List<Tuple<string, object>>)GetValue(MacrosListProperty); }
			set { SetValue(MacrosListProperty, value); }
		}

		protected override void OnContextMenuOpening(ContextMenuEventArgs e)
		{
			// The menu is built only once, on its first opening, and only if none was set. Later
			// changes to MacrosList are not reflected in it.
			if (ContextMenu == null && MacrosList != null)
			{
				ContextMenu = new ContextMenu();
				ContextMenu.Items.Add(new MenuItem { Command = ApplicationCommands.Cut });
				ContextMenu.Items.Add(new MenuItem { Command = ApplicationCommands.Copy });
				ContextMenu.Items.Add(new MenuItem { Command = ApplicationCommands.Paste });
				ContextMenu.Items.Add(new Separator());
				ContextMenuMacrosHelper.AddMacrosToContextMenu(ContextMenu.Items, MacrosList,
					(s, a) => this.InsertTextAtCursorPosUndoable(((string)((MenuItem)s).Tag).ReplaceToLocalPattern()));
			}
			// The base call comes after the build so that the new menu is the one that opens.
			base.OnContextMenuOpening(e);
		}
	}

	// A rich text box for a template with macros: Text is its plain text; the known macro names (AddMacroName) are shown bold.
	public class RichTextBoxWithMacros : RichTextBox
	{
		/// <summary>
		/// Macro names match regardless of case.
		/// </summary>
		private readonly HashSet<string> macroNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		public RichTextBoxWithMacros()
		{
			// four items and the Tag "empty": the pickers add their "Add macros" item once
			ContextMenu = new ContextMenu { Tag = "empty" };
			ContextMenu.Items.Add(new MenuItem { Command = ApplicationCommands.Cut });
			ContextMenu.Items.Add(new MenuItem { Command = ApplicationCommands.Copy });
			ContextMenu.Items.Add(new MenuItem { Command = ApplicationCommands.Paste });
			ContextMenu.Items.Add(new MenuItem { Command = ApplicationCommands.SelectAll });
		}

		public void AddMacroName(string name)
		{
			macroNames.Add(name);
		}

		public string Text
		{
			// The text of a FlowDocument ends with a paragraph break. It is trimmed so that
			// getting and then setting Text does not add lines.
			get { return new TextRange(Document.ContentStart, Document.ContentEnd).Text.TrimEnd('\r', '\n'); }
			set
			{
				var p = new Paragraph();
				// Because the group captures, Split keeps the delimiters: "a {X} b" gives "a ",
				// "{X}", " b".
				foreach (var part in System.Text.RegularExpressions.Regex.Split(value ?? "", @"(\{[^{}]*\})"))
				{
					// The name is the text before "(", so "{Date(yyyy)}" looks up "Date". An
					// unknown name stays in normal weight.
					bool known = part.StartsWith("{") && macroNames.Contains(part.Trim('{', '}').Split('(').First());
					p.Inlines.Add(new Run(part) { FontWeight = known ? FontWeights.Bold : FontWeights.Normal });
				}
				Document.Blocks.Clear();
				Document.Blocks.Add(p);
			}
		}

		public void InsertMacroAtSelectionOrCaretPosition(string macro)
		{
			// This replaces the selection, or inserts at the caret if nothing is selected, and
			// then puts the caret after the macro.
			Selection.Text = macro;
			CaretPosition = Selection.End;
		}
	}
}
