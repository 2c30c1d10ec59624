using Utils;

namespace TaskProcessor.Communicator
{
	// Print to file instead of the printer: the printout goes into a folder
	public class Tp_PrintToFile : Tp_Base
	{
		public bool enabled;
		public string folder = "";

		public static Tp_PrintToFile FromIni(IniFile ini, string section = "PrintToFile")
		{
			var ptf = new Tp_PrintToFile();
			ptf.Get(ini, section);
			return ptf;
		}

		public override void Get(IniFile ini, string section, string name = "")
		{
			// A missing Folder entry gives an empty string, never null.
			enabled = ini.GetBool(section, "Enabled", false);
			folder = ini.GetString(section, "Folder", "");
		}

		public override void Set(IniFile ini, string section, string name = "")
		{
			ini.SetBool(section, "Enabled", enabled);
			ini.SetString(section, "Folder", folder);
		}

		public Tp_PrintToFile Clone()
		{
			// Both fields are copied; a string is immutable, so sharing it is harmless.
			return new Tp_PrintToFile { enabled = enabled, folder = folder };
		}
	}
}
