/*
 * Shows a log as a list and renders the selected entry's details in a read-only rich text box. The
 * details are built as FlowDocument XAML text and loaded with XamlReader. Selection, F5 and the
 * settings toggle button all render through ShowDetails, which shares the showOnlyDiff flag. List
 * reloads go through LoadXml with _logFilepath, which LoadFromFile stores. TryLoadExternXml reads
 * "R" records from another file into a separate list and leaves the view unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Annotations.Storage;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Utils;

namespace Utils.Controls
{
	public partial class LogViewerControl : UserControl
	{
		public LogViewerControl()
		{
			InitializeComponent();

			// Wires the FindReplace helper to the details box.
			FindReplace.Connect(this, Details_txt);

			// The command is created per instance and bound to F5 on this control, so the gesture
			// works only while focus is inside it.
			RoutedCommand refreshCmd = new RoutedCommand("Refresh_Command", typeof(LogViewerControl));
			refreshCmd.InputGestures.Add(new KeyGesture(Key.F5));
			CommandBindings.Add(new CommandBinding(refreshCmd, Refresh_Command_Execute));
		}


		private void LW_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A new selection always starts in full view, so the diff toggle lasts only while the
			// same entry stays selected.
			showOnlyDiff = false;
			RefreshDetails();
		}

		public void RefreshDetails()
		{
			LogEntry le = LW.SelectedItem as LogEntry;
			if (le != null)
				ShowDetails(le);
		}


		private void LW_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// A double-click brings the first bottom tab forward.
			if (Bottom_tab.SelectedIndex != 0)
				Bottom_tab.SelectedIndex = 0;
		}

		private bool showOnlyDiff = false;

		// only the markup the loggers write (<<Bold>>, <<Span Background="…" Foreground="…">> and their ends) turns back into tags; other text stays escaped
		private string RestoreFlowDocSyntax(string str)
		{
			// For example, "&lt;&lt;Span Background=&quot;#FF0000&quot;&gt;&gt;" becomes <Span
			// Background="#FF0000"> and "&lt;&lt;/Bold&gt;&gt;" becomes </Bold>.
			return Regex.Replace(str, "&lt;&lt;(/?(?:Bold|Span)(?: (?:Background|Foreground)=&quot;#?\\w+&quot;)*)&gt;&gt;", m => "<" + m.Groups[1].Value.Replace("&quot;", "\"") + ">");
		}

		private void ShowDiffButton_Click(object sender, RoutedEventArgs e)
		{
			var le = LW.SelectedItem as LogEntry;
			if (le != null)
			{
				showOnlyDiff = !showOnlyDiff;
				ShowDetails(le);
			}
		}

		private void ShowDetails(LogEntry le)
		{
			double maxWidth = double.NaN;
			try
			{
				// When a handler is attached, the entry it returns is rendered in place of the
				// selected one.
				le = OnShowDetails == null ? le : OnShowDetails?.Invoke(le);

				var sb = new StringBuilder(1024);
				// xml:space="preserve" keeps the spacing of message text, and the default
				// namespace lets XamlReader resolve FlowDocument, Grid and RichTextBox.
				sb.Append("<FlowDocument xml:space=\"preserve\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">\n");

				// Entries whose attr contains ".dtl" become a two-column grid. Any other entry
				// writes its own paragraphs through GetPara, which may also set maxWidth.
				if (le.attr.Contains(".dtl"))
				{
					// For "Settings" the heading is a named placeholder button. Its label and
					// Click handler are attached after loading, because the XAML text cannot refer
					// to this instance's methods.
					string settingsAddDef = le.Message == "Settings" ? "<Paragraph><InlineUIContainer><Button Name=\"ShowDiff_btn\" VerticalContentAlignment=\"Center\" Padding=\"3,0,3,0\" Margin=\"0,2,0,0\" Width=\"Auto\" Height=\"19\"/></InlineUIContainer></Paragraph>\n" : null;
					if (settingsAddDef != null)
						sb.Append(settingsAddDef);
					else
					{
						sb.Append("<Paragraph>" + le.Message + "</Paragraph>\n");
						// Other messages have no toggle button, so diff mode is switched off for
						// them.
						showOnlyDiff = false;
					}

					sb.Append("<Paragraph>\n");
					sb.Append("<InlineUIContainer>\n");

					sb.Append("<Grid>\n");
					sb.Append("<Grid.ColumnDefinitions>\n");
					sb.Append("<ColumnDefinition Width=\"Auto\"/>\n");
					sb.Append("<ColumnDefinition Width=\"*\"/>\n");
					sb.Append("</Grid.ColumnDefinitions>\n");
					// Only the first item in Contents is read, and each non-empty line becomes one
					// grid row. An empty Contents throws and falls into the catch block.
					var rows = RestoreFlowDocSyntax(le.Contents[0].Message).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
					if (rows.Length > 0)
					{
						sb.Append("<Grid.RowDefinitions>\n");
						// One RowDefinition per line keeps Grid.Row={r} in step with the line
						// index.
						for (int r = 0; r < rows.Count(); r++)
							sb.Append("<RowDefinition/>\n");
						sb.Append("</Grid.RowDefinitions>\n");

						for (int r = 0; r < rows.Count(); r++)
						{
							var t = rows[r].Split(new char[] { '\ue009' });
							if (t.Length == 2)
							{
								// In diff mode a pair is kept only when its value starts with '<',
								// meaning it carries restored markup. A skipped pair still keeps
								// its row definition.
								if (!showOnlyDiff || !t[1].IsNullOrEmpty() && t[1][0] == '<')
								{
									if (!t[0].IsNullOrEmpty())
									{
										sb.Append($"<RichTextBox Grid.Column=\"0\" Grid.Row=\"{r}\" MinWidth=\"190\" IsDocumentEnabled=\"True\" IsReadOnly=\"True\" BorderThickness=\"0\">\n");
										sb.Append("<FlowDocument>\n");
										sb.Append("<Paragraph>" + t[0] + "</Paragraph>\n");
										sb.Append("</FlowDocument>\n");
										sb.Append("</RichTextBox>\n");
									}
									if (!t[1].IsNullOrEmpty())
									{
										sb.Append($"<RichTextBox Grid.Column=\"1\" Grid.Row=\"{r}\" IsDocumentEnabled=\"True\" IsReadOnly=\"True\" BorderThickness=\"0\">\n");
										sb.Append("<FlowDocument>\n");
										sb.Append("<Paragraph>" + t[1] + "</Paragraph>\n");
										sb.Append("</FlowDocument>\n");
										sb.Append("</RichTextBox>\n");
									}
								}
							}
							else
							{
								sb.Append($"<RichTextBox Grid.Column=\"0\" Grid.Row=\"{r}\" MinWidth=\"190\" IsDocumentEnabled=\"True\" IsReadOnly=\"True\" BorderThickness=\"0\">\n");
								sb.Append("<FlowDocument>\n");
								sb.Append("<Paragraph>" + rows[r] + "</Paragraph>\n");
								sb.Append("</FlowDocument>\n");
								sb.Append("</RichTextBox>\n");
							}
						}
					}
					sb.Append("</Grid>");

					sb.Append("</InlineUIContainer>\n");
					sb.Append("</Paragraph>\n");
				}
				else
				{
					le.GetPara(sb, 0, Details_txt.Document, ref maxWidth);
				}

				sb.Append("</FlowDocument>");
				using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(sb.ToString())))
				{
					stream.Position = 0;
					FlowDocument doc = System.Windows.Markup.XamlReader.Load(stream) as FlowDocument;
					if (doc != null)
					{
						// The button exists only when the Settings branch wrote it, so FindName
						// returns null for every other entry.
						Button showDiff = doc.FindName("ShowDiff_btn") as Button;
						if (showDiff != null)
						{
							showDiff.Content = showOnlyDiff ? "Show all settings" : "Show non-default settings only";
							showDiff.Click += new RoutedEventHandler(ShowDiffButton_Click);
						}

						Details_txt.Document = doc;
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure, such as invalid markup or missing content, falls back to the plain
				// message followed by the error in red text three points larger.
				Details_txt.Document.Blocks.Clear();
				Paragraph para;
				Details_txt.Document.Blocks.Add(para = new Paragraph(new Run(le.Message)));
				Details_txt.Document.Blocks.Add(new Paragraph(new Run("\n\n Error parsing \"" + _logFilepath + "\"\n\n" + ex.Message + " ")
				{
					Background = Brushes.Red,
					Foreground = Brushes.White,
					FontSize = para.FontSize + 3
				}));
			}
			// maxWidth stays NaN unless GetPara sets it, and NaN + 16 is NaN, which leaves
			// PageWidth automatic.
			Details_txt.Document.PageWidth = maxWidth + 16;
		}

		private void ResizeGridColumns()
		{
			var column = GridView.Columns[0];
			{
				var template = column.CellTemplate.LoadContent() as TextBlock;
				if (template != null && template.Name == "OrdNumber_txt")
				{
					// The width fits one digit more than rootRecords has, plus 3 px on each side.
					// For example, 1234 records measures "99999". The template name check skips
					// resizing if the column order changes.
					var size = Func.GetTextSize(template, new string('9', rootRecords.ToString().Length + 1));
					column.Width = 3 + size.Width + 3;
				}
			}

			column = GridView.Columns[3];
			{
				var template = column.CellTemplate.LoadContent() as TextBlock;
				if (template != null && template.Name == "Message_txt")
				{
					// Sized to maxMessageLen + 1 'Z' characters, a wide glyph, plus 3 px padding
					// on each side.
					var size = Func.GetTextSize(template, new string('Z', maxMessageLen + 1));
					column.Width = 3 + size.Width + 3;
				}
			}
		}

		private void FilterTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Enter in a filter box reloads the current file.
			if (e.Key == Key.Return && sender is TextBox)
			{
				this.LoadXml(_logFilepath);
			}
		}

		private void Clear_Click(object sender, RoutedEventArgs e)
		{
			this.Remove();
		}

		public bool Remove()
		{
			// With no OnClearLog handler, the file is deleted and reloaded, and false is returned
			// if the delete fails. With a handler, only its result counts.
			if (OnClearLog == null)
			{
				if (!FSExtensions.DeleteFile(_logFilepath))
					return false;
				return LoadXml(_logFilepath);
			}

			return OnClearLog(_logFilepath);
		}

		private void CancelLoading_btn_Click(object sender, RoutedEventArgs e)
		{
			cancelLoading = true;
		}

		private void ErrorReading_btn_Click(object sender, RoutedEventArgs e)
		{
			ErrorReadingLogfile_pnl.Visibility = Visibility.Hidden;
		}

		private void Refresh_Click(object sender, RoutedEventArgs e)
		{
			Refresh();
		}

		private void Refresh()
		{
			LoadXml(_logFilepath);
		}

		public void HideTabControl()
		{
			// The details grid is moved out of its tab into MainGrid row 2. Content is cleared
			// first because an element can have only one logical parent. Once moved, the grid's
			// parent is no longer a TabItem, so later calls do nothing.
			TabItem item = DetailsText_grd.Parent as TabItem;
			if (item != null)
			{
				item.Content = null;
				EventDetails_txt.Visibility = Visibility.Visible;
				Grid.SetRow(DetailsText_grd, 2);
				MainGrid.Children.Add(DetailsText_grd);
				Bottom_tab.Visibility = Visibility.Collapsed;
			}
		}

		public bool LoadFromFile(string logFilepath)
		{
			// The path is stored first so that refresh, Enter in the filter and Remove all use it.
			return LoadXml(_logFilepath = logFilepath);
		}

		public void EnableAllRecords()
		{
			Enable_succ = Enable_err = Enable_warn = Enable_info = Enable_fatal = Enable_details = Enable_trace = Enable_jobok = Enable_jobSomeFailed = Enable_joberr = Enable_dbg = true;
		}

		/// <summary>
		/// Every flag not passed ends up false.
		/// </summary>
		public void DisableAllRecordsExcept(bool dbg = false, bool succ = false, bool err = false, bool warn = false, bool info = false, bool fatal = false, bool details = false, bool trace = false, bool jobok = false, bool jobSomeFailed = false, bool joberr = false)
		{
			Enable_dbg = dbg;
			Enable_succ = succ;
			Enable_err = err;
			Enable_warn = warn;
			Enable_info = info;
			Enable_fatal = fatal;
			Enable_details = details;
			Enable_trace = trace;
			Enable_jobok = jobok;
			Enable_jobSomeFailed = jobSomeFailed;
			Enable_joberr = joberr;
		}

		private void Refresh_Command_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			// F5 in the details box re-renders only the selected entry, and only when
			// CanRefreshDetailedText allows it. With focus elsewhere, the whole file reloads.
			if (Details_txt.IsKeyboardFocused)
			{
				if (CanRefreshDetailedText)
				{
					var le = LW.SelectedItem as LogEntry;
					if (le != null)
					{
						this.ShowDetails(le);
					}
				}
			}
			else
			{
				Refresh();
			}
		}

		public bool TryLoadExternXml(string logFilepath, out List<LogEntry> log2)
		{
			log2 = null;
			// An empty path or a missing file returns false without any message.
			if (logFilepath.IsNullOrEmpty() || !FSExtensions.FileExists(logFilepath))
				return false;

			Stream st = null;
			var result = new List<LogEntry>();
			try
			{
				st = new FileStream(logFilepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				// IsTagNameValid accepts only the R, Header and Log tag names. Only "R" nodes
				// become entries, and a null from ExtXmlLoadEntry is skipped.
				new RewindableXmlReader(st) { IsTagNameValid = IsTagNameValid, OnRootNode = rxr =>
				{
					if (rxr.Name == "R")
					{
						var le = this.ExtXmlLoadEntry(rxr, null);
						if (le != null)
							result.Add(le);
					}
				} }.Parse();
			}
			catch (XmlReaderException xex)
			{
				// Parse errors are shown in a message box rather than thrown. Entries read before
				// the error are still returned.
				Win32.MsgBox(xex.Message, "XML parsing error", 0x10);
			}
			catch (Exception ex)
			{
				Win32.MsgBox(ex.ToString(), "Error", 0x10);
			}
			finally
			{
				st?.Dispose();
			}
			// When nothing was read, log2 stays null and the method returns false, so an empty
			// file counts as a failure.
			if (!EnumerableExtensions.IsNullOrEmpty(result))
				log2 = result;
			return !EnumerableExtensions.IsNullOrEmpty(result);
		}

		private bool IsTagNameValid(string name)
		{
			return name == "R" || name == "Header" || name == "Log";
		}
	}
}
