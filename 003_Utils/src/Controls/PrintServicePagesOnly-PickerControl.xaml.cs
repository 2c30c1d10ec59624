/*
 * Edits a "print service pages only" option and an optional list of file formats, all held in one
 * Tp_PrintServicePagesOnly object that TpObj exposes. Deserialize and Serialize move that object
 * to and from an ini section. UpdateData runs the dialog cycle: Save copies data into a snapshot
 * and refreshes the format text, Restore copies the snapshot back, and GetFromControls parses the
 * format box into the list. Title summarizes the current state, and IsDefault is true whenever the
 * option is off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using TaskProcessor.Communicator;

namespace Utils.Controls
{
    [SuppressMessage(
        "Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "Utils.Controls.ModalInputWindow.ReportInErrorbox(System.String)")]
    [SuppressMessage(
        "Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "Utils.Controls.PropertyGrid.AddItem(System.Collections.Generic.List`1<System.String>,System.String,System.Collections.IEnumerable,System.String,System.String,System.String,Utils.Controls.FileLikeUserInterfaceControls.IItemData,System.String,System.String,System.String,System.String,System.EventHandler`1<PropertyValueChangedEventArgs>,System.Func`2<Utils.Controls.ItemBase,System.String>,System.Func`2<System.Object,System.Object>,System.Func`2<System.Object,System.Object>,System.Func`2<System.Object,System.Object>,System.Func`2<System.Object,System.Boolean>,System.Func`2<System.Object,System.Boolean>,System.Func`2<System.Type,System.String>)")]

    public partial class PrintServicePagesOnly_PickerControl : CustomDialogPickerBase
    {
        /// <summary>
        /// The PrintServicePagesOnly and AllFormats properties read and write data directly, so
        /// they and the serialized object never diverge.
        /// </summary>
        public bool PrintServicePagesOnly
        {
            get { return data.enabled; }
            set { data.enabled = value; }
        }
        public bool AllFormats
        {
            get { return data.allFormats; }
            set { data.allFormats = value; }
        }
        /// <summary>
        /// Set only by Deserialize and by the Save step, so it can lag behind data between those
        /// calls.
        /// </summary>
        public string SelectedFormatsString { get; set; }
        public readonly Tp_PrintServicePagesOnly data = new Tp_PrintServicePagesOnly();
        /// <summary>
        /// Filled on Save and copied back on Restore, which lets a cancelled edit return to the
        /// saved values.
        /// </summary>
        readonly Tp_PrintServicePagesOnly _s_data = new Tp_PrintServicePagesOnly();
        /// <summary>
        /// Joins selectedFormats as upper-cased names; entries named docx and jpg give "DOCX, JPG",
        /// and a null or empty list gives "".
        /// </summary>
        string GetFormatStr()
        {
            string r = "";
            if (data.selectedFormats.IsNullOrEmpty() == false)
            {
                for (int i = 0; i < data.selectedFormats.Count; i++)
                {
                    // The separator goes before every entry except the first, so the result never
                    // ends with a comma.
                    if (i != 0)
                        r += ", ";
                    r += data.selectedFormats[i].ToString().ToUpperInvariant();
                }
            }
            return r;
        }
        /// <summary>
        /// Rebuilds selectedFormats from the edit box: it clears the list, splits on commas, and
        /// adds each trimmed token that FilesInfo.GetFileType resolves with RC.Ok. Tokens that fail
        /// the lookup are dropped without notice.
        /// </summary>
        void SetFormatStr()
        {
            if (data.selectedFormats != null)
                data.selectedFormats.Clear();
            if (SelectedFormats_edt.Text.IsNullOrEmpty() == false)
            {
                // RemoveEmptyEntries drops the empty piece in "docx,,jpg", but a piece made only
                // of spaces survives and becomes "" after Trim.
                string[] strs = SelectedFormats_edt.Text.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                var tf = new FilesInfo();
                foreach (string s in strs)
                {
                    FileType ft;
                    if (tf.GetFileType(s.Trim(), out ft) == RC.Ok)
                    {
                        // selectedFormats can still be null at this point because of the null
                        // check above, so it is created on the first match.
                        if (data.selectedFormats == null)
                            data.selectedFormats = new List<FileType>();
                        data.selectedFormats.Add(ft);
                    }
                }
                if (data.selectedFormats.IsNullOrEmpty() == false)
                {
                    // Repeated types collapse to one, and the box is rewritten in upper case, so
                    // "docx, DOCX" becomes "DOCX" when both tokens resolve to the same type.
                    data.selectedFormats = data.selectedFormats.Distinct().ToList();
                    SelectedFormats_edt.Text = GetFormatStr();
                }
            }
            // If no valid format remains, including when the box was empty, the control falls back
            // to all formats and clears the box.
            if (data.selectedFormats.IsNullOrEmpty())
            {
                data.allFormats = true;
                SelectedFormats_edt.Text = "";
            }
            OnPropertyChanged(null);
        }

        public override Tp_Base TpObj { get { return data; } }

        public PrintServicePagesOnly_PickerControl()
        {
            InitializeComponent();

            PrintServicePagesOnly_cbx.Content = Utils.Localization.T._("Print service pages only");
            SelectedFormatsHelp_ttp.ToolTip = Utils.Localization.T._(
                "Specify file format extensions." + "\n" +
                "Multiple extensions separated by comma can be specified," + "\n" +
                "for example: \"DOCX, JPG, XLS\"");
        }

        void CustomDialogPickerBase_Loaded(object sender, RoutedEventArgs e)
        {
            Width = ActualWidth; // For column auto-size in parent PropertyGrid.
        }
        public override void Deserialize(IniFile ini, string section, string name)
        {
            if (ini != null)
                data.Get(ini, section, name);
            SelectedFormatsString = GetFormatStr();
        }
        public override void Serialize(IniFile ini, string section, string name)
        {
            data.Set(ini, section, name);
        }
        public override void UpdateData(ActualData ad)
        {
            switch (ad)
            {
                case ActualData.Save:
                    _s_data.Assign(data);
                    SelectedFormatsString = GetFormatStr();
                    OnPropertyChanged(null);
                    break;
                case ActualData.Restore:
                    data.Assign(_s_data);
                    break;
                // Only the format box is read here, and data.allFormats changes only through the
                // fallback in SetFormatStr.
                case ActualData.GetFromControls:
                    SetFormatStr();
                    break;
            }
        }

        /// <summary>
        /// With the option off the title is "No". With all formats it is "Yes: All". Otherwise it
        /// is "Yes: " plus the list, e.g. "Yes: DOCX, JPG".
        /// </summary>
        public override string Title
        {
            get
            {
                if (data.enabled == false)
                    return Utils.Localization.T._("No");
                if (data.allFormats)
                    return Utils.Localization.T._("Yes: All");
                return Utils.Localization.T._("Yes") + ": " + GetFormatStr();
            }
        }
        /// <summary>
        /// The format settings play no part here: any state with the option off counts as default.
        /// </summary>
        public override bool IsDefault { get { return data.enabled == false; } }
    }
}
