/*
 * Edits whether subfolders are recursed and which subfolder masks are excluded, all held in a
 * Tp_RecurseSubfolders object that TpObj exposes. The masks are kept as one newline-separated
 * string. Deserialize takes its input from a Data payload in userData when one is given, and from
 * the ini file otherwise; either path can also set the default values. IsDefault compares the
 * current data with that default. Save and Restore snapshot the object and copy it back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Utils.Localization;
using TaskProcessor.Communicator;

namespace Utils.Controls
{
    [SuppressMessage(
        "Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "Utils.Controls.ModalInputWindow.ReportInErrorbox(System.String)")]
    [SuppressMessage(
        "Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "Utils.Controls.PropertyGrid.AddItem(System.Collections.Generic.List`1<System.String>,System.String,System.Collections.IEnumerable,System.String,System.String,System.String,Utils.Controls.FileLikeUserInterfaceControls.IItemData,System.String,System.String,System.String,System.String,System.EventHandler`1<PropertyValueChangedEventArgs>,System.Func`2<Utils.Controls.ItemBase,System.String>,System.Func`2<System.Object,System.Object>,System.Func`2<System.Object,System.Object>,System.Func`2<System.Object,System.Object>,System.Func`2<System.Object,System.Boolean>,System.Func`2<System.Object,System.Boolean>,System.Func`2<System.Type,System.String>)")]

    public partial class RecurseSubfolders_PickerControl : CustomDialogPickerBase
    {
        public bool RecurseSubfolders
        {
            get { return data.recurseSubfolders; }
            set { data.recurseSubfolders = value; }
        }
        /// <summary>
        /// This property returns the raw newline-separated string, not a list.
        /// </summary>
        public string ExcludeMasks {
            get { return data.subfolderExcludeMasks; }
            set { data.subfolderExcludeMasks = value; }
        }

        readonly Tp_RecurseSubfolders data = new Tp_RecurseSubfolders();
        /// <summary>
        /// Filled on Save and copied back on Restore.
        /// </summary>
        readonly Tp_RecurseSubfolders _s_data = new Tp_RecurseSubfolders();
        public RecurseSubfolders_PickerControl()
        {
            InitializeComponent();
        }
        public override Tp_Base TpObj { get { return data; } }
        /// <summary>
        /// Holds the reference values for IsDefault. It is null until Deserialize finds a default.
        /// </summary>
        Tp_RecurseSubfolders defaultData;
        public override void Deserialize(IniFile ini, string section, string name)
        {
            // When a Data payload is present, the ini argument is ignored and the mask list is
            // flattened into the string field.
            Data userdata = userData as Data;
            if (userdata != null)
            {
                data.recurseSubfolders = userdata.recurseSubfolders;
                data.subfolderExcludeMasks = "";
                // Masks are joined with "\n" between entries and none after the last, so ["bin",
                // "obj"] gives "bin\nobj". A null or empty list leaves "".
                if (userdata.subfolderExcludeMasks.IsNullOrEmpty() == false)
                    for (int i = 0; i < userdata.subfolderExcludeMasks.Count; i++)
                    {
                        data.subfolderExcludeMasks += userdata.subfolderExcludeMasks[i];
                        if (i < userdata.subfolderExcludeMasks.Count - 1)
                            data.subfolderExcludeMasks += "\n";
                    }

                // This can set defaultData to null when the payload carries no default.
                this.defaultData = userdata.defaultData;
            }
            else
            {
                if (ini != null)
                    data.Get(ini, section, name);

                // Otherwise userData may itself be the default object; any other userData leaves
                // defaultData as it was.
                Tp_RecurseSubfolders rsd = userData as Tp_RecurseSubfolders;
                if (rsd != null)
                    this.defaultData = rsd;
            }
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
                    OnPropertyChanged(null);
                    break;
                case ActualData.Restore:
                    data.Assign(_s_data);
                    break;
            }
        }
        public override string Title
        {
            get
            {
                string s = RecurseSubfolders ? T._("Enabled") : T._("Disabled");
                if (data.subfolderExcludeMasks.IsNullOrEmpty() == false)
                {
                    // Entries are trimmed and blank lines dropped, so "bin\n \nobj" with recursion
                    // on shows as Enabled; Exclude: "bin", "obj".
                    List<string> strs = data.subfolderExcludeMasks.Split('\n').Select(p => p.Trim()).Where(p => p.IsNullOrEmpty() == false).ToList();
                    if (strs.IsNullOrEmpty() == false)
                    {
                        s += "; Exclude: ";
                        s += "\"" + string.Join("\", \"", strs) + "\"";
                    }
                }
                return s;
            }
        }
        /// <summary>
        /// With no default known, every state counts as default; otherwise Equals against data
        /// decides.
        /// </summary>
        public override bool IsDefault { get { return defaultData == null ? true : defaultData.Equals(data); } }

        /// <summary>
        /// A payload passed through userData; its list form of the masks is joined into data's
        /// string field.
        /// </summary>
        public class Data
        {
            public bool recurseSubfolders;
            public List<string> subfolderExcludeMasks;
            public Tp_RecurseSubfolders defaultData;
        }
    }
}
