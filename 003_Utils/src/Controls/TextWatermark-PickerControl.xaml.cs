/*
 * A WPF picker control for editing a text watermark. Almost every public property reads or writes
 * one field of the shared `data` object, and `TpObj` hands that same instance out. On its first
 * `Loaded` event the control fills its combo boxes, may swap in a replacement macro tree, and can
 * list every installed font. Settings come in through `Deserialize`, from a `userData` pair or
 * from an ini section, and go out through `Serialize`. `UpdateData` snapshots, restores or pulls
 * control values, and macro menus are built lazily from `macroList` plus `AdditionalMacros`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Utils.Localization;
using TaskProcessor.Communicator;
using Measurement = Utils.Measurement;

namespace Utils.Controls
{
    /// <summary>
    /// Interaction logic for TextWatermark-PickerControl.xaml
    /// </summary>
    public partial class TextWatermark_PickerControl : CustomDialogPickerBase
    {
        /// <summary>
        /// Tree of menu entries as label/value pairs. A string value is the macro text inserted on
        /// click, and a nested array becomes a submenu; null entries sit between groups, and
        /// `ContextMenuMacrosHelper` decides how they are shown. The field is not readonly because
        /// the first `Loaded` may replace the whole tree through `CustomizableBehavior`.
        /// </summary>
        private Tuple<string, object>[] macroList = new []
        {
            new Tuple<string, object>(T._("Filename"), new []
            {
                new Tuple<string, object>(T._("Source file name"), "SrcFileName"),

                new Tuple<string, object>(T._("Regular expression of source file name"), new []
                {
                    new Tuple<string, object>(T._("Take digits from the beginning"), "SrcFileName(\"^(\\d+)\")"),
                    new Tuple<string, object>(T._("Take digits from the end"), "SrcFileName(\"(\\d+)$\")"),
                    new Tuple<string, object>(T._("Take any first 10 symbols", "Context: Any first 10 symbols"), "SrcFileName(\"^(.{1,10})\")"),
                    new Tuple<string, object>(T._("Take any symbols after dash", "Context: Any symbols after dash"), "SrcFileName(\"-(.*)\")"),
                    new Tuple<string, object>(T._("Cut \"quick brown fox\" from filename", "Context: Cut substring \"[custom text]\" https://en.wikipedia.org/wiki/The_quick_brown_fox_jumps_over_the_lazy_dog"), "SrcFileName(\"(.*)quick brown fox(.*)\")"),
                    new Tuple<string, object>(T._("Cut one character"), "SrcFileName(\"^.{1}(.*?)$\")")
                }),
                
                new Tuple<string, object>(T._("Source file extension"), "SrcFileExt"),
                new Tuple<string, object>(T._("Source file folder"), "SrcFileFolder"),
                new Tuple<string, object>(T._("Source file folder name"), "SrcFileFolderName"),
                new Tuple<string, object>(T._("Source file path"), "SrcFileFullpath"),
                new Tuple<string, object>(T._("Source file path, 1-st part"), "SrcFileFullpath(1)"),
                new Tuple<string, object>(T._("Source file path, 2-nd part"), "SrcFileFullpath(2)"),
                new Tuple<string, object>(T._("Source file path, 3-rd part"), "SrcFileFullpath(3)"),
                new Tuple<string, object>(T._("Source file type"), "SrcFileType"),
                null,
                new Tuple<string, object>(T._("Container name"), "ContainerName")
            }),

            new Tuple<string, object>(T._("File attributes"), new []
            {
                new Tuple<string, object>(T._("Source file date"), "SrcFileDate"),
                new Tuple<string, object>(T._("Source file time"), "SrcFileTime"),
                null,
                
                new Tuple<string, object>(T._("Source file author"), "Author"),
                new Tuple<string, object>(T._("Source file creator"), "Creator"),
                new Tuple<string, object>(T._("Source file custom text"), "CustomText")
            }),

            null,
            new Tuple<string, object>(T._("Source file pages"), "SrcFilePages"),
            new Tuple<string, object>(T._("Source file page number (numeric format)"), "SrcFilePageNo"),
            new Tuple<string, object>(T._("Source file page number (text format)"), "SrcFilePageNo(Words)"),
            null,
            
            new Tuple<string, object>(T._("User name"), "User"),
            new Tuple<string, object>(T._("Computer name"), "Computer"),
            null,

            new Tuple<string, object>(T._("Date/Time"), new []
            {
                new Tuple<string, object>(T._("Date (Full format)"), "Date*LocalDate*"),
                new Tuple<string, object>(T._("Year"), "Date(yyyy)"),
                new Tuple<string, object>(T._("Month"), "Date(MM)"),
                new Tuple<string, object>(T._("Day"), "Date(dd)"),
                null,
                
                new Tuple<string, object>(T._("Time (Full format)"), "Time*LocalTime*"),
                new Tuple<string, object>(T._("Hour"), "Time(HH)"),
                new Tuple<string, object>(T._("Minute"), "Time(mm)"),
                new Tuple<string, object>(T._("Second"), "Time(ss)"),
                new Tuple<string, object>(T._("Millisecond"), "Time(ms)"),
            }),
            null,

            new Tuple<string, object>(T._("Copies"), "Copies"),
            new Tuple<string, object>(T._("Copy"), "Copy"),
            null,

            new Tuple<string, object>(T._("Item number in the List"), "ListItemNo"),
            new Tuple<string, object>(T._("Items in the List"), "ListItems"),
        };

        /// <summary>
        /// Read only inside the first `Loaded` handler, so it must be set before the control is
        /// first loaded; a later change has no effect.
        /// </summary>
        public bool showExtendedListOfFonts = false;

        /// <summary>
        /// Live watermark settings behind all the wrapper properties below. `TpObj` returns this
        /// same instance, so callers of `TpObj` see every edit immediately.
        /// </summary>
        TaskProcessor.Communicator.Tp_TextWatermark data = new TaskProcessor.Communicator.Tp_TextWatermark();

        /// <summary>
        /// Snapshot taken by `UpdateData(Save)` and copied back into `data` by
        /// `UpdateData(Restore)`.
        /// </summary>
        TaskProcessor.Communicator.Tp_TextWatermark _s_data = new TaskProcessor.Communicator.Tp_TextWatermark();

        public static readonly DependencyProperty AdditionalMacrosProperty =
            DependencyProperty.Register("AdditionalMacros",
                typeof(List<Tuple<string, object>>),
                typeof(TextWatermark_PickerControl),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Appended after `macroList` only when a macro menu is first built. Entries changed after
        /// that are not shown in a menu that already exists.
        /// </summary>
        public List<Tuple<string, object>> AdditionalMacros
        {
            get { return (List<Tuple<string, object>>)GetValue(AdditionalMacrosProperty); }
            set { SetValue(AdditionalMacrosProperty, value); }
        }
        
        public static readonly DependencyProperty DefaultWatermarkProperty =
            DependencyProperty.Register("DefaultWatermark",
                typeof(TaskProcessor.Communicator.Tp_TextWatermark),
                typeof(TextWatermark_PickerControl),
                new UIPropertyMetadata(null));
        
        /// <summary>
        /// The watermark template text, which is also what `Title` returns.
        /// </summary>
        public string Text 
        { 
            get { return data.template; } 
            set { data.template = value; }
        }

        public string Family 
        { 
            get { return data.font.family; } 
            set { data.font.family = value; } 
        }
        
        public decimal Size 
        { 
            get { return data.font.size; } 
            set { data.font.size = value; } 
        }
        
        public Measurement.Unit SizeUnit 
        { 
            get { return data.font.sizeUnit; } 
            set { data.font.sizeUnit = value; } 
        }
        
        /// <summary>
        /// Writes go through `SetBold` rather than a plain field, and reads use `IsBold`.
        /// </summary>
        public bool Bold 
        { 
            get { return data.font.IsBold; } 
            set { data.font.SetBold(value); } 
        } 
        
        public bool Italic 
        { 
            get { return data.font.italic; } 
            set { data.font.italic = value; } 
        } 
        
        public bool Underline 
        { 
            get { return data.font.underline; } 
            set { data.font.underline = value; } 
        }

        /// <summary>
        /// Colors are stored in `data` as uint values and converted with `ToColor`/`ToUint` on
        /// every get and set.
        /// </summary>
        public System.Windows.Media.Color TextColor 
        { 
            get { return data.font.color.ToColor(); } 
            set { data.font.color = value.ToUint(); } 
        }
        
        public System.Windows.Media.Color BackgroundColor 
        { 
            get { return data.backgroundColor.ToColor(); } 
            set { data.backgroundColor = value.ToUint(); } 
        }
        
        /// <summary>
        /// Uses the default watermark's background color, or the default from a freshly built
        /// `Tp_TextWatermark` when no `DefaultWatermark` is set.
        /// </summary>
        public System.Windows.Media.Color DefaultBackgroundColor
        { 
            get
            {
                return (DefaultWatermark?.DefBackgroundColor ?? new TaskProcessor.Communicator.Tp_TextWatermark().DefBackgroundColor).ToColor();
            }
        }

        public Position AlignX
        {
            get { return data.horPos; }
            set { data.horPos = value; }
        }
        
        public Position AlignY
        {
            get { return data.verPos; }
            set { data.verPos = value; }
        }
        
        public decimal OffsetX
        {
            get { return data.horOffset; }
            set { data.horOffset = value; }
        }
        
        public decimal OffsetY
        {
            get { return data.verOffset; }
            set { data.verOffset = value; }
        }
        
        public Measurement.Unit Unit
        {
            get { return data.units; }
            set { data.units = value; }
        }
        
        public bool ZOrderForeground
        {
            get { return data.zOrderForeground; }
            set { data.zOrderForeground = value; }
        }
        
        /// <summary>
        /// Not stored in `data`. `SetAllPages` derives it from `pageRange`, and
        /// `UpdateData(GetFromControls)` turns it back into `PageRange = "all"`.
        /// </summary>
        public bool AllPages { get; set; }

        public string PageRange 
        { 
            get { return data.pageRange; } 
            set { data.pageRange = value; } 
        }

        public Utils.PageRangeSelection PageRangeSelection 
        { 
            get { return data.pageRangeSelection; } 
            set { data.pageRangeSelection = value; } 
        }

        public bool IgnoreHardMarginsOnPage 
        { 
            get { return data.ignoreHardMarginsOnPage; } 
            set { data.ignoreHardMarginsOnPage = value; } 
        }

        public TaskProcessor.Communicator.Tp_Margins Margins 
        { 
            get { return data.margins; } 
            set { data.margins = value; }
        }
        
        public bool TextWrap
        {
            get { return data.textWrap; }
            set { data.textWrap = value; }
        }
        
        public int RotationAngle
        {
            get { return data.rotationAngle; }
            set { data.rotationAngle = value; }
        }
        
        public bool ForPrinting
        {
            get { return data.forPrinting; }
            set { data.forPrinting = value; }
        }
        
        public TaskProcessor.Communicator.Tp_TextWatermark DefaultWatermark
        {
            get { return (TaskProcessor.Communicator.Tp_TextWatermark)GetValue(DefaultWatermarkProperty); }
            set { SetValue(DefaultWatermarkProperty, value); }
        }
        
        /// <summary>
        /// Format string for the offset spinners; it is recomputed on first load and whenever the
        /// unit combo changes.
        /// </summary>
        public static readonly DependencyProperty UnitFrmStrProperty =
            DependencyProperty.Register("UnitFrmStr", typeof(string), typeof(TextWatermark_PickerControl), new UIPropertyMetadata(""));

        public string UnitFrmStr
        {
            get { return (string)GetValue(UnitFrmStrProperty); }
            set { SetValue(UnitFrmStrProperty, value); }
        }
        
        /// <summary>
        /// Maps the offset unit (`data.units`, not the font `SizeUnit`) to a format pattern. For
        /// example, Millimeter gives "{0} mm", so an offset of 5 shows as "5 mm". Point_100i gives
        /// a bare number, and any unit not listed, such as Point_72i, returns an empty string.
        /// </summary>
        private string GetUnitFrmStr()
        {
            switch (Unit)
            {
                case Measurement.Unit.Percent:
                    return "{0}%";

                case Measurement.Unit.Point_100i:
                    return "{0}";

                case Measurement.Unit.Millimeter:
                    return "{0} mm";
                
                case Measurement.Unit.Centimeter:
                    return "{0} cm";

                case Measurement.Unit.Inch:
                    return "{0}\"";

                default:
                    return "";
            }
        }

        public override TaskProcessor.Communicator.Tp_Base TpObj
        {
            get
            {
                return data;
            }
        }

        /// <summary>
        /// `Loaded` can fire again when the control re-enters the visual tree. This flag keeps the
        /// one-time setup from adding duplicate combo items.
        /// </summary>
        bool firstLoad = true;
        public TextWatermark_PickerControl()
        {
            InitializeComponent();
        }

        private void TextWatermark_Loaded(object sender, RoutedEventArgs e)
        {
            if (firstLoad)
            {
                firstLoad = false;

                LocalizedEnums.GetNamesOf_HorizontalPosition_T().ForEach(x => AlignX_cbx.Items.Add(new ComboBoxItem() { Content = x.Item1, Tag = x.Item2 }));
                LocalizedEnums.GetNamesOf_VerticalPosition_T().ForEach(x => AlignY_cbx.Items.Add(new ComboBoxItem() { Content = x.Item1, Tag = x.Item2 }));

                // The font size unit can only be points (1/72 inch) or a percent of document
                // height.
                SizeUnit_cbx.Items.Add(new ComboBoxItem() { Content = T._("Points", "typography:  1/72 of an inch"), Tag = Measurement.Unit.Point_72i });
                SizeUnit_cbx.Items.Add(new ComboBoxItem() { Content = T._("Percent of document height"), Tag = Measurement.Unit.Percent });

                ZOrder_cbx.Items.Add(new ComboBoxItem() { Content = T._("In the foreground"), Tag = true });
                ZOrder_cbx.Items.Add(new ComboBoxItem() { Content = T._("In the background"), Tag = false });

                PageRangeSelection_cbx.Items.Add(new ComboBoxItem() { Content = T._("All"), Tag = Utils.PageRangeSelection.All });
                PageRangeSelection_cbx.Items.Add(new ComboBoxItem() { Content = T._("Even"), Tag = Utils.PageRangeSelection.Even });
                PageRangeSelection_cbx.Items.Add(new ComboBoxItem() { Content = T._("Odd"), Tag = Utils.PageRangeSelection.Odd });

                // The offset unit list has no Point_100i entry, although `GetUnitFrmStr` formats
                // that unit.
                new List<Tuple<Measurement.Unit, string>>
                {
                    new Tuple<Measurement.Unit, string>(Measurement.Unit.Percent, T._("Percent of document width/height", "Context: Measurement unit")),
                    new Tuple<Measurement.Unit, string>(Measurement.Unit.Millimeter, T._("Millimeter", "Context: Measurement unit")),
                    new Tuple<Measurement.Unit, string>(Measurement.Unit.Centimeter, T._("Centimeter", "Context: Measurement unit")),
                    new Tuple<Measurement.Unit, string>(Measurement.Unit.Inch, T._("Inch", "Context: Measurement unit")),
                }.ForEach(x => Unit_cbx.Items.Add(new ComboBoxItem() { Content = x.Item2, Tag = x.Item1 }));

                // Computed after the combos are filled, using the unit already loaded into `data`.
                UnitFrmStr = GetUnitFrmStr();

                object outValue;
                // The hook replaces `macroList` only when it returns true and hands back a
                // `Tuple<string, object>[]`. With no handler, the null result does not equal true,
                // and the built-in tree is kept.
                if (CustomizableBehavior?.Invoke(this, "UpdateMacroList", null, out outValue) == true)
                {
                    var newMacroList = outValue as Tuple<string, object>[];
                    if (newMacroList != null)
                    {
                        macroList = newMacroList;
                    }
                }

                AxisGridXY_cntl.UpdateThumbPosition();
                
                // Replaces the font combo's contents with every installed family reported by
                // System.Drawing. `ItemsSource` is cleared first because WPF does not allow
                // `Items` to be modified while `ItemsSource` is set.
                if (showExtendedListOfFonts)
                {
                    string fontname = Family;
                    int ind = -1;
                    Font_cbx.ItemsSource = null;
                    Font_cbx.Items.Clear();
                    System.Drawing.Text.InstalledFontCollection installedFontCollection = new System.Drawing.Text.InstalledFontCollection();
                    System.Drawing.FontFamily[] fontFamilies = installedFontCollection.Families;
                    for (int i = 0; i < fontFamilies.Length; ++i)
                    {
                        System.Drawing.FontFamily f = fontFamilies[i];
                        System.Windows.Media.FontFamily fc = new System.Windows.Media.FontFamily(f.Name);
                        Font_cbx.Items.Add(fc);
                        // Selects the first family whose name contains the current `Family`,
                        // ignoring case. Index `i` matches the combo index because items are added
                        // in the same order. For example, "Arial" would select "Arial Black" if
                        // that family is listed first. If nothing matches, the selection is left
                        // as it was.
                        if (ind == -1 && fc.Source.Contains(fontname, StringComparison.InvariantCultureIgnoreCase))
                        {
                            ind = i;
                        }
                    }
                    if (ind != -1)
                    {
                        Font_cbx.SelectedIndex = ind;
                    }
                }
            }

        }

        /// <summary>
        /// A `userData` pair takes priority. Its first item is copied into `data` and its second
        /// becomes `DefaultWatermark`. Otherwise the ini section is read with an empty key prefix,
        /// and `name` is not used. With neither source, `data` keeps its current values.
        /// `SetAllPages` then normalizes the page range.
        /// </summary>
        public override void Deserialize(Utils.IniFile ini, string section, string name)
        {
            if (userData is Pair<Tp_TextWatermark, Tp_TextWatermark> objs)
            {
                data.Assign(objs.Item1);
                DefaultWatermark = objs.Item2;
            }
            else if (ini != null)
            {
                data.Get(ini, section, "");
            }
            SetAllPages();
        }

        /// <summary>
        /// An empty or whitespace page range is written as "all". This also changes `data` in
        /// memory, which keeps "all" until `SetAllPages` runs again.
        /// </summary>
        public override void Serialize(Utils.IniFile ini, string section, string name)
        {
            if (String.IsNullOrWhiteSpace(data.pageRange))
            {
                data.pageRange = "all";
            }
            data.Set(ini, section, "");
        }
        
        /// <summary>
        /// Converts the stored "all" marker back to an empty in-memory range. For example, "all"
        /// becomes "" and sets `AllPages` to true, while "1-3" is kept and sets `AllPages` to
        /// false.
        /// </summary>
        private void SetAllPages()
        {
            if (data.pageRange == "all")
            {
                data.pageRange = "";
            }
            AllPages = data.pageRange.IsNullOrEmpty();
        }

        /// <summary>
        /// Save snapshots and refreshes the editors, Restore rolls back to that snapshot, and
        /// GetFromControls copies values the bindings do not write directly into `data`.
        /// </summary>
        public override void UpdateData(CustomDialogPickerBase.ActualData ad)
        {
            switch (ad)
            {
                case CustomDialogPickerBase.ActualData.Save:
                    // The snapshot is taken before `SetAllPages`, so it keeps an "all" range as
                    // "all", and a later Restore brings that form back.
                    _s_data.Assign(data);
                    SetAllPages();
                    ForeColor_cpk.Get_Colors_PickerControl().RefreshTitle();
                    BackColor_cpk.Get_Colors_PickerControl().RefreshTitle();
                    Margins_cpk.RefreshData(Margins);
                    // A null property name tells bindings that every property changed, so all
                    // bound controls re-read `data`.
                    OnPropertyChanged(null);
                    break;

                case CustomDialogPickerBase.ActualData.Restore:
                    // Only the data is rolled back; the pickers and margin editor are not
                    // refreshed here.
                    data.Assign(_s_data);
                    break;

                case CustomDialogPickerBase.ActualData.GetFromControls:
                    if (AllPages)
                    {
                        PageRange = "all";
                    }
                    else
                    {
                        // The edit text is trimmed, and blank text means all pages. For example, "
                        // 2-5 " is stored as "2-5".
                        PageRange = PageRange_edt.Text.Trim().IsEmpty() ? "all" : PageRange_edt.Text.Trim();
                    }
                    Margins = Margins_cpk.Data;
                    break;
            }
        }
        
        public static readonly DependencyProperty CustomizableBehaviorProperty = DependencyProperty.Register(
            "CustomizableBehavior", typeof(ItemBase.CustomizableBehaviorEventHandler), typeof(TextWatermark_PickerControl), new PropertyMetadata());

        public ItemBase.CustomizableBehaviorEventHandler CustomizableBehavior
        {
            get
            {
                return (ItemBase.CustomizableBehaviorEventHandler)GetValue(CustomizableBehaviorProperty);
            }
            set
            {
                SetValue(CustomizableBehaviorProperty, value);
            }
        }
        
        /// <summary>
        /// Offsets keep their numeric values. The spinners are forced to redraw so the new unit
        /// suffix from `UnitFrmStr` appears.
        /// </summary>
        private void Unit_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UnitFrmStr = GetUnitFrmStr();
            OffsetX_spn.ForceRefreshValue();
            OffsetY_spn.ForceRefreshValue();
        }
        
        /// <summary>
        /// A count of exactly four items marks the editor's menu before "Add macros" is appended.
        /// After the append the count is five, so the submenu is added only once per menu.
        /// </summary>
        private void NameTemplate_edt_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var nameTemplate_edt = sender as RichTextBoxWithMacros;

            if (nameTemplate_edt != null && nameTemplate_edt.ContextMenu.Items.Count == 4)
            {
                MenuItem macrosMenu = new MenuItem() { Header = T._("Add macros") };
                nameTemplate_edt.ContextMenu.Items.Add(macrosMenu);

                ContextMenuMacrosHelper.AddMacrosToContextMenu(macrosMenu.Items, macroList, OnMenuItemClick);

                if (!AdditionalMacros.IsNullOrEmpty())
                {
                    ContextMenuMacrosHelper.AddMacrosToContextMenu(macrosMenu.Items, AdditionalMacros.ToArray(), OnMenuItemClick);
                }
            }
        }

        /// <summary>
        /// The button's context menu is filled on the first click only, when it has no items.
        /// </summary>
        private void MacrosMenu_btn_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null && !btn.ContextMenu.IsOpen)
            {
                if (btn.ContextMenu.Items.Count == 0)
                {
                    ContextMenuMacrosHelper.AddMacrosToContextMenu(btn.ContextMenu.Items, macroList, OnMenuItemClick);

                    if (!AdditionalMacros.IsNullOrEmpty())
                    {
                        ContextMenuMacrosHelper.AddMacrosToContextMenu(btn.ContextMenu.Items, AdditionalMacros.ToArray(), OnMenuItemClick);
                    }
                }

                e.Handled = true;

                // Feeds a synthetic right mouse-up to the button, so its context menu opens as it
                // would on a real right-click. The click is marked handled first.
                var mbeArgs = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Right)
                {
                    RoutedEvent = Mouse.MouseUpEvent,
                    Source = sender
                };
                InputManager.Current.ProcessInput(mbeArgs);
            }
        }
        
        /// <summary>
        /// Only items whose `Tag` is a string insert text. Items without a string tag, such as
        /// submenu headers, do nothing. The macro text passes through `ReplaceToLocalPattern`
        /// before it is placed at the selection or caret.
        /// </summary>
        private void OnMenuItemClick(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                var macro = menuItem.Tag as string;
                if (macro != null)
                {
                    RichText_edt.InsertMacroAtSelectionOrCaretPosition(macro.ReplaceToLocalPattern());
                }
            }
        }

        public override string Title
        {
            get
            {
                return data.template;
            }
        }

        /// <summary>
        /// True when there is no `DefaultWatermark` or it equals `data`. With a null default, the
        /// `?.` result is null, which is not equal to false, so the test passes.
        /// </summary>
        public override bool IsDefault
        {
            get
            {
                return DefaultWatermark?.Equals(data) != false;
            }
        }
    }
}
