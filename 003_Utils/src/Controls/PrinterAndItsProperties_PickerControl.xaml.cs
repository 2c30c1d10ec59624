/*
 * Lets the user choose a printer and its settings, kept in one Tp_PrinterProfile that Serialize
 * and Deserialize pass to the INI data. Settings are either anonymous, with a devmode edited in
 * the printer properties dialog, or tied to a profile file. That file can be exported to or
 * imported from a PrinterProfile section. Changing the printer discards the devmode, since it was
 * made for the previous printer. The visible panel follows whether ProfileFilepath is set. OnOk
 * passes the printer name to a callback that Deserialize may find in the INI data.
 */
using System;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TaskProcessor.Communicator;
using Utils.Localization;

namespace Utils.Controls
{
	/// <summary>
	/// Picker control for a printer and its properties.
	/// </summary>
	public partial class PrinterAndItsProperties_PickerControl : CustomDialogPickerBase
	{
		public override Tp_Base TpObj { get { return ppr; } }

		private readonly Tp_PrinterProfile ppr = new Tp_PrinterProfile();
		private readonly Tp_PrinterProfile _s_ppr = new Tp_PrinterProfile();
		public String PrinterName { get { return ppr.printerName; } set { ppr.printerName = value; OnPropertyChanged("PrinterName"); } }
		public String ProfileFilepath { get { return ppr.profileFilepath; } set { ppr.profileFilepath = value; OnPropertyChanged("ProfileFilepath"); } }
		/// <summary>
		/// Optional callback that receives the printer name on OK. It is set only when the INI data
		/// holds an Action&lt;String&gt; under OnFinishedOk.
		/// </summary>
		private Action<String> OnFinishedOk;

		public PrinterAndItsProperties_PickerControl()
		{
			InitializeComponent();
			Note_txt.Text = T._("You can select your preferred printer and set specific Properties for it. Printing this file (or group of files) will differ from printing other items in the List. This allows you, for example, to set up batch printing to multiple printers with customized printing parameters.");
			FillPrinterCombobox("");
		}

		private void CustomDialogPickerBase_Loaded(Object sender, RoutedEventArgs e)
		{
			// Removing before adding keeps a single subscription from this method across repeated
			// Loaded events. The constructor's fill runs before this subscription exists.
			SelectPrinter_cbx.SelectionChanged -= SelectPrinter_cbx_SelectionChanged;
			SelectPrinter_cbx.SelectionChanged += SelectPrinter_cbx_SelectionChanged;
			parent.ShowResizeGrip();
		}
		/// <summary>
		/// Rebuilds the list, trying the requested printer first, then the system default, then the
		/// first item. For example, a requested printer that is no longer installed is dropped, so
		/// the default is selected if listed, otherwise index 0.
		/// </summary>
		private RC FillPrinterCombobox(String selectedPrinter)
		{
			SelectPrinter_cbx.Items.Clear();
			var installedPrinters = PrinterWrapper.GetInstalledPrinters();
			// With no printers installed, the list stays empty and nothing is selected.
			if (installedPrinters.IsNullOrEmpty())
				return RC.NoPrintersFound;
			if (!selectedPrinter.IsNullOrEmpty() && !installedPrinters.Contains(selectedPrinter))
				selectedPrinter = null;
			if (selectedPrinter.IsNullOrEmpty())
				selectedPrinter = PrinterWrapper.GetDefaultPrinter();
			foreach (String printerName in installedPrinters)
			{
				var index = SelectPrinter_cbx.Items.Add(new ComboBoxItem { Content = printerName, Tag = printerName });
				if (!selectedPrinter.IsNullOrEmpty() && printerName == selectedPrinter)
					SelectPrinter_cbx.SelectedIndex = index;
			}
			if (SelectPrinter_cbx.SelectedIndex == -1)
				SelectPrinter_cbx.SelectedIndex = 0;
			return RC.Ok;
		}
		private void SelectPrinter_cbx_SelectionChanged(Object sender, SelectionChangedEventArgs e)
		{
			// Clears the devmode so settings made for another printer are not reused, then
			// refreshes all bindings.
			ppr.devmode = null;
			OnPropertyChanged(null);
		}

