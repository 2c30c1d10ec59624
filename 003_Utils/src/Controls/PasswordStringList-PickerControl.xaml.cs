using System;
using System.Collections.Generic;
using System.Linq;
using Utils.Localization;

namespace Utils.Controls
{
	// A list of passwords (to open protected files), one a line; saved encrypted; the closed combo shows their count only.
	public partial class PasswordStringList_PickerControl : CustomDialogPickerBase
	{
		private List<string> list = new List<string>();
		private List<string> _s_list;
		private List<string> defaultList;

		public PasswordStringList_PickerControl()
		{
			InitializeComponent();
		}

		public override void Deserialize(IniFile ini, string section, string name)
		{
			if (userData is Pair<List<string>, List<string>> ud)
			{
				// The list is copied so that edits never touch the caller's list.
				list = ud.Item1?.ToList() ?? new List<string>();
				defaultList = ud.Item2;
			}
			if (ini != null)
				list = ini.GetEncryptedStringList(section, name, list) ?? new List<string>();
		}

		public override void Serialize(IniFile ini, string section, string name)
		{
			ini.SetEncryptedStringList(section, name, list);
		}

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
				case ActualData.Save:
					_s_list = list.ToList();
					Passwords_edt.Text = string.Join(Environment.NewLine, list);
					break;
				case ActualData.Restore:
					list = _s_list ?? list;
					break;
				case ActualData.GetFromControls:
					// Blank lines are dropped, and spaces inside a line are kept as part of the
					// password.
					list = Passwords_edt.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
					break;
			}
		}

		public override string Title => list.Count == 0 ? T._("No passwords") : string.Format(T._("{0} password(s)"), list.Count);
		/// <summary>
		/// The comparison depends on order, so the same passwords in a different order are not
		/// default.
		/// </summary>
		public override bool IsDefault => defaultList == null || list.SequenceEqual(defaultList);
	}
}
