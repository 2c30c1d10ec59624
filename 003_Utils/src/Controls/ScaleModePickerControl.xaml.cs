/*
 * A WPF picker edits a scale mode and a zoom percentage, and a converter reports whether a given
 * mode is the zoom-level mode. The control's configuration can arrive as a Data object in
 * userData: the ini key names, the initial values, the default value and an optional subset of
 * modes for the combo box. Deserialize applies that configuration first and then, if an ini is
 * given, reads both values under those keys. UpdateData takes a snapshot on Save, restores it on
 * Restore, and reads the combo box and zoom editor on GetFromControls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Windows.Data;
using Utils.Localization;

namespace Utils.Controls
{
    /// <summary>
    /// Returns true only for ScaleMode.ZoomLevel; any other mode, or a value that is not a
    /// ScaleMode, gives false.
    /// </summary>
    public class ScaleMode_PickerControl_IndexToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is ScaleMode)
            {
                ScaleMode scaleMode = (ScaleMode)value;
                if (scaleMode == ScaleMode.ZoomLevel)
                {
                    return true;
                }
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: converting back always throws.
            throw new NotSupportedException();
        }
    }
    /// <summary>
    /// Interaction logic for ScaleModePickerControl_PickerControl.xaml
    /// </summary>
    public partial class ScaleMode_PickerControl : CustomDialogPickerBase
    {
        /// <summary>
        /// Optional setup passed through userData: the ini key names, the initial and default mode,
        /// the starting zoom and a restricted list of choices.
        /// </summary>
        public class Data
        {
            public ScaleMode value;
            public ScaleMode defValue;
            public ScaleMode[] choices;
            public string en_scale = "ScaleMode";
            public string en_zoom = "ZoomLevel";
            public int zoomPercent = 100;
        }

        /// <summary>
        /// Mode that IsDefault compares against; it comes from Data.defValue.
        /// </summary>
        public ScaleMode defValue;

        /// <summary>
        /// Ini key names; Deserialize and Serialize both use them, so a Data object can redirect
        /// both.
        /// </summary>
        public string en_scale = "ScaleMode";
        public string en_zoom = "ZoomLevel";

        ScaleMode _s_ScaleMode;
        int _s_ZoomPercent;


        public ScaleMode ScaleMode
        {
            get; set;
        }

        public int ZoomPercent
        {
            get; set;
        }


#pragma warning disable 436
        public ScaleMode_PickerControl()
        {
            InitializeComponent();
            foreach (ScaleMode scaleMode in Enum.GetValues(typeof(ScaleMode)))
            {
                ScaleMode_cbx.Items.Add(new ComboBoxItem() { Content = LocalizedEnums.GetNameOf_ScaleMode(scaleMode), Tag = scaleMode });
            }
        }

#pragma warning restore 436

        public override void Deserialize(IniFile ini, string section, string name)
        {
            // userData is applied before the ini read, because the key names it supplies are the
            // ones used below.
            Data dat = userData as Data;
            if (dat != null)
            {
                en_scale = dat.en_scale;
                en_zoom = dat.en_zoom;
                ScaleMode = dat.value;
                ZoomPercent = dat.zoomPercent;
                defValue = dat.defValue;
                // A non-empty choices list replaces the full enum list that the constructor built.
                if (dat.choices.IsNullOrEmpty() == false)
                {
                    ScaleMode_cbx.Items.Clear();
                    foreach (ScaleMode scaleMode in dat.choices)
                    {
                        ScaleMode_cbx.Items.Add(new ComboBoxItem() { Content = LocalizedEnums.GetNameOf_ScaleMode(scaleMode), Tag = scaleMode });
                    }
                }
            }
            if (ini != null)
            {
                // Ini values override those from userData; a missing key gives mode 0 and zoom
                // 100.
                ScaleMode = (ScaleMode)ini.GetInt(section, en_scale, (int)0, 0);
                ZoomPercent = ini.GetInt(section, en_zoom, 100, 0);
            }
        }

        public override void Serialize(IniFile ini, string section, string name)
        {
            ini.SetInt(section, en_scale, (int)ScaleMode, 0);
            ini.SetInt(section, en_zoom, ZoomPercent, 0);
        }

        public override void UpdateData(ActualData ad)
        {
            switch (ad)
            {
                case ActualData.Save:
                    _s_ScaleMode = ScaleMode;
                    _s_ZoomPercent = ZoomPercent;

                    // Makes the combo box show the current mode each time editing starts.
                    ScaleMode_cbx.SelectedValue = ScaleMode;

                    OnPropertyChanged(null);
                    break;

                case ActualData.Restore:
                    ScaleMode = _s_ScaleMode;
                    ZoomPercent = _s_ZoomPercent;
                    break;

                case ActualData.GetFromControls:
                    // With nothing selected, the previous mode is kept.
                    if (ScaleMode_cbx.SelectedValue != null)
                    {
                        ScaleMode = ((ScaleMode)ScaleMode_cbx.SelectedValue);
                    }
                    // Adds 0.5 before truncating, so 149.5 becomes 150 and 149.4 becomes 149 for
                    // non-negative values.
                    ZoomPercent = (int)(ZoomPercent_edt.Value + 0.5M);
                    break;
            }
        }


        public override string Title
        {
            get
            {
                // Zoom mode shows its percentage, for example "Zoom level is 150%"; other modes
                // show their localized name.
                if (ScaleMode == ScaleMode.ZoomLevel)
                {
                    return Utils.Localization.T._("Zoom level is ", "") + ZoomPercent.ToString() + "%";
                }
                return LocalizedEnums.GetNameOf_ScaleMode(ScaleMode);
            }
        }

        public override bool IsDefault
        {
            get
            {
                return ScaleMode == defValue;
            }
        }
    }
}
