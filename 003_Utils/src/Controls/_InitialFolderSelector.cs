/*
 * A picker control for choosing an initial folder and whether to remember the last opened folder,
 * stored as two values under one ini key at indexes 0 and 1. A default folder can arrive as a
 * string in userData and is used when the ini has no value. Save and Restore copy both values to
 * and from private fields.
 */
using System.Windows;
using Utils.Localization;

namespace Utils.Controls {
	public partial class InitialFolderSelector_PickerControl: CustomDialogPickerBase {
		public string InitialFolder { get; set; }
		public bool RememberLastOpenedFolder { get; set; }

		#region actual data
		private string _s_InitialFolder;
		private bool   _s_RememberLastOpenedFolder;

		public InitialFolderSelector_PickerControl() {
			InitializeComponent();
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e) {
			// Pins MaxWidth to the first rendered width so later content cannot widen the control.
			MaxWidth = ActualWidth;

			// Loaded can fire more than once, so the browse hook is attached only once, and only
			// after a parent exists.
			if (parent != null && !delegatesAdded) {
				delegatesAdded = true;
				InitialFolder_edt.OnFolderButtonClick_Hook2 += AfterBrowseFolderBtnClick;
			}
		}

		bool delegatesAdded = false;
		void AfterBrowseFolderBtnClick() {
			parent?.FastPopupOpen();
		}


		private string defaultFolder;

		public override void Deserialize(IniFile ini, string section, string name) {
			if (userData is string)
				defaultFolder = (string) userData;

			if (ini != null) {
				// A missing folder falls back to defaultFolder, which is null if userData was not
				// a string; remembering defaults to true.
				InitialFolder         = ini.GetString(section, name, defaultFolder, 0);
				RememberLastOpenedFolder = ini.GetBool(section,   name, true, 1);
			}
		}
		public override void Serialize(IniFile ini, string section, string name) {
			ini.SetString(section, name,   InitialFolder, 0);
			ini.SetBool(section,   name,   RememberLastOpenedFolder, 1);
		}

		public override void UpdateData(ActualData ad) {
			switch (ad) {
				case ActualData.Save:    _s_InitialFolder = InitialFolder; _s_RememberLastOpenedFolder = RememberLastOpenedFolder; OnPropertyChanged(null); break;
				case ActualData.Restore: InitialFolder = _s_InitialFolder; RememberLastOpenedFolder = _s_RememberLastOpenedFolder; break;
			}
		}

		public override string Title   => ( !InitialFolder.IsNullOrEmpty() ? InitialFolder : T._("Last opened folder"));
		/// <summary>
		/// Default means an empty folder with remembering on, regardless of defaultFolder.
		/// </summary>
		public override bool   IsDefault => InitialFolder.IsNullOrEmpty() && RememberLastOpenedFolder;
		#endregion
	}
}
