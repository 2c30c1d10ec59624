/*
 * A WPF picker panel edits page-rotation settings kept in one Tp_RotatePages object, and its
 * properties wrap that object's angle, direction and page range. Loading and saving to an ini
 * section, together with the Save/Restore/GetFromControls cycle, work as in the resize picker: a
 * second object holds the snapshot, and "all" is shown as an empty range. SetAllPages also matches
 * the preset-angle radio buttons to the stored angle. The preset buttons write 90, 180 or 270
 * straight into the angle, while the arbitrary choice leaves the angle to the numeric editor.
 */
using System.Windows;
using System.Windows.Controls;
using Utils.Localization;
using TaskProcessor.Communicator;
using System;
using System.Linq;

namespace Utils.Controls
{
    /// <summary>
    /// Interaction logic for RotatePages_PickerControl.xaml
    /// </summary>
    public partial class RotatePages_PickerControl : CustomDialogPickerBase
    {
        /// <summary>
        /// Rotation in degrees; the preset buttons set it directly and GetFromControls overwrites
        /// it from Angle_edt.
        /// </summary>
        public int Angle
        {
            get { return rotData.angle; }
            set
            {
                rotData.angle = value;
            }
        }
        public bool Clockwise
        {
            get { return rotData.rotationClockwise; }
            set
            {
                rotData.rotationClockwise = value;
            }
        }
        public bool AllPages { get; set; }

        public string PageRange
        {
            get { return rotData.pageRange; }
            set
            {
                rotData.pageRange = value;
            }
        }
        public TaskProcessor.Communicator.Tp_RotatePages rotData = new TaskProcessor.Communicator.Tp_RotatePages();
        /// <summary>
        /// Snapshot for Restore, filled by Assign on Save; the field is readonly, so Assign changes
        /// its contents rather than replacing it.
        /// </summary>
        readonly TaskProcessor.Communicator.Tp_RotatePages _s_rotData = new TaskProcessor.Communicator.Tp_RotatePages();
        public override TaskProcessor.Communicator.Tp_Base TpObj { get { return rotData; } }

        public RotatePages_PickerControl()
        {
            InitializeComponent();

            Warning_ttp.ToolTip = T._("Arbitrary angle only for raster images. Please use right angle for PDF.", "ToolTip:RotationDegree");
        }

        public override void Deserialize(IniFile ini, string section, string name)
        {
            if (ini != null)
            {
                rotData.Get(ini, section, name);
            }
            // Runs even when ini is null, so the range and radio buttons always match the current
            // rotData.
            SetAllPages();
        }

        public override void Serialize(IniFile ini, string section, string name)
        {
            // A blank range is saved as "all" and stays that way in rotData.
            if (string.IsNullOrWhiteSpace(rotData.pageRange))
            {
                rotData.pageRange = "all";
            }
            rotData.Set(ini, section, name);
        }

        public override void UpdateData(ActualData ad)
        {
            switch (ad)
            {
                case ActualData.Save:
                    // The snapshot is taken before SetAllPages, so the snapshot keeps "all" while
                    // the live range is cleared for the UI.
                    _s_rotData.Assign(rotData);
                    SetAllPages();
                    OnPropertyChanged(null);
                    break;

                case ActualData.Restore:
                    rotData.Assign(_s_rotData);
                    break;

                case ActualData.GetFromControls:
                    // The numeric editor is the source of the angle here, even after a preset
                    // button set it.
                    rotData.angle = (int)Angle_edt.Value;
                    if (AllPages)
                        PageRange = "all";
                    else
                        PageRange = string.IsNullOrEmpty(PageRange_edt.Text.Trim()) ? "all" : PageRange_edt.Text.Trim();
                    break;
            }
        }

        /// <summary>
        /// Besides the "all" to empty conversion, this picks the radio button that matches the
        /// angle; 0, 45 or any other value not listed leaves the arbitrary button checked.
        /// </summary>
        void SetAllPages()
        {
            if (rotData.pageRange == "all")
                rotData.pageRange = "";  //// To start ui from "All pages"
            AllPages = string.IsNullOrEmpty(rotData.pageRange);

            // All four buttons are reset first so that exactly one stays checked after the switch.
            ArbitraryAngle_rbt.IsChecked = true;    /// Default
            Degree90_rbt.IsChecked = false;
            Degree180_rbt.IsChecked = false;
            Degree270_rbt.IsChecked = false;
            switch (rotData.angle)
            {
                case 90:
                    Degree90_rbt.IsChecked = true;
                    break;
                case 180:
                    Degree180_rbt.IsChecked = true;
                    break;
                case 270:
                    Degree270_rbt.IsChecked = true;
                    break;
            }
        }


        public override string Title
        {
            get
            {
                // Uses the editor value and the direction flag, for example "Angle: 90°,
                // clockwise".
                return Utils.Localization.T._("Angle:", "Property:rotate_angle") + " " + Angle_edt.Value.ToString() + "°, " + (rotData.rotationClockwise ? Utils.Localization.T._("clockwise", "Property:rotate_left") : Utils.Localization.T._("counterclockwise", ""));
            }
        }

        /// <summary>
        /// Leaves Angle unchanged, because an arbitrary angle comes from the editor on
        /// GetFromControls.
        /// </summary>
        private void ArbitraryAngle_rbt_Click(object sender, RoutedEventArgs e)
        {
            OnPropertyChanged(null);
        }

        private void Degree90_rbt_Click(object sender, RoutedEventArgs e)
        {
            Angle = 90;
            OnPropertyChanged(null);
        }

        private void Degree180_rbt_Click(object sender, RoutedEventArgs e)
        {
            Angle = 180;
            OnPropertyChanged(null);
        }

        private void Degree270_rbt_Click(object sender, RoutedEventArgs e)
        {
            Angle = 270;
            OnPropertyChanged(null);
        }
    }
}
