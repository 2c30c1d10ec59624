/*
 * Edits a remove-text operation (search text, match mode, case sensitivity and page range) held in
 * a Tp_RemoveText object that TpObj exposes. The mode combo box lists three modes, each tagged
 * with its enum value. The page range uses the same convention as the other pickers: "all" in
 * stored data, and an empty range with AllPages true in the control. Save and Restore snapshot the
 * object and copy it back, and the title is the search text.
 */
using System.Collections.Generic;
using Utils.Localization;
using TaskProcessor.Communicator;
using System.Windows.Controls;

namespace Utils.Controls
{
    public partial class RemoveText_PickerControl : CustomDialogPickerBase
    {
        /// <summary>
        /// This property is not stored in data; SetAllPages derives it from the page range.
        /// </summary>
        public bool AllPages { get; set; }
        public string PageRange
        {
            get { return data.pageRange; }
            set { data.pageRange = value; }
        }
        public string Text
        {
            get { return data.text; }
            set { data.text = value; }
        }
        public Tp_RemoveText.Mode Mode
        {
            get { return data.mode; }
            set { data.mode = value; }
        }
        public bool CaseSensitive
        {
            get { return data.caseSensitive; }
            set { data.caseSensitive = value; }
        }
        public Tp_RemoveText data = new Tp_RemoveText();
        public Tp_RemoveText _s_data = new Tp_RemoveText();
        public RemoveText_PickerControl()
        {
            InitializeComponent();

            // Each combo item shows a localized label and carries its Mode in Tag, in the order
            // Contains, StartsWith, UsingWildcards.
            var modesStr = new List<System.Tuple<Tp_RemoveText.Mode, string>>()
            {
                new System.Tuple<Tp_RemoveText.Mode, string>(Tp_RemoveText.Mode.Contains, T._("Contains")),
                new System.Tuple<Tp_RemoveText.Mode, string>(Tp_RemoveText.Mode.StartsWith, T._("Starts with")),
                new System.Tuple<Tp_RemoveText.Mode, string>(Tp_RemoveText.Mode.UsingWildcards, T._("Using wildcards"))
            };
            modesStr.ForEach(x => Mode_cbx.Items.Add(new ComboBoxItem(){Content=x.Item2, Tag = x.Item1}));
        }
        public override void Deserialize(IniFile ini, string section, string name)
        {
            if (ini != null)
                data.Get(ini, section, name);
        
            SetAllPages();
        }
        public override void Serialize(IniFile ini, string section, string name)
        {
            // A blank range is saved as "all" and also changed in data itself.
            if (string.IsNullOrWhiteSpace(data.pageRange)) data.pageRange = "all";
            data.Set(ini, section, name);
        }
        public override void UpdateData(ActualData ad)
        {
            switch (ad)
            {
                case ActualData.Save:
                    _s_data.Assign(data);
                    SetAllPages();
                    OnPropertyChanged(null);
                    break;
                case ActualData.Restore:
                    data.Assign(_s_data);
                    break;
                // The checkbox takes priority. Otherwise the trimmed box text is used, and blank
                // text gives "all".
                case ActualData.GetFromControls:
                    if (AllPages) 
                        PageRange = "all";
                    else 
                        PageRange = PageRange_edt.Text.Trim().IsEmpty() ? "all" : PageRange_edt.Text.Trim();
                    break;
            }
        }
        void SetAllPages() 
        {
            // Only the exact text "all" becomes the empty, all-pages form.
            if (data.pageRange == "all") data.pageRange = "";
            AllPages = data.pageRange.IsNullOrEmpty();
        }

        public override string Title
        {
            get
            {
                // The title is the search text as stored, so it can be null or empty.
                return data.text;
            }
        }

        public override TaskProcessor.Communicator.Tp_Base TpObj 
        { 
            get { return data; } 
        }
    }
}
