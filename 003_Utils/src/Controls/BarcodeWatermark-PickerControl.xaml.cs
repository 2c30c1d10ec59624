/*
 * A WPF dialog picker that edits a barcode watermark settings object and can render a preview of
 * it. Settings arrive through Deserialize, from an INI section and/or a userData triplet of
 * current settings, defaults and a task invoker. They are edited through pass-through properties,
 * snapshotted and restored through UpdateData, and written back by Serialize. For a preview,
 * CreateBarcodeAsPngFile saves a blank white PNG into the temporary folder of a short-lived task
 * processor and converts it with a barcode-adding edit operation; RedrawButton_Click then displays
 * the result. The page range is stored as "all" but edited as an empty string together with the
 * AllPages flag.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Utils.Localization;
using Utils.Gfx;
using TaskProcessor.Communicator;
using BarcodeFormat = ZXing.BarcodeFormat;
using static Utils.NativeMethods;
using static Utils.Gfx.GfxExtensions;

namespace Utils.Controls {
	/// <summary>
	/// Interaction logic for BarcodeWatermark_PickerControl.xaml
	/// </summary>
	public partial class BarcodeWatermark_PickerControl: CustomDialogPickerBase {
		/// <summary>
		/// Fills every combo box with items whose Tag carries the real value. The format list drops
		/// the seven formats named in the switch and shows the rest with underscores turned into
		/// spaces, so QR_CODE appears as "QR CODE".
		/// </summary>
		public BarcodeWatermark_PickerControl() {
			InitializeComponent();

			foreach(BarcodeFormat bf in Enum.GetValues(typeof(BarcodeFormat))) {
				switch(bf) {
					case BarcodeFormat.MAXICODE:
					case BarcodeFormat.RSS_14:
					case BarcodeFormat.RSS_EXPANDED:
					case BarcodeFormat.All_1D:
					case BarcodeFormat.UPC_EAN_EXTENSION:
					case BarcodeFormat.IMB:
					case BarcodeFormat.PHARMA_CODE:
						continue;
				}

				BarcodeFormat_cbx.Items.Add(new ComboBoxItem() { Content = bf.ToString().Replace('_', ' '), Tag = bf });
			}

			LocalizedEnums.GetNamesOf_HorizontalPosition_T().ForEach(x => HorPos_cbx.Items.Add(new ComboBoxItem() { Content = x.Item1, Tag = x.Item2 }));
			LocalizedEnums.GetNamesOf_VerticalPosition_T().ForEach(x => VerPos_cbx.Items.Add(new ComboBoxItem() { Content = x.Item1, Tag = x.Item2 }));

			// A Tag of true means foreground, matching ZOrderForeground.
			ZOrder_cbx.Items.Add(new ComboBoxItem() { Content = T._("In the foreground"), Tag = true });
			ZOrder_cbx.Items.Add(new ComboBoxItem() { Content = T._("In the background"), Tag = false });

			PageRangeSelection_cbx.Items.Add(new ComboBoxItem() { Content = T._("All"), Tag = PageRangeSelection.All });
			PageRangeSelection_cbx.Items.Add(new ComboBoxItem() { Content = T._("Even"), Tag = PageRangeSelection.Even });
			PageRangeSelection_cbx.Items.Add(new ComboBoxItem() { Content = T._("Odd"), Tag = PageRangeSelection.Odd });

			Loaded += BarcodeWatermark_Loaded;
			Unloaded += BarcodeWatermark_Unloaded;
		}
		void BarcodeWatermark_Loaded(object sender, RoutedEventArgs e) {
			// Repositions the axis grid thumb once the control has been loaded.
			AxisGridXY_cntl.UpdateThumbPosition();
		}
		void BarcodeWatermark_Unloaded(object sender, RoutedEventArgs e) {
			// The processor exists only if Deserialize received a TaskInvoker, hence the
			// null-conditional call.
			tpc?.Close();
		}

		public BarcodeFormat BarcodeFormat { get { return data.format; } set { data.format = value; } }

		public string Contents { get { return data.contents; } set { data.contents = value; } }

		/// <summary>
		/// Rounds half up for non-negative input, so 120.5 gives 121 and 120.4 gives 120; -0.6
		/// truncates to 0.
		/// </summary>
		public decimal ImageWidth { get { return data.width; } set { data.width = (int)(value + .5M); } }
		public decimal ImageHeight { get { return data.height; } set { data.height = (int)(value + .5M); } }
		public decimal ImageSizePercent { get { return data.imageSizePercent; } set { data.imageSizePercent = value; } }
		public decimal HorMargin { get { return data.margin; } set { data.margin = value; } }

		/// <summary>
		/// Colors are held in data as uint and converted on every get and set.
		/// </summary>
		public Color ForegroundColor { get { return Func.ToColor(data.font.color); } set { data.font.color = Func.ToUint(value); } }
		public Color BackgroundColor { get { return Func.ToColor(data.backgroundColor); } set { data.backgroundColor = Func.ToUint(value); } }

		public string Family { get { return data.font.family; } set { data.font.family = value; } }
		/// <summary>
		/// The getter truncates the stored font size to an int.
		/// </summary>
		public int Size { get { return (int)data.font.size; } set { data.font.size = value; } }
		public bool Bold { get { return data.font.IsBold; } set { data.font.SetBold(value); } }
		public bool Italic { get { return data.font.italic; } set { data.font.italic = value; } }
		public bool Underline { get { return data.font.underline; } set { data.font.underline = value; } }

		public bool GS1Format { get { return data.GS1Format; } set { data.GS1Format = value; } }
		/// <summary>
		/// The inverse of pureBarcode: a pure barcode carries no human-readable text.
		/// </summary>
		public bool ShowText { get { return !data.pureBarcode; } set { data.pureBarcode = !value; } }

		public Position HorPos { get { return data.horPos; } set { data.horPos = value; } }
		public Position VerPos { get { return data.verPos; } set { data.verPos = value; } }
		public decimal HorOffset { get { return data.horOffset; } set { data.horOffset = value; } }
		public decimal VerOffset { get { return data.verOffset; } set { data.verOffset = value; } }
		public int RotationAngle { get { return data.rotationAngle; } set { data.rotationAngle = value; } }
		public bool ZOrderForeground { get { return data.zOrderForeground; } set { data.zOrderForeground = value; } }

		/// <summary>
		/// Not stored in data; SetAllPages derives it and UpdateData reads it.
		/// </summary>
		public bool AllPages { get; set; }
		public string PageRange { get { return data.pageRange; } set { data.pageRange = value; } }
		public PageRangeSelection PageRangeSelection { get { return data.pageRangeSelection; } set { data.pageRangeSelection = value; } }

		/// <summary>
		/// Exposes the live data object itself, not a copy.
		/// </summary>
		public override Tp_Base TpObj { get { return data; } }

		/// <summary>
		/// Macro menu tree: each tuple pairs a caption with either the macro string to insert or a
		/// nested array forming a submenu. Null entries sit between groups, and
		/// ContextMenuMacrosHelper decides how they appear.
		/// </summary>
		private readonly Tuple<string, object>[] macroList = {
			new Tuple<string, object>(T._("Filename"),new Tuple<string, object>[] {
				new Tuple<string, object>(T._("Source file name"),"SrcFileName"),
				new Tuple<string, object>(T._("Regular expression of source file name"),new Tuple<string, object>[] {
					new Tuple<string, object>(T._("Take digits from the beginning"),"SrcFileName(\"^(\\d+)\")"),
					new Tuple<string, object>(T._("Take digits from the end"),"SrcFileName(\"(\\d+)$\")"),
					new Tuple<string, object>(T._("Take any first 10 symbols","Context: Any first 10 symbols"),"SrcFileName(\"^(.{1,10})\")"),
					new Tuple<string, object>(T._("Take any symbols after dash","Context: Any symbols after dash"),"SrcFileName(\"-(.*)\")"),
					new Tuple<string, object>(T._("Cut \"quick brown fox\" from filename","Context: Cut substring \"[custom text]\" https://en.wikipedia.org/wiki/The_quick_brown_fox_jumps_over_the_lazy_dog"),"SrcFileName(\"(.*)quick brown fox(.*)\")"),
					new Tuple<string, object>(T._("Cut one character"),"SrcFileName(\"^.{1}(.*?)$\")"),
				}),
				new Tuple<string, object>(T._("Source file extension"),"SrcFileExt"),
				new Tuple<string, object>(T._("Source file folder"),"SrcFileFolder"),
				new Tuple<string, object>(T._("Source file folder name"),"SrcFileFolderName"),
				new Tuple<string, object>(T._("Source file path"),"SrcFileFullpath"),
				new Tuple<string, object>(T._("Source file path, 1-st part"),"SrcFileFullpath(1)"),
				new Tuple<string, object>(T._("Source file path, 2-nd part"),"SrcFileFullpath(2)"),
				new Tuple<string, object>(T._("Source file path, 3-rd part"),"SrcFileFullpath(3)"),
				new Tuple<string, object>(T._("Source file type"),"SrcFileType"),
				null,
				new Tuple<string, object>(T._("Container name"),"ContainerName")
			}),
			new Tuple<string, object>(T._("File attributes"),new Tuple<string ,object>[] {
				new Tuple<string, object>(T._("Source file date"),"SrcFileDate"),
				new Tuple<string, object>(T._("Source file time"),"SrcFileTime"),
				null,
				new Tuple<string, object>(T._("Source file author"),"Author"),
				new Tuple<string, object>(T._("Source file creator"),"Creator"),
				new Tuple<string, object>(T._("Source file custom text"),"CustomText")
			}),
			null,
			new Tuple<string, object>(T._("Source file pages"),"SrcFilePages"),
			new Tuple<string, object>(T._("Source file page number"),"SrcFilePageNo"),
			null,
			new Tuple<string, object>(T._("User name"),"User"),
			new Tuple<string, object>(T._("Computer name"),"Computer"),
			null,
			new Tuple<string, object>(T._("Date/Time"),new Tuple<string ,object>[] {
				new Tuple<string, object>(T._("Date (Full format)"),"Date*LocalDate*"),
				new Tuple<string, object>(T._("Year"),"Date(yyyy)"),
				new Tuple<string, object>(T._("Month"),"Date(MM)"),
				new Tuple<string, object>(T._("Day"),"Date(dd)"),
				null,
				new Tuple<string, object>(T._("Time (Full format)"),"Time*LocalTime*"),
				new Tuple<string, object>(T._("Hour"),"Time(HH)"),
				new Tuple<string, object>(T._("Minute"),"Time(mm)"),
				new Tuple<string, object>(T._("Second"),"Time(ss)"),
				new Tuple<string, object>(T._("Millisecond"),"Time(ms)")
			}),
			null,
			new Tuple<string, object>("Copies","Copies"),
			new Tuple<string, object>("Copy","Copy"),
			null,
			new Tuple<string, object>("Item # in list","ListItemNo"),
			new Tuple<string, object>("Items in list","ListItems")
		};

		/// <summary>
		/// data holds the settings being edited, and _s_data is the snapshot for UpdateData
		/// Save/Restore. defaultData is the baseline for IsDefault, and tpc is the processor used
		/// for previews.
		/// </summary>
		private readonly Tp_BarcodeWatermark data = new Tp_BarcodeWatermark();
		private readonly Tp_BarcodeWatermark _s_data = new Tp_BarcodeWatermark();
		private Tp_BarcodeWatermark defaultData;
		private ShortTimeOperations_TP tpc;

		/// <summary>
		/// INI values are read first, then a non-null Item1 from userData overrides them. The
		/// processor is created only once and only from a TaskInvoker; without one the preview
		/// group is disabled.
		/// </summary>
		public override void Deserialize(IniFile ini, string section, string name) {
			if(ini != null)
				data.Get(ini, section, name);

			if(userData is Triplet<Tp_BarcodeWatermark, Tp_BarcodeWatermark, TaskInvoker> ud) {
				if(ud.Item1 != null)
					data.Assign(ud.Item1);

				defaultData = ud.Item2;

				if(tpc == null)
					if(ud.Item3 is TaskInvoker ti)
						tpc = new ShortTimeOperations_TP(null, ti.TempFolderPath);
			}

			if(tpc == null)
				Preview_grp.IsEnabled = false;

			SetAllPages();
		}
		public override void Serialize(IniFile ini, string section, string name) {
			// A blank range is written as "all". Note that data itself is changed, so it holds
			// "all" until SetAllPages runs again.
			if(string.IsNullOrWhiteSpace(data.pageRange))
				data.pageRange = "all";

			data.Set(ini, section, name);
		}

		/// <summary>
		/// Every case then re-derives AllPages, raises change notification and clears the preview,
		/// since the picture may no longer match the settings.
		/// </summary>
		public override void UpdateData(ActualData ad) {
			switch(ad) {
				case ActualData.Save:
					_s_data.Assign(data);
					break;

				case ActualData.Restore:
					data.Assign(_s_data);
					break;

				case ActualData.GetFromControls:
					// AllPages true gives "all". Otherwise edit text "  1-3 " gives "1-3", and
					// null or blank text gives "all"; the "" + concatenation guards against a null
					// Text.
					PageRange = AllPages ? "all" : ("" + PageRange_edt.Text?.Trim()).IsEmpty() ? "all" : PageRange_edt.Text.Trim();
					break;
			}
			SetAllPages();
			OnPropertyChanged();
			Preview_img.Source = null;
		}

		void SetAllPages() {
			// Turns stored "all" into an empty string, so AllPages is true only for an empty or
			// null range.
			if(data.pageRange == "all")
				data.pageRange = "";
			AllPages = ("" + data.pageRange).IsNullOrEmpty();
		}

		void NameTemplate_edt_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
			// If the stock menu ever holds a different number of items, no macros entry is added
			// at all.
			if(sender is RichTextBoxWithMacros rtbm && rtbm.ContextMenu.Items.Count == 4) {                 // Do ContextMenu is not already created by us?
				MenuItem mi = new MenuItem() { Header = T._("Add macros") };                                //   Make new MenuItem
				rtbm.ContextMenu.Items.Add(mi);                                                             //   And add it to end of ContextMenu
				ContextMenuMacrosHelper.AddMacrosToContextMenu(mi.Items, macroList, OnMenuItemClick);       //   Add macro items to this MenuItem
			}
		}

		void MacrosMenu_btn_Click(object sender, RoutedEventArgs e) {
			// The check on IsOpen keeps a click from reopening a menu that is already shown.
			if(sender is Button btn && !btn.ContextMenu.IsOpen) {
				// The menu is filled lazily on the first click and reused afterwards.
				if(btn.ContextMenu.Items.Count == 0)                                                                             // Do the ContextMenu not created already?
					ContextMenuMacrosHelper.AddMacrosToContextMenu(btn.ContextMenu.Items, macroList, OnMenuItemClick);          //   Add macro items to this MenuItem

				// The click is marked handled, and a synthetic right mouse-up is pushed through
				// the InputManager so the button opens its context menu as on a right click.
				e.Handled = true;
				MouseButtonEventArgs mouse = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Right) {
					RoutedEvent = Mouse.MouseUpEvent,
					Source = sender
				};
				InputManager.Current.ProcessInput(mouse);                                                                       // Show menu
			}
		}

		void OnMenuItemClick(object sender, RoutedEventArgs e) {
			// Items whose Tag is not a string are ignored. The macro is converted with
			// ReplaceToLocalPattern and then inserted at the caret or over the selection.
			if(sender is MenuItem mi && mi.Tag is string macro) {
				ContentText_edt.InsertMacroAtSelectionOrCaretPosition(ContextMenuMacrosHelper.ReplaceToLocalPattern(macro));
			}
		}

		/// <summary>
		/// With contents, the title looks like "[QR CODE] 12345"; with none, it shows a gray
		/// prompt.
		/// </summary>
		public override string Title => data.contents.IsNullOrEmpty() ? T._("Click here to configure…") : $"[{data.format.ToString().Replace('_', ' ')}] {data.contents}";
		public override Brush TitleColor => data.contents.IsNullOrEmpty() ? Brushes.Gray : null;
		/// <summary>
		/// With no defaults supplied, the picker always counts as default.
		/// </summary>
		public override bool IsDefault => defaultData == null ? true : defaultData.Equals(data);

		void RedrawButton_Click(object sender, RoutedEventArgs e) {
			// Preview bounds come from the actual laid-out size of the preview grid column and
			// row.
			double PreviewColumnUsefulWidth() => Preview_col.ActualWidth;
			double PreviewColumnUsefulHeight() => Preview_row.ActualHeight;

			Preview_img.Source = null;

			if(string.IsNullOrWhiteSpace(Contents)) {
				Error_txt.Text = T._("Please enter text in the Text field");
			} else {
				Error_txt.Text = "";
				BusyIndicator.Visibility = Visibility.Visible;
				// The whole control is disabled while the barcode is rendered synchronously; the
				// finally block re-enables it even if rendering throws.
				IsEnabled = false;
				try {
					RC rc = CreateBarcodeAsPngFile(out string imageFilepath, out string detailedInfo, data);
					if(rc == RC.Ok) {
						BitmapImage bmp = Func.BitmapImageFromFile(imageFilepath);
						Preview_img.MaxWidth = PreviewColumnUsefulWidth();
						Preview_img.MaxHeight = PreviewColumnUsefulHeight();
						// Natural size is used only when the bitmap is strictly smaller than the
						// area in both dimensions. For example, 200x200 in a 400x300 area stays
						// unscaled, while 600x200 is scaled uniformly to fit.
						Preview_img.Stretch = (bmp.Width < PreviewColumnUsefulWidth() && bmp.Height < PreviewColumnUsefulHeight() ? Stretch.None : Stretch.Uniform);
						Preview_img.Source = bmp;
					} else
						Error_txt.Text = rc.GetDescription() + "\n" + detailedInfo;
				} finally {
					IsEnabled = true;
					BusyIndicator.Visibility = Visibility.Hidden;
				}
			}
		}
		/// <returns><b>OK</b> - Temp image filepath returned in outFilepath<br/><b>otherwise</b> - fail</returns>
		public RC CreateBarcodeAsPngFile(out string outFilepath, out string errorDetails, Tp_BarcodeWatermark bw) {
			outFilepath = null;
			errorDetails = "";

			// Open(true) returning false yields InvalidParameter.
			if(!(tpc?.Open(true) != false))
				return RC.InvalidParameter;

			RC rc = RC.UndefinedError;
			try {
				outFilepath = LongPath.Combine(tpc.TempFolderPath, "Barcode.png");

				// If the rounded width is under 300, w and h are reset to 300x300. They are then
				// passed by ref, together with the requested size, to MakeProportionalSize; only
				// the width is tested.
				int w = (int)(bw.width + .5M), h = (int)(bw.height + .5M);
				if(w < 300) {
					w = 300;
					h = 300;
					MakeProportionalSize(ref w, ref h, (int)(bw.width + .5M), (int)(bw.height + .5M));
				}
				// The canvas is a plain white PNG; the barcode itself is added by the conversion
				// below.
				using(System.Drawing.Bitmap image = new System.Drawing.Bitmap(w, h)) {
					using(System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(image)) {
						g.Clear(System.Drawing.Color.White);
					}
					image.Save(outFilepath, ImageFormat.Png);
				}

				// The barcode settings are cloned from data, while bw supplies only the canvas
				// size. Page range, position, offsets, rotation and size percent are overridden so
				// the placement settings don't shape the preview.
				Tp_BarcodeWatermark bw2 = data.Clone();
				bw2.pageRange = "all";
				bw2.verPos = bw2.horPos = (Position)(-1);
				bw2.horOffset = bw2.verOffset = 0M;
				bw2.rotationAngle = 0;
				bw2.imageSizePercent = 100;

				IniFile ini = new IniFile();
				// The edit operation is written under a section named from the "EditOper_1_"
				// prefix and ProcId.AddBarcode.
				bw2.Set(ini, $"EditOper_1_{ProcId.AddBarcode}", "");

				// The processor's edit settings and existing-file mode are swapped in for this
				// call and restored right after ConvertFile returns.
				IniFile backupIni = tpc.EditOperSettings;
				tpc.EditOperSettings = ini;

				ExistingFileMode backupEfa = tpc.existingFileActions;
				tpc.existingFileActions = ExistingFileMode.Overwrite;

				// Output goes to the PNG's own folder; Overwrite lets it replace existing files
				// there.
				rc = tpc.ConvertFile(new FileSource(outFilepath), LongPath.GetDirectoryName(outFilepath), FileType.Png, out IniFile _);

				tpc.existingFileActions = backupEfa;
				tpc.EditOperSettings = backupIni;

				// On failure, the processor's memory log is read as XML. For each "R" element
				// whose value starts with the encoder exception prefix, the rest of the text is
				// appended to the details, and children are parsed when present. Parse errors are
				// swallowed, leaving the details empty.
				if(rc != RC.Ok) {
					try {
						using(MemoryStream ms = new MemoryStream(tpc.MemoryLogAsString().ToUtf8ByteArray())) {
							string detailedInfo = "";
							new RewindableXmlReader(ms) {
								OnRootNode = rxr => {
									if(rxr.Name == "R") {
										if(rxr.Value.StartsWith("CBarcoder::Encode() throws an exception:"))
											detailedInfo += rxr.Value.TrimStart("CBarcoder::Encode() throws an exception:", true, StringComparison.OrdinalIgnoreCase);
										if(rxr.HasChildren)
											rxr.ParseChildren();
									}
								}
							}.Parse();
							errorDetails = detailedInfo;
						}
					} catch { }
				}
				// The log is cleared after each attempt, so the next failure parses only its own
				// entries.
				tpc?.ClearMemoryLog();
			} catch {
				// Any exception, including from saving the canvas, maps to FileConvertingFailed.
				rc = RC.FileConvertingFailed;
			}
			return rc;
		}
	}
}
