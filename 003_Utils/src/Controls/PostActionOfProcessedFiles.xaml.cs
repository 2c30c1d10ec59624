/*
 * Lets the user pick what happens to processed files, keeping the choice in one
 * Tp_PostProcessFilesAction object that every public property reads and writes. Two private copies
 * back it up. One is for Save and Restore through UpdateData. The other keeps edits alive while
 * the folder browse button runs and the parent popup is reopened. Deserialize and Serialize use
 * the INI section chosen by the succeedFiles flag taken from userData, so one control serves both
 * passed and failed files.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TaskProcessor.Communicator;

namespace Utils.Controls
{
	// Dialog for selecting the action applied to processed files, whether they were processed successfully or not.
	public partial class PostActionOfProcessedFiles : CustomDialogPickerBase
	{
		public Tp_PostProcessFilesAction.Action Action { get { return data.action; } set { data.action = value; } }
		public String Folder { get { return data.folder; } set { data.folder = value; } }
		public Boolean DeleteEmptySubfolders { get { return data.deleteEmptySubfolders; } set { data.deleteEmptySubfolders = value; } }

		public readonly Tp_PostProcessFilesAction data = new Tp_PostProcessFilesAction();
		private readonly Tp_PostProcessFilesAction _s_data = new Tp_PostProcessFilesAction();
		private readonly Tp_PostProcessFilesAction _s2_data = new Tp_PostProcessFilesAction();

		public class Data
		{
			public Boolean succeedFiles;
		}

		public override Tp_Base TpObj {
			get { return data; }
		}

		public PostActionOfProcessedFiles()
		{
			InitializeComponent();
			// Each enum value becomes an item that shows its localized name and keeps the value
			// itself in Tag.
			foreach (Tp_PostProcessFilesAction.Action a in Enum.GetValues(typeof(Tp_PostProcessFilesAction.Action)))
				Action_cbx.Items.Add(new ComboBoxItem { Content = LocalizedEnums.GetNameOf_PostProcessFilesAction(a), Tag = a });
		}

		private Boolean delegatesAdded;
		private void UserControl_Loaded(Object sender, RoutedEventArgs e)
		{
			// The delegatesAdded flag stops the browse hooks from being attached again when Loaded
			// fires more than once. The hooks are attached only once a parent exists.
			if (parent != null && !delegatesAdded)
			{
				delegatesAdded = true;
				FolderTextBox_edt.OnFolderButtonClick_Hook1 += BeforeBrowseFolderBtnClick;
				FolderTextBox_edt.OnFolderButtonClick_Hook2 += AfterBrowseFolderBtnClick;
			}
			Action_cbx.SelectedValue = Action;
		}
		private void BeforeBrowseFolderBtnClick()
		{
			// The snapshot also takes the combo box selection, which is not yet copied into data,
			// so the pending choice survives the browse.
			_s2_data.Assign(data);
			if (Action_cbx.SelectedValue != null)
				_s2_data.action = (Tp_PostProcessFilesAction.Action)Action_cbx.SelectedValue;
		}
		private void AfterBrowseFolderBtnClick()
		{
			parent?.FastPopupOpen();
			// Brings back the snapshot once the popup is reopened and pushes the action back into
			// the combo box.
			data.Assign(_s2_data);
			Action_cbx.SelectedValue = Action;
		}

		private Boolean succeedFiles;
		public override void Deserialize(IniFile ini, String section, String name)
		{
			Data thisUserData = userData as Data;
			if (thisUserData != null)
				succeedFiles = thisUserData.succeedFiles;

			// When succeedFiles is true the settings come from the PassedFilesAction section,
			// otherwise from FailedFilesAction. The section and name arguments are not used.
			if (ini != null)
				data.Get(ini, succeedFiles ? "PassedFilesAction" : "FailedFilesAction", "");
		}
		public override void Serialize(IniFile ini, String section, String name)
		{
			data.Set(ini, succeedFiles ? "PassedFilesAction" : "FailedFilesAction", "");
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
			// Copies the combo box choice and folder text into data. A null selection keeps the
			// previous action.
			case ActualData.GetFromControls:
				if (Action_cbx.SelectedValue != null)
					Action = (Tp_PostProcessFilesAction.Action)Action_cbx.SelectedValue;
				Folder = FolderTextBox_edt.Text;
				break;
			}
		}

		public override String Title
		{
			get {
				var s = LocalizedEnums.GetNameOf_PostProcessFilesAction(Action);
				if (Action == Tp_PostProcessFilesAction.Action.None || Action == Tp_PostProcessFilesAction.Action.MoveToSpecifiedFolder)
					s += ": \"" + Folder + "\"";
				return s;
			}
		}
		public override Boolean IsDefault
		{
			get { return Action == Tp_PostProcessFilesAction.Action.None; }
		}
	}
}
