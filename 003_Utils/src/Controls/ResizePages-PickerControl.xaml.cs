/*
 * A WPF picker panel edits page-resize settings that are held in one Tp_Scale object, and each
 * public property reads and writes a field of that object. The constructor fills the unit and
 * fit-mode combo boxes. Deserialize and Serialize move that object to and from an ini section, and
 * UpdateData runs the edit cycle. Save copies the live settings into a second Tp_Scale and
 * prepares the page-range UI, Restore copies that snapshot back, and GetFromControls pulls the
 * page range from the controls. The words "all" in storage and an empty range in the UI mean the
 * same thing, and SetAllPages and GetFromControls convert between them.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Utils.Localization;
using TaskProcessor.Communicator;
using System;
using System.Linq;


namespace Utils.Controls
{
    /// <summary>
    /// Interaction logic for ResizePages_PickerControl.xaml
    /// </summary>
    public partial class ResizePages_PickerControl : CustomDialogPickerBase
    {
        /// <summary>
        /// True when every page is selected; SetAllPages derives it from an empty range and
        /// GetFromControls turns it back into "all".
        /// </summary>
        public bool AllPages { get; set; }

        public string PageRange
        {
            get { return resizeData.pageRange; }
            set
            {
                resizeData.pageRange = value;
            }
        }

        public decimal ResizeWidth
        {
            get { return resizeData.width; }
            set
            {
                resizeData.width = value;
            }
        }

        public decimal ResizeHeight
        {
            get { return resizeData.height; }
            set
            {
                resizeData.height = value;
            }
        }

        public Measurement.Unit Units
        {
            get { return resizeData.units; }
            set
            {
                resizeData.units = value;
            }
        }

        public FitMode FitMode
        {
            get { return resizeData.fitMode; }
            set
            {
                resizeData.fitMode = value;
            }
        }
        public bool NoZoom
        {
            get { return resizeData.nozoom; }
            set
            {
                resizeData.nozoom = value;
            }
        }
        public int RasterizationResolution
        {
            get { return resizeData.rasterizationResolution; }
            set
            {
                resizeData.rasterizationResolution = value;
            }
        }

        public bool UseAntialiasing
        {
            get { return resizeData.useAntialiasing; }
            set
            {
                resizeData.useAntialiasing = value;
            }
        }
        /// <summary>
        /// Live settings that the properties wrap and that TpObj exposes; Deserialize, Serialize
        /// and UpdateData all act on this object.
        /// </summary>
        public  TaskProcessor.Communicator.Tp_Scale resizeData = new TaskProcessor.Communicator.Tp_Scale();
        /// <summary>
        /// Snapshot taken on Save and copied back on Restore, so edits made after Save can be
        /// rolled back.
        /// </summary>
        TaskProcessor.Communicator.Tp_Scale _s_resizeData = new TaskProcessor.Communicator.Tp_Scale();
        public override TaskProcessor.Communicator.Tp_Base TpObj { get { return resizeData; } }

        public ResizePages_PickerControl()
        {
            InitializeComponent();

            // Each unit becomes a combo item whose visible text is the localized label and whose
            // Tag is the unit value.
            var units = new List<Tuple<Measurement.Unit, string>>() { 
                new Tuple<Measurement.Unit, string>(Measurement.Unit.Pixel, Utils.Localization.T._("pixel", "Context: Measurement unit")), 
                new Tuple<Measurement.Unit, string>(Measurement.Unit.Millimeter, Utils.Localization.T._("mm", "Context: Measurement unit")), 
                new Tuple<Measurement.Unit, string>(Measurement.Unit.Centimeter, Utils.Localization.T._("cm", "Context: Measurement unit")), 
                new Tuple<Measurement.Unit, string>(Measurement.Unit.Inch, Utils.Localization.T._("inch", "Context: Measurement unit")),
                new Tuple<Measurement.Unit, string>(Measurement.Unit.Percent, Utils.Localization.T._("percent", "Context: Measurement unit"))
            };
            units.ForEach(x => Unit_cbx.Items.Add(new ComboBoxItem() { Content = x.Item2, Tag = x.Item1 }));

            // Walks every FitMode value in enum order; a value with no case below keeps a null
            // name and gets no item.
            foreach (FitMode fitModeValue in Enum.GetValues(typeof(FitMode)))
            {
                string  fitModeName = null;
                switch (fitModeValue)
                {
                    case FitMode.FitInSize:
                        fitModeName = T._("Fit in rectangle", "ContextMenu:RasterizationResolution");
                        break;
                    case FitMode.Thumbnail:
                        fitModeName = T._("Thumbnail (fit rectangle and fill color)", "ContextMenu:RasterizationResolution");
                        break;
                    case FitMode.FitWidth:
                        fitModeName = T._("Fit width", "ContextMenu:RasterizationResolution");
                        break;
                    case FitMode.FitHeight:
                        fitModeName = T._("Fit height", "ContextMenu:RasterizationResolution");
                        break;
                    case FitMode.FillInSize:
                        fitModeName = T._("Fill in rectangle", "ContextMenu:RasterizationResolution");
                        break;
                    case FitMode.None_or_Stretch:
                        // A separator goes in just before the stretch entry, so where it appears
                        // depends on the enum order of None_or_Stretch.
                        FitMode_cbx.Items.Add(new Separator());
                        fitModeName = T._("Stretch (does not keep proportions)", "ContextMenu:RasterizationResolution");
                        break;
                }
                if(fitModeName != null)
                {
                    FitMode_cbx.Items.Add(new ComboBoxItem() { Content = fitModeName, Tag = fitModeValue });
                }
            }

            NoZoom_cbx.Content = T._("Don't zoom in if the original document size is smaller", "ContextMenu:Resize_NoZoom");
        }

        private void CustomDialogPickerBase_Loaded(object sender, RoutedEventArgs e)
        {
            // Fixes the width at the first laid-out size, so later text changes do not make the
            // panel grow or shrink.
            this.Width = this.ActualWidth;
            // Null as the property name, by the usual INotifyPropertyChanged convention, tells
            // listeners that every property may have changed.
            OnPropertyChanged(null);
        }

        public override void Deserialize(IniFile ini, string section, string name)
        {
            if (ini != null)
            {
                // A null ini skips loading, but the page-range normalisation below still runs.
                resizeData.Get(ini, section, name);
            }
            SetAllPages();
        }

        public override void Serialize(IniFile ini, string section, string name)
        {
            // A blank or whitespace range is stored as "all", and resizeData keeps that value
            // afterwards.
            if (string.IsNullOrWhiteSpace(resizeData.pageRange))
            {
                resizeData.pageRange = "all";
            }
            resizeData.Set(ini, section, name);
        }

        /////// There were no _s_resizeData.Assign(ini) because there can be not all parameters available in ini "function" file that are used for ScaleDocument
        /////// Another source of parameters is command line
        public override void UpdateData(ActualData ad)
        {
            switch (ad)
            {
                case ActualData.Save:
                    // The snapshot is taken before SetAllPages, so it keeps "all" while the live
                    // range becomes "" with AllPages true.
                    _s_resizeData.Assign(resizeData);
                    SetAllPages();
                    OnPropertyChanged(null);
                    break;

                case ActualData.Restore:
                    resizeData.Assign(_s_resizeData);
                    break;

                case ActualData.GetFromControls:
                    // With AllPages true the range is "all"; otherwise the text is trimmed, so "
                    // 1-3 " becomes "1-3" and blank input becomes "all".
                    if (AllPages)
                        PageRange = "all";
                    else
                        PageRange = string.IsNullOrEmpty(PageRange_edt.Text.Trim()) ? "all" : PageRange_edt.Text.Trim();
                    break;
            }
        }

        /// <summary>
        /// Converts a stored "all" into an empty range so the UI opens on the all-pages choice,
        /// then sets AllPages from the result.
        /// </summary>
        void SetAllPages()
        {
            if (resizeData.pageRange == "all")
                resizeData.pageRange = "";  //// To start ui from "All pages"
            AllPages = string.IsNullOrEmpty(resizeData.pageRange);
        }


        public override string Title
        {
            get
            {
                // Returns an empty title until a unit is chosen, because the cast below needs a
                // selected value.
                if (Unit_cbx.SelectedValue == null)
                    return "";
                // Built from the editor texts, not from resizeData; width 210 and height 297 give
                // "Resize to: 210 x 297" followed by the unit's short name.
                return Utils.Localization.T._("Resize to:", "Property:resize_value") + " " + Width_edt.Text + " x " + Height_edt.Text + " " + Measurement.GetShortName((Measurement.Unit)Unit_cbx.SelectedValue);
            }
        }
    }
}
