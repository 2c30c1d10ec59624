using System.Collections.Generic;
using System.Linq;
using Utils;

namespace TaskProcessor.Communicator
{
	// <name>=recurse (bool); SubfolderExcludeMasks=list of masks (kept here one per line)
	public class Tp_RecurseSubfolders : Tp_Base
	{
		public bool recurseSubfolders;
		public string subfolderExcludeMasks = "";

		public override void Get(IniFile ini, string section, string name = "")
		{
			// An empty name falls back to the "RecurseSubfolders" entry; Set uses the same rule,
			// so both sides agree.
			recurseSubfolders = ini.GetBool(section, name.IsNullOrEmpty() ? "RecurseSubfolders" : name, false);
			var masks = ini.GetStringList(section, "SubfolderExcludeMasks", null);
			// A missing list gives an empty string, never null.
			subfolderExcludeMasks = masks == null ? "" : string.Join("\n", masks);
		}

		public override void Set(IniFile ini, string section, string name = "")
		{
			ini.SetBool(section, name.IsNullOrEmpty() ? "RecurseSubfolders" : name, recurseSubfolders);
			ini.RemoveEntry(section, "SubfolderExcludeMasks");
			// Masks are split on newlines, trimmed, and blank lines dropped: "a\n \n b " is stored
			// as ["a", "b"]. A null text stores an empty list. The entry is removed first, so old
			// masks do not linger.
			var masks = (subfolderExcludeMasks ?? "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
			ini.SetStringList(section, "SubfolderExcludeMasks", masks);
		}

		public void Assign(Tp_RecurseSubfolders rhs)
		{
			// A null rhs leaves this object unchanged.
			if (rhs == null)
				return;
			TpBaseAssign(rhs);
			recurseSubfolders = rhs.recurseSubfolders;
			subfolderExcludeMasks = rhs.subfolderExcludeMasks;
		}
	}
}
