using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TaskProcessor.Communicator;

namespace Utils.Controls
{
	// The drop-down dialog of a CustomDialogPickerComboBox: edits one settings object, read from and written to an INI file.
	public abstract class CustomDialogPickerBase : UserControl, INotifyPropertyChanged
	{
		public enum ActualData
		{
			Save,				// the popup opens: keep a copy of the data
			Restore,			// Cancel: back to the kept copy
			GetFromControls,	// OK: take the data from the controls
			UpdateDataGridView,
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public object userData;						// what the CustomDialogData was given (defaults, helpers)
		/// <summary>
		/// RefreshGUI raises a change for all of its properties.
		/// </summary>
		public CustomDialogPickerItem pickerItem;
		public CustomDialogPickerComboBox parent;	// the combo box showing this dialog, set when it takes the dialog
		public Thickness parentMargin = new Thickness(4);

		/// <summary>
		/// Called from the combo's Loaded handler, every time Loaded fires.
		/// </summary>
		public Action<CustomDialogPickerComboBox> OnParentLoaded;
		public Func<bool> OnOkBtnClicked;			// false keeps the dialog open
		/// <summary>
		/// Runs before UpdateData for every step, with the same ActualData.
		/// </summary>
		public Action<ActualData> BeforeUpdateData;

		protected CustomDialogPickerBase()
		{
			DataContext = this;	// the XAML of the pickers binds to their own properties
		}

		public abstract void Deserialize(IniFile ini, string section, string name);
		public abstract void Serialize(IniFile ini, string section, string name);
		public abstract void UpdateData(ActualData ad);
		public abstract string Title { get; }

		/// <summary>
		/// True gives a normal title, false a bold one (TitleFontWeight).
		/// </summary>
		public virtual bool IsDefault => true;
		public virtual Brush TitleColor => null;
		public virtual FontWeight TitleFontWeight => IsDefault ? FontWeights.Normal : FontWeights.Bold;
		public virtual Tp_Base TpObj => null;

		public virtual void OnOk() { }
		public virtual void OnCancel() { }

		public void OnPropertyChanged(string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		// A modal window is about to open over the popup: the popup must not take its closing as a Cancel.
		public void BeforeOpenModalDialog()
		{
			// Does nothing while no combo box holds the dialog.
			if (parent != null)
				parent.ModalDialogOpen = true;
		}

		public void AfterCloseModalDialog()
		{
			if (parent != null)
				parent.ModalDialogOpen = false;
		}

		/// <summary>
		/// ok = true goes through the full OK path, so OnOkBtnClicked can still keep the popup
		/// open.
		/// </summary>
		public void CloseDialog(bool ok)
		{
			parent?.CloseDialog(ok);
		}

		public TextBlock Get_ToggleButton_TextBlock()
		{
			// Null until a combo box holds the dialog and has applied its template.
			return parent?.TitleTextBlock;
		}
	}
}
