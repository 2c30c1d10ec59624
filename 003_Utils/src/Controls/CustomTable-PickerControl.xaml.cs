/*
 * Edits a table of string rows in a WPF DataGrid inside a dialog picker and keeps a snapshot for
 * cancelling edits. The caller passes a Data object through userData, and Deserialize picks it up.
 * Serialize hands all writing to the Data.SetToIni callback. On the first Loaded, the handler
 * builds one templated column per column descriptor, places an "Add row" button in the parent's
 * button panel and fits the widths. UpdateData(Save) clones the data into _s_data, and Restore
 * rebinds the grid to a fresh clone of that snapshot. CustomDialogPickerComboBox2 lets a cell host
 * another picker dialog whose state travels as ini text in the cell string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TaskProcessor.Communicator;
using Utils.Localization;

namespace Utils.Controls
{
  public partial class CustomTable_PickerControl : CustomDialogPickerBase
  {
    #region Типы

    /// <summary>
    /// Describes one column. Width is a percentage of the grid width left after the grid's leading
    /// column, and -1 takes the remainder. extraData is read as a
    /// List&lt;Tuple&lt;string,int&gt;&gt; for ComboBox columns and as a Type for CustomDialog
    /// columns.
    /// </summary>
    public class TableColumnDescr
    {
      public string Header { get; set; }
      public int Width { get; set; } = 10;
      public Data.ColumnType type;
      public Tuple<string, object>[] additionalMacroList;
      public object extraData;
    }

    /// <summary>
    /// One row with one string per column, bound by index paths such as "Value[1]". If any row's
    /// count differs from the column count, the Loaded handler builds no columns.
    /// </summary>
    public class TableRow { public List<string> Value { get; set; } }

    public class Data
    {
      public enum ColumnType
      {
        TextBox,
        TextBoxWithMacros,
        TextBoxWithFile,
        ComboBox,
        CustomDialog
      }

      public List<TableColumnDescr> ColumnsDescr { get; set; } = new List<TableColumnDescr>();
      /// <summary>
      /// An ObservableCollection, so rows added by the "Add row" button appear in the grid without
      /// rebinding.
      /// </summary>
      public ObservableCollection<TableRow> Rows { get; set; } = new ObservableCollection<TableRow>();
      /// <summary>
      /// Serialize calls this with the data, the ini file and the section. The key name is not
      /// passed on.
      /// </summary>
      public Action<Data, IniFile, string> SetToIni;
      /// <summary>
      /// Title and TitleFontWeight are consulted only while there is at least one row.
      /// </summary>
      public Func<Data, string> Title;
      public Func<Data, FontWeight> TitleFontWeight;
      /// <summary>
      /// Maps a column index to the initial text of a new row's cell. When it is null, new cells
      /// start as empty strings.
      /// </summary>
      public Func<int, string> GetDefaultColumnValue;
      public Tp_Base tpObject;
      public PropertyItemList additionalSettings;
      public string helpText;
      /// <summary>
      /// Lower bound, in pixels, applied to the computed dialog width.
      /// </summary>
      public int? minWidth;
      /// <summary>
      /// When set, the resize grip is shown and every size change realigns the grid.
      /// </summary>
      public bool canDialogResize;

      /// <summary>
      /// The order of calls fixes each column's index, which is used in the "Value[i]" binding path
      /// and passed to GetDefaultColumnValue.
      /// </summary>
      public void AddColumn(ColumnType type, string headerText, int widthInPercents,
        Tuple<string, object>[] additionalMacroList = null, object extraData = null)
      {
        ColumnsDescr.Add(new TableColumnDescr
        {
          Header = headerText,
          Width = widthInPercents,
          type = type,
          additionalMacroList = additionalMacroList,
          extraData = extraData
        });
      }

      public void AddRow(List<string> values)
      {
        Rows.Add(new TableRow {Value = values});
      }

      /// <summary>
      /// The column list is a new list, but the descriptor objects, delegates and tpObject are
      /// shared. Each row gets its own copy of its value list, so editing cells in the clone leaves
      /// the original untouched.
      /// </summary>
      public Data Clone()
      {
        Data ret = new Data
        {
          ColumnsDescr = ColumnsDescr.ToList(),
          Rows = new ObservableCollection<TableRow>(),
          SetToIni = SetToIni,
          Title = Title,
          TitleFontWeight = TitleFontWeight,
          GetDefaultColumnValue = GetDefaultColumnValue,
          tpObject = tpObject,
          additionalSettings = additionalSettings?.Clone(),
          helpText = helpText,
          minWidth = minWidth,
          canDialogResize = canDialogResize,
        };

        // Guards against a null Rows collection as well as an empty one.
        if (!Rows.IsNullOrEmpty())
        {
          foreach (TableRow row in Rows)
            ret.Rows.Add(new TableRow {Value = row.Value.ToList()});
        }

        return ret;
      }
    }

    /// <summary>
    /// Picker combo hosted in a table cell. DlgData carries the nested dialog's state as ini text
    /// and is bound two-way to the cell string. DlgType receives the dialog's Type.
    /// </summary>
    public class CustomDialogPickerComboBox2 : CustomDialogPickerComboBox
    {
      #region Зависимости

      public static readonly DependencyProperty DlgDataProperty =
        DependencyProperty.Register("DlgData", typeof(string), typeof(CustomDialogPickerComboBox2),
          new UIPropertyMetadata(""));

      public string DlgData
      {
        get { return (string) GetValue(DlgDataProperty); }
        set { SetValue(DlgDataProperty, value); }
      }

      public static readonly DependencyProperty DlgTypeProperty =
        DependencyProperty.Register("DlgType", typeof(object), typeof(CustomDialogPickerComboBox2),
          new UIPropertyMetadata(DlgTypePropertyChangedCallback));

      public object DlgType
      {
        get { return GetValue(DlgTypeProperty); }
        set { SetValue(DlgTypeProperty, value); }
      }

      /// <summary>
      /// A Type value creates a new dialog through its parameterless constructor, and the hook maps
      /// Save to loading the dialog from DlgData and GetFromControls to writing it back. Any value
      /// that is not a Type leaves the current Dialog in place.
      /// </summary>
      private static void DlgTypePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
        CustomDialogPickerComboBox2 cdp = d as CustomDialogPickerComboBox2;
        if (cdp != null)
        {
          Type type = e.NewValue as Type;
          if (type != null)
          {
            cdp.Dialog = (CustomDialogPickerBase) Activator.CreateInstance(type);
            cdp.Dialog.BeforeUpdateData = ad =>
            {
              switch (ad)
              {
                case ActualData.Save:
                  cdp.GetData();
                  break;
                case ActualData.GetFromControls:
                  cdp.SetData();
                  break;
              }
              cdp.OnPropertyChanged(null);
            };
          }
        }
      }

      #endregion

      /// <summary>
      /// Parses DlgData and lets the dialog read section "S", key "N". If parsing yields null, the
      /// dialog keeps its current state.
      /// </summary>
      private void GetData()
      {
        IniFile ini = IniFile.FromString(DlgData);
        if (ini != null)
          Dialog?.Deserialize(ini, "S", "N");
      }

      /// <summary>
      /// Writes the dialog under the same "S"/"N" pair that GetData reads. SetCurrentValue keeps
      /// the two-way binding on DlgData alive, so the text flows back into the row's cell string.
      /// </summary>
      private void SetData()
      {
        IniFile ini = new IniFile();
        Dialog?.Serialize(ini, "S", "N");
        SetCurrentValue(DlgDataProperty, ini.ToString());
      }
    }

    /// <summary>
    /// Turns (text, value) pairs into combo items. Each value is stored as a string in Tag,
    /// matching the "Tag" SelectedValuePath. For example, ("Low", 1) shows "Low" and stores "1" in
    /// the cell.
    /// </summary>
    public class ComboBoxItemsDataSource
    {
      public ComboBoxItemsDataSource(List<Tuple<string, int>> sourceList)
      {
        this.sourceList = sourceList;
      }

      /// <summary>
      /// Each read builds fresh item elements rather than returning a shared list.
      /// </summary>
      public List<object> ComboItemsSource => CreateItemsList();

      private List<object> CreateItemsList()
      {
        List<object> lst = new List<object>();
        foreach (Tuple<string, int> strings in sourceList)
        {
          // The exact text "---" becomes a separator and its number is ignored.
          if (strings.Item1 == "---")
            lst.Add(new Separator());
          else
            lst.Add(new ComboBoxItem {Tag = strings.Item2.ToString(), Content = strings.Item1});
        }

        return lst;
      }

      private readonly List<Tuple<string, int>> sourceList;
    }

    #endregion

    public CustomTable_PickerControl()
    {
      parentMargin = new Thickness(2, 2, 2, 2);
      InitializeComponent();
    }

    /// <summary>
    /// True when data is null, Rows is null or there are no rows. It drives the title text, weight
    /// and gray color.
    /// </summary>
    private bool IsDataEmpty => data?.Rows.IsNullOrEmpty() ?? true;

    public override Tp_Base TpObj
    {
      get { return data?.tpObject; }
    }

    private Data data;
    /// <summary>
    /// Snapshot taken on Save and cloned again on every Restore.
    /// </summary>
    private Data _s_data;
    /// <summary>
    /// Loaded can fire more than once, so this flag keeps columns and the "Add row" button from
    /// being built twice. The handler sets it before the row check, so a mismatch is never retried.
    /// </summary>
    private bool controlCreated;

    /// <summary>
    /// Does nothing until Deserialize has supplied data.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      if (controlCreated || data == null)
        return;
      controlCreated = true;

      foreach (TableRow r in data.Rows)
      {
        if (data.ColumnsDescr.Count != r.Value.Count)
          return;
      }

      for (int i = 0; i < data.ColumnsDescr.Count; i++)
      {
        // The grid already holds one leading column before these are appended, so descriptor i
        // becomes grid column i + 1.
        DataGridTemplateColumn col = CreateEditableColumnWithContextMenu(data.ColumnsDescr[i],
          "Value[" + i + "]", GetContextMenu(i), data.ColumnsDescr[i].extraData);
        List_grd.Columns.Add(col);
      }

      List_grd.ItemsSource = data.Rows;

      //Добавление кнопки "Add row"
      DockPanel pnl = parent.CustomDialogPickerCombo.Template.FindName("Button_pnl", parent.CustomDialogPickerCombo) as DockPanel;
      // The button goes into the parent picker's "Button_pnl" panel, which is found by name in its
      // template rather than in this control.
      Button addRowButton = new Button
      {
        Content = T._("Add row"),
        Margin = new Thickness(8, 0, 8, 0),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Width = double.NaN, MinWidth = 75, Height = 24,
        Padding = new Thickness(8, 0, 8, 0),
      };

      // If the "Gray_Button" resource is missing, the button keeps its default style.
      Style st = Application.Current.TryFindResource("Gray_Button") as Style;
      if (st != null)
        addRowButton.Style = st;
      addRowButton.Click += AddNewRow_btn_Click;
      pnl.Children.Add(addRowButton);
      DockPanel.SetDock(addRowButton, Dock.Left);

      //Подгонка ширины под родителя
      RealignControlsWidth_OnShowPopup(false);

      //Работа с данными дополнительных настроек
      AdditionalSettings_pgrid.Visibility = 
        data.additionalSettings.IsNullOrEmpty()
        ? Visibility.Collapsed : Visibility.Visible;

      //Работа с данными подсказки
      if (StringExtensions.IsNullOrEmpty(data.helpText))
        HelpText_grd.Visibility = Visibility.Collapsed;

      //Вернем возможность растягивания по размеру, если она есть
      if (data.canDialogResize)
      {
        // Resizes call the realign with onResize true, which updates maximum widths but does not
        // redistribute the column percentages.
        SizeChanged += (s, i) => RealignControlsWidth_OnShowPopup(true);
        parent.ShowResizeGrip();
      }
    }

    /// <summary>
    /// Starts from the parent toggle's width. For example, with a toggle of 300 and an onResize
    /// ActualWidth of 350, w becomes 352, and a minWidth of 400 then raises it to 400. The method
    /// returns early until the control has a width and the parent, toggle and data exist.
    /// </summary>
    private void RealignControlsWidth_OnShowPopup(bool onResize)
    {
      //Окошко ещё не отображено
      if (ActualWidth <= 0 || parent == null || parent.toggle == null || data == null)
        return;

      double w = parent.toggle.ActualWidth;
      if (onResize && w < ActualWidth)
        w = ActualWidth + 2;

      if (data.minWidth.HasValue && (double?)data.minWidth > w)
        w = data.minWidth.Value;

      // Example: with w = 400 and a leading column of 40, wNow = 360. Descriptors of 30 and -1
      // then get 108 and the remaining 252. A -1 column takes wLeft, and later columns are still
      // sized from wNow.
      if (!onResize && List_grd.Columns.Count > 1)
      {
        List_grd.Width = w;
        double wNow = List_grd.Width - List_grd.Columns[0].ActualWidth;
        double wLeft = wNow;
        int i = 1;
        foreach (TableColumnDescr c in data.ColumnsDescr)
        {
          double v = c.Width * wNow / 100d;
          List_grd.Columns[i++].Width = (c.Width == -1 ? wLeft : v);
          wLeft -= v;
        }

        // The fixed grid width is cleared only at ContextIdle, after layout has applied the column
        // widths. The grid then sizes freely again while the columns keep their pixel widths.
        Dispatcher.BeginInvoke((Action) (() => { List_grd.ClearValue(WidthProperty); }), DispatcherPriority.ContextIdle);
      }

      List_grd.MaxWidth = w;

      // Help text is shown only when more than 80 pixels would remain, and it is capped at w minus
      // 80.
      if (w - 80 > 0 && !StringExtensions.IsNullOrEmpty(data.helpText))
      {
        HelpText_txt.MaxWidth = w - 80;
        HelpText_txt.Text = data.helpText;
        HelpText_txt.Visibility = Visibility.Visible;
      }

      // Same pattern as the grid: the width is fixed for the current layout pass and cleared when
      // idle.
      if (!data.additionalSettings.IsNullOrEmpty())
      {
        AdditionalSettings_pgrid.Width = w;

        Dispatcher.BeginInvoke((Action) (() =>
        {
          AdditionalSettings_pgrid.ClearValue(WidthProperty);
        }), DispatcherPriority.ContextIdle);
      }
    }

    /// <summary>
    /// Builds a new menu on every call with Cut, Copy and Paste. With full true, the column's
    /// macros follow a separator, and MenuItem_Click handles their clicks. columnIndex is a
    /// descriptor index, not a grid index.
    /// </summary>
    private ContextMenu GetContextMenu(int columnIndex, bool full = true)
    {
      ContextMenu ctxMenu = new ContextMenu();
      ctxMenu.Items.Add(new MenuItem { Header = T._("Cut"), Command = ApplicationCommands.Cut });
      ctxMenu.Items.Add(new MenuItem { Header = T._("Copy"), Command = ApplicationCommands.Copy });
      ctxMenu.Items.Add(new MenuItem { Header = T._("Paste"), Command = ApplicationCommands.Paste });

      if (!full)
        return ctxMenu;

      var additionalMacroList = data.ColumnsDescr[columnIndex].additionalMacroList;

      if (additionalMacroList != null)
      {
        ctxMenu.Items.Add(new Separator());
        ContextMenuMacrosHelper.AddMacrosToContextMenu(ctxMenu.Items, additionalMacroList, MenuItem_Click);
      }

      return ctxMenu;
    }

    /// <summary>
    /// Inserts the clicked macro, taken from the item's Tag, at the caret of the TextBox the menu
    /// was opened on, as an undoable edit. If any link in that chain is missing, it returns
    /// silently.
    /// </summary>
    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
      MenuItem item = sender as MenuItem;
      if (item == null)
        return;

      string macros = item.Tag as string;
      if (macros == null)
        return;

      ContextMenu contextMenu = item.FindLogicalAncestor(x => x is ContextMenu) as ContextMenu;
      if (contextMenu == null)
        return;

      TextBox textBox = contextMenu.PlacementTarget as TextBox;
      if (textBox == null)
        return;

      textBox.InsertTextAtCursorPosUndoable(macros);

      return;
    }

    /// <summary>
    /// Width 1 is only a starting value that RealignControlsWidth replaces. ComboBox and
    /// CustomDialog columns get only a CellTemplate, so their controls stay live outside edit mode.
    /// If their extraData is missing or of the wrong kind, the column is returned with a header and
    /// no template.
    /// </summary>
    public DataGridTemplateColumn CreateEditableColumnWithContextMenu(TableColumnDescr col, string bindingPath,
      ContextMenu editContextMenu, object extraData = null)
    {
      DataGridTemplateColumn ret = new DataGridTemplateColumn
      {
        Header = col.Header,
        Width = 1,
        CellStyle = Resources["DataGridCell_style"] as Style,
      };

      switch (col.type)
      {
        case Data.ColumnType.TextBox:

          FrameworkElementFactory textBlock = new FrameworkElementFactory(typeof(TextBlock));
          textBlock.SetBinding(TextBlock.TextProperty, new Binding(bindingPath));

          Style textBlockStyle = Resources["TextBlock_style"] as Style;
          textBlock.SetValue(StyleProperty, textBlockStyle);

          DataTemplate tbDt1 = new DataTemplate {VisualTree = textBlock};
          ret.CellTemplate = tbDt1;

          FrameworkElementFactory textBox = new FrameworkElementFactory(typeof(TextBox));
          // PropertyChanged pushes every keystroke straight into the row's value list.
          Binding tbBinding3 = new Binding(bindingPath) {UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged};
          textBox.SetBinding(TextBox.TextProperty, tbBinding3);
          textBox.SetValue(ContextMenuProperty, editContextMenu);
          // Registered with handledEventsToo true, so the menu swap still runs when the TextBox
          // has already handled the event.
          textBox.AddHandler(ContextMenuOpeningEvent,
            new ContextMenuEventHandler((sender, e) => TextBoxContextMenuOpening(sender, e)), true);

          Style textBoxStyle = Resources["TextBox_style"] as Style;
          textBox.SetValue(StyleProperty, textBoxStyle);

          DataTemplate tbDt2 = new DataTemplate {VisualTree = textBox};
          ret.CellEditingTemplate = tbDt2;
          break;

        case Data.ColumnType.TextBoxWithMacros:

          FrameworkElementFactory textBoxWithMacros = new FrameworkElementFactory(typeof(MacrosTextBox));
          textBoxWithMacros.SetBinding(TextBox.TextProperty, new Binding(bindingPath) {UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged});

          Style textBoxWithMacrosStyle = Resources["MacrosTextBox_style"] as Style;
          textBoxWithMacros.SetValue(StyleProperty, textBoxWithMacrosStyle);

          if (col.additionalMacroList != null)
            textBoxWithMacros.SetValue(MacrosTextBox.MacrosListProperty, col.additionalMacroList.ToList());

          DataTemplate tbWmDt1 = new DataTemplate {VisualTree = textBoxWithMacros};
          ret.CellTemplate = tbWmDt1;

          FrameworkElementFactory textBoxWithMacros2 = new FrameworkElementFactory(typeof(MacrosTextBox));
          Binding tbWmBinding2 = new Binding(bindingPath) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
          textBoxWithMacros2.SetBinding(TextBox.TextProperty, tbWmBinding2);

          if (col.additionalMacroList != null)
            textBoxWithMacros2.SetValue(MacrosTextBox.MacrosListProperty, col.additionalMacroList.ToList());

          Style textBoxWithMacros2Style = Resources["MacrosTextBox_style"] as Style;
          textBoxWithMacros2.SetValue(StyleProperty, textBoxWithMacros2Style);

          DataTemplate tbWmDt2 = new DataTemplate {VisualTree = textBoxWithMacros2};
          ret.CellEditingTemplate = tbWmDt2;
          break;

        case Data.ColumnType.TextBoxWithFile:

          FrameworkElementFactory textBoxWithFile = new FrameworkElementFactory(typeof(FileTextBox));
          textBoxWithFile.SetBinding(TextBox.TextProperty, new Binding(bindingPath) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

          Style textBoxWithFileStyle = Resources["FileTextBox_style"] as Style;
          textBoxWithFile.SetValue(StyleProperty, textBoxWithFileStyle);

          textBoxWithFile.SetValue(ContextMenuProperty, editContextMenu);

          // The first hook runs before the file dialog opens. The second runs after it closes and
          // then asks the parent to reopen its popup.
          textBoxWithFile.SetValue(FileTextBox.OnFileButtonClick_Hook1Property, (Action) (() => BeforeOpenModalDialog()));
          textBoxWithFile.SetValue(FileTextBox.OnFileButtonClick_Hook2Property, (Action<bool>) ((_) =>
          {
            AfterCloseModalDialog();
            parent.FastPopupOpen();
          }));
          textBoxWithFile.AddHandler(ContextMenuOpeningEvent,
            new ContextMenuEventHandler((sender, e) => TextBoxContextMenuOpening(sender, e)), true);

          DataTemplate tbWfDt1 = new DataTemplate {VisualTree = textBoxWithFile};
          ret.CellTemplate = tbWfDt1;

          FrameworkElementFactory textBoxWithFile2 = new FrameworkElementFactory(typeof(FileTextBox));
          Binding tbWfTbBinding = new Binding(bindingPath) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
          textBoxWithFile2.SetBinding(TextBox.TextProperty, tbWfTbBinding);
          textBoxWithFile2.SetValue(ContextMenuProperty, editContextMenu);
          textBoxWithFile2.SetValue(ContextMenuProperty, editContextMenu);
          textBoxWithFile2.AddHandler(ContextMenuOpeningEvent,
            new ContextMenuEventHandler((sender, e) => TextBoxContextMenuOpening(sender, e)), true);

          Style textBoxWithFileStyle2 = Resources["FileTextBox_style"] as Style;
          textBoxWithFile2.SetValue(StyleProperty, textBoxWithFileStyle2);

          DataTemplate tbWfDt2 = new DataTemplate {VisualTree = textBoxWithFile2};
          ret.CellEditingTemplate = tbWfDt2;

          break;

        case Data.ColumnType.ComboBox:

          var extraSourceList = extraData as List<Tuple<string, int>>;
          if (extraSourceList == null || extraSourceList.IsEmpty())
            break;

          FrameworkElementFactory combobox = new FrameworkElementFactory(typeof(ComboBox));
          Binding cbBinding = new Binding("ComboItemsSource") { Source = new ComboBoxItemsDataSource(extraSourceList) };

          combobox.SetValue(ItemsControl.ItemsSourceProperty, cbBinding);
          // SelectedValue is read from the item's Tag string, so the cell holds the pair's number
          // as text and selects the matching item by that text.
          combobox.SetValue(Selector.SelectedValuePathProperty, "Tag");
          combobox.SetBinding(Selector.SelectedValueProperty, new Binding(bindingPath) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        
          Style comboboxStyle = Resources["ComboBox_style"] as Style;
          if (comboboxStyle != null)
            combobox.SetValue(StyleProperty, comboboxStyle);

          DataTemplate cmDt = new DataTemplate { VisualTree = combobox };
          ret.CellTemplate = cmDt;
          break;

        case Data.ColumnType.CustomDialog:
        {
          Type type = extraData as Type;
          if (type == null)
            break;

          FrameworkElementFactory dlgPicker = new FrameworkElementFactory(typeof(CustomDialogPickerComboBox2));

          // Setting the Type triggers DlgTypePropertyChangedCallback, which creates the nested
          // dialog for each generated picker.
          dlgPicker.SetValue(CustomDialogPickerComboBox2.DlgTypeProperty, type);
          Binding binding = new Binding(bindingPath)
          {
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            Mode = BindingMode.TwoWay
          };

          // TwoWay lets SetData's update of DlgData reach the row's cell string.
          dlgPicker.SetBinding(CustomDialogPickerComboBox2.DlgDataProperty, binding);

          DataTemplate cdpDt = new DataTemplate { VisualTree = dlgPicker };
          ret.CellTemplate = cdpDt;
          break;
        }
      }

      return ret;
    }

    /// <summary>
    /// Cells in columns with macros keep the full menu assigned at creation. All other TextBoxes,
    /// including any not found inside a DataGridCell, get the basic clipboard menu.
    /// </summary>
    private void TextBoxContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
      TextBox tb = sender as TextBox;
      if (tb == null)
        return;

      DataGridCell cell = tb.FindVisualAncestor(x => x is DataGridCell) as DataGridCell;
      //При создании в xaml не прокатило
      if (cell != null)
      {
        // Subtracting 1 maps the grid column back to its descriptor because of the leading column.
        int colIdx = cell.Column.DisplayIndex - 1;
        if (colIdx < data.ColumnsDescr.Count && data.ColumnsDescr[colIdx].additionalMacroList != null)
          return;
      }

      // The index is ignored when full is false.
      tb.ContextMenu = GetContextMenu(0, false);
    }

    /// <summary>
    /// The ini content is not read. The table comes from userData, and any value that is not Data
    /// leaves the current table unchanged.
    /// </summary>
    public override void Deserialize(IniFile ini, string section, string name)
    {
      Data d = userData as Data;
      if (d != null)
        data = d;
    }

    /// <summary>
    /// Nothing is written unless the Data supplies SetToIni.
    /// </summary>
    public override void Serialize(IniFile ini, string section, string name)
    {
      data?.SetToIni?.Invoke(data, ini, section);
    }

    public override void UpdateData(ActualData ad)
    {
      switch (ad)
      {
        case ActualData.Save:
          // Cloned, so later edits to data do not change the snapshot.
          _s_data = data?.Clone();
          //сохранение результатов штатного функционала
          if (!data.additionalSettings.IsNullOrEmpty())
            AdditionalSettings_pgrid.FromList(data.additionalSettings);
          RealignControlsWidth_OnShowPopup(false);
          break;
        case ActualData.Restore:
          // The grid is detached first and then bound to the rows of a new clone. The snapshot
          // stays pristine for any later Restore.
          List_grd.ItemsSource = null;
          data = _s_data.Clone();
          List_grd.ItemsSource = data.Rows;
          break;
      }
    }

    /// <summary>
    /// Creates one cell per column, filled from GetDefaultColumnValue or with "".
    /// </summary>
    private void AddNewRow_btn_Click(object sender, RoutedEventArgs e)
    {
      if (data.Rows != null)
      {
        TableRow row = new TableRow
        {
          Value = new List<string>()
        };

        for (int i = 0; i < data.ColumnsDescr.Count; i++)
          row.Value.Add(data.GetDefaultColumnValue == null ? "" : data.GetDefaultColumnValue(i));

        data.Rows.Add(row);
      }
    }



    /// <summary>
    /// Moves keyboard focus back to the grid whenever a row container is unloaded.
    /// </summary>
    private void List_grd_UnloadingRow(object sender, DataGridRowEventArgs e)
    {
      List_grd.Focus();
    }

    #region Методы диалога

    /// <summary>
    /// For example, three rows with no Title callback give the localized "3 items". With no rows,
    /// the localized empty-list text is returned.
    /// </summary>
    public override string Title
    {
      get
      {
        if (!IsDataEmpty)
          return data?.Title?.Invoke(data) ?? string.Format(T._("{0} items"), data?.Rows.Count);
        else
          return T._("List is empty...");
      }
    }

    public override FontWeight TitleFontWeight
    {
      get
      {
        if (!IsDataEmpty)
          return data?.TitleFontWeight?.Invoke(data) ?? FontWeights.Normal;
        else
          return FontWeights.Normal;
      }
    }

    /// <summary>
    /// Gray marks an empty table. Otherwise it returns null.
    /// </summary>
    public override Brush TitleColor
    {
      get
      {
        return IsDataEmpty ? Brushes.Gray : null;
      }
    }

    #endregion
  }
}
