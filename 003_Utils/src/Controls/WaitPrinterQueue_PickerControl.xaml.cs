/*
 * Edits whether to wait on the printer queue and for how many jobs, keeping the state in a
 * Tp_WaitPrinterQueue object that is also exposed as TpObj. RadioEmpty stands for waiting until
 * the queue is empty. It is derived from a job number of 0, and when set it forces the number back
 * to 0 before the data is taken from the controls or saved.
 */
using System.Windows;
using System.Windows.Controls;
using TaskProcessor.Communicator;
using Utils.Localization;

namespace Utils.Controls
{
	/// <summary>
	/// Interaction logic for WaitPrinterQueue_PickerControl.xaml
	/// </summary>
	public partial class WaitPrinterQueue_PickerControl : CustomDialogPickerBase
	{
		private Tp_WaitPrinterQueue data = new Tp_WaitPrinterQueue();
		/// <summary>
		/// Snapshot filled by Save and copied back into data by Restore.
		/// </summary>
		private Tp_WaitPrinterQueue _s_data = new Tp_WaitPrinterQueue();

		public bool Enable
		{
			get
			{
				return this.data.enabled;
			}
			set
			{
				this.data.enabled = value;
			}
		}

		public bool RadioEmpty { get; set; }

		public int JobNumber
		{
			get
			{
				return this.data.jobNumber;
			}
			set
			{
				this.data.jobNumber = value;
			}
		}

		public override Tp_Base TpObj
		{
			get { return this.data; }
		}

		public WaitPrinterQueue_PickerControl() : base()
		{
			InitializeComponent();
		}

		public override void Deserialize(IniFile ini = null, string section = null, string name = null)
		{
			if (ini != null)
			{
				this.data.Get(ini, section, name);
			}
			// Recomputed after reading, so a stored job number of 0 selects the empty-queue
			// option.
			this.RadioEmpty = this.data.jobNumber == 0;
		}

		public override void Serialize(IniFile ini, string section = null, string name = null)
		{
			if (this.RadioEmpty)
			{
				this.data.jobNumber = 0;
			}
			this.data.Set(ini, section, name);
		}

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
				case ActualData.Save:
					this._s_data.Assign(this.data);
					this.RadioEmpty = this.data.jobNumber == 0;
					this.OnPropertyChanged();
					break;
				case ActualData.Restore:
					this.data.Assign(this._s_data);
					break;
				case ActualData.GetFromControls:
					if (this.RadioEmpty)
					{
						this.data.jobNumber = 0;
					}
					break;
			}
		}

		public override string Title
		{
			get
			{
				if (!this.Enable)
				{
					return T._("Not to wait");
				}
				else if (!this.RadioEmpty && this.JobNumber != 0)
				{
					return string.Format(T._("Less then or equal to {0}"), this.JobNumber);
				}
				else
				{
					return T._("Empty");
				}
			}
		}

		public override bool IsDefault
		{
			get
			{
				// Only the enabled flag counts, so any job number with waiting disabled is still
				// the default.
				return !this.Enable;
			}
		}
	}
}
