/*
 * A WPF text console that appends colored text to a read-only RichTextBox and passes commands
 * typed into an editable ComboBox to a callback as a list of arguments. Print either adds a new
 * range at the end of the document or, after CR, overwrites the range it wrote last; once the line
 * counter reaches the limit, Print drops the oldest blocks. Cls, CR, ClearTextFromPos and Print do
 * nothing unless IsEnabled is true. CreateWindow builds a window with a toolbar, the output box
 * and the command box, and returns the console through an out parameter. Toolbar buttons reach the
 * console through the ComboBox's Tag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;

namespace Utils
{
	public class WPFConsole : ConsoleBase, IConsole
	{
		/// <summary>
		/// Counts Print calls that start a new range, not rendered text lines.
		/// </summary>
		const int maxLines = 300;
		
		public RichTextBox doc; 
		public ComboBox cmd;
		public WPFConsole.RunCmd RunCmdFun;

		public delegate void RunCmd( List <string> argv );
				
		
		public WPFConsole(RichTextBox doc, ComboBox cmd, WPFConsole.RunCmd RunCmdFun)
		{
			this.doc = doc;
			this.cmd = cmd;
			this.RunCmdFun = RunCmdFun;
			cmd.KeyDown += Cmd_cbx_KeyDown;
		}
		
		
		/// <summary>
		/// Checks the application's MainWindow, not the window that hosts this console.
		/// </summary>
		public virtual bool IsEnabled()
		{
			Application app = Application.Current;
			if (app==null) return false;
			return app.MainWindow.Visibility == Visibility.Visible;
		}
		
		public override void Cls()
		{
			if (!IsEnabled()) return;
			doc.Document.Blocks.Clear();
			
			// The saved range may have been in the cleared blocks, so the next Print must start a
			// fresh range instead of overwriting it.
			lines = 0;
			cr = false;
			tr_prev = null;
		}
		
		public override void CR()
		{
			if (!IsEnabled()) return;
			// Arms an overwrite only if something has been printed; the next Print then replaces
			// the text of that last range, and a progress line can be redrawn this way.
			if (tr_prev!=null) cr = true;
		}
		
		/// <summary>
		/// The block count returned here is the position that ClearTextFromPos later cuts back to.
		/// </summary>
		public override int GetConsolePos()
		{
			return doc.Document.Blocks.Count;
		}

		public override void ClearTextFromPos( int pos )
		{
			if (!IsEnabled()) return;
			// For example, pos 5 with 8 blocks removes the last 3 blocks, then prints a newline in
			// the default colors; if pos is at or past the count, nothing happens.
			int numbOfRemove = doc.Document.Blocks.Count - pos;
			if (numbOfRemove>0)
			{
				for (int i=0; i<numbOfRemove; ++i) doc.Document.Blocks.Remove( doc.Document.Blocks.LastBlock );
				Print ("\n", unchecked((uint)0xFFFFFFFF), 0xFF000000);
			}
		}
		
		public override void Print( string text, uint back=0xFFFFFFFF, uint fore=0xFF000000 )
		{
			if (!IsEnabled()) return;
			TextRange tr;
			// Overwriting reuses the previous range and does not advance the line counter.
			if (cr && tr_prev!=null) // do CR
			{
				tr = tr_prev;
				cr = false;
			}
			else
			{
				++lines;
				if (lines>=maxLines)
				{
					// The bound Blocks.Count/2 is computed again as blocks are removed, so with
					// 300 blocks the loop stops after 100 removals, leaving 200, and lines becomes
					// 200.
					for (int i=0; i<doc.Document.Blocks.Count/2; ++i)
						doc.Document.Blocks.Remove( doc.Document.Blocks.FirstBlock );
					lines = doc.Document.Blocks.Count;
				}
				// An empty range at the document end, so setting Text appends there.
				tr = new TextRange(doc.Document.ContentEnd, doc.Document.ContentEnd);
			}
			tr.Text = text;
			tr.ApplyPropertyValue(TextElement.BackgroundProperty, new SolidColorBrush(Func.ToColor(back)) );
			tr.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(Func.ToColor(fore)) );
			// Saved so a later CR can overwrite this output.
			tr_prev = tr;
			doc.ScrollToEnd();
			Func.DoEvents();
		}

		public void SetToolBarInfoText( string text )
		{
			// infoTxt is assigned only by CreateWindow, so a console built directly with the
			// constructor ignores this call.
			if (infoTxt!=null) infoTxt.Text = text;
		}
				
		TextBlock infoTxt;
		
		int lines;
		TextRange tr_prev;
		bool cr;

		void Cmd_cbx_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key==Key.Return) RunEnteredCommand();
		}
		
		void RunEnteredCommand()
		{
			// The entered text moves to the top of the history with every earlier copy removed,
			// and the box is cleared before the command runs.
			if (!cmd.Text.IsNullOrEmpty())
			{
				string text = cmd.Text;

				while (cmd.Items.Contains(text)) cmd.Items.Remove(text);

				cmd.Items.Insert(0, text);
				cmd.Text = "";

				Func.DoEvents();

				// Example: load "my file" x splits on quotes into "load ", "my file" and " x";
				// only the even pieces are split on spaces, giving load, my file, x.
				if (RunCmdFun!=null)
				{
					// Splits according to spaces, but blank contents of "" are preserved.
					var res = text.Split('"').Select( (element,index) => index%2==0 ? element.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries): new string[] { element } ).SelectMany(element => element).ToList();
					// Text made only of spaces still enters the history, but it yields an empty
					// list, so the callback is not called.
					if (!res.IsEmpty()) RunCmdFun (res);
				}
			}
		}
		
		
		/// <summary>
		/// A text of "|" makes a separator; otherwise command is stored in the button's Tag and run
		/// on click, and hasTextLabel gives the button automatic width with padding.
		/// </summary>
		public class ToolBarButton
		{
			public string text;
			public bool hasTextLabel;
			public string toolTip;
			public string command;
			public ToolBarButton() {}
		}


		/// <summary>
		/// The window is never smaller than 500 by 350, and con is null until the end of the
		/// method.
		/// </summary>
		public static Window CreateWindow( Window owner, WPFConsole.RunCmd runCmd, string title, out WPFConsole con, double w=500, double h=350, params ToolBarButton[] buttons )
		{
			con = null;

			var grid = new Grid();

			var window = new Window {Owner = owner,
									Width = Math.Max(w,500),
									Height = Math.Max(h,350),
									MinWidth = 500, MinHeight = 350,
									WindowStartupLocation = WindowStartupLocation.CenterScreen,
									Title = title==null ? "Console" : title,
									Content = grid, ShowInTaskbar = false, ResizeMode = ResizeMode.CanResizeWithGrip };
			TextOptions.SetTextRenderingMode(window, TextRenderingMode.ClearType);
			TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);
			
			
			grid.ColumnDefinitions.Add( new ColumnDefinition() );
			grid.RowDefinitions.Add( new RowDefinition() {Height=new GridLength(27)} );
			grid.RowDefinitions.Add( new RowDefinition() );
			grid.RowDefinitions.Add( new RowDefinition() {Height=new GridLength(24)} );


			var tbBitmap = new System.Windows.Controls.Border() { Background=Func.ToSolidColorBrush(0xFFF1F1EE), BorderBrush=System.Windows.Media.Brushes.DarkGray, BorderThickness=new Thickness(1,1,1,0), };

			var grid2 = new Grid();
			tbBitmap.Child = grid2;
			
			grid2.ColumnDefinitions.Add( new ColumnDefinition() { Width=System.Windows.GridLength.Auto } );
			grid2.ColumnDefinitions.Add( new ColumnDefinition() );
			// Column 0 holds the info text and column 1 fills the remaining space; one extra
			// column each for the buttons, the repeat button and the help button.
			for (int i=0; i<2+buttons.Length; ++i) grid2.ColumnDefinitions.Add( new ColumnDefinition(){ Width=System.Windows.GridLength.Auto } );

			TextBlock Info_txt = new TextBlock { Name = "Info_txt", Width = double.NaN,
				Margin = new Thickness(4,0,0,0),
				VerticalAlignment = System.Windows.VerticalAlignment.Center};
			grid2.Children.Add(Info_txt);
			Grid.SetColumn(Info_txt, 0);

			var cmd = new ComboBox { IsEditable=true, Margin=new Thickness(0,0,17,0),
				BorderThickness = new Thickness(1,0,1,1),
				VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
				Style = null };
			
			
			int x = 2;
			
			for (int i=0; i<buttons.Length; ++i)
			{
				if (buttons[i].text=="|")
				{
					var vis = new System.Windows.Shapes.Rectangle { Width=1, Height=20, Stroke=System.Windows.Media.Brushes.DarkGray, Margin=new Thickness(4,0,8,0) };
					grid2.Children.Add( vis );
					Grid.SetColumn( vis, x++ );
				}
				else
				{
					var but = new Button { Content = buttons[i].text,
						Width = 22, Height = 22,
						Margin = new Thickness(0,0,4,0),
						VerticalAlignment = System.Windows.VerticalAlignment.Center,
						ToolTip = buttons[i].toolTip,
						Style = null,
						Tag = buttons[i].command
					};
					if (buttons[i].hasTextLabel)
					{
						but.Width = double.NaN;
						but.Padding = new Thickness(8,0,8,0);
					}
					// The click goes through the console's RunEnteredCommand, so toolbar commands
					// also enter the history. cmd.Tag is set before the window is returned, so it
					// is in place before any click.
					but.Click += (s,e)=>
					{
						var b = s as Button;
						if (b!=null)
						{
							var comm = b.Tag as string;
							if (comm!=null)
							{
								var console = cmd.Tag as WPFConsole;
								if (console!=null)
								{
									cmd.Text = comm;
									console.RunEnteredCommand();
								}
							}
						}
					};
					grid2.Children.Add( but );
					Grid.SetColumn( but, x++ );
				}
			}

			var Rep_btn = new System.Windows.Controls.Button { Content = "🔂",
				Width = 22, Height = 22,
				Margin = new Thickness(0,0,4,0),
				VerticalAlignment = System.Windows.VerticalAlignment.Center,
				ToolTip = "Repeat last cmd",
				Style = null };
			grid2.Children.Add( Rep_btn );
			Grid.SetColumn( Rep_btn, x++ );

			var Help_btn = new System.Windows.Controls.Button { Content = "❓",
				Width = 22, Height = 22,
				Margin = new Thickness(0,0,4,0),
				VerticalAlignment = System.Windows.VerticalAlignment.Center,
				ToolTip = "Help",
				Style = null };
			grid2.Children.Add( Help_btn );
			Grid.SetColumn( Help_btn, x );

			grid.Children.Add( tbBitmap );
			Grid.SetColumn( tbBitmap, 0 );
			Grid.SetRow( tbBitmap, 0 );

			var doc = new RichTextBox { IsReadOnly=true,
				VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto };
			doc.SetValue( Block.LineHeightProperty, 0.95 );

			grid.Children.Add( doc );
			Grid.SetColumn( doc, 0 );
			Grid.SetRow( doc, 1 );

			grid.Children.Add( cmd );
			Grid.SetColumn( cmd, 0 );
			Grid.SetRow( cmd, 2 );
			

			// Copies the text of the run at the caret into the command box; any exception from the
			// text pointer is ignored.
			doc.PreviewMouseDoubleClick += (sender,e)=>
			{
				var docClick = sender as RichTextBox;
				if (docClick!=null)
				{
					try
					{
						TextPointer where = docClick.CaretPosition;
						cmd.Text = where.GetTextInRun(LogicalDirection.Backward) + where.GetTextInRun(LogicalDirection.Forward);
					}
					catch {}
				}
			};

			Rep_btn.Click += (s,e)=>
			{
				// Reruns history item 0 with the same quote-aware splitting but calls runCmd
				// directly, so the history is not reordered and an empty argument list is not
				// filtered out.
				if (cmd.Items.Count>0) runCmd( (cmd.Items[0] as string).Split('"').Select( (element,index) => index%2==0 ? element.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries): new string[] { element } ).SelectMany(element => element).ToList() );
			};

			Help_btn.Click += (s,e)=>
			{
				// Help sends a single "?" argument.
				runCmd( new List<string>(1) { "?" } );
			};


			con = new WPFConsole( doc, cmd, runCmd );
			con.infoTxt = Info_txt;
			// The toolbar click handlers find the console through this Tag.
			cmd.Tag = con;

			window.Loaded += (s,e)=> cmd.Focus();

			return window;
		}
	}
}
