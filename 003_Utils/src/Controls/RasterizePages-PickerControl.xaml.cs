/*
 * Edits rasterization settings (page range, resolution, JPEG quality, antialiasing, lossy
 * encoding) held in a Tp_Rasterization object that TpObj exposes. The page range has two forms:
 * stored data uses "all", while the control shows an empty range with AllPages true. SetAllPages
 * converts to the control form after Deserialize and Save, and Serialize and GetFromControls
 * convert back. Save and Restore snapshot the object and copy it back.
 */
using Utils.Localization;
using TaskProcessor.Communicator;

namespace Utils.Controls
{
    public partial class RasterizePages_PickerControl : CustomDialogPickerBase
    {
        /// <summary>
        /// This property is not stored in rasterizeData; SetAllPages derives it from the page
        /// range.
        /// </summary>
        public bool AllPages { get; set; }
        public string PageRange
        { 
            get { return rasterizeData.pageRange; }
            set { rasterizeData.pageRange = value; }
        }
        public int Resolution
        {
            get { return rasterizeData.resolution; }
            set { rasterizeData.resolution = value; }
        }
        public int Quality
        {
            get { return rasterizeData.jpegQuality; }
            set { rasterizeData.jpegQuality = value; }
        }
        public bool Antialiasing
        {
            get { return rasterizeData.useAntialiasing; }
            set { rasterizeData.useAntialiasing = value; }
        }
        /// <summary>
        /// This property is inverted relative to the stored field: setting it to true stores
        /// lossyEncoding = false.
        /// </summary>
        public bool LossyEncoding
        {
            get { return rasterizeData.lossyEncoding == false; }
            set { rasterizeData.lossyEncoding = value == false; }
        }
        public Tp_Rasterization rasterizeData = new Tp_Rasterization();
        public Tp_Rasterization _s_rasterizeData = new Tp_Rasterization();
    
        public RasterizePages_PickerControl()
        {
            InitializeComponent();
        }
        public override void Deserialize(IniFile ini, string section, string name)
        {
            if (ini != null)
                rasterizeData.Get(ini, section, name);
        
            SetAllPages();
        }
        public override void Serialize(IniFile ini, string section, string name)
        {
            // A blank range is written as "all" and also changed in rasterizeData itself, so the
            // stored form never holds an empty range.
            if (string.IsNullOrWhiteSpace(rasterizeData.pageRange)) rasterizeData.pageRange = "all";
            rasterizeData.Set(ini, section, name);
        }
        public override void UpdateData(ActualData ad)
        {
            switch (ad)
            {
                case ActualData.Save:
                    _s_rasterizeData.Assign(rasterizeData);
                    SetAllPages();
                    OnPropertyChanged(null);
                    break;
                case ActualData.Restore:
                    rasterizeData.Assign(_s_rasterizeData);
                    break;
                case ActualData.GetFromControls:
                    // The checkbox takes priority. Otherwise the trimmed box text is used, with "
                    // 1-3 " giving "1-3", and blank text gives "all".
                    if (AllPages) 
                        PageRange = "all";
                    else 
                        PageRange = PageRange_edt.Text.Trim().IsEmpty() ? "all" : PageRange_edt.Text.Trim();
                    break;
            }
        }
        void SetAllPages() 
        {
            // Only the exact text "all" is mapped, so "All" leaves AllPages false.
            if (rasterizeData.pageRange == "all") rasterizeData.pageRange = "";
            AllPages = rasterizeData.pageRange.IsNullOrEmpty();
        }
        public override string Title
        {
            get
            {
                // An empty range shows as "All"; a range of 1-3 gives "Page range: 1-3".
                return T._("Page range:") + " " + (rasterizeData.pageRange.IsNullOrEmpty() ? T._("All") : rasterizeData.pageRange);
            }
        }
        public override TaskProcessor.Communicator.Tp_Base TpObj 
        { 
            get { return rasterizeData; } 
        }
    }
}
