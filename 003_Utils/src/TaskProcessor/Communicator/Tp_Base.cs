using Utils;

namespace TaskProcessor.Communicator
{
	// Base of the Tp_* job options: each one reads (Get) and writes (Set) itself in a section of a job INI
	public class Tp_Base
	{
		// null: never set. Edit operations saved with EnabledForDisplay=false are kept but not sent to the task processor
		public virtual bool? EnabledForDisplay { get; set; }

		public virtual void Get(IniFile ini, string section, string name = "")
		{
			// A missing entry stays null, so "never set" is kept apart from false.
			EnabledForDisplay = ini.GetBool(section, "EnabledForDisplay", (bool?)null);
		}

		public virtual void Set(IniFile ini, string section, string name = "")
		{
			// A null value removes the entry rather than writing false, so Get later reads null
			// again.
			if (EnabledForDisplay.HasValue)
				ini.SetBool(section, "EnabledForDisplay", EnabledForDisplay.Value);
			else
				ini.RemoveEntry(section, "EnabledForDisplay");
		}

		public virtual bool IsDataFilledIn(out string details)
		{
			details = null;
			return true;
		}

		public void TpBaseAssign(in Tp_Base rhs)
		{
			if (rhs != null)
				EnabledForDisplay = rhs.EnabledForDisplay;
		}

		// a copy made through an INI round trip
		public T Clone<T>() where T : Tp_Base, new()
		{
			var ini = new IniFile();
			Set(ini, "Clone");
			var copy = new T();
			copy.Get(ini, "Clone");
			return copy;
		}

		public bool Equals(in Tp_Base rhs)
		{
			// Compares only EnabledForDisplay, and derived fields are not part of this comparison.
			return rhs != null && EnabledForDisplay == rhs.EnabledForDisplay;
		}
	}
}
