/*
 * Edits a Tp_PostProcessCombinedFile setting for files made by combining: an action, a target
 * folder, and a condition with a page or size limit. The properties map straight onto one data
 * object, and Condition0 and Condition1 are two Boolean views of the same condition field.
 * UpdateData saves and restores a copy of the data. The folder browse hooks keep a second copy so
 * that edits survive while the parent popup is reopened. Deserialize and Serialize pass the given
 * section and name on to the data object.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TaskProcessor.Communicator;

namespace Utils.Controls
{
	// Dialog for select actions what should happen with a combined file(s) after successfully combining: either check whether a combined file exceeded defined parameters (size, pagecount) and move it to a specified folder, or always move it to a specified folder.
	public partial class PostProcessCombinedFile_PickerControl : CustomDialogPickerBase
	{
		public Tp_PostProcessCombinedFile.Action Action { get { return data.action; } set { data.action = value; } }
		public String Folder { get { return data.folder; } set { data.folder = value; } }
		/// <summary>
		/// Setting either flag to false selects the other condition. For example, Condition0 =
		/// false stores FileSizeExceeded, so Condition1 then reads true.
		/// </summary>
		public Boolean Condition0 { get { return data.condition == Tp_PostProcessCombinedFile.Condition.PagesNumberExceeded; } set { data.condition = value ? Tp_PostProcessCombinedFile.Condition.PagesNumberExceeded : Tp_PostProcessCombinedFile.Condition.FileSizeExceeded; } }
		public Boolean Condition1 { get { return data.condition == Tp_PostProcessCombinedFile.Condition.FileSizeExceeded; } set { data.condition = value ? Tp_PostProcessCombinedFile.Condition.FileSizeExceeded : Tp_PostProcessCombinedFile.Condition.PagesNumberExceeded; } }
		public Int32 MaxPages { get { return data.maxPages; } set { data.maxPages = value; } }
		public Int64 MaxFileSize { get { return data.maxFileSize; } set { data.maxFileSize = value; } }

		private readonly Tp_PostProcessCombinedFile data = new Tp_PostProcessCombinedFile();
		private readonly Tp_PostProcessCombinedFile _s_data = new Tp_PostProcessCombinedFile();
		private readonly Tp_PostProcessCombinedFile _s2_data = new Tp_PostProcessCombinedFile();

		public override Tp_Base TpObj {
			get { return data; }
		}

		public PostProcessCombinedFile_PickerControl()
		{
			InitializeComponent();
			foreach (Tp_PostProcessCombinedFile.Action a in Enum.GetValues(typeof(Tp_PostProcessCombinedFile.Action)))
				Action_cbx.Items.Add(new ComboBoxItem { Content = LocalizedEnums.GetNameOf_PostProcessCombinedFile(a), Tag = a });
		}

		private Boolean delegatesAdded;
		private void UserControl_Loaded(Object sender, RoutedEventArgs e)
		{
			if (parent != null && !delegatesAdded)
			{
				delegatesAdded = true;
				FolderTextBox_edt.OnFolderButtonClick_Hook1 += BeforeBrowseFolderBtnClick;
				FolderTextBox_edt.OnFolderButtonClick_Hook2 += AfterBrowseFolderBtnClick;
			}
			// Raises a change for every property so the bindings show data that may have been
			// loaded or restored before the control appeared.
			OnPropertyChanged(null);
		}
		private void BeforeBrowseFolderBtnClick()
		{
			_s2_data.Assign(data);
		}
		private void AfterBrowseFolderBtnClick()
		{
			// The folder is read from the text box after the browse, so the newly picked path is
			// kept while the other fields come from the snapshot.
			_s2_data.folder = FolderTextBox_edt.Text;
			parent?.FastPopupOpen();
			data.Assign(_s2_data);
			OnPropertyChanged(null);
		}

		public override void Deserialize(IniFile ini, String section, String name)
		{
			// A null INI leaves the data at its current values.
			if (ini != null)
				data.Get(ini, section, name);
		}
		public override void Serialize(IniFile ini, String section, String name)
		{
			data.Set(ini, section, name);
		}

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
			case ActualData.Save:
				_s_data.Assign(data);
				break;
			case ActualData.Restore:
				data.Assign(_s_data);
				break;
			case ActualData.GetFromControls:
				// A null combo box selection keeps the previous action, while the folder is always
				// taken from the text box.
				if (Action_cbx.SelectedValue != null)
					Action = (Tp_PostProcessCombinedFile.Action)Action_cbx.SelectedValue;
				Folder = FolderTextBox_edt.Text;
				break;
			}
		}

		public override String Title
		{
			get {
				var s = LocalizedEnums.GetNameOf_PostProcessCombinedFile(Action);
				// Only the move action adds the folder to the title, giving the form name:
				// "folder".
				if (Action == Tp_PostProcessCombinedFile.Action.MoveToSpecifiedFolder)
					s += ": \"" + Folder + "\"";
				return s;
			}
		}
		public override Boolean IsDefault
		{
			get { return Action == Tp_PostProcessCombinedFile.Action.None; }
		}
	}
}
