/*
 * A WPF dialog picker that edits crop settings kept in a single Tp_CropSizeto instance, which it
 * also exposes as TpObj. Deserialize loads that instance from an ini section and takes userData as
 * the default to compare against. Serialize writes it back. UpdateData snapshots it into a second
 * instance and restores it from there, and also reads the page range from the controls. A page
 * range of "all" is held in memory as an empty string, which is what sets the AllPages flag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Utils.Controls;
using Utils.Localization;
using static Utils.Measurement;



namespace Utils.Controls
{
    public partial class CropPages_PickerControl : CustomDialogPickerBase
    {
        private TaskProcessor.Communicator.Tp_CropSizeto defaultCropData;
        public bool AllPages { get; set; }
        /// <summary>
        /// These properties have no storage of their own and forward to cropData, so edits land in
        /// the object that Serialize writes.
        /// </summary>
        public string PageRange { get => cropData.pageRange; set => cropData.pageRange = value; }
        public decimal Left { get => cropData.left; set => cropData.left = value; }
        public decimal Top { get => cropData.top; set => cropData.top = value; }
        public decimal Right { get => cropData.right; set => cropData.right = value; }
        public decimal Bottom { get => cropData.bottom; set => cropData.bottom = value; }

        public Unit Units { get => cropData.units; set => cropData.units = value; }
        public readonly TaskProcessor.Communicator.Tp_CropSizeto cropData = new TaskProcessor.Communicator.Tp_CropSizeto();
        /// <summary>
        /// Snapshot written by UpdateData(Save) and copied back by UpdateData(Restore).
        /// </summary>
        public readonly TaskProcessor.Communicator.Tp_CropSizeto _s_cropData = new TaskProcessor.Communicator.Tp_CropSizeto();
        public override TaskProcessor.Communicator.Tp_Base TpObj => cropData;

        public CropPages_PickerControl()
        {
            InitializeComponent();
            List<Tuple<Unit, string>> units = new List<Tuple<Unit, string>>
            {
                new Tuple <Unit,string> (Unit.Pixel,T._("pixel","Context: Measurement unit")),
                new Tuple <Unit,string> (Unit.Millimeter,  T._("mm","Context: Measurement unit")),
                new Tuple <Unit,string> (Unit.Centimeter,  T._("cm","Context: Measurement unit")),
                new Tuple <Unit,string> (Unit.Inch,  T._("inch","Context: Measurement unit")),
                new Tuple <Unit,string> (Unit.Percent,  T._("percent","Context: Measurement unit")),
            };
            // Each item shows the label and carries its Unit value in Tag.
            units.ForEach(x => Unit_cbx.Items.Add(new ComboBoxItem { Content = x.Item2, Tag = x.Item1 }));
        }

        public override void Deserialize(IniFile ini, string section, string name)
        {
            // A null ini leaves cropData unchanged, but the default and AllPages are still updated
            // below.
            if (ini != null)
            {
                cropData.Get(ini, section, "");
            }
            if (userData is TaskProcessor.Communicator.Tp_CropSizeto dt)
            {
                // If userData is not crop data, the previous default stays; if none was ever set,
                // IsDefault reports true.
                defaultCropData = dt;
            }
            SetAllPages();
        }
        public override void Serialize(IniFile ini, string section, string name)
        {
            // Blank is stored as "all", and SetAllPages turns "all" back into blank after loading.
            if (string.IsNullOrWhiteSpace(cropData.pageRange))
            {
                cropData.pageRange = "all";
            }
            cropData.Set(ini, section, "");
        }

        public override void UpdateData(ActualData ad)
        {
            switch (ad)
            {
                case ActualData.Save:
                    // The snapshot is taken before the labels and AllPages change, so Restore
                    // returns to this state.
                    _s_cropData.Assign(cropData);
                    if (!cropData.marginsMode)
                    {
                        // In rectangle mode the third and fourth values are a size rather than
                        // margins.
                        Right_txt.Text = T._("Width:", "");
                        Bottom_txt.Text = T._("Height:", "");
                    }
                    SetAllPages();
                    // Passing null signals that every property may have changed.
                    OnPropertyChanged(null);
                    break;
                case ActualData.Restore:
                    cropData.Assign(_s_cropData);
                    break;
                case ActualData.GetFromControls:
                    if (AllPages)
                    {
                        PageRange = "all";
                    }
                    else
                    {
                        // For example, "  " gives "all" and " 1-3 " gives "1-3".
                        PageRange = PageRange_edt.Text.Trim().IsEmpty() ? "all" : PageRange_edt.Text.Trim();
                    }
                    break;
            }

        }
        private void SetAllPages()
        {
            // For example, "all" becomes "" and sets AllPages to true, while "2-5" leaves AllPages
            // false.
            if (cropData.pageRange == "all") cropData.pageRange = "";
            AllPages = cropData.pageRange.IsNullOrEmpty();
        }

        public override string Title
        {
            get
            {
                // With no unit selected the title is empty.
                if (Unit_cbx.SelectedValue == null)
                {
                    return "";
                }
                else if (cropData.marginsMode)
                {
                    return T._("Margins:", "") + " " + Left_edt.Text + ", " + Top_edt.Text + ", " + Right_edt.Text + ", " + Bottom_edt.Text + " " + GetShortName((Unit)Unit_cbx.SelectedValue);
                }
                else
                {
                    // For example, "Rectangle: (10, 20) 100 x 50" followed by the unit's short
                    // name.
                    return T._("Rectangle:", "") + " (" + Left_edt.Text + ", " + Top_edt.Text + ") " + Right_edt.Text + " x " + Bottom_edt.Text + " " + GetShortName((Unit)Unit_cbx.SelectedValue);
                }
            }
        }
        /// <summary>
        /// A missing default counts as default.
        /// </summary>
        public override bool IsDefault => defaultCropData?.Equals(cropData) ?? true;
    }
}