		private void PrinterProperties_btn_Click(Object sender, RoutedEventArgs e)
		{
			BeforeOpenModalDialog();
			// The current devmode goes in. A new one replaces it only when result is true and no
			// errors are reported; otherwise the stored devmode stays unchanged.
			var result = PrinterWrapper.AdvancedPrinterPropertiesDialog(Window.GetWindow(this).GetWindowHandle(),
				SelectPrinter_cbx.Text, ppr.devmode, out Boolean hasErrors, out String errorText, out Byte[] newDevmode);
			if (hasErrors)
				MessageBox.Show(Window.GetWindow(this), errorText);
			else if (result)
				ppr.devmode = newDevmode;
			AfterCloseModalDialog();
		}

		private void ExportProfile_btn_Click(Object sender, RoutedEventArgs e)
		{
			BeforeOpenModalDialog();
			var saveFileDialog = new SaveFileDialog { Title = T._("Save printer profile"), Filter = T._("Printer profile (*.pcprn-profile)|*.pcprn-profile|All files|*.*"), FileName = T._("Noname") };
			if (saveFileDialog.ShowDialog().GetValueOrDefault())
			{
				var ini = new IniFile();
				// ppr already holds the new path when it is written to the file.
				ProfileFilepath = saveFileDialog.FileName;
				ppr.Set(ini, "PrinterProfile");
				ini.SaveToFile(saveFileDialog.FileName);
				Show_ProfileFilepathDialog();
			}
			AfterCloseModalDialog();
		}
		private void ImportProfile_btn_Click(Object sender, RoutedEventArgs e)
		{
			BeforeOpenModalDialog();
			var openFileDialog = new OpenFileDialog { Multiselect = false, Title = T._("Load printer profile"), Filter = T._("Printer profile (*.pcprn-profile)|*.pcprn-profile|All files|*.*"), CheckFileExists = false };
			if (openFileDialog.ShowDialog().GetValueOrDefault())
				if (TryLoadPrinterProfile(openFileDialog.FileName))
					Show_ProfileFilepathDialog();
			AfterCloseModalDialog();
		}
		private Boolean TryLoadPrinterProfile(String filepath)
		{
			// The file is accepted only if it loads and has a PrinterProfile section. Otherwise
			// ppr is left untouched and the panel does not switch.
			var ini = IniFile.FromFile(filepath);
			if (ini != null && ini.SectionExists("PrinterProfile"))
			{
				ppr.Get(ini, "PrinterProfile");
				// Assigning through the property raises the change notification for the loaded
				// path.
				ProfileFilepath = ppr.profileFilepath;
				return true;
			}
			return false;
		}

		private void Edit_btn_Click(Object sender, RoutedEventArgs e)
		{
			// Clearing the path detaches the settings from any profile file and switches to
			// anonymous editing.
			ProfileFilepath = "";
			Show_AnonymousProfileDialog();
		}

		private void Show_ProfileFilepathDialog()
		{
			ProfileFilepath_pnl.Visibility = Visibility.Visible;
			AnonymousProfile_pnl.Visibility = Visibility.Collapsed;
			OnPropertyChanged(null);
		}
		private void Show_AnonymousProfileDialog()
		{
			ProfileFilepath_pnl.Visibility = Visibility.Collapsed;
			AnonymousProfile_pnl.Visibility = Visibility.Visible;
			OnPropertyChanged(null);
		}

		public override void OnOk()
		{
			OnFinishedOk?.Invoke(ppr.printerName);
		}
		public override void Deserialize(IniFile ini, String section, String name)
		{
			if (ini != null)
			{
				ppr.Get(ini, section, name);
				if (ini.GetValue(section, "OnFinishedOk") is Action<String> a)
					OnFinishedOk = a;
				// A stored profile path shows the profile panel, otherwise the anonymous settings
				// panel is shown.
				if (!ProfileFilepath.IsNullOrEmpty())
					Show_ProfileFilepathDialog();
				else
					Show_AnonymousProfileDialog();
			}
		}
		public override void Serialize(IniFile ini, String section, String name)
		{
			ppr.Set(ini, section, name);
		}

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
			case ActualData.Save:
				_s_ppr.Assign(ppr);
				break;
			// Restore refreshes every binding because ppr is changed in place.
			case ActualData.Restore:
				ppr.Assign(_s_ppr);
				OnPropertyChanged(null);
				break;
			case ActualData.GetFromControls:
				break;
			}
		}

		public override String Title
		{
			get {
				// A set profile path becomes the title, otherwise the printer shown in the combo
				// box does.
				if (!ProfileFilepath.IsNullOrEmpty())
					return ProfileFilepath;
				return SelectPrinter_cbx.Text;
			}
		}
	}
}
