/*
 * Edits a Tp_KeepOriginalFileDateTime setting, which is an enabled flag plus the time source to
 * apply, inside a picker dialog. Enabled and DateTimeSource read and write keepOriginalFileData
 * directly, and the same object is exposed as TpObj. Its own Get and Set methods do the INI
 * reading and writing. UpdateData Save copies it into a second instance so that Restore can put
 * the earlier values back.
 */
using System.Windows.Controls;
using TaskProcessor.Communicator;
using Utils.Localization;

namespace Utils.Controls
{
	/// <summary>
	/// Interaction logic for KeepOriginalFileDateTime_PickerControl.xaml
	/// </summary>
	public partial class KeepOriginalFileDateTime_PickerControl : CustomDialogPickerBase
	{
		public Tp_KeepOriginalFileDateTime                  keepOriginalFileData = new Tp_KeepOriginalFileDateTime();
		/// <summary>
		/// Snapshot filled by UpdateData Save and copied back by Restore.
		/// </summary>
		public Tp_KeepOriginalFileDateTime                  _s_keepOriginalFileData  = new Tp_KeepOriginalFileDateTime();

		public bool                                         Enabled {   get => keepOriginalFileData.enabled;		set => keepOriginalFileData.enabled = value;		}
		public Tp_KeepOriginalFileDateTime.DateTimeSource   DateTimeSource {   get => keepOriginalFileData.dateTimeSource; set => keepOriginalFileData.dateTimeSource = value;  }
		public override         Tp_Base    TpObj => keepOriginalFileData;

		public KeepOriginalFileDateTime_PickerControl() {
			InitializeComponent();
			UseEMailDeliveredTime_rbt.Content   = T._("Source file EMail delivered time, if source file is EMail");
		}

		public override void Deserialize(IniFile ini, string section, string name)	{
			// With a null ini nothing is read, so the current values stay.
			if (ini != null)
				keepOriginalFileData.Get(ini, section, name);
		}

		public override	void Serialize(IniFile ini, string section, string name)	{
			keepOriginalFileData.Set(ini, section, name);
		}

		public override	void UpdateData(ActualData ad) {
			switch (ad) {
			case ActualData.Save:
				_s_keepOriginalFileData.Assign(keepOriginalFileData);
				break;
			case ActualData.Restore:
				keepOriginalFileData.Assign(_s_keepOriginalFileData);
				break;
			}
		}

		/// <summary>
		/// Shows "No" when disabled, otherwise "Yes, Source: " plus the source; any source other
		/// than EMailDeliveredTime is shown as file last modified time.
		/// </summary>
		public override	string	Title => !keepOriginalFileData.enabled ? T._("No") : T._("Yes") + ", " + T._("Source:") + " " + (DateTimeSource == Tp_KeepOriginalFileDateTime.DateTimeSource.EMailDeliveredTime ? T._("EMail delivered time") : T._("File last modified time"));
		/// <summary>
		/// Only the enabled flag counts, whatever source is set.
		/// </summary>
		public override	bool	IsDefault => !keepOriginalFileData.enabled;
	}
}
