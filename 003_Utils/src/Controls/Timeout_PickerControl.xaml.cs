/*
 * Edits three timeouts in minutes (response, processing and task list) for a custom dialog picker.
 * Deserialize first takes current and default values from a Data object in userData, then
 * overrides the current values from an ini key, with those defaults as fallbacks; Serialize writes
 * them back to the same key. UpdateData snapshots, restores or reads the spinner values, and Title
 * and IsDefault consider the third timeout only when ShowTaskListTimeout is set.
 */
using System.Windows;
using System.Windows.Controls;
using Utils.Localization;

namespace Utils.Controls
{
	/// <summary>
	/// Interaction logic for Timeout_PickerControl.xaml
	/// </summary>
	public partial class Timeout_PickerControl : CustomDialogPickerBase
	{
		#region DependencyProperties

		public static readonly DependencyProperty ShowTaskListTimeoutProperty =
			DependencyProperty.Register(nameof(ShowTaskListTimeout), typeof(bool), typeof(Timeout_PickerControl),
				new UIPropertyMetadata(false));

		public bool ShowTaskListTimeout
		{
			get
			{
				return (bool)GetValue(Timeout_PickerControl.ShowTaskListTimeoutProperty);
			}
			set
			{
				SetValue(Timeout_PickerControl.ShowTaskListTimeoutProperty, value);
			}
		}

		#endregion DependencyProperties

		// Returned values
		public decimal Value1 { get; set; }
		public decimal DefaultValue1 { get; set; }
		public decimal Value2 { get; set; }
		public decimal DefaultValue2 { get; set; }
		public decimal Value3 { get; set; }
		public decimal DefaultValue3 { get; set; }

		/// <summary>
		/// Carrier passed in userData: t1 to t3 become Value1 to Value3, and the def_ fields become
		/// the three defaults.
		/// </summary>
		public class Data
		{
			public decimal t1 = 0;
			public decimal t2 = 0;
			public decimal t3 = 0;
			public decimal def_response = 0;
			public decimal def_task = 0;
			public decimal def_taskList = 0;
			public bool showTaskListTimeout = false;
		}

		public Timeout_PickerControl() : base()
		{
			InitializeComponent();

			// All three spinners show their value followed by the localized word for minutes.
			this.Value1_spn.FormatString =
				this.Value2_spn.FormatString =
				this.Value3_spn.FormatString = "{0} " + T._("minutes");
		}

		public override void Deserialize(IniFile ini = null, string section = null, string name = null)
		{
			// Runs before the ini block, so the defaults set here are the fallbacks used below.
			if (this.userData is Data data)
			{
				this.Value1 = data.t1;
				this.Value2 = data.t2;
				this.Value3 = data.t3;
				this.DefaultValue1 = data.def_response;
				this.DefaultValue2 = data.def_task;
				this.DefaultValue3 = data.def_taskList;
				this.ShowTaskListTimeout = data.showTaskListTimeout;
			}

			if (ini != null)
			{
				// The three values share one section and name and are told apart by positions 0, 1
				// and 2; Serialize writes to the same positions.
				this.Value1 = ini.GetFloat(section, name, this.DefaultValue1, 0);
				this.Value2 = ini.GetFloat(section, name, this.DefaultValue2, 1);
				this.Value3 = ini.GetFloat(section, name, this.DefaultValue3, 2);
			}
		}

		public override void Serialize(IniFile ini, string section = null, string name = null)
		{
			ini.SetFloat(section, name, this.Value1, 0);
			ini.SetFloat(section, name, this.Value2, 1);
			ini.SetFloat(section, name, this.Value3, 2);
		}

		/// <summary>
		/// Snapshot of the three values, taken by Save and put back by Restore; the defaults and
		/// ShowTaskListTimeout are not part of it.
		/// </summary>
		private decimal _s_Value1 = 0;
		private decimal _s_Value2 = 0;
		private decimal _s_Value3 = 0;
		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
				case ActualData.Save:
					this._s_Value1 = this.Value1;
					this._s_Value2 = this.Value2;
					this._s_Value3 = this.Value3;
					this.OnPropertyChanged();
					break;
				case ActualData.Restore:
					this.Value1 = this._s_Value1;
					this.Value2 = this._s_Value2;
					this.Value3 = this._s_Value3;
					break;
				case ActualData.GetFromControls:
					// Copies the spinners' values; these only become the saved state at the next
					// Save.
					this.Value1 = this.Value1_spn.Value;
					this.Value2 = this.Value2_spn.Value;
					this.Value3 = this.Value3_spn.Value;
					break;
			}
		}

		public override string Title
		{
			get
			{
				if (!this.ShowTaskListTimeout)
				{
					return string.Format(T._("Response: {0} minutes; Processing: {1} minutes"), this.Value1, this.Value2);
				}
				else
				{
					return string.Format(T._("Response: {0} minutes; Processing: {1} minutes; Task list: {2} minutes"),
						this.Value1, this.Value2, this.Value3);
				}
			}
		}

		public override bool IsDefault
		{
			get
			{
				// Without the task-list timeout, Value3 is ignored: Value1 5 and Value2 10
				// matching their defaults gives true even when Value3 is 3 and its default is 0.
				if (!this.ShowTaskListTimeout)
				{
					return this.Value1 == this.DefaultValue1 && this.Value2 == this.DefaultValue2;
				}
				else
				{
					return this.Value1 == this.DefaultValue1 &&
						this.Value2 == this.DefaultValue2 &&
						this.Value3 == this.DefaultValue3;
				}
			}
		}
	}
}
