/*
 * Holds a page count N for splitting printing into jobs of N pages, with ShowGroupBox acting as
 * the on/off switch. The count is read and written under the PrintEveryNPagesAsNewPrintJob key,
 * where 0 means off. UpdateData only keeps a copy of both values for Save and Restore, and
 * GetFromControls does nothing.
 */
using System;
using System.Windows;
using Utils.Localization;

namespace Utils.Controls
{
	// Picker control for "Print every N pages as new print job" forced printing option.
	public partial class PrintEveryNPagesAsNewPrintJob_PickerControl : CustomDialogPickerBase
	{
		public Int32 PagesNumber { get;  set; }
		private Int32 _s_pagesNumber;

		private Boolean _showGroupBox;
		public Boolean ShowGroupBox { get { return _showGroupBox; } set { if (_showGroupBox != value) { _showGroupBox = value; OnPropertyChanged("ShowGroupBox"); } } }
		private Boolean _s_showGroupBox;
		public PrintEveryNPagesAsNewPrintJob_PickerControl()
		{
			InitializeComponent();
			Help_txt.Text = T._("Create a separate print job containing the number of pages (N) as specified. Sometimes it is necessary to split documents into parts using a certain number of pages (for example, to staple them after printing). As a result, the print job will contain a user-specified number of pages.");
		}
		public override void Deserialize(IniFile ini, String section, String name)
		{
			if (ini != null)
			{
				PagesNumber = ini.GetInt(section, "PrintEveryNPagesAsNewPrintJob", 0);
				// A stored nonzero count turns the option on, and 0 leaves it off.
				ShowGroupBox = PagesNumber != 0;
			}
		}
		public override void Serialize(IniFile ini, String section, String name)
		{
			// Turning the option off zeroes the count before it is written, so a disabled option
			// reads back as 0.
			if (!ShowGroupBox)
				PagesNumber = 0;
			ini.SetInt(section, "PrintEveryNPagesAsNewPrintJob", PagesNumber);
		}
		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
			case ActualData.Save:
				_s_pagesNumber = PagesNumber;
				_s_showGroupBox = ShowGroupBox;
				OnPropertyChanged(null);
				break;
			case ActualData.Restore:
				PagesNumber = _s_pagesNumber;
				ShowGroupBox = _s_showGroupBox;
				break;
			case ActualData.GetFromControls:
				break;
			}
		}
		public override String Title
		{
			get {
				// For example, enabled with 3 gives "3 page(s) per print job". Enabled with 0, or
				// disabled, falls through to "All pages".
				if (ShowGroupBox && PagesNumber != 0)
					return String.Format(T._("{0} page(s) per print job"), PagesNumber);
				return T._("All pages");
			}
		}
		public override Boolean IsDefault
		{
			get { return !ShowGroupBox || PagesNumber == 0; }
		}
	}
}
