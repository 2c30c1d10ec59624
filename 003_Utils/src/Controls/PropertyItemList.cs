/*
 * Builds and edits an ordered list of property-grid items, each tagged with a group name, an ini
 * section and a key name, and in most cases a display name. Each Add method creates a typed item
 * from raw values plus an optional default and appends it to the end of the list. Most of them
 * return the item so the caller can adjust it further. The picker variants all go through
 * AddCustomDialogPicker, which hands the item to its CustomDialogData for initialisation.
 * Begin_SubGroup and End_SubGroup share three fields and must be called as a pair around a run of
 * Add calls. FromIniFile works in the opposite direction, turning the keys of an existing ini file
 * into items, and the lookup, replace, move and remove helpers find items by section and name or
 * by group name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Controls;
using System.Windows.Markup;

namespace Utils.Controls;

/// <summary>
/// A List of ItemBase, so the order in which items are added is the order in which they are kept;
/// the extra methods append, look up, reorder or remove entries.
/// </summary>
public class PropertyItemList : List<ItemBase>
{

    /// <summary>
    /// Each entry of the new list is whatever item.Clone() returns, not the original object; the
    /// sub-group bookkeeping fields are not carried over and start fresh in the copy.
    /// </summary>
    public PropertyItemList Clone()
    {
        PropertyItemList newItemList = new PropertyItemList();
        foreach (ItemBase item in this)
        {
            newItemList.Add(item.Clone());
        }
        return newItemList;
    }


    /// <summary>
    /// Appends a visual divider row with empty Section and Name, so lookups by section and name
    /// such as TryGetItem match it only when asked for two empty strings.
    /// </summary>
    public void AddSeparator(string groupName)
    {
        Add(new SeparatorItem()
        {
            GroupName = groupName,
            Section = "",
            Name = "",
            DisplayName = "---",
        });
    }


    /// <summary>
    /// The value goes into Condition; a null defaultValue means the item has no default.
    /// </summary>
    public BoolItem AddBool(
        string groupName,
        string section,
        string name,
        string displayName,
        bool value,
        bool? defaultValue = null
        )
    {
        BoolItem bl = new BoolItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Condition = value,
            DefaultValue = defaultValue,
        };

        Add(bl);

        return bl;
    }


    /// <summary>
    /// Despite the name, the value is a decimal and is stored in a DecimalItem.
    /// </summary>
    public DecimalItem AddFloat(
        string groupName,
        string section,
        string name,
        string displayName,
        decimal value,
        decimal? defaultValue = null
        )
    {
        DecimalItem df = new DecimalItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Value = value,
            DefaultValue = defaultValue,
        };

        Add(df);

        return df;
    }


    /// <summary>
    /// The int value and default are widened into a LongItem; the null check on defaultValue passes
    /// null through unchanged.
    /// </summary>
    public LongItem AddInt(
        string groupName,
        string section,
        string name,
        string displayName,
        int value,
        int? defaultValue = null
        )
    {
        LongItem li = new LongItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Value = value,
            DefaultValue = defaultValue == null ? null : defaultValue,
        };

        Add(li);

        return li;
    }


    /// <summary>
    /// Unsigned counterpart of AddInt, widened into the same LongItem type, but the created item is
    /// not returned.
    /// </summary>
    public void AddUInt(
        string groupName,
        string section,
        string name,
        string displayName,
        uint value,
        uint? defaultValue = null
        )
    {
        LongItem li = new LongItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Value = value,
            DefaultValue = defaultValue == null ? null : defaultValue,
        };

        Add(li);
    }


    /// <summary>
    /// The value goes into Text; defaultValue may be null.
    /// </summary>
    public StringItem AddString(
        string groupName,
        string section,
        string name,
        string displayName,
        string value,
        string defaultValue = null
        )
    {
        StringItem si = new StringItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Text = value,
            DefaultValue = defaultValue,
        };

        Add(si);
        return si;
    }


    /// <summary>
    /// Builds a non-integer spin box limited to min..max that moves in increments of step; a null
    /// format becomes "{0}", which shows the bare value.
    /// </summary>
    public UpDownItem AddFloatUpDown(
        string groupName,
        string section,
        string name,
        string displayName,
        decimal value,
        decimal? defValue,
        decimal min,
        decimal max,
        decimal step,
        string format = null
        )
    {
        UpDownItem ui = new UpDownItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,

            Integer = false,
            Value = value,
            DefaultValue = defValue == null ? null : (decimal?)defValue,
            Min = min,
            Max = max,
            Step = step,
            Format = format == null ? "{0}" : format
        };

        Add(ui);
        return ui;
    }


    /// <summary>
    /// Integer counterpart of AddFloatUpDown: the item is flagged Integer and the long arguments go
    /// into the same UpDownItem, with the default cast to decimal?.
    /// </summary>
    public UpDownItem AddLongUpDown(
        string groupName,
        string section,
        string name,
        string displayName,
        long value,
        long? defValue,
        long min,
        long max,
        long step,
        string format = null
        )
    {
        UpDownItem ui = new UpDownItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,

            Integer = true,
            Value = value,
            DefaultValue = defValue == null ? null : (decimal?)defValue,
            Min = min,
            Max = max,
            Step = step,
            Format = format == null ? "{0}" : format
        };

        Add(ui);
        return ui;
    }


    /// <summary>
    /// Fills ListNames with each enum member's name and ListValues with its numeric value as text,
    /// at matching indexes, and selects by name. Example: for an enum {Off = 0, On = 1} with
    /// selectedValue On, the lists become ["Off","On"] and ["0","1"] and SelectedText is "On". A
    /// null defaultValue gives an empty DefaultText rather than null.
    /// </summary>
    public ListTextItem AddEnum<T>(
        string groupName,
        string section,
        string name,
        string displayName,
        T selectedValue,
        T? defaultValue,
        List<T> values = null
        ) where T : struct, Enum
    {
        ListTextItem li = new ListTextItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Format = "int",
            SelectedText = selectedValue.ToString(),
            DefaultText = defaultValue == null ? "" : defaultValue.ToString(),
        };

        // When values is given, only those members are listed, in the given order; otherwise every
        // member returned by Enum.GetValues is listed.
        if (values != null)
        {
            foreach (T value in values)
            {
                li.ListNames.Add(value.ToString());
                // Unboxing through object to int succeeds only when the enum's underlying type is
                // int; other underlying types throw InvalidCastException here.
                li.ListValues.Add(((int)(object)value).ToString());
            }
        }
        else
        {
            foreach (T value in Enum.GetValues(typeof(T)))
            {
                li.ListNames.Add(value.ToString());
                li.ListValues.Add(((int)(object)value).ToString());
            }
        }
        Add(li);
        return li;
    }


    /// <summary>
    /// Builds a multi-select list keyed by display text: ListText maps each choice's text (Item2)
    /// to its id (Item1). ListSelectedText and ListDefaultSelectedText hold the subsets whose ids
    /// appear in selectedItems and defaultSelectedItems. Two choices with the same text share one
    /// key, so the later one wins.
    /// </summary>
    public ListTextMultiSelectItem AddListBoxMultiSelect(
        string groupName,
        string section,
        string name,
        string displayName,
        in List<int> selectedItems,
        in List<int> defaultSelectedItems,
        in List<Tuple<int, string>> choices,
        bool sort = false)
    {
        ListTextMultiSelectItem li = new ListTextMultiSelectItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Format = "int",

            ListText = new Dictionary<string, object>(),
            ListSelectedText = new Dictionary<string, object>(),
        };


        // With sort set, the choices are ordered by their text before insertion, so the
        // dictionaries are filled in alphabetical order; otherwise the caller's order is kept.
        foreach (var item in sort ? choices.OrderBy(x => x.Item2).ToList() : choices)
        {
            li.ListText[item.Item2] = item.Item1;

            // Example: choices (1,"Red") and (2,"Blue") with selectedItems [2] give ListText
            // {Red:1, Blue:2} and ListSelectedText {Blue:2}; ids in selectedItems that match no
            // choice are ignored.
            if (selectedItems.Contains(item.Item1))
                li.ListSelectedText[item.Item2] = item.Item1;

            if (defaultSelectedItems != null)
            {
                // The default dictionary is created only when defaults were passed and at least
                // one choice exists; otherwise it stays null.
                li.ListDefaultSelectedText ??= new Dictionary<string, object>();

                if (defaultSelectedItems.Contains(item.Item1))
                    li.ListDefaultSelectedText[item.Item2] = item.Item1;
            }
        }

        Add(li);
        return li;
    }


    /// <summary>
    /// Enum version of the multi-select, keyed by member names from ToString. Unlike
    /// AddListBoxMultiSelect, the selected and default entries are copied as given, without being
    /// checked against choices.
    /// </summary>
    public ListTextMultiSelectItem AddEnumMultiSelect<T>(
        string groupName,
        string section,
        string name,
        string displayName,
        in List<T> selectedItems,
        in List<T> defaultSelectedItems,
        in List<T> choices,
        string format = null,
        bool sort = false
        ) where T : Enum
    {
        ListTextMultiSelectItem ms = new ListTextMultiSelectItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Format = format, 

            ListText = new Dictionary<string, object>(),
            ListSelectedText = new Dictionary<string, object>(),
        };

        if (sort)
        {
            // Sorting a typed list orders the enum values by their underlying numeric value, not
            // by name.
            selectedItems.OrderBy(x => x).ToList().ForEach(e => ms.ListSelectedText[e.ToString()] = e);
            // Without choices, every member name of T is listed in alphabetical order and the
            // stored value is the name string rather than the enum value, so this branch can order
            // and type the same members differently from the typed branch.
            if (choices != null)
                choices.OrderBy(x => x).ToList().ForEach(e => ms.ListText[e.ToString()] = e);
            else
                Enum.GetNames(typeof(T)).OrderBy(x => x).ToList().ForEach(e => ms.ListText[e] = e);
        }
        else
        {
            selectedItems.ForEach(e => ms.ListSelectedText[e.ToString()] = e);
            if (choices != null)
                choices.ForEach(e => ms.ListText[e.ToString()] = e);
            else
                Enum.GetNames(typeof(T)).ToList().ForEach(e => ms.ListText[e.ToString()] = e);
        }

        // The default dictionary exists only when defaultSelectedItems is non-null, and it is
        // never sorted.
        if (defaultSelectedItems != null)
        {
            ms.ListDefaultSelectedText = new Dictionary<string, object>();
            defaultSelectedItems.ForEach(e => ms.ListDefaultSelectedText[e.ToString()] = e);
        }

        Add(ms);
        return ms;
    }


    /// <summary>
    /// Builds the list through the int AddListBox, which already appends the item. It then makes
    /// the combo editable and seeds its text with the raw selected number as text, not the matching
    /// display name.
    /// </summary>
    public ListTextItem AddEditableComboBox(
        string groupName,
        string section,
        string name,
        string displayName,
        int selectedValue,
        int? defaultValue,
        List<Tuple<string, int>> choices
        )
    {
        ListTextItem li = AddListBox(groupName, section, name, displayName, selectedValue, defaultValue, choices);
        li.IsEditable = true;
        li.ComboText = selectedValue.ToString();
        return li;
    }


    /// <summary>
    /// String counterpart of the editable combo box; the item is already in the list when
    /// AddListBox returns, so only the editing fields are set here.
    /// </summary>
    public ListTextItem AddEditableComboBox(
        string groupName,
        string section,
        string name,
        string displayName,
        string selectedValue,
        string defaultValue,
        List<Tuple<string, string>> choices
        )
    {
        ListTextItem li = AddListBox(groupName, section, name, displayName, selectedValue, defaultValue, choices);
        li.IsEditable = true;
        li.ComboText = selectedValue.ToString();
        return li;
    }


    /// <summary>
    /// Builds a single-select list whose ListNames and ListValues stay index-aligned. Every choice
    /// adds one entry to each list, separators included, so a position in one list corresponds to
    /// the same position in the other. A null defaultValue leaves DefaultText null.
    /// </summary>
    public ListTextItem AddListBox(
        string groupName,
        string section,
        string name,
        string displayName,
        int selectedValue,
        int? defaultValue,
        List<Tuple<string, int>> choices
        )
    {
        ListTextItem li = new ListTextItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Format = "int",
            SelectedText = selectedValue.ToString(),
            DefaultText = defaultValue == null ? null : defaultValue.ToString(),
        };

        // A null or empty choices list is allowed and produces an item with empty lists.
        if (!choices.IsNullOrEmpty())
        {
            foreach (Tuple<string, int> item in choices)
            {
                // Text starting with "---" becomes a plain divider, and text starting with "n--"
                // becomes a divider captioned with the rest of the text; for example,
                // "n--Advanced" gives a divider labelled "Advanced". The value is still recorded
                // so both lists keep the same length.
                if (item.Item1.StartsWith("---"))
                {
                    li.ListNames.Add(new Separator());
                    li.ListValues.Add(item.Item2.ToString());
                }
                else if (item.Item1.StartsWith("n--"))
                {
                    li.ListNames.Add(new Separator() { Template = GetNamedSeparatorTemplate(item.Item1.Substring(3)) });
                    li.ListValues.Add(item.Item2.ToString());
                }
                else
                {
                    li.ListNames.Add(item.Item1);
                    li.ListValues.Add(item.Item2.ToString());
                }
            }
        }
        // Runs after both lists are complete, so it sees every name and value.
        li.FillTextByValue();
        Add(li);
        return li;
    }


    /// <summary>
    /// String-valued form of AddListBox: it uses the same separator handling and name/value
    /// alignment, with Format "string" and the value passed in as SelectedText.
    /// </summary>
    public ListTextItem AddListBox(
        string groupName,
        string section,
        string name,
        string displayName,
        string value,
        string defaultValue,
        List<Tuple<string, string>> choices
        )
    {
        ListTextItem li = new ListTextItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Format = "string",
            SelectedText = value,
            DefaultText = defaultValue,
        };

        if (!choices.IsNullOrEmpty())
        {
            foreach (Tuple<string, string> item in choices)
            {
                if (item.Item1.StartsWith("---"))
                {
                    li.ListNames.Add(new Separator());
                    li.ListValues.Add(item.Item2.ToString());
                }
                else if (item.Item1.StartsWith("n--"))
                {
                    li.ListNames.Add(new Separator() { Template = GetNamedSeparatorTemplate(item.Item1.Substring(3)) });
                    li.ListValues.Add(item.Item2.ToString());
                }
                else
                {
                    li.ListNames.Add(item.Item1);
                    li.ListValues.Add(item.Item2.ToString());
                }
            }
        }
        li.FillTextByValue();
        Add(li);
        return li;
    }


    /// <summary>
    /// Form in which each choice is both name and value; a separator entry stores its own marker
    /// text as its value.
    /// </summary>
    public ListTextItem AddListBox(
        string groupName,
        string section,
        string name,
        string displayName,
        string value,
        string defaultValue,
        List<string> choices
        )
    {
        ListTextItem li = new ListTextItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Format = "string",
            SelectedText = value,
            DefaultText = defaultValue,
        };

        if (!choices.IsNullOrEmpty())
        {
            foreach (string item in choices)
            {
                if (item.StartsWith("---"))
                {
                    li.ListNames.Add(new Separator());
                    li.ListValues.Add(item);
                }
                else if (item.StartsWith("n--"))
                {
                    li.ListNames.Add(new Separator() { Template = GetNamedSeparatorTemplate(item.Substring(3)) });
                    li.ListValues.Add(item.ToString());
                }
                else
                {
                    li.ListNames.Add(item);
                    li.ListValues.Add(item);
                }
            }
        }
        li.FillTextByValue();
        Add(li);

        return li;
    }
    

    /// <summary>
    /// Builds a list whose entries each carry an enabled flag, plus a checkbox with its own text,
    /// value and optional default. Divider entries are dropped here rather than turned into
    /// separators, and the item is not returned.
    /// </summary>
    public void AddListBoxWithCheckBox(
        string groupName,
        string section,
        string name,
        string displayName,
        int selectedValue,
        int defaultValue,
        List<Tuple<string, int, bool>> choices,
        string boolText,
        bool boolValue,
        bool? defaultBoolValue = null
        )
    {
        ListBoxWithCheckBoxItem li = new ListBoxWithCheckBoxItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Format = "int",
            SelectedText = selectedValue.ToString(),
            DefaultText = defaultValue.ToString(),

            Condition = boolValue,
            DefaultCondition= defaultBoolValue,
            ConditionText = boolText,
        };

        foreach (Tuple<string, int, bool> item in choices)
        {
            if (item.Item1.StartsWith("---"))
            {
                // Skip separator
            }
            else
            {
                li.List.Add(new LBWCBX_DataItem() { Name = item.Item1, Value = item.Item2.ToString(), Enabled = item.Item3 });
            }
        }
        // SelectedText and DefaultText start out as numbers in text form and are replaced by the
        // matching entry's name. Example: with choices ("Low",1,true) and ("High",2,false) and
        // selectedValue 2, SelectedText "2" becomes "High". A value with no matching entry keeps
        // its numeric text.
        int index = li.List.FindIndex(x => x.Value?.ToString() == li.SelectedText);
        if (index != -1)
            li.SelectedText = (string)li.List[index].Name;

        index = li.List.FindIndex(x => x.Value?.ToString() == li.DefaultText);
        if (index != -1)
            li.DefaultText = (string)li.List[index].Name;

        Add(li);
    }


    /// <summary>
    ///  Create a list box whose list value is herited.
    /// </summary>
    /// <param name="groupName">Ini file group name</param>
    /// <param name="section">Ini file section</param>
    /// <param name="name">Ini file name</param>
    /// <param name="displayName">Propertyboat display name</param>
    /// <param name="onFillList">
    /// Override this Action to fill the list when the property item comes to exist in the prpperty board.
    /// ((Don't call <code>ClearList()</code> at the beginning of the Action)).
    /// </param>
    /// <param name="onItemSelected">
    ///  Override this Action to handle the event when the user selects an item from the combo box.
    ///  It returns if the selected item is modifiable
    /// </param>
    /// <param name="onSave">
    ///  Override this Action to handle the event when file saving
    /// </param>
    /// <param name="getDisplayValue">Override this Func to return the displayed value in the combo box.</param>
    /// <returns></returns>
    public SelfModifyingListTextItem AddSelfModifyingListBox(
        string groupName,
        string section,
        string name,
        string displayName,
        Action<SelfModifyingListTextItem> onFillList,
        Func<object, SelfModifyingListTextItem, bool> onItemSelected,
        Action<IniFile, SelfModifyingListTextItem> onSave,
        Func<object, string> getDisplayValue
        )
    {
        // The callbacks are stored before OnFillList runs, so the fill callback receives an item
        // whose other callbacks are already set.
        SelfModifyingListTextItem li = new SelfModifyingListTextItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            OnFillList = onFillList,
            OnItemSelected = onItemSelected,
            OnSave = onSave,
            GetDisplayValue = getDisplayValue,
        };

        // The list is filled once, immediately, before the item is appended; onFillList therefore
        // must not be null.
        li.OnFillList(li);

        Add(li);
        return li;
    }


    /// <summary>
    /// Uses the CAD picker control with the same data shape as the ordinary paper size picker, and
    /// always shows the default radio button.
    /// </summary>
    public CustomDialogPickerItem AddPaperSizeForCADPicker(
        string groupName,
        string section,
        string name,
        string displayName,
        Paper.PD paperSize,
        Paper.PD defaultPaperSize,
        Measurement.Unit unit
        )
    {
        return AddCustomDialogPicker(groupName, section, name, displayName,
            new CustomDialogData<PaperSizeForCAD_PickerControl>(null,
            new PaperSize_PickerControl.Data()
            {
                paperSize = paperSize,
                defaultPaperSize = defaultPaperSize,
                unit = unit,
                showRadioBtn_Defalut = true,
            }));
    }


    /// <summary>
    /// showRadioBtn_Defalut is passed into the picker data as given and defaults to true.
    /// </summary>
    public CustomDialogPickerItem AddPaperSizePicker(
        string groupName,
        string section,
        string name,
        string displayName,
        Paper.PD paperSize,
        Paper.PD defaultPaperSize,
        Measurement.Unit unit,
        bool showRadioBtn_Defalut = true
        )
    {
        return AddCustomDialogPicker(groupName, section, name, displayName,
            new CustomDialogData<PaperSize_PickerControl>(null,
            new PaperSize_PickerControl.Data()
            {
                paperSize = paperSize,
                defaultPaperSize = defaultPaperSize,
                unit = unit,
                showRadioBtn_Defalut = showRadioBtn_Defalut,
            }));
    }


    /// <summary>
    /// Margins reach the picker through an ini file rather than an object: a fresh IniFile receives
    /// the four values under this section and name, and the picker gets that file together with the
    /// default margins.
    /// </summary>
    public CustomDialogPickerItem AddMarginsPicker(
        string groupName,
        string section,
        string name,
        string displayName,
        decimal left,
        decimal top,
        decimal right,
        decimal bottom,
        TaskProcessor.Communicator.Tp_Margins defaultMargins
        )
    {
        IniFile tpptaskini = new IniFile();
        new TaskProcessor.Communicator.Tp_Margins(left, top, right, bottom).Set(
            tpptaskini, section, name);
        return AddCustomDialogPicker(groupName, section, name, displayName,
            new CustomDialogData<Margin_PickerControl>(
                tpptaskini,
                defaultMargins
                ));
    }


    public CustomDialogPickerItem AddFontPicker(
        string groupName,
        string section,
        string name,
        string displayName,
        string fontFamily,
        decimal fontSize,
        bool bold,
        bool italic,
        bool underline,
        uint color,
        TaskProcessor.Communicator.Tp_Font defaultFont,
        CharacterSet charSet = CharacterSet.DEFAULT_CHARSET
        )
    {

        // The font is assembled field by field and bold is applied through SetBold after
        // construction. The result is written into a fresh IniFile under this section and name,
        // which the picker receives along with the default font.
        TaskProcessor.Communicator.Tp_Font Font = new TaskProcessor.Communicator.Tp_Font()
        {
            family = fontFamily,
            size = fontSize,
            italic = italic,
            underline = underline,
            color = color,
            charSet = charSet,
        };
        Font.SetBold(bold);

        IniFile tpptaskini = new IniFile();
        Font.Set(tpptaskini, section, name);
        return AddCustomDialogPicker(
            groupName, section, name, displayName,
            new CustomDialogData<Font_PickerControl>(tpptaskini, defaultFont));
    }


    /// <summary>
    /// The recursion flag, exclusion masks and default go to the picker as one data object; no ini
    /// file is passed.
    /// </summary>
    public CustomDialogPickerItem AddRecurseSubfoldersPicker(
        string groupName,
        string section,
        string name,
        string displayName,
        bool recurseSubfolders,
        List<string> subfolderExcludeMasks,
        TaskProcessor.Communicator.Tp_RecurseSubfolders defaultValue
        )
    {
        return AddCustomDialogPicker(groupName, section, name, displayName,
            new CustomDialogData<RecurseSubfolders_PickerControl>(null,
            new RecurseSubfolders_PickerControl.Data()
            {
                recurseSubfolders = recurseSubfolders,
                subfolderExcludeMasks = subfolderExcludeMasks,
                defaultData = defaultValue,
            }));
    }


    /// <summary>
    /// The current and default page range texts travel as a pair, current first.
    /// </summary>
    public CustomDialogPickerItem AddPageRangePicker(
        string groupName,
        string section,
        string name,
        string displayName,
        string pageRangeText,
        string pageRangeDefaultText)
    {
        return AddCustomDialogPicker(
           groupName, section, name, displayName,
           new CustomDialogData<PageRange_PickerControl>(null, new Pair<string, string>(pageRangeText, pageRangeDefaultText)));
    }


    /// <summary>
    /// Plain password edit item holding the current and default password strings.
    /// </summary>
    public PasswordEditItem AddPasswordEdit(
        string groupName,
        string section,
        string name,
        string displayName,
        string psw,
        string defaultPassword
        )
    {
        PasswordEditItem li = new PasswordEditItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Value = psw,
            DefaultValue = defaultPassword,
        };

        Add(li);
        return li;
    }


    /// <summary>
    /// The current and default password lists travel as a pair, current first.
    /// </summary>
    public CustomDialogPickerItem AddPasswordListPicker(
        string groupName,
        string section,
        string name,
        string displayName,
        List<string> pswList,
        List<string> defaultPswList
        )
    {
        return AddCustomDialogPicker(
            groupName, section, name, displayName,
            new CustomDialogData<PasswordStringList_PickerControl>(null, new Pair<List<string>, List<string>>(pswList, defaultPswList)));
    }


    /// <summary>
    /// Passes caller-built editor data straight to the picker.
    /// </summary>
    public CustomDialogPickerItem AddTextEditorPicker(
        string groupName,
        string section,
        string name,
        string displayName,
        EditableStringList_PickerControl.Data data)
    {
        return AddCustomDialogPicker(
            groupName, section, name, displayName,
            new CustomDialogData<EditableStringList_PickerControl>(null, data));
    }


    /// <summary>
    /// Convenience form that builds the editor data itself and always saves as a string list.
    /// </summary>
    public CustomDialogPickerItem AddTextEditorPicker(
        string groupName,
        string section,
        string name,
        string displayName,
        IEnumerable<string> strList,
        string defaultText = null,
        bool alternateColor = false
        )
    {
        return AddCustomDialogPicker(
            groupName, section, name, displayName,
            new CustomDialogData<EditableStringList_PickerControl>(
                null,
                new EditableStringList_PickerControl.Data
                {
                    list = strList,
                    defaultText = defaultText,
                    saveAsStringList = true,
                    alternateColor = alternateColor,
                }));
    }


    /// <summary>
    /// Same as the list form of AddTextEditorPicker, but with quoted set and without the alternate
    /// colour option.
    /// </summary>
    public CustomDialogPickerItem AddQuotedTextEditorPicker(
        string groupName,
        string section,
        string name,
        string displayName,
        List<string> strList,
        string defaultText = null
        )
    {
        return AddCustomDialogPicker(
            groupName, section, name, displayName,
            new CustomDialogData<EditableStringList_PickerControl>(
                null,
                new EditableStringList_PickerControl.Data
                {
                    list = strList,
                    defaultText = defaultText,
                    saveAsStringList = true,
                    quoted = true,
                }));
    }


    /// <summary>
    /// Folder list editor built on the same string-list control, with saveAsStringList set and no
    /// quoting.
    /// </summary>
    public CustomDialogPickerItem AddFolderListPicker(
        string groupName,
        string section,
        string name,
        string displayName,
        List<string> strList,
        string defaultText = null)
    {
        return AddCustomDialogPicker(
            groupName, section, name, displayName,
            new CustomDialogData<EditableStringList_PickerControl>(
                null,
                new EditableStringList_PickerControl.Data
                {
                    list = strList,
                    defaultText = defaultText,
                    saveAsStringList = true,
                }));
    }


    /// <summary>
    /// The macro expander is stored on the item; the value and default are kept as given.
    /// </summary>
    public FolderEditItem AddFolderPicker(string groupName, string section, string name, string displayName, string folder, string defaultFolder, Func<string, string> expansPathMacros)
    {
        FolderEditItem li = new FolderEditItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Value = folder,
            DefaultValue = defaultFolder,
            ExpandPathMacros = expansPathMacros
        };

        Add(li);
        return li;
    }


    /// <summary>
    /// Same shape as AddFolderPicker, for a single file path; the parameters named folder and
    /// defaultFolder hold the file value and its default.
    /// </summary>
    public FileEditItem AddFilePicker(string groupName, string section, string name, string displayName, string folder, string defaultFolder, Func<string,string> expansPathMacros)
    {
        FileEditItem li = new FileEditItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Value = folder,
            DefaultValue = defaultFolder,
            ExpandPathMacros = expansPathMacros
        };

        Add(li);
        return li;
    }


    /// <summary>
    /// The macro array is copied into a new list, so lst must not be null.
    /// </summary>
    public MacrosEditItem AddMacrosPicker(string groupName, string section, string name, string displayName, string macrosString, string defValue, Tuple<string,object>[] lst)
    {
        MacrosEditItem li = new MacrosEditItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Value = macrosString,
            DefaultValue = defValue,
            MacrosList = lst.ToList(),
        };

        Add(li);
        return li;
    }


    /// <summary>
    /// Each visibility flag maps true to Visible and false to Collapsed, so hidden parts take no
    /// layout space; the item is not returned.
    /// </summary>
    public void AddTimeSpanPicker(
        string groupName,
        string section,
        string name,
        string displayName,
        TimeSpan time,
        TimeSpan? defaultTime,
        bool daysVisible,
        bool timeVisible)
    {
        Add(new TimeSpanItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            SelectedTime = time,
            DefaultTime = defaultTime,
            DaysVisibility = daysVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed,
            TimeVisibility = timeVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed,
        });
    }


    /// <summary>
    /// A null default falls back to the current colour, so the picker always receives two values;
    /// this form tags the colours as RGBA_32.
    /// </summary>
    public CustomDialogPickerItem AddColorPicker(
        string groupName,
        string section,
        string name,
        string displayName,
        uint color,
        uint? defaultColor
        )
    {
        return AddCustomDialogPicker(
                    groupName, section, name, displayName,
                    new CustomDialogData<Colors_PickerControl>(null,
                        new Triplet<uint, uint, Gfx.PixelType>(color, defaultColor ?? color, Gfx.PixelType.RGBA_32)
                    ));
    }


    /// <summary>
    /// 64-bit counterpart that tags the colours as RGBA_64 and applies the same fallback for a
    /// missing default.
    /// </summary>
    public CustomDialogPickerItem AddColorPicker(
        string groupName,
        string section,
        string name,
        string displayName,
        ulong color,
        ulong? defaultColor
        )
    {
        return AddCustomDialogPicker(
                    groupName, section, name, displayName,
                    new CustomDialogData<Colors_PickerControl>(null,
                        new Triplet<ulong, ulong, Gfx.PixelType>(color, defaultColor ?? color, Gfx.PixelType.RGBA_64)
                    ));
    }


    /// <summary>
    /// Takes no name parameter, so it calls the overload that stores an empty name. The source ini
    /// file, the current and default watermarks and the task invoker go to the picker together.
    /// </summary>
    public CustomDialogPickerItem AddBarcodeWatermarkPicker(
        string groupName,
        string section,
        string displayName,
        IniFile from,
        TaskProcessor.Communicator.Tp_BarcodeWatermark bwmr,
        TaskProcessor.Communicator.Tp_BarcodeWatermark defaultWatermark,
        TaskProcessor.Communicator.TaskInvoker tpp)
    {
        return AddCustomDialogPicker(groupName, section, displayName,
                new CustomDialogData<BarcodeWatermark_PickerControl>(from,
                    new Triplet<TaskProcessor.Communicator.Tp_BarcodeWatermark, TaskProcessor.Communicator.Tp_BarcodeWatermark, TaskProcessor.Communicator.TaskInvoker>(bwmr, defaultWatermark, tpp)
                ));
    }


    /// <summary>
    /// The current and default image watermarks travel as a pair, current first.
    /// </summary>
    public CustomDialogPickerItem AddImageWatermarkPicker(
        string groupName,
        string section,
        string name,
        string displayName,
        TaskProcessor.Communicator.Tp_ImageWatermark iwmr,
        TaskProcessor.Communicator.Tp_ImageWatermark defaultWatermark)
    {
        return AddCustomDialogPicker(groupName, section, name, displayName,
                new CustomDialogData<ImageWatermark_PickerControl>(null,
                    new Pair<TaskProcessor.Communicator.Tp_ImageWatermark, TaskProcessor.Communicator.Tp_ImageWatermark>(iwmr, defaultWatermark)
                ));
    }


    public CustomDialogPickerItem AddTextWatermarkPicker(
        string groupName,
        string section,
        string name,
        string displayName,
        TaskProcessor.Communicator.Tp_TextWatermark ptw,
        TaskProcessor.Communicator.Tp_TextWatermark defaultWatermark)
    {
        // An empty template is replaced by "{SrcFilePageNo}" on a clone, so the caller's watermark
        // object keeps its empty template while the picker starts with the page-number template.
        if (ptw.template.IsNullOrEmpty())
        {
            ptw = ptw.Clone();
            ptw.template = "{SrcFilePageNo}";
        }

        return AddCustomDialogPicker(groupName, section, name, displayName,
                new CustomDialogData<TextWatermark_PickerControl>(null,
                    new Pair<TaskProcessor.Communicator.Tp_TextWatermark, TaskProcessor.Communicator.Tp_TextWatermark>(ptw, defaultWatermark)
                ));
    }


    /// <summary>
    /// Common end point for the picker methods. The item is created around data and its identity
    /// fields are set; then data.Init receives the finished item before it is appended, so Init
    /// sees the group, section, name and display name.
    /// </summary>
    public CustomDialogPickerItem AddCustomDialogPicker(string groupName, string section, string name, string displayName, CustomDialogData data)
    {
        CustomDialogPickerItem li = new CustomDialogPickerItem(data)
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
        };

        data.Init(li);
        Add(li);

        return li;
    }


    /// <summary>
    /// Overload for pickers without a key name; it stores an empty string as the name.
    /// </summary>
    public CustomDialogPickerItem AddCustomDialogPicker(string groupName, string section, string displayName, CustomDialogData data)
    {
        return AddCustomDialogPicker(groupName, section, "", displayName, data);
    }


    /// <summary>
    /// Read-only row that shows text and keeps the ini entry alongside it; the item is not
    /// returned.
    /// </summary>
    public void AddReadOnlyItem(string groupName, string section, string name, string displayName, string text, IniFile.Entry entry)
    {
        Add(new ReadOnlyEntryItem()
        {
            GroupName = groupName,
            Section = section,
            Name = name,
            DisplayName = displayName,
            Text = text,
            Entry = entry,
        });
    }


    /// <summary>
    /// Embeds a whole PropertyItemList as a nested grid opened from a picker; makeTitle builds the
    /// title text from an IniFile.
    /// </summary>
    public CustomDialogPickerItem AddPropertyGrid(string groupName, string section, string name, string displayName, PropertyItemList subGrid, Func<IniFile, string> makeTitle)
    {
        return AddCustomDialogPicker(groupName, section, name, displayName, new CustomDialogData<PropertyGrid_PickerControl>(null, new PropertyGrid_PickerControl.Data() { itemList = subGrid, makeTitle = makeTitle }));
    }


    /// <summary>
    /// State shared by Begin_SubGroup and End_SubGroup: the list count at Begin, plus the group and
    /// sub-group names to stamp. There is only one set, so a second Begin before End replaces the
    /// first.
    /// </summary>
    int beg;
    string _groupName;
    string _subGroupName;

    /// <summary>
    /// Records where the run starts. Example: with 5 items present, beg becomes 5, and items added
    /// afterwards land at index 5 and above.
    /// </summary>
    public void Begin_SubGroup(string groupName, string subGroupName)
    {
        beg = Count;
        _groupName = groupName;
        _subGroupName = subGroupName;
    }

    /// <summary>
    /// Stamps every item from beg to the end of the list with the recorded group and sub-group,
    /// overwriting the group names given to the Add calls.
    /// </summary>
    public void End_SubGroup()
    {
        for (var i = beg; i < Count; i++)
        {
            this[i].GroupName = _groupName;
            this[i].SubGroup1 = _subGroupName;
        }
    }


    /// <summary>
    /// Turns an existing ini file into items: sections come in the order EnumSections gives, keys
    /// are sorted, and one item is made per key that has both a value and an entry. These items
    /// carry only a section and a name, with no group or display name. Returns null for a null or
    /// empty file.
    /// </summary>
    public static List<ItemBase> FromIniFile(IniFile rhs)
    {
        // rhs?.IsEmpty() is null for a null file and true for an empty one; both differ from
        // false, so both cases return null.
        if (rhs?.IsEmpty() != false)
            return null;

        List<string> sections = rhs.EnumSections();
        if (sections == null)
            return null;

        List<ItemBase> items = new List<ItemBase>();

        foreach (string section in sections)
        {
            List<string> names = rhs.EnumNames(section);

            if (names != null)
            {
                // Keys are sorted within each section using the default string comparer.
                names = names.OrderBy(x => x).ToList();
                foreach (string name in names)
                {
                    object value = rhs.GetValue(section, name);
                    IniFile.Entry entry = rhs.GetEntry(section, name);

                    if (value != null && entry != null)
                    {
                        // The lowercased runtime type name picks the item type; for example, an
                        // Int32 value gives "int32" and becomes a LongItem. A case that creates an
                        // item uses continue to move on to the next key, skipping the fallback
                        // below.
                        switch (value.GetType().Name.ToLowerInvariant())
                        {
                            case "string":
                                // Only single-valued entries get an editable item; an entry with
                                // several values breaks out of the switch to the fallback.
                                if (entry.values.Count == 1)
                                {
                                    items.Add(new StringItem()
                                    {
                                        Section = section,
                                        Name = name,
                                        Text = (string)value,
                                    });
                                    continue;
                                }
                                break;
                            case "boolean":
                                if (entry.values.Count == 1)
                                {
                                    items.Add(new BoolItem()
                                    {
                                        Section = section,
                                        Name = name,
                                        Condition = (bool)value,
                                    });
                                    continue;
                                }
                                break;
                            case "uint16":
                            case "uint32":
                            case "uint64":
                            // Char counts as an integer here, and Convert.ToInt64 stores its
                            // character code.
                            case "char":
                            case "int16":
                            case "int32":
                            case "int64":
                                if (entry.values.Count == 1)
                                {
                                    items.Add(new LongItem()
                                    {
                                        Section = section,
                                        Name = name,
                                        Value = Convert.ToInt64(value),
                                    });
                                    continue;
                                }
                                break;
                            // Float types are converted to decimal; values outside decimal's
                            // range, including infinities and NaN, make Convert.ToDecimal throw
                            // OverflowException.
                            case "single":
                            case "double":
                            case "decimal":
                                if (entry.values.Count == 1)
                                {
                                    items.Add(new DecimalItem()
                                    {
                                        Section = section,
                                        Name = name,
                                        Value = Convert.ToDecimal(value),
                                    });
                                    continue;
                                }
                                break;
                        }
                        // Any other type, or any multi-valued entry, ends up here as a
                        // non-editable item holding the raw entry.
                        items.Add(new NonEditableItem()
                        {
                            Section = section,
                            Name = name,
                            Entry = entry,
                        });
                    }
                }
            }
        }

        return items;
    }



    /// <summary>
    /// Builds a separator template at runtime by parsing XAML: a three-column grid with a line on
    /// each side and the caption centred between them with a 5-unit margin. The caption is
    /// XML-escaped so characters such as &amp; or &lt; cannot break the markup. It is also prefixed
    /// with the XAML escape {} (written {{}} in the interpolated string), so a caption starting
    /// with a brace is shown as text rather than read as a markup extension.
    /// </summary>
    private ControlTemplate GetNamedSeparatorTemplate(string text)
    {
        return (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "TargetType=\"Separator\"><Grid><Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width=\"Auto\"/>" +
            "<ColumnDefinition/></Grid.ColumnDefinitions><Separator Grid.Column=\"0\"/><TextBlock Grid.Column=\"1\" " +
            $"Text=\"{{}}{System.Security.SecurityElement.Escape(text)}\" VerticalAlignment=\"Center\" Margin=\"5,0,5,0\"/><Separator Grid.Column=\"2\"/></Grid></ControlTemplate>");
    }


    /// <summary>
    /// Keeps the first item for each section-and-name pair in its original position and drops later
    /// ones. Example: [A(s1,n1), B(s1,n2), C(s1,n1)] becomes [A, B]. The distinct copy is built
    /// with ToList before Clear, because Clear would otherwise empty the source being read.
    /// </summary>
    public void RemoveDuplicates()
    {
        var lst = this.Distinct(new ItemBase_Comparer()).ToList();
        Clear();
        AddRange(lst);
    }


    /// <summary>
    /// Equality is by Name and Section, while the hash uses Name, falling back to DisplayName and
    /// then the empty string; items that are equal and have non-null names therefore land in the
    /// same bucket.
    /// </summary>
    class ItemBase_Comparer : IEqualityComparer<ItemBase>
    {
        public bool Equals(ItemBase a, ItemBase b)
        {
            return a.Name == b.Name && a.Section == b.Section;
        }

        public int GetHashCode(ItemBase i)
        {
            return i == null ? 0 : (i.Name ?? i.DisplayName ?? "").GetHashCode();
        }
    }


    /// <summary>
    /// Removes only the first item matching both section and name, and does nothing when none
    /// matches. The match is found first and removed after the loop, because removing inside the
    /// foreach would invalidate the enumerator.
    /// </summary>
    public void RemoveItem(string section, string name)
    {
        ItemBase li = null;
        foreach (var x in this)
        {
            if (x.Section == section && x.Name == name)
            {
                li = x;
                break;
            }
        }

        if (li != null)
            Remove(li);
    }


    /// <summary>
    /// Returns the first item matching both section and name, or null.
    /// </summary>
    public ItemBase TryGetItem(string section, string name)
    {
        foreach (var x in this)
        {
            if (x.Section == section && x.Name == name)
            {
                return x;
            }
        }

        return null;
    }


    /// <summary>
    /// Replaces the first match in place, so newItem takes the old item's position; returns false
    /// and leaves the list unchanged when nothing matches.
    /// </summary>
    public bool TryReplaceItem(string section, string name, ItemBase newItem)
    {
        for (var i = 0; i < Count; i++)
        {
            if (this[i].Section == section && this[i].Name == name)
            {
                this[i] = newItem;
                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// Moves movableItem to directly after insertAfterItem; returns false when either item is
    /// absent or both are the same item.
    /// </summary>
    public bool TryMoveItem(
        ItemBase movableItem,
        ItemBase insertAfterItem
        )
    {
        var idxAfter = IndexOf(insertAfterItem);
        var idxMovable = IndexOf(movableItem);

        if (idxAfter != -1 && idxMovable != -1 && idxAfter != idxMovable)
        {
            RemoveAt(idxMovable);

            // The anchor index is looked up again because removing an earlier item shifts it down
            // by one. Example: in [A,B,C,D], moving B after D removes B to give [A,C,D], D is now
            // at 2, and inserting at 3 gives [A,C,D,B]. Moving D after A leaves A at 0 and gives
            // [A,D,B,C].
            idxAfter = IndexOf(insertAfterItem);
            Insert(idxAfter + 1, movableItem);

            return true;
        }

        return false;
    }


    /// <summary>
    /// Matches by group name and key name rather than by section. The break right after Remove is
    /// required, since continuing the foreach after changing the list would throw.
    /// </summary>
    public void RemoveItemByGroupName(string groupName, string name)
    {
        foreach (ItemBase itemBase in this)
        {
            if (itemBase.GroupName == groupName && itemBase.Name == name)
            {
                Remove(itemBase);
                break;
            }
        }
    }


    /// <summary>
    /// Removes every item whose group name is among the given names.
    /// </summary>
    public void RemoveGroups(params string[] groupName)
    {
        var cnt = this.Count;

        for (var i = 0; i < cnt; i++)
        {
            if (groupName.Contains(this[i].GroupName))
            {
                // After RemoveAt, the next item slides into index i, so i is stepped back to check
                // that item, and cnt is refreshed to the new count. Example: with groups [X,X,Y]
                // and "X" given, index 0 is removed twice and only Y remains.
                RemoveAt(i);
                cnt = Count;
                i--;
            }
        }
    }

}
