using Utils.Localization;
using System;
using TaskProcessor.Communicator;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Linq;

namespace Utils.Controls
{
	/// <summary>
	/// Interaction logic for AutoCropPages_PickerControl.xaml
	/// </summary>
	public partial class AutoCropPages_PickerControl : CustomDialogPickerBase
	{
		#region Public Properties

		/// <summary>
		/// Gets/sets whether to crop all pages.
		/// </summary>
		public bool AllPages { get; set; }

		/// <summary>
		/// Gets/sets which pages to crop.
		/// </summary>
		public string PageRange
		{
			get { return cropData.pageRange; }
			set { cropData.pageRange = value; }
		}

		/// <summary>
		/// Gets/sets the crop tolerance percentage.
		/// </summary>
		public decimal Tolerance
		{
			get { return cropData.tolerance; }
			set { cropData.tolerance = value; }
		}

		/// <summary>
		/// Gets the underlying structure object.
		/// </summary>
		public override Tp_Base TpObj => cropData;

		#endregion Public Properties

		#region Private Fields

		private readonly Tp_AutoCrop cropData = new Tp_AutoCrop();
		/// <summary>
		/// Snapshot of cropData, taken on Save and copied back on Restore, so edits made after the
		/// last Save can be discarded.
		/// </summary>
		private readonly Tp_AutoCrop _s_cropData = new Tp_AutoCrop();

		/// <summary>
		/// Reference values from userData, set in Deserialize; while this is null, IsDefault
		/// reports true.
		/// </summary>
		private Tp_AutoCrop defaultCropData;

		#endregion Private Fields

		#region Public Constructors

		/// <summary>
		/// Initializes the class.
		/// </summary>
		public AutoCropPages_PickerControl()
		{
			InitializeComponent();
		}

		#endregion Public Constructors

		#region Private Methods

		private void SetAllPages()
		{
			// The INI form stores "all" for every page, but the control keeps an empty range for
			// that case, and an empty or null range is what turns AllPages on. Serialize converts
			// it back.
			if (cropData.pageRange == "all")
				cropData.pageRange = "";
			AllPages = cropData.pageRange.IsNullOrEmpty();
		}

		#endregion Private Methods

		#region Public Methods

		/// <summary>
		/// Deserializes <see cref="Tp_AutoCrop"/> data from an INI file.
		/// </summary>
		/// <param name="ini"></param>
		/// <param name="section"></param>
		/// <param name="name"></param>
		public override void Deserialize(IniFile ini, string section, string name)
		{
			if (ini != null)
				cropData.Get(ini, section, name);
			if (userData is Tp_AutoCrop tpc)
				defaultCropData = tpc;
			SetAllPages();
		}

		/// <summary>
		/// Serializes <see cref="Tp_AutoCrop"/> data into an INI file.
		/// </summary>
		/// <param name="ini"></param>
		/// <param name="section"></param>
		/// <param name="name"></param>
		public override void Serialize(IniFile ini, string section, string name)
		{
			// Inverse of SetAllPages: an empty or blank range is written as "all". This changes
			// cropData itself, so PageRange reads "all" until SetAllPages runs again.
			if (string.IsNullOrWhiteSpace(cropData.pageRange))
				cropData.pageRange = "all";
			cropData.Set(ini, section, name);
		}

		/// <summary>
		/// Updates the controls with <see cref="Tp_AutoCrop"/> data or vice-versa upon a user's intent.
		/// </summary>
		/// <param name="ad"></param>
		public override void UpdateData(CustomDialogPickerBase.ActualData ad)
		{
			switch (ad)
			{
				case CustomDialogPickerBase.ActualData.Save:
					_s_cropData.Assign(cropData);
					// Re-derives AllPages from the saved range, then notifies every property with
					// a null name so all bindings refresh.
					SetAllPages();
					OnPropertyChanged(null);
					break;

				case CustomDialogPickerBase.ActualData.Restore:
					cropData.Assign(_s_cropData);
					break;

				case CustomDialogPickerBase.ActualData.GetFromControls:
					if (AllPages == true)
						PageRange = "all";
					else
						PageRange = PageRange_edt.Text.Trim().IsEmpty() ? "all" : PageRange_edt.Text.Trim();
					break;
			}
		}

		#endregion Public Methods

		#region Public Properties

		/// <summary>
		/// Gets triggering title text of its property editor.
		/// </summary>
		public override string Title => string.Format(T._("Tolerance: {0}%"), Tolerance.ToString());
		public override bool IsDefault => defaultCropData?.Equals(cropData) ?? true;

		#endregion Public Properties
	}
}
