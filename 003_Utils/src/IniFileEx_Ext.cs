/*
 * Builds a new IniFileEx holding copies of every entry of this object that is absent from
 * subtrahend or whose written-out value text differs there; entries found only in subtrahend are
 * ignored.
 */
namespace Utils
{
	public partial class IniFileEx
	{
		// Difference of current object and argument-object
		public IniFileEx Difference(IniFileEx subtrahend)
		{
			IniFileEx newIni = new IniFileEx();

			var sections = EnumSections(null);
			if (sections != null) {
				foreach (var s in sections) {
					var snames = EnumNames(s);
					if (snames != null) {
						foreach (var n in snames) {
							if (subtrahend.EntryExists(s, n)) {
								string currentVal = GetEntry(s, n)?.ToString();
								string argumentVal = subtrahend.GetEntry(s, n)?.ToString();
								if (currentVal != argumentVal)
									newIni.CopyEntryFrom(this, s, n);
							}
							else
								newIni.CopyEntryFrom(this, s, n);
						}
					}
				}
			}

			return newIni;
		}
	}
}
