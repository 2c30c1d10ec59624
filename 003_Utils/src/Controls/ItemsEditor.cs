/*
 * Defines the value items of a settings editor, each an ItemBase subclass that holds a current
 * value and usually a nullable default, reports DisplayValue and IsDefault, and writes itself into
 * an IniFile under its Section and Name in SaveToIni. Most items expose a FontWeight that is
 * Normal while the value equals the default (or no default is set) and Bold otherwise. Clone
 * builds a fresh instance and runs the protected Assign chain: base fields first, then the
 * subclass's own, with lists and dictionaries copied into new containers while delegates are
 * shared. Some items hand saving to CustomizableBehavior or OnSave callbacks, and BoolItem
 * propagates enable state to dependent items through OnChange. CustomDialogData wraps a picker
 * dialog: its constructor keeps the source ini, Init deserializes from it and syncs the enabled
 * flag, and SaveToIni writes the flag back before serializing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using TabPicker = TaskProcessor.Communicator.Tp_Base; // the settings object of a picker tab (EnabledForDisplay)
using Utils.Localization;

namespace Utils.Controls
{
    /// <summary>
    /// Plain text setting; IsDefault is true whenever DefaultValue is null, so an item without a
    /// default never shows bold.
    /// </summary>
    public class StringItem : ItemBase
    {
        private string _text;
        public string Text
        {
            get { return _text; }
            // Notifies with an empty property name rather than "Text", one notification for every
            // property that derives from Text, such as FontWeight and DisplayValue.
            set { if (_text != value) { _text = value; OnPropertyChanged(""); } }
        }
        public string DefaultValue { get; set; } = null;

        public override string DisplayValue { get { return Text; } }
        public override bool IsDefault { get { return DefaultValue == null || Text == DefaultValue; } }

        /// <summary>
        /// The empty setter discards assignments; the weight is always derived from IsDefault.
        /// </summary>
        public System.Windows.FontWeight FontWeight { get { return IsDefault ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold; } set {} }

        public override void SaveToIni(IniFile ini)
        {
            ini.SetString(Section, Name, Text);
        }

        /// <summary>
        /// Every Clone in this file follows this shape: create an empty instance, then let Assign
        /// copy base and subclass state onto it.
        /// </summary>
        public override ItemBase Clone() { var clone = new StringItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is StringItem src)
            {
                Text = src.Text;
                DefaultValue = src.DefaultValue;
            }
        }
    }

    /// <summary>
    /// Drop-down setting where ListNames holds what is shown and ListValues holds what is written,
    /// matched by index; entries of ListNames that are not strings never match a selection by text.
    /// </summary>
    public class ListTextItem : ItemBase
    {
        private string _selectedText;
        public List<object> ListNames { get; set; } = new List<object>();
        public List<string> ListValues { get; set; } = new List<string>();

        public Func<int, ListTextItem, bool> OnItemSelected { get; set; }

        public string SelectedText { get { return _selectedText; } set { if (_selectedText != value) { _selectedText = value; OnPropertyChanged(null); } } }
        public string DefaultText { get; set; }
        public FontWeight FontWeight { get { return IsDefault ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold; } }

        /// <summary>
        /// Only used when IsEditable is true; SaveToIni then writes this text instead of looking
        /// the selection up in the lists.
        /// </summary>
        public string ComboText { get; set; } // text часть редактируемого ComboBox, если используется

        public override string DisplayValue { get { return SelectedText; } }
        public override bool IsDefault { get { return DefaultText == null || SelectedText == DefaultText; } }
        public bool IsEditable { get; set; }

        /// <summary>
        /// Example for the non-editable path: ListNames ["Low","High"], ListValues ["1","2"],
        /// SelectedText "High" gives n = 1, so "2" is written, as the integer 2 when Format is
        /// "int".
        /// </summary>
        public override void SaveToIni(IniFile ini)
        {
            if (IsEditable)
            {
                // The callback receives null as its first argument and the ini, and replaces the
                // default write entirely.
                if (CustomizableBehavior != null)
                    CustomizableBehavior(null, "SaveToIni", ini, out _);
                else
                    ini.SetString(Section, Name, ComboText);
            }
            else
            {
                // An empty or null selection, or text not found in ListNames, writes nothing, so
                // any existing ini value stays as it was.
                if (!string.IsNullOrEmpty(SelectedText))
                {
                    int n = ListNames.IndexOf(SelectedText);
                    if (n != -1)
                    {
                        if (CustomizableBehavior != null)
                            CustomizableBehavior(null, "SaveToIni", ini, out _);
                        else
                        {
                            // With Format "int" the stored value must parse as an integer;
                            // int.Parse throws otherwise.
                            if (Format == "int")
                                ini.SetInt(Section, Name, int.Parse(ListValues[n]));
                            else
                                ini.SetString(Section, Name, ListValues[n]);
                        }
                    }
                }
            }
        }

        public override ItemBase Clone() { var clone = new ListTextItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is ListTextItem src)
            {
                // ToList gives the clone its own lists, but the entries themselves are shared.
                ListNames = src.ListNames.ToList();
                ListValues = src.ListValues.ToList();
                OnItemSelected = src.OnItemSelected;
                SelectedText = src.SelectedText;
                DefaultText = src.DefaultText;
                ComboText = src.ComboText;
                IsEditable = src.IsEditable;
            }
        }

        /// <summary>
        /// Converts SelectedText and DefaultText, which on entry hold stored values, into the
        /// matching display names; a value with no string name becomes null. Assumes ListNames is
        /// at least as long as ListValues.
        /// </summary>
        internal void FillTextByValue()
        {
            string FindName(string text)
            {
                for (int i = 0; i < ListValues.Count; i++)
                {
                    // Jumps i to the next occurrence of the value; the loop's i++ then resumes the
                    // search after it. Example: ListValues ["a","b","a"] with ListNames
                    // [non-string, "B", "Alpha"]: searching "a" finds index 0, skips it because
                    // the name is not a string, then finds index 2 and returns "Alpha".
                    i = ListValues.IndexOf(text, i);
                    if (i == -1)
                        return null;

                    if (ListNames[i] is string name)
                        return name;
                }
                return null;
            };
            SelectedText = FindName(SelectedText);
            DefaultText = FindName(DefaultText);
        }
    }

    /// <summary>
    /// Row of a ListBoxWithCheckBoxItem list: Name is shown, Value is written to the ini.
    /// </summary>
    public class LBWCBX_DataItem
    {
        public object Name { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Yields NaN when Name is a string and 3 for any other Name; the setter ignores
        /// assignments.
        /// </summary>
        public double IsSeparator { get { return Name is string? double.NaN: 3; } set { } }
        public override string ToString()
        {
            // Non-string names render as "???".
            string s = Name as string;
            return s == null ? "???" : s;
        }

        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// Selection from a list paired with a boolean condition; both are saved under the same key,
    /// the value first and the condition with index 1.
    /// </summary>
    public class ListBoxWithCheckBoxItem : ItemBase
    {
        private string _selectedText;
        public List<LBWCBX_DataItem> List { get; set; } = new List<LBWCBX_DataItem>();
        /// <summary>
        /// Only FontWeight is notified on change.
        /// </summary>
        public string SelectedText { get { return _selectedText; } set { if (_selectedText != value) { _selectedText = value; OnPropertyChanged("FontWeight"); } } }
        public string DefaultText { get; set; }
        public bool Condition { get; set; }
        public bool? DefaultCondition { get; set; }
        public string ConditionText { get; set; }
        public FontWeight FontWeight { get { return IsDefault ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold; } }

        /// <summary>
        /// Example: SelectedText "Fast", ConditionText "Verify", Condition true gives "Fast;
        /// Verify=True".
        /// </summary>
        public override string DisplayValue { get { return SelectedText + "; " + ConditionText + "=" + Condition.ToString(); } }
        /// <summary>
        /// Reports default unless both DefaultText and DefaultCondition are set; then the text and
        /// the condition must both match.
        /// </summary>
        public override bool IsDefault { get { return DefaultText != null && DefaultCondition != null ? SelectedText == DefaultText && DefaultCondition == Condition : true; } }

        public override void SaveToIni(IniFile ini)
        {
            if (!string.IsNullOrEmpty(SelectedText))
            {
                // Only rows whose Name is a string equal to the selection can match.
                int n = List.FindIndex(x => x.Name is string s && s == SelectedText);
                if (n != -1)
                {
                    if (Format == "int")
                        ini.SetInt(Section, Name, int.Parse(List[n].Value));
                    else
                        ini.SetString(Section, Name, List[n].Value);
                    // Written only when the selection was found, so an unmatched selection leaves
                    // both the value and the condition untouched.
                    ini.SetBool(Section, Name, Condition, index: 1);
                }
            }
        }

        public override ItemBase Clone() { var clone = new ListBoxWithCheckBoxItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is ListBoxWithCheckBoxItem src)
            {
                // Shallow copy: the clone gets its own list, but the data items are shared
                // objects.
                List = src.List.ToList();
                SelectedText = src.SelectedText;
                DefaultText = src.DefaultText;
                Condition = src.Condition;
                ConditionText = src.ConditionText;
            }
        }
    }

    /// <summary>
    /// Drop-down whose entries can be refilled at run time through OnFillList and whose saving can
    /// be replaced through OnSave.
    /// </summary>
    public class SelfModifyingListTextItem : ItemBase
    {
        private object _selectedValue;
        public ObservableCollection<object> ListNames { get; set; } = new ObservableCollection<object>();

        /// <summary>
        /// Нужно поместить в ListNames значения, что будут отображены в выпадающем списке.
        /// </summary>
        public Action<SelfModifyingListTextItem> OnFillList { get; set; }

        public Func<object, SelfModifyingListTextItem, bool> OnItemSelected { get; set; }

        /// <summary>
        /// Для элемента диалога по умолчанию используется встроенный алгоритм сохранения SelectedValue. Присваиванием данной строке можно переопределить стандартное поведение метода SaveToIni.
        /// </summary>
        public Action<IniFile, SelfModifyingListTextItem> OnSave { get; set; }

        /// <summary>
        /// Строковое представление для ListNames. Если не определен, то отображается ToString() объекта. 
        /// </summary>
        public Func<object, string> GetDisplayValue { get; set; }


        /// <summary>
        /// Compares with != on object, which is reference comparison; two equal boxed values count
        /// as a change and raise both notifications.
        /// </summary>
        public object SelectedValue { get { return _selectedValue; } set { if (_selectedValue != value) { _selectedValue = value; OnPropertyChanged("FontWeight"); OnPropertyChanged("SelectedValue"); } } }
        public object DefaultValue { get; set; }
        public FontWeight FontWeight { get { return IsDefault ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold; } }

        /// <summary>
        /// Falls back in order: GetDisplayValue result, then the value's ToString, then "?" when
        /// nothing is selected; a GetDisplayValue that returns null also falls through to ToString.
        /// </summary>
        public override string DisplayValue { get { return GetDisplayValue?.Invoke(SelectedValue) ?? SelectedValue?.ToString() ?? "?"; } }
        /// <summary>
        /// Also a reference comparison, so SelectedValue only counts as default when it is the very
        /// object stored in DefaultValue.
        /// </summary>
        public override bool IsDefault { get { return DefaultValue == null || SelectedValue == DefaultValue; } }

        public override void SaveToIni(IniFile ini)
        {
            // Without OnSave the value's ToString is written, or null when nothing is selected.
            if (OnSave != null) OnSave(ini, this);
            else ini.SetString(Section, Name, SelectedValue?.ToString());
        }

        public override ItemBase Clone() { var clone = new SelfModifyingListTextItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is SelfModifyingListTextItem src)
            {
                OnFillList = src.OnFillList;
                OnItemSelected = src.OnItemSelected;
                OnSave = src.OnSave;
                GetDisplayValue = src.GetDisplayValue;
                // The clone gets its own collection holding the same entry objects, so refilling
                // one item's list does not touch the other.
                ListNames = new ObservableCollection<object>(src.ListNames);
                SelectedValue = src.SelectedValue;
                DefaultValue = src.DefaultValue;
            }
        }
    }

    /// <summary>
    /// Multi-selection keyed by display text; ListText holds all choices, ListSelectedText the
    /// chosen ones, each mapping text to a stored value.
    /// </summary>
    public class ListTextMultiSelectItem : ItemBase
    {
        public Dictionary<string, object> ListText { get; set; }
        public Dictionary<string, object> ListSelectedText { get; set; }
        public Dictionary<string, object> ListDefaultSelectedText { get; set; }

        public override string DisplayValue
        {
            get
            {
                // Joins keys with ", " and no trailing separator, for example {"A":1,"B":2} gives
                // "A, B"; an empty selection gives "".
                var lst = ListSelectedText.Keys.ToList();
                string s = "";
                lst.ForEach(x => s += x + (x==lst.Last()?"":", "));
                return s;
            }
        }

        public override bool IsDefault
        {
            get
            {
                // A null default set counts as default; otherwise the two sets must have the same
                // size and equal ToString of each key's value.
                if (ListDefaultSelectedText == null)
                    return true;

                if (ListDefaultSelectedText.Count != ListSelectedText.Count)
                    return false;

                foreach (var kv in ListSelectedText)
                    if (!ListDefaultSelectedText.ContainsKey(kv.Key) || ListDefaultSelectedText[kv.Key].ToString() != kv.Value.ToString())
                        return false;
                return true;
            }
        }


        public override void SaveToIni(IniFile ini)
        {
            // Removing the entry first keeps list items from an earlier, longer save from
            // remaining after a shorter list is written.
            ini.RemoveEntry(Section, Name);
            if (Format == "int")
            {
                // Values are unboxed by Cast<int>, so each must be a boxed int; any other type
                // throws InvalidCastException.
                ini.SetIntList(Section, Name, ListSelectedText.Values.Cast<int>().ToList());
            }
            else
            {
                // In non-int format the keys, that is the display texts, are written, not the
                // values.
                ini.SetStringList(Section, Name, ListSelectedText.Keys.ToList());
            }
        }

        public override ItemBase Clone() { var clone = new ListTextMultiSelectItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is ListTextMultiSelectItem src)
            {
                // New dictionaries keep the clone's selection independent of the source, though
                // the value objects are shared.
                ListText = new Dictionary<string, object>(src.ListText);
                ListSelectedText = new Dictionary<string, object>(src.ListSelectedText);
                ListDefaultSelectedText = src.ListDefaultSelectedText == null ? null : new Dictionary<string, object>(src.ListDefaultSelectedText);
            }
        }
    }

    /// <summary>
    /// Yes/No setting that can enable or disable other items through OnChange when it is toggled.
    /// </summary>
    public class BoolItem : ItemBase
    {
        /// <summary>
        /// Receives Condition &amp;&amp; Enabled, so a disabled item always reports false to its
        /// dependents even while checked.
        /// </summary>
        public Action<bool> OnChange;

        /// <summary>
        /// Starts as true, so a new item is checked until told otherwise.
        /// </summary>
        bool _cond = true;
        /// <summary>
        /// OnChange runs before the property notification, so dependent items are updated before
        /// this item's bindings refresh.
        /// </summary>
        public bool Condition { get { return _cond; } set { if (_cond != value) { _cond = value; OnChange?.Invoke(_cond && Enabled); OnPropertyChanged(null); } } }
        public bool? DefaultValue { get; set; }

        private string _text;
        /// <summary>
        /// With no explicit text, the T._ result for "Yes" or "No" is shown according to Condition.
        /// </summary>
        public string Text { get { return _text ?? (Condition ? T._("Yes", "...") : T._("No", "...")); } set { if (_text != value) _text = value; } }
        public System.Windows.FontWeight FontWeight { get { return IsDefault ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold; } set { } }

        public override string DisplayValue => Text;
        public override bool IsDefault => DefaultValue == null || Condition == DefaultValue;
        public bool InverseOnSave { get; set; }

        public override void SaveToIni(IniFile ini)
        {
            // With InverseOnSave, a checked box is written as false and an unchecked one as true.
            ini.SetBool(Section, Name, InverseOnSave?!Condition:Condition, index: SaveIndex);
        }

        public override ItemBase Clone() { var clone = new BoolItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is BoolItem src)
            {
                // OnChange is copied before Condition, so when the source is unchecked, setting
                // Condition on the clone fires the copied handlers, which act on the items they
                // were registered for.
                OnChange = src.OnChange;
                Condition = src.Condition;
                DefaultValue = src.DefaultValue;
                // Copies the private field, not Text, so a clone without explicit text keeps
                // following Condition instead of freezing the current Yes/No string.
                Text = src._text;
                InverseOnSave = src.InverseOnSave;
            }
        }

        /// <summary>
        /// Makes item enabled exactly while this box is checked and enabled. The initial state is
        /// set from Condition alone at registration; afterwards each change passes the combined
        /// flag down.
        /// </summary>
        public void AddDependencyItem(ItemBase item)
        {
            item.Enabled = Condition;
            OnChange += (isCheckedAndEnabled) =>
            {
                item.Enabled = isCheckedAndEnabled;
                item.OnPropertyChanged(null);
                BoolItem bi;
                // A dependent BoolItem forwards the state to its own dependents, so chains
                // cascade. Example: A controls B, B controls C; unchecking A disables B, and B
                // then fires false, which disables C even if C stays checked.
                if ((bi = item as BoolItem) != null)
                    bi.OnChange?.Invoke(isCheckedAndEnabled && bi.Condition && bi.Enabled);
            };
        }

        /// <summary>
        /// Mirror of AddDependencyItem: item is enabled only while this box is unchecked or
        /// disabled.
        /// </summary>
        public void AddDependencyItemInverted(ItemBase item)
        {
            item.Enabled = !Condition;
            OnChange += (isCheckedAndEnabled) =>
            {
                item.Enabled = !isCheckedAndEnabled;
                item.OnPropertyChanged(null);
                BoolItem bi;
                if ((bi = item as BoolItem) != null)
                    bi.OnChange?.Invoke(bi.Condition && bi.Enabled);
            };
        }
    }

    /// <summary>
    /// Whole-number setting written with SetLong at SaveIndex.
    /// </summary>
    public class LongItem : ItemBase
    {
        long _value;
        public long Value { get { return _value; } set { if (_value != value) { _value = value; OnPropertyChanged(""); } } }
        public long? DefaultValue { get; set; }

        public override string DisplayValue => Value.ToString();
        public override bool IsDefault => DefaultValue == null || Value == DefaultValue;
        public System.Windows.FontWeight FontWeight { get { return IsDefault ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold; } set { } }

        public override void SaveToIni(IniFile ini)
        {
            ini.SetLong(Section, Name, Value, index: SaveIndex);
        }

        public override ItemBase Clone() { var clone = new LongItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is LongItem src)
            {
                Value = src.Value;
                DefaultValue = src.DefaultValue;
            }
        }
    }

    /// <summary>
    /// Folder path setting; saving writes the text as entered.
    /// </summary>
    public class FolderEditItem : ItemBase
    {
        private string _value;
        public string Value { get { return _value; } set { if (_value != value) { _value = value; OnPropertyChanged(""); } } }
        public string DefaultValue { get; set; } = null;
        public Func<string, string> ExpandPathMacros { get; set; } = null;

        public override string DisplayValue { get { return Value; } }
        public override bool IsDefault { get { return DefaultValue == null || Value == DefaultValue; } }

        public System.Windows.FontWeight FontWeight { get { return IsDefault ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold; } set { } }

        public override void SaveToIni(IniFile ini)
        {
            ini.SetString(Section, Name, Value);
        }

        public override ItemBase Clone() { var clone = new FolderEditItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is FolderEditItem src)
            {
                Value = src.Value;
                DefaultValue = src.DefaultValue;
                ExpandPathMacros = src.ExpandPathMacros;
            }
        }
    }
    /// <summary>
    /// File path setting; saving writes the text as entered.
    /// </summary>
    public class FileEditItem : ItemBase
    {
        private string _value;
        public string Value { get { return _value; } set { if (_value != value) { _value = value; OnPropertyChanged(""); } } }
        public string DefaultValue { get; set; } = null;
        public Func<string, string> ExpandPathMacros { get; set; } = null;

        public override string DisplayValue { get { return Value; } }
        public override bool IsDefault { get { return DefaultValue == null || Value == DefaultValue; } }

        public System.Windows.FontWeight FontWeight { get { return IsDefault ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold; } set { } }

        public override void SaveToIni(IniFile ini)
        {
            ini.SetString(Section, Name, Value);
        }

        public override ItemBase Clone() { var clone = new FileEditItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is FileEditItem src)
            {
                Value = src.Value;
                DefaultValue = src.DefaultValue;
                ExpandPathMacros = src.ExpandPathMacros;
            }
        }
    }

    /// <summary>
    /// Text setting offered together with a list of macro name and value pairs.
    /// </summary>
    public class MacrosEditItem : ItemBase
    {
        private string _value;
        public string Value { get { return _value; } set { if (_value != value) { _value = value; OnPropertyChanged(""); } } }
        public string DefaultValue { get; set; }
        public List<Tuple<string, object>> MacrosList { get; set; }

        public override string DisplayValue { get { return Value; } }
        public override bool IsDefault { get { return DefaultValue == null || Value == DefaultValue; } }

        public System.Windows.FontWeight FontWeight { get { return IsDefault ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold; } set { } }

        public override void SaveToIni(IniFile ini)
        {
            ini.SetString(Section, Name, Value);
        }

        public override ItemBase Clone() { var clone = new MacrosEditItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is MacrosEditItem src)
            {
                Value = src.Value;
                DefaultValue = src.DefaultValue;
                // The clone gets its own list of the same tuple objects; a null list stays null.
                MacrosList = src.MacrosList == null ? null : new List<Tuple<string, object>>(src.MacrosList);
            }
        }
    }

    /// <summary>
    /// Saved through SetEncryptedString rather than SetString.
    /// </summary>
    public class PasswordEditItem : ItemBase
    {
        private string _value;
        public string Value { get { return _value; } set { if (_value != value) { _value = value; OnPropertyChanged(""); } } }
        public string DefaultValue { get; set; } = null;

        public override string DisplayValue { get { return Value; } }
        public override bool IsDefault { get { return DefaultValue == null || Value == DefaultValue; } }

        public System.Windows.FontWeight FontWeight { get { return IsDefault ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold; } set { } }

        public override void SaveToIni(IniFile ini)
        {
            ini.SetEncryptedString(Section, Name, Value);
        }

        public override ItemBase Clone() { var clone = new PasswordEditItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is PasswordEditItem src)
            {
                Value = src.Value;
                DefaultValue = src.DefaultValue;
            }
        }
    }

    /// <summary>
    /// Numeric setting bounded by Min, Max and Step; Integer decides whether it is saved as a long
    /// or a float.
    /// </summary>
    public class UpDownItem : ItemBase
    {
        decimal _value;
        /// <summary>
        /// Notifies only FontWeight.
        /// </summary>
        public decimal Value { get { return _value; } set { if (_value != value) { _value = value; OnPropertyChanged("FontWeight"); } } }
        public decimal Min { get; set; }
        public decimal Max { get; set; }
        public decimal Step { get; set; }
        public bool Integer { get; set; }
        public decimal? DefaultValue { get; set; }

        public System.Windows.FontWeight FontWeight { get { return IsDefault ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold; } }

        /// <summary>
        /// Shows the converted number when ValueConverter is set, matching what SaveToIni writes.
        /// </summary>
        public override string DisplayValue => ((ValueConverter == null) ? Value : (decimal)ValueConverter(this)).ToString();
        public override bool IsDefault => DefaultValue == null || Value == DefaultValue;

        // Пользователь вводит какое-то число. Перед сохранением в инишник, возможно нужно произвести какое-то преобразование этого числа.
        // Задаем в ValueConverter это преобразование. Например, в процентах хранится, а в долях сохраняется.
        // Value - число как ввели
        // savedValue - число для инишника.
        //
        // Если используется конвертер ValueConverter, то при работе с десятичными дробями необходимо установить Integer=false.
        //
        public override void SaveToIni(IniFile ini)
        {
            var savedValue = (ValueConverter == null) ? Value : (decimal)ValueConverter(this);
            if (Integer)
                ini.SetLong(Section, Name, (long)Math.Round(savedValue, MidpointRounding.AwayFromZero));
            else
                ini.SetFloat(Section, Name, savedValue);
        }

        public override ItemBase Clone() { var clone = new UpDownItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is UpDownItem src)
            {
                // ValueConverter is not copied here; it belongs to the base part of Assign.
                Value = src.Value;
                DefaultValue = src.DefaultValue;
                Min = src.Min;
                Max = src.Max;
                Step = src.Step;
                Integer = src.Integer;
            }
        }
    }

    /// <summary>
    /// Decimal setting written with SetFloat at SaveIndex, converted through ValueConverter when
    /// one is set.
    /// </summary>
    public class DecimalItem : ItemBase
    {
        decimal _value;
        public decimal Value { get { return _value; } set { if (_value != value) { _value = value; OnPropertyChanged(null); } } }
        public decimal? DefaultValue { get; set; }

        public override string DisplayValue => ((ValueConverter == null) ? Value : (decimal)ValueConverter(this)).ToString();
        public override bool IsDefault => DefaultValue == null || Value == DefaultValue;
        public FontWeight FontWeight { get { return IsDefault ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold; } set { } }

        public override void SaveToIni(IniFile ini)
        {
            var savedValue = (ValueConverter == null) ? Value : (decimal)ValueConverter(this);
            ini.SetFloat(Section, Name, savedValue, index: SaveIndex);
        }

        public override ItemBase Clone() { var clone = new DecimalItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is DecimalItem src)
            {
                Value = src.Value;
                DefaultValue = src.DefaultValue;
            }
        }
    }

    /// <summary>
    /// Carries an ini entry the editor does not change and writes it back whole, so it is kept on
    /// save.
    /// </summary>
    public class NonEditableItem : ItemBase
    {
        public IniFile.Entry Entry { get; set; }
        public override string DisplayValue { get { return ""; } }

        public override void SaveToIni(IniFile ini)
        {
            ini.SetEntry(Section, Entry);
        }

        public override ItemBase Clone() { var clone = new NonEditableItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is NonEditableItem src)
            {
                // A new Entry filled through Assign keeps the clone from sharing the source's
                // Entry object.
                Entry = new IniFile.Entry();
                Entry.Assign(src.Entry);
            }
        }
    }

    /// <summary>
    /// Layout-only item; saving writes nothing.
    /// </summary>
    public class SeparatorItem : ItemBase
    {
        public override void SaveToIni(IniFile ini)
        {
        }

        public override ItemBase Clone() { var clone = new SeparatorItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
        }
    }

    /// <summary>
    /// Shows Text while writing the stored Entry back unchanged.
    /// </summary>
    public class ReadOnlyEntryItem : ItemBase
    {
        public IniFile.Entry Entry { get; set; }
        public string Text { get; set; }
        public override string DisplayValue { get { return Text; } }

        public override void SaveToIni(IniFile ini)
        {
            ini.SetEntry(Section, Entry);
        }

        public override ItemBase Clone() { var clone = new ReadOnlyEntryItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is ReadOnlyEntryItem src)
            {
                Entry = new IniFile.Entry();
                Entry.Assign(src.Entry);
                Text = src.Text;
            }
        }
    }

    /// <summary>
    /// Duration setting; Days and Time visibility are exposed for the editing control.
    /// </summary>
    public class TimeSpanItem : ItemBase
    {
        private TimeSpan _selectedTime;
        public TimeSpan SelectedTime { get { return _selectedTime; } set { if (_selectedTime != value) { _selectedTime = value; OnPropertyChanged(""); } } }
        public TimeSpan? DefaultTime { get; set; }

        public Visibility DaysVisibility { get; set; } = Visibility.Visible;
        public Visibility TimeVisibility { get; set; } = Visibility.Visible;

        public override string DisplayValue => SelectedTime.ToString();
        public override bool IsDefault => DefaultTime == null || SelectedTime == DefaultTime;

        public System.Windows.FontWeight FontWeight { get { return IsDefault ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold; } set { } }

        public override void SaveToIni(IniFile ini)
        {
            // Ticks are written as 16 zero-padded hex digits; one hour, 36,000,000,000 ticks,
            // becomes 0000000861C46800.
            ini.SetLong(Section, Name, SelectedTime.Ticks, 0, "{0:X16}");
        }

        public override ItemBase Clone() { var clone = new TimeSpanItem(); clone.Assign(this); return clone; }
        protected override void Assign(ItemBase rhs)
        {
            base.Assign(rhs);
            if (rhs is TimeSpanItem src)
            {
                SelectedTime = src.SelectedTime;
                DefaultTime = src.DefaultTime;
            }
        }
    }

    /// <summary>
    /// Binds a picker dialog to the editor item that hosts it; SaveToIni writes the dialog's state.
    /// </summary>
    public abstract class CustomDialogData
    {
        public abstract void SaveToIni(IniFile ini);
        public CustomDialogPickerBase Dialog { get; set; }
        public CustomDialogPickerItem PickerItem { get; set; }

        /// <summary>
        /// Вызывается при добавлении диалога как нестатичного таба.
        /// </summary>
        public virtual void Init(CustomDialogPickerItem cpi) { }
    }

    /// <summary>
    /// T is created with its parameterless constructor in the constructor, so Dialog exists from
    /// construction on.
    /// </summary>
    public class CustomDialogData<T> : CustomDialogData where T : CustomDialogPickerBase, new()
    {
        /// <summary>
        /// Source ini kept until Init, which deserializes from it.
        /// </summary>
        private readonly IniFile from;
        public CustomDialogData(in IniFile from, object userData = null)
        {
            this.from = from;

            T d = new T();
            d.userData = userData;
            Dialog = d;
        }

        /// <summary>
        /// Reads Section and Name from PickerItem, not from the argument, so PickerItem has to be
        /// set before Init runs.
        /// </summary>
        public override void Init(CustomDialogPickerItem cdpi)
        {
            Dialog.pickerItem = cdpi;
            Dialog.Deserialize(from, PickerItem.Section, PickerItem.Name);
            if (Dialog.TpObj is TabPicker)
                PickerItem.Enabled = (Dialog.TpObj as TabPicker).EnabledForDisplay != false;
            Dialog.UpdateData(CustomDialogPickerBase.ActualData.Save);
        }

        /// <summary>
        /// Вызывается если диалог определен как нестатичный таб.
        /// </summary>
        /// <param name="ini"></param>
        public override void SaveToIni(IniFile ini)
        {
            // Copies the editor's enabled state back into the settings object before writing, so
            // it is included in what is saved.
            if (Dialog.TpObj is TabPicker)
                (Dialog.TpObj as TabPicker).EnabledForDisplay = PickerItem.Enabled;
            // Here the callback gets the dialog as its first argument and replaces Serialize
            // completely.
            if (PickerItem.CustomizableBehavior != null)
                PickerItem.CustomizableBehavior(Dialog, "SaveToIni", ini, out _);
            else
                Dialog.Serialize(ini, PickerItem.Section, PickerItem.Name);
        }
    }
}
