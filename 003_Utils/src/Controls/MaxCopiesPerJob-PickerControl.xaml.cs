/*
 * Edits a maximum number of copies per job, stored under the INI key "MaxCopiesPerJob" whatever
 * name is passed. The default is 0 unless userData supplies an int, and a value equal to the
 * default means "Not set". The two radio buttons switch between that default and a value of 1.
 * UpdateData GetFromControls takes the spinner value only when the current value is not the
 * default, and Save and Restore keep a snapshot.
 */
using System.Windows;
using Utils.Localization;

namespace Utils.Controls
{
	/// <summary>
	/// Interaction logic for MaxCopiesPerJob_PickerControl.xaml
	/// </summary>
	public partial class MaxCopiesPerJob_PickerControl : CustomDialogPickerBase
	{
		public	int	Value { get; set; }
		private int _s_Value;
		public int defaultValue = 0;	//0=notSet

		public MaxCopiesPerJob_PickerControl()
		{
			InitializeComponent();
			Description_txt.Text = T._("This feature lets you split big multi-copy print jobs into smaller parts. " +
			                       "For example, when printing 100 copies of a large file, you can limit the number of copies to 5, " +
			                       "and the program will divide a 100-copies print job into 20 separate jobs with 5 copies." +
			                       "\n" +
			                       "Some printer drivers make printing slow by increasing the spool size, even if " +
			                       "multiple copies of the same file are printed." +
			                       "\n" +
			                       "Setting a limit of maximum copies can help reduce each print job's size and avoid performance decreases, " +
			                       "especially if the spool file grows very large.");
		}

		public override void Deserialize(IniFile ini, string section, string name)
		{
			if (userData is int defaultValue)
				this.defaultValue = defaultValue;
			// A missing key yields the default, so the control starts as "Not set".
			if (ini != null)
				Value = ini.GetInt(section, "MaxCopiesPerJob", this.defaultValue);
		}

		public override	void Serialize(IniFile ini, string section, string name) => ini.SetInt(section, "MaxCopiesPerJob", Value);

		public override	void UpdateData(ActualData ad) {
			switch (ad) {
			case ActualData.Save:
				_s_Value = Value;
				OnPropertyChanged();
				break;
			case ActualData.Restore:
				Value = _s_Value;
				break;
			case ActualData.GetFromControls:
				// While the value equals the default, the spinner is ignored.
				if (IsDefault)
					Value = defaultValue;
				else
					Value = (int)Value_spn.Value;
				break;
			}
		}

		public override	string	Title
		{
			get {
				return IsDefault
					? T._("Not set")
					: Value.ToString();
			}
		}

		public override	bool IsDefault => Value == defaultValue;
		
		/// <summary>
		/// The setter discards its input, so the value only ever follows IsDefault.
		/// </summary>
		public	bool IsDefault_TwoWay {
			get => IsDefault;
			set {}
		}
		
		private void NotSet_rbt_Click(object sender, RoutedEventArgs e)
		{
			Value = defaultValue;
			OnPropertyChanged();
		}

		private void Value_rbt_Click(object sender, RoutedEventArgs e)
		{
			// With the default 0, this makes IsDefault false and Title "1"; if userData set the
			// default to 1, the control would stay "Not set".
			Value = 1;
			OnPropertyChanged();
		}
	}
}
