/*
 * Edits a list of strings as one newline-separated text and stores it in an ini file either as a
 * single string or as a string list. Deserialize first applies a Data object passed as userData,
 * which sets options and initial text, then replaces the text from the ini when one is given.
 * Serialize removes the existing entry, runs the BeforeSave hook, and writes the text back; in
 * list mode it splits it with SplitIntoLines. UpdateData only snapshots and restores text, since
 * the text is bound directly. Title builds a short summary and, when alternateColor is set, also
 * writes colored runs into the toggle button's TextBlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using System.Windows.Threading;
using System.Collections;

namespace Utils.Controls
{
    /// <summary>
    /// Interaction logic for EditableStringList_PickerControl.xaml
    /// </summary>
    public partial class EditableStringList_PickerControl : CustomDialogPickerBase
    {
        /// <summary>
        /// Options passed through userData; a non-empty list takes precedence over text as the
        /// initial value.
        /// </summary>
        public class Data
        {
            public string text;
            public IEnumerable<string> list;
            public string defaultText;
            public bool saveAsStringList;
            public bool alternateColor;
            public bool quoted;
            public Action<IniFile> BeforeSave;
            public char[] additionalSeparators;
        }

        #region Dependency Properties

        /// <summary>
        /// Never returns null, so bindings see an empty string when nothing was loaded.
        /// </summary>
        public string Text { get => text ?? ""; set { text = value; OnPropertyChanged(nameof(Text)); } }

        private bool saveAsStringList = false;
        string text;
        string _s_text;

        public string defaultText;

        bool alternateColor = false;

        Action<IniFile> BeforeSave;
        bool quoted;
        char[] additionalSeparators;

        #endregion Dependency Properties

        public EditableStringList_PickerControl()
        {
            parentMargin = new Thickness(0);

            InitializeComponent();
        }

        static string List2Text(string[] strList, bool quoted)
        {
            // An empty array or a single empty element both give "". Elements are joined with
            // "\n"; when quoted, an empty element becomes "\"\"" so it remains a visible line,
            // e.g. ["a","","b"] gives "a\n\"\"\nb".
            if (strList.IsNullOrEmpty() || strList[0].IsNullOrEmpty() && strList.Length == 1) return "";

            var b = new StringBuilder();
            int n = 0;
            if (quoted)
            {
                foreach (var p in strList)
                {
                    if (n++ > 0) b.Append("\n");
                    if (p.IsNullOrEmpty()) b.Append("\"\"");
                    else
                    {
                        b.Append(p);
                    }
                }
            }
            else
                foreach (var p in strList)
                {
                    if (n++ > 0) b.Append("\n");
                    b.Append(p);
                }
            return b.ToString();
        }

        public override void Deserialize(IniFile ini, string section, string name)
        {
            Data data = userData as Data;
            if (data != null)
            {
                if (!data.list.IsNullOrEmpty())
                    text = List2Text(data.list.ToArray(), data.quoted);
                else
                    text = data.text;

                defaultText = data.defaultText;
                saveAsStringList = data.saveAsStringList;
                alternateColor = data.alternateColor;
                quoted = data.quoted;
                BeforeSave = data.BeforeSave;
                additionalSeparators = data.additionalSeparators;
            }
            if (ini != null)
            {
                // In list mode a missing list yields "" rather than keeping the text from
                // userData.
                if (saveAsStringList)
                {
                    var strList = ini.GetStringList(section, name, null);
                    if (strList != null)
                    {
                        text = List2Text(strList.ToArray(), quoted);
                    }
                    else
                         text = "";
                }
                else
                    text = ini.GetString(section, name, "", 0);
            }
        }

        public override void Serialize(IniFile ini, string section, string name)
        {
            // Removes the old value first so nothing written in the other format remains under the
            // same name.
            ini.RemoveEntry(section, name);
            BeforeSave?.Invoke(ini);

            if (saveAsStringList)
            {
                var strList = SplitIntoLines();
                if (!strList.IsNullOrEmpty())
                {
                    // Strips surrounding quotes so a "\"\"" line written by List2Text is stored as
                    // an empty element.
                    if (quoted)
                        for (int i = 0; i < strList.Count; ++i)
                            strList[i] = strList[i].Trim('"');
                    // When no non-blank lines remain, the else branch writes the raw text as a
                    // plain string instead.
                    ini.SetStringList(section, name, strList);
                }
                else
                    ini.SetString(section, name, text, 0);
            }
            else
                ini.SetString(section, name, text, 0);
        }

        /// <summary>
        /// Splits on newline plus any extra separators, trims each piece and drops blank ones, e.g.
        /// "a, b\n\n c" with ',' gives ["a","b","c"]. Returns null for empty text, and any
        /// exception is swallowed and also gives null.
        /// </summary>
        public List<string> SplitIntoLines()
        {
            try
            {
                if (!text.IsNullOrEmpty())
                {
                    var lineSeparators = new List<char> { '\n' };
                    if (additionalSeparators != null)
                        lineSeparators.AddRange(additionalSeparators);

                    var strings = text.Split(lineSeparators.ToArray()).Select(p => p.Trim()).
                        Where(p => !string.IsNullOrWhiteSpace(p)).ToList();

                    return strings;
                }
            }
            catch (Exception e)
            {
            }

            return null;
        }

        public override void UpdateData(ActualData ad)
        {
            switch (ad)
            {
                case ActualData.Save:
                    _s_text = text;
                    OnPropertyChanged(null);
                    break;
                case ActualData.Restore:
                    text = _s_text;
                    break;
                case ActualData.GetFromControls:
                    break;
            }
        }

        public override string Title
        {
            get
            {
                TextBlock titleBlock = null;

                var t = Get_ToggleButton_TextBlock();
                if (t != null)
                {
                    titleBlock = t;
                    // Cleared before the early return so stale runs from an earlier summary do not
                    // stay visible.
                    titleBlock.Inlines.Clear();
                }

                if (text.IsNullOrEmpty()) return "";

                try
                {
                    // At most 32 pieces; the 32nd keeps the remaining text unsplit.
                    var strings = text.Split(new char[] { '\n' }, 32, StringSplitOptions.RemoveEmptyEntries);
                    if (strings.IsNullOrEmpty()) return text;

                    var outputStrings = new List<string>();
                    // Character budget for the summary: with 500 used, a 20-character line drives
                    // it to -8, so only its first 12 characters are kept, followed by "…".
                    int strsLeft = 512;
                    foreach (var str in strings)
                    {
                        var s = str.Trim();
                        if (s.IsEmpty()) continue;
                        strsLeft -= s.Length;
                        if (strsLeft < 0)
                        {
                            outputStrings.Add(s.Substring(0, s.Length + strsLeft) + "…");
                            break;
                        }
                        outputStrings.Add(s);
                    }
                    if (outputStrings.IsNullOrEmpty()) return text;
                    // Lines at odd indexes get a background brush so neighbors can be told apart;
                    // the full text is returned.
                    if (alternateColor)
                    {
                        if (titleBlock != null)
                        {
                            titleBlock.Inlines.Clear();
                            for (int i = 0; i < outputStrings.Count; ++i)
                            {
                                var run = new Run(outputStrings[i]);
                                if ((i & 1) == 1)
                                    run.Background = Func.ToSolidColorBrush(0xFFC4E8AC);
                                titleBlock.Inlines.Add(run);
                                titleBlock.Inlines.Add(" ");
                            }
                        }
                        return text;
                    }

                    var s2 = "";
                    // The list is known to be non-empty here, so index 0 exists; items are joined
                    // with ", ".
                    for (int i = 0; ; ++i)
                    {
                        s2 += outputStrings[i];
                        if (i >= outputStrings.Count - 1) break;
                        s2 += ", ";
                    }
                    return s2;
                }
                catch { }

                return text;
            }
        }

        /// <summary>
        /// True for empty text, when no default is set, or when the trimmed text equals
        /// defaultText.
        /// </summary>
        public override bool IsDefault => text.IsNullOrEmpty() || defaultText == null || text.Trim() == defaultText;
    }
}
