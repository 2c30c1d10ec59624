using Utils;

namespace TaskProcessor.Communicator
{
	// Consecutive page numbering of a print list item: "PrintPageNumbering" = <start number>, <total pages (-1: unknown)>
	public class Tp_PrintPageNumbering : Tp_Base
	{
		public int startNumber = 1;
		public int totalPages = -1;

		public static Tp_PrintPageNumbering FromIni(IniFile ini, string section)
		{
			var pn = new Tp_PrintPageNumbering();
			pn.Get(ini, section);
			return pn;
		}

		public override void Get(IniFile ini, string section, string name = "")
		{
			// Both values share one entry: index 0 is the start number and index 1 is the total.
			// -1 means the total is unknown.
			startNumber = ini.GetInt(section, "PrintPageNumbering", 1, 0);
			totalPages = ini.GetInt(section, "PrintPageNumbering", -1, 1);
		}

		public override void Set(IniFile ini, string section, string name = "")
		{
			ini.SetInts(section, "PrintPageNumbering", startNumber, totalPages);
		}
	}
}
