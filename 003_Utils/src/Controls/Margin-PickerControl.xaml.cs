/*
 * Margin_PickerControl edits a Tp_Margins holding four decimal margins through double properties.
 * It reads and writes the INI through Tp_Margins' own methods and keeps a snapshot for Save and
 * Restore. MarginsPicker wraps it behind a Data dependency property. SetData copies Data into the
 * inner dialog on Loaded and in RefreshData, and the inner picker's ValueChanged copies the
 * dialog's values back into Data.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TaskProcessor.Communicator;

namespace Utils.Controls
{
	/// <summary>
	/// Interaction logic for Margin_PickerControl.xaml
	/// </summary>
	public partial class Margin_PickerControl : CustomDialogPickerBase
	{
		private	readonly	Tp_Margins data =  new Tp_Margins();
		private	readonly	Tp_Margins _s_data = new Tp_Margins();

		/// <summary>
		/// Each setter casts double to decimal, which throws OverflowException for NaN, infinity or
		/// values out of decimal's range.
		/// </summary>
		public double Left		{	get => (double)data.left;   set	=> data.left   = (decimal) value;	}
		public double Top		{	get => (double)data.top;    set	=> data.top    = (decimal) value;	}
		public double Right		{	get => (double)data.right;  set	=> data.right  = (decimal) value;	}
		public double Bottom	{	get => (double)data.bottom; set	=> data.bottom = (decimal) value;	}
		public override Tp_Base TpObj => data;
		
		private Tp_Margins? defaultData;
		
		public Margin_PickerControl() {
			InitializeComponent();
		}

		public override void Deserialize(IniFile ini, string section, string name)
		{
			// Defaults from userData are applied to data before the INI values are read.
			if (userData is Tp_Margins defValues) {
				this.defaultData = defValues;
				data.SetDefaultValues(this.defaultData);
			}

			if (ini != null)
				data.Get(ini, section, name);
		}

		public override void Serialize(IniFile ini, string section, string name) => data.Set(ini, section, name);

		public override void UpdateData(ActualData ad)
		{
			switch (ad) {
			case ActualData.Save:
				_s_data.Assign(data);
				OnPropertyChanged();
				break;
			case ActualData.Restore:
				data.Assign(_s_data);
				break;
			}
		}

		/// <summary>
		/// Lists the margins in left, top, right, bottom order.
		/// </summary>
		public override string Title => $"{data.left}, {data.top}, {data.right}, {data.bottom}";

		/// <summary>
		/// With no default supplied, this always reports true.
		/// </summary>
		public override	bool IsDefault => defaultData?.Equals(data) ?? true;
	}
	
	/// <summary>
	/// Interaction logic for MarginsPicker.xaml
	/// </summary>
	public partial class MarginsPicker : UserControl, System.ComponentModel.INotifyPropertyChanged
	{
		public static readonly DependencyProperty DataProperty =
			DependencyProperty.Register("Data", typeof(Tp_Margins), typeof(MarginsPicker), new UIPropertyMetadata());

		public MarginsPicker()
		{
			InitializeComponent();
			// Copies the dialog's four values back into Data after each change, and only when Data
			// is set.
			Margins_PickerControl.ValueChanged += delegate(object ___, RoutedEventArgs ____) {
				if (Data != null) {
					var dlg = (Margin_PickerControl) Margins_PickerControl.Dialog;
					Data.left	= (decimal) dlg.Left;
					Data.top	= (decimal) dlg.Top;
					Data.right	= (decimal) dlg.Right;
					Data.bottom	= (decimal) dlg.Bottom;
				}
			};
		}

		public	void	RefreshData(Tp_Margins margins) {
			// Data becomes a clone of margins and is pushed into the dialog; the GUI is then
			// refreshed and PropertyChanged is raised with a null name.
			Data = margins.Clone();
			SetData();
			Margins_PickerControl.RefreshGUI();
			OnPropertyChanged();
		}

		private void SetData() {
			if (Data != null) {
				var dlg = (Margin_PickerControl) Margins_PickerControl.Dialog;
				dlg.Left = (double)Data.left;
				dlg.Top	 = (double)Data.top;
				dlg.Right = (double)Data.right;
				dlg.Bottom = (double)Data.bottom;
			}
		}
		
		private void MarginsPicker_Loaded(object sender, RoutedEventArgs e) {
			SetData();
		}
		
		public Tp_Margins? Data
		{
			get => (Tp_Margins?)GetValue(DataProperty);
			set => SetValue(DataProperty, value);
		}

		public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

		protected virtual void OnPropertyChanged(string? propertyName = null)
		{ 
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}
	}
}
