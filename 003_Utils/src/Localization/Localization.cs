using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Utils.Localization
{
	public class Localization
	{
		/// <summary>
		/// Keyed by (original text, context). Entries without a context use "" as the context.
		/// </summary>
		private readonly Dictionary<Tuple<string, string>, string> tr = new Dictionary<Tuple<string, string>, string>();

		//----

		private struct MOHeader // Is format spec is here: https://www.gnu.org/software/gettext/manual/html_node/MO-Files.html
		{
			public uint sign;                                   // Magic used to identify this file as a MO-file
			public uint fileFormatRevision;                     // Revision number of the file format
			public uint numberOfStrings;                        // Number of strings pairs (original string + translation string)
			public uint offsetOfTableWithOriginalStrings;       // Offset of table with original strings
			public uint offsetOfTableWithTranslationStrings;    // Offset of table with translation strings
			public uint sizeOfHashingTable;                     // Size of hashing table
			public uint offsetOfHashingTable;                   // Offset of hashing table
		}

		private struct ReadState // ReadOneString locals
		{
			public FileStream fs;
			public bool needSwab;
		}

		public bool ImportFrom_MO(string filepath)
		{
			var state = new ReadState { fs = null, needSwab = false };
			try {
				// Cleared first, so a failed import leaves no translations and GetString returns
				// its input unchanged.
				tr.Clear();
				// --
				if(!filepath.FileExists()) {
					// filename = af_XY.mo // Format spec is here: https://www.gnu.org/software/gettext/manual/html_node/Language-Codes.html
					var filename = LongPath.GetFileNameWithoutExtension(filepath);
					// A missing two-letter file such as "de.mo" falls back to the first "de_*.mo"
					// in the same directory.
					if(filename.Length == 2) {
						var files = LongDirectory.GetFiles(LongPath.GetDirectoryName(filepath), filename + "_*.mo");
						if(!files.IsNullOrEmpty()) {
							filepath = files[0];
						}
						else {
							return false;
						}
					}
					else {
						return false;
					}
				}
				state.fs = File.Open(filepath, FileMode.Open, FileAccess.Read);
				var hdr = state.fs.ReadStruct<MOHeader>();
				const uint MoHeaderSignLittleEndian = 0x950412de;
				const uint MoHeaderSignBigEndian = 0xde120495;
				if(hdr.sign != MoHeaderSignLittleEndian && hdr.sign != MoHeaderSignBigEndian) {
					return false;
				}
				// The sign needs no swap because it is compared against both byte orders. Every
				// other field is swapped when the file's byte order differs from the host's.
				state.needSwab = Gen.IsLittleEndian() == (hdr.sign == MoHeaderSignLittleEndian) ? false : true; // needSwab =  OSIsLittleEndian != mofileIsLittleEndian
				if(state.needSwab) {
					hdr.numberOfStrings = hdr.numberOfStrings.Swab();
					hdr.offsetOfTableWithOriginalStrings = hdr.offsetOfTableWithOriginalStrings.Swab();
					hdr.offsetOfTableWithTranslationStrings = hdr.offsetOfTableWithTranslationStrings.Swab();
					hdr.sizeOfHashingTable = hdr.sizeOfHashingTable.Swab();
					hdr.offsetOfHashingTable = hdr.offsetOfHashingTable.Swab();
				}
				for(int i = 0; i < hdr.numberOfStrings; i++) {
					// Each table entry is two 32-bit values (length, offset), so entry i sits at
					// table offset + i*8. For example, entry 3 is at +24.
					uint off = hdr.offsetOfTableWithOriginalStrings + (uint)i * 4 * 2;
					uint toff = hdr.offsetOfTableWithTranslationStrings + (uint)i * 4 * 2;
					// A pair is skipped when either string fails to read or is empty, which drops
					// the entry with an empty msgid.
					if(ReadOneString(off, out string org, ref state) && ReadOneString(toff, out string trn, ref state)) {
						string context;
						// 0x04 separates the context from the msgid. Only the first two parts are
						// kept.
						var sa = org.Split((char)0x04).ToList();    // Split context and original text (split string: "empty context \04 empty original")
						if(sa.Count > 1) {
							context = sa[0];                    // String with a context: msgctx \04 msgid
							org = sa[1];
						}
						else {
							context = "";                       // String without a context: msgid
						}
						tr[new Tuple<string, string>(org, context)] = trn;
					}
				}
				return true;
			}
			catch { }
			finally { state.fs?.Close(); }
			return false;
		}

		//----

		private static bool ReadOneString(long off, out string result, ref ReadState state)
		{
			result = "";
			uint len = 0;
			uint pos = 0;
			if(state.fs.TrySetPos(off) && state.fs.ReadUInt32(ref len) && state.fs.ReadUInt32(ref pos)) {
				if(len > 0) {
					if(state.needSwab) {
						len = len.Swab();
						pos = pos.Swab();
					}
					if(state.fs.TrySetPos(pos)) {
						// The stored length does not count the terminating NUL.
						result = state.fs.ReadUtf8String((int)len);
						return !result.IsNullOrEmpty();
					}
				}
			}
			return false;
		}

		//----

		public string GetString(string text, string context)
		{
			if(!tr.TryGetValue(new Tuple<string, string>(text, context), out string translatedText))
				return text;
			return translatedText;
		}
	}
}
