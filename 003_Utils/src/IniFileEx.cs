/*
 * Keeps an INI-style settings tree in memory: root sections in a dictionary keyed by name, each
 * section holding named entries and nested subsections, with dotted paths such as "a.b.c"
 * addressing nested sections. Loading parses text line by line, with bracketed headers creating
 * sections along their path and name=value lines becoming entries whose comma-separated tokens are
 * typed as booleans, integers, decimals, quoted strings or FlatedBase64 blobs. Typed getters and
 * setters resolve section path, entry name and value index through TryGetValue and GetOrCreateNew,
 * so one entry can hold a list of values. Saving writes each section that has entries under its
 * full dotted path, children before parents, entries sorted by name. Some merge operations share
 * Section and Entry objects between instances, while the copy operations clone them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Utils.Compression;

namespace Utils
{
	[DebuggerDisplay("Root sections: {GetRootSectionCount()}")]
	public partial class IniFileEx : IniFileBase
	{
		public bool		IsEmpty					() { return body.IsNullOrEmpty(); }
		public int		GetRootSectionCount		() { return body.Count; }
		public void		Clear					() { body.Clear(); }
		/// <summary>
		/// Reset to null at the start of every load and filled with exception text, lock-owner
		/// details or a format message when a load fails; saving never touches it.
		/// </summary>
		public string	loadErrorDetails;
		/// <summary>
		/// Used both to decode loaded streams and to encode saved ones; the default is UTF-16
		/// little-endian.
		/// </summary>
		public Encoding	Encoding				{ get; set; } = Encoding.Unicode;

		/// <summary>
		/// Opens the file read-only and delegates to LoadFromStream. Loading does not clear the
		/// tree first, so loading into a non-empty instance merges the file into it, with
		/// same-named entries replaced; call Clear first to replace the content.
		/// </summary>
		public bool LoadFromFile(string filepath)
		{
			loadErrorDetails = null;
			try {
				using var fs = new FileStream(filepath, FileMode.Open, FileAccess.Read);
				return LoadFromStream(fs);
			}
			catch (Exception ex) {
				loadErrorDetails = ex.ToString();
				// Masking keeps the low word of the HRESULT, which carries the Win32 error code
				// for I/O failures, so the lock-owner lookup runs only for sharing violations.
				if (ex is IOException ioex && (ioex.HResult & 0xFFFF) == 32) // SHARING_VIOLATION
				{
					// The locking-process description, if any, is appended on its own line after
					// the exception text.
					var lockingProcessInfo = filepath.WhoIsLockingAsString();
					if (!lockingProcessInfo.IsNullOrEmpty())
						loadErrorDetails = loadErrorDetails + "\n" + lockingProcessInfo;
				}
			}
			return false;
		}

		/// <summary>
		/// The converted stream is read with the Encoding property; because this StreamReader
		/// constructor also detects a byte-order mark, a mark in the stream takes precedence.
		/// </summary>
		public bool LoadFromString(string str)
		{
			using Stream ins = str.ToStream();
			return LoadFromStream(ins);
		}

		/// <summary>
		/// Disposing the StreamReader also closes the caller's stream, so a stream passed here
		/// cannot be reused afterwards.
		/// </summary>
		public bool LoadFromStream(Stream ins)
		{
			loadErrorDetails = null;
			try {
				using var txtRd = new StreamReader(ins, Encoding);
				return LoadFromStream(txtRd);
			}
			catch (Exception ex) {
				loadErrorDetails = ex.ToString();
				return false;
			}
		}

		/// <summary>
		/// Parses line by line into the existing tree. Blank lines and lines starting with ';' are
		/// skipped, a "[path]" line selects (creating as needed) the current section, and a
		/// "name=values" line adds an entry to it. Any exception ends the load with false and its
		/// text in loadErrorDetails.
		/// </summary>
		public bool LoadFromStream(TextReader txtRd)
		{
			loadErrorDetails = null;
			try {
				Section current = null;
				string line;
				while ((line = txtRd.ReadLine()) != null) {
					line = line.Trim();
					if (line == "" || line[0] == ';')
						continue;

					if (line.StartsWith('[') && line.EndsWith(']')) {
						// The text between the brackets is a dotted path, so "[a.b]" creates or
						// reuses root "a" and its child "b". A header that yields no path segment,
						// such as "[]" or "[..]", makes the whole load return false at once with
						// loadErrorDetails left null.
						line = line[1..^1];
						if (!TryGetOrCreateNewSectionByPath(line, out current))
							return false;
						continue;
					}

					// Entry lines are taken only after some header and only when they start with a
					// letter; anything else is ignored silently.
					if (current != null && char.IsLetter(line[0])) {
						// Splitting at the first '=' only lets values contain '='. The name keeps
						// any spaces before the '=', so "a = 1" stores the name "a " while the
						// value part is trimmed by the tokenizer.
						var pair = line.Split(pairsDelim, 2);

						if (pair.Length == 2) {
							Entry entry = new() { name = pair[0] };
							entry.ValuesFromString(pair[1]);

							// Tokens the parser cannot classify are dropped, so a line whose
							// values are all unrecognized adds no entry.
							if (!entry.IsEmpty()) {
								// A blob value "<>" means the following lines, trimmed and
								// concatenated, are the encoded data up to a "<eos>" line; those
								// lines are consumed here and never parsed as entries. If decoding
								// fails the entry is not stored at all.
								if (entry.values[0].type == Valuetype.Blob) {
									string buf = "";
									while ((line = txtRd.ReadLine()) != null) {
										line = line.Trim();
										if (line == "<eos>")
											break;
										buf += line;
									}
									using MemoryStream istm = new();
									if (!FlatedBase64.Decode(buf, istm))
										continue;
									entry.values[0].oval = istm.ToArray();
								}

								// A repeated name in the same section replaces the earlier line's
								// entry.
								current.entries[entry.name] = entry;
							}
						}
					}
				}
				// Success only requires at least one root section, so a file containing just "[a]"
				// loads, while one with only comments or entries before any header fails with this
				// message.
				if (IsEmpty())
					loadErrorDetails = "Settings file is corrupted or has incorrect format";
				return !IsEmpty();
			}
			catch (Exception e) {
				loadErrorDetails = e.ToString();
			}
			return false;
		}

		/// <summary>
		/// OpenOrCreate followed by SetLength(0) truncates an existing file before writing. Any
		/// exception yields false and no details are recorded.
		/// </summary>
		public bool SaveToFile(string filepath, SaveFlags flags = SaveFlags.None)
		{
			try {
				using FileStream fs = new(filepath, FileMode.OpenOrCreate, FileAccess.Write);
				fs.SetLength(0);
				return SaveToStream(fs, flags);
			}
			catch {
				return false;
			}
		}

		/// <summary>
		/// The count field lets Section.SaveToStream put a blank line before every section header
		/// except the first one written through this writer; a fresh writer per save starts it at
		/// zero.
		/// </summary>
		private class StreamWriterEx : StreamWriter
		{
			public int count;
			public StreamWriterEx(Stream stream, Encoding encoding, int bufferSize, bool leaveOpen) : base(stream, encoding, bufferSize, leaveOpen) { }
		}

		/// <summary>
		/// SectionSort orders only the root sections, by ordinal name; subsections keep dictionary
		/// order. leaveOpen keeps the caller's stream usable, and because the writer is declared
		/// inside the try, a flush failure on disposal also returns false.
		/// </summary>
		public bool SaveToStream(Stream outs, SaveFlags flags = SaveFlags.None)
		{
			try {
				IEnumerable<Section> sections;
				if ((flags & SaveFlags.SectionSort) != 0) {
					var sentr = body.Values.ToList();
					sentr.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
					sections = sentr;
				}
				else
					sections = body.Values;

				using StreamWriterEx wrtr = new(outs, Encoding, 1024, leaveOpen: true);
				foreach (var section in sections)
					section.SaveToStream(null, wrtr, (flags & SaveFlags.Indent) != 0);
			}
			catch {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Root sections are separated by an extra CRLF on top of the blank line each section
		/// already ends with. On any exception the object's default ToString text is returned
		/// instead of INI text.
		/// </summary>
		public string ToString(bool writeBOM)
		{
			try {
				StringBuilder sb = (writeBOM ? new StringBuilder("\ufeff") : new StringBuilder());
				foreach (var s in body.Values) {
					if (s != body.Values.First())
						sb.Append("\r\n");
					s.SaveToString(null, sb);
				}
				return sb.ToString();
			}
			catch { }
			return base.ToString();
		}

		/// <summary>
		/// Same layout as ToString(bool) but always starts with the U+FEFF mark; Clone round-trips
		/// the tree through this text.
		/// </summary>
		public override string ToString()
		{
			try {
				StringBuilder sb = new("\ufeff");
				foreach (var s in body.Values) {
					if (s != body.Values.First())
						sb.Append("\r\n");
					s.SaveToString(null, sb);
				}
				return sb.ToString();
			}
			catch { }
			return base.ToString();
		}

		/// <summary>
		/// Only values stored as Integer are returned; a Float, String or Boolean at that position
		/// yields defValue with no conversion.
		/// </summary>
		public long GetLong(
			string section,
			string name,
			long defValue,
			int index = 0)
		{
			Value v = TryGetValue(section, name, index);
			if (v == null || v.type != Valuetype.Integer)
				return defValue;
			return v.ival;
		}

		public long? GetLong(
			string section,
			string name,
			long? defValue = null,
			int index = 0)
		{
			Value v = TryGetValue(section, name, index);
			if (v == null || v.type != Valuetype.Integer)
				return defValue;
			return v.ival;
		}

		/// <summary>
		/// The cast reinterprets the stored bits, so a stored -1 comes back as
		/// 18446744073709551615; SetULong stores large values the same way, making the pair
		/// round-trip.
		/// </summary>
		public ulong GetULong(
			string section,
			string name,
			ulong defValue,
			int index = 0)
		{
			Value v = TryGetValue(section, name, index);
			if (v == null || v.type != Valuetype.Integer)
				return defValue;
			return (ulong)v.ival;
		}

		public ulong? GetULong(
			string section,
			string name,
			ulong? defValue,
			int index = 0)
		{
			Value v = TryGetValue(section, name, index);
			if (v == null || v.type != Valuetype.Integer)
				return defValue;
			return (ulong)v.ival;
		}

		/// <summary>
		/// The cast keeps only the low 32 bits in an unchecked context, so a stored 0x100000000
		/// reads as 0.
		/// </summary>
		public int GetInt(
			string section,
			string name,
			int defValue,
			int index = 0)
		{
			Value v = TryGetValue(section, name, index);
			if (v == null || v.type != Valuetype.Integer)
				return defValue;
			return (int)v.ival;
		}

		public int? GetInt(
			string section,
			string name,
			int? defValue = null,
			int index = 0)
		{
			Value v = TryGetValue(section, name, index);
			if (v == null || v.type != Valuetype.Integer)
				return defValue;
			return (int)v.ival;
		}

		public uint GetUInt(
			string section,
			string name,
			uint defValue,
			int index = 0)
		{
			Value v = TryGetValue(section, name, index);
			if (v == null || v.type != Valuetype.Integer)
				return defValue;
			return (uint)v.ival;
		}

		public uint? GetUInt(
			string section,
			string name,
			uint? defValue,
			int index = 0)
		{
			Value v = TryGetValue(section, name, index);
			if (v == null || v.type != Valuetype.Integer)
				return defValue;
			return (uint)v.ival;
		}

		/// <summary>
		/// Only quoted string values match. The list readers pass null as the default so a null
		/// result signals that no string exists at that index.
		/// </summary>
		[return: NotNullIfNotNull(nameof(defValue))]
		public string GetString(
			string section,
			string name,
			string? defValue = "",
			int index = 0)
		{
			Value v = TryGetValue(section, name, index);
			if (v == null || v.type != Valuetype.String)
				return defValue;
			return v.sval;
		}

		/// <summary>
		/// Reads indices 0, 1, 2 and so on until the first missing or non-integer value; for values
		/// 1,"a",3 the result is [1]. Returns null, not an empty list, when index 0 is not an
		/// integer.
		/// </summary>
		public List<int>? GetIntList(string section, string name)
		{
			List<int>? list = null;
			for (int i = 0; ; ++i) {
				var n = GetInt(section, name, null, i);
				if (!n.HasValue)
					break;
				(list ??= new List<int>()).Add(n.Value);
			}
			return list;
		}

		public List<uint>? GetUIntList(string section, string name)
		{
			List<uint>? list = null;
			for (int i = 0; ; ++i) {
				var n = GetUInt(section, name, null, i);
				if (!n.HasValue)
					break;
				(list ??= new List<uint>()).Add(n.Value);
			}
			return list;
		}

		/// <summary>
		/// Stops at the first index that is missing or not a string; an empty result becomes
		/// defValue.
		/// </summary>
		public List<string>? GetStringList(string sectionPath, string name, List<string>? defValue = null)
		{
			List<string>? list = null;
			for (int i = 0; ; ++i) {
				var n = GetString(sectionPath, name, null, i);
				if (n == null)
					break;
				(list ??= new List<string>()).Add(n);
			}
			return (!list.IsNullOrEmpty() ? list : defValue);
		}

		/// <summary>
		/// Each item goes through GetEncryptedString, which hands back the raw text when decoding
		/// fails, so the list ends only at the first missing or non-string value.
		/// </summary>
		public List<string>? GetEncryptedStringList(string section, string name, List<string> defValue = null)
		{
			List<string>? list = null;
			for (int i = 0; ; ++i) {
				string s = GetEncryptedString(section, name, null, i);
				if (s == null)
					break;
				(list ??= new List<string>()).Add(s);
			}
			return (!list.IsNullOrEmpty() ? list : defValue);
		}

		/// <summary>
		/// A string value is parsed by member name, case-insensitively; otherwise an integer value
		/// is converted with Enum.ToObject without checking that it names a defined member.
		/// </summary>
		public T GetEnum<T>(
			string sectionPath,
			string name,
			T defValue,
			int index = 0) where T : struct, Enum
		{
			var n = GetString(sectionPath, name, null, index);
			if (n != null)
				if (Enum.TryParse(n, ignoreCase: true, out T val))
					return val;
			// obsolete
			return (T)Enum.ToObject(typeof(T), GetLong(sectionPath, name, Convert.ToInt64(defValue), index));
		}

		/// <summary>
		/// The integer fallback is accepted only when it names a defined member; anything else
		/// returns defValue.
		/// </summary>
		public T? GetEnum<T>(
			string sectionPath,
			string name,
			T? defValue,
			int index = 0) where T : struct, Enum
		{
			var n = GetString(sectionPath, name, null, index);
			if (n != null)
				if (Enum.TryParse(n, ignoreCase: true, out T val))
					return val;
			// obsolete attempt:
			var i = GetInt(sectionPath, name, null, index);
			if (i != null)
				if (Enum.IsDefined(typeof(T), i))
					return (T)(object)i;
			return defValue;
		}

		/// <summary>
		/// Walks from index while a value exists there; a value that is not a string ends the walk,
		/// but a string that is not a member name is just skipped.
		/// </summary>
		public List<T>? GetEnumList<T>(
			string sectionPath,
			string name,
			List<T>? defValue = null,
			int index = 0) where T : struct, Enum
		{
			List<T>? list = null;
			for (int i = index; EntryExists(sectionPath, name, i); ++i) {
				var n = GetString(sectionPath, name, null, i);
				if (n == null)
					break;
				if (Enum.TryParse(n, ignoreCase: true, out T val))
					(list ??= new List<T>()).Add(val);
			}
			return (!list.IsNullOrEmpty() ? list : defValue);
		}

		/// <summary>
		/// Integer values also count, so a stored 1 reads as true and 0 as false.
		/// </summary>
		public bool GetBool(
			string section,
			string name,
			bool defValue,
			int index = 0)
		{
			Value v = TryGetValue(section, name, index);
			if (v != null)
				if (v.type == Valuetype.Boolean)
					return v.bval;
				else if (v.type == Valuetype.Integer)
					return v.ival != 0;
			return defValue;
		}

		public bool? GetBool(
			string section,
			string name,
			bool? defValue,
			int index = 0)
		{
			Value v = TryGetValue(section, name, index);
			if (v != null)
				if (v.type == Valuetype.Boolean)
					return v.bval;
				else if (v.type == Valuetype.Integer)
					return v.ival != 0;
			return defValue;
		}

		/// <summary>
		/// Expects the integer written by SetDateTime from DateTime.ToBinary; a value FromBinary
		/// rejects is swallowed and defValue returned.
		/// </summary>
		public DateTime? GetDateTime(
			string section,
			string name,
			DateTime? defValue,
			int index = 0)
		{
			try {
				long? timestamp = GetLong(section, name, null, index);
				if (timestamp != null)
					return DateTime.FromBinary(timestamp.Value);
			}
			catch { }
			return defValue;
		}

		/// <summary>
		/// Integer values are widened, so a stored 5 reads as 5m.
		/// </summary>
		public decimal GetFloat(
			string section,
			string name,
			decimal defValue,
			int index = 0)
		{
			Value v = TryGetValue(section, name, index);
			if (v != null)
				if (v.type == Valuetype.Float)
					return v.dval;
				else if (v.type == Valuetype.Integer)
					return v.ival;
			return defValue;
		}

		public decimal? GetFloat(
			string section,
			string name,
			decimal? defValue,
			int index = 0)
		{
			Value v = TryGetValue(section, name, index);
			if (v != null)
				if (v.type == Valuetype.Float)
					return v.dval;
				else if (v.type == Valuetype.Integer)
					return v.ival;
			return defValue;
		}

		/// <summary>
		/// Same stopping rule as GetIntList, with Integer and Float values both accepted.
		/// </summary>
		public List<decimal>? GetFloatList(string section, string name)
		{
			List<decimal>? list = null;
			for (int i = 0; ; ++i) {
				var d = GetFloat(section, name, null, i);
				if (!d.HasValue)
					break;
				(list ??= new List<decimal>()).Add(d.Value);
			}
			return list;
		}

		/// <summary>
		/// Decodes the stored string with FlatedBase64 and converts the bytes from UTF-8. If
		/// decoding fails or throws, the stored text itself is returned; defValue is used only when
		/// no string exists.
		/// </summary>
		public string GetEncryptedString(string section, string name, string? defValue = "", int index = 0)
		{
			var s = GetString(section, name, null, index);
			if (s != null) {
				try {
					using MemoryStream istm = new();
					if (FlatedBase64.Decode(s, istm)) {
						istm.Position = 0;
						return istm.ToArray().FromUtf8ToUnicodeString();
					}
				}
				catch { }
				return s;
			}
			return defValue;
		}

		/// <summary>
		/// Differs from GetEncryptedString in two ways: bytes are converted with ToUnicodeString,
		/// and any decoding failure returns defValue rather than the raw text.
		/// </summary>
		public string GetEncryptedString_Utf16(string section, string name, string? defValue = "", int index = 0)
		{
			try {
				var s = GetString(section, name, null, index);
				if (s != null) {
					using MemoryStream istm = new();
					if (FlatedBase64.Decode(s, istm)) {
						istm.Position = 0;
						return istm.ToArray().ToUnicodeString();
					}
				}
			}
			catch { }
			return defValue;
		}

		/// <summary>
		/// Returns the stored array itself, so changes to it alter this instance; blobs live at
		/// index 0 only.
		/// </summary>
		public byte[]? GetBlobRef(string section, string name)
		{
			Value? v = TryGetValue(section, name, 0);
			if (v != null && v.type == Valuetype.Blob)
				return v.oval as byte[];
			return null;
		}

		/// <summary>
		/// Returns a copy of the stored array, so callers may modify the result freely.
		/// </summary>
		public byte[]? GetBlobVal(string section, string name)
		{
			Value? v = TryGetValue(section, name, 0);
			if (v != null && v.type == Valuetype.Blob) {
				return (v.oval as byte[])?.Clone() as byte[];
			}
			return null;
		}

		/// <summary>
		/// Requires the stored type to match T exactly, with no conversion: Boolean for bool,
		/// Integer for long and ulong, Float for decimal. Any other type code, including int,
		/// returns defValue, and byte arrays or non-zero indices in the Object case do too.
		/// </summary>
		public T? GetValue<T>(string? section, string? name, T? defValue = null, int index = 0) where T : struct
		{
			Value? v = TryGetValue(section, name, index);
			if (v == null)
				return defValue;
			switch (Type.GetTypeCode(typeof(T))) {
				case TypeCode.Boolean:							if (v.type != Valuetype.Boolean) return defValue; return (T)(object)v.bval;
				case TypeCode.Int64:							if (v.type != Valuetype.Integer) return defValue; return (T)(object)v.ival;
				case TypeCode.UInt64:							if (v.type != Valuetype.Integer) return defValue; return (T)(object)(ulong)v.ival;
				case TypeCode.Decimal:							if (v.type != Valuetype.Float)   return defValue; return (T)(object)v.dval;
				case TypeCode.String:							if (v.type != Valuetype.String)  return defValue; return (T)(object)v.sval;
				case TypeCode.Object: if (index != 0 || typeof(T).Name == "Byte[]") return defValue; return (T)v.oval;
				default:																										return defValue;
			}
		}

		public T GetValue<T>(string section, string name, T defValue, int index = 0) where T : struct
		{
			T? obj = null;
			// The nullable overload is called with a null default so that any mismatch falls
			// through to defValue here.
			return GetValue(section, name, obj, index) ?? defValue;
		}

		/// <summary>
		/// Value.Set picks the stored type from T. A type whose TypeCode is Object is refused at a
		/// non-zero index, after GetOrCreateNew has already run.
		/// </summary>
		public void Set<T>(string section, string name, T value, int index = 0, string format = null)
		{
			Value v = GetOrCreateNew(section, name, index);
			if (v != null)
				if (Type.GetTypeCode(typeof(T)) == TypeCode.Object && index != 0)
					return; // disallow array of b/t/s in [] style
				else
					v.Set(value, format);
		}

		/// <summary>
		/// Boolean output ignores format, so the old format is left in place.
		/// </summary>
		public void SetBool(string sectionPath, string name, bool value, int index = 0)
		{
			Value v = GetOrCreateNew(sectionPath, name, index);
			if (v != null) {
				v.type = Valuetype.Boolean;
				v.bval = value;
			}
		}

		/// <summary>
		/// A null format writes plain decimal; a composite format such as "{0:X8}" writes hex with
		/// a "0x" prefix, so 255 becomes 0x000000FF.
		/// </summary>
		public void SetLong(string sectionPath, string name, long value, int index = 0, string format = null)
		{
			Value v = GetOrCreateNew(sectionPath, name, index);
			if (v != null) {
				v.type = Valuetype.Integer;
				v.ival = value;
				v.format = format;
			}
		}

		/// <summary>
		/// Values above long.MaxValue are stored as negative longs and write as negative decimals
		/// unless a hex format is given.
		/// </summary>
		public void SetULong(string sectionPath, string name, ulong value, int index = 0, string format = null)
		{
			Value v = GetOrCreateNew(sectionPath, name, index);
			if (v != null) {
				v.type = Valuetype.Integer;
				v.ival = (long)value;
				v.format = format;
			}
		}

		public void SetInt(string sectionPath, string name, int value, int index = 0, string format = null)
		{
			Value v = GetOrCreateNew(sectionPath, name, index);
			if (v != null) {
				v.type = Valuetype.Integer;
				v.ival = value;
				v.format = format;
			}
		}

		/// <summary>
		/// Every uint fits in a long, so the stored value stays positive.
		/// </summary>
		public void SetUInt(string sectionPath, string name, uint value, int index = 0, string format = null)
		{
			Value v = GetOrCreateNew(sectionPath, name, index);
			if (v != null) {
				v.type = Valuetype.Integer;
				v.ival = value;
				v.format = format;
			}
		}

		/// <summary>
		/// Overwrites indices 0 to n-1 without trimming, so writing two items over an entry holding
		/// five values leaves values 2 to 4 in place. A null or empty list writes nothing.
		/// </summary>
		public void SetIntList(string section, string name, IEnumerable<int> list)
		{
			if (!list.IsNullOrEmpty()) {
				int i = 0;
				foreach (var n in list)
					SetInt(section, name, n, i++);
			}
		}

		public void SetUIntList(string section, string name, IEnumerable<uint> list)
		{
			if (!list.IsNullOrEmpty()) {
				int i = 0;
				foreach (var n in list)
					SetUInt(section, name, n, i++);
			}
		}

		/// <summary>
		/// Same overwrite-from-zero rule as SetIntList, taking the items as params.
		/// </summary>
		public void SetInts(string section, string name, params int[] values)
		{
			if (values != null) {
				int i = 0;
				foreach (int n in values)
					SetInt(section, name, n, i++);
			}
		}
		public void SetUInts(string section, string name, params uint[] values)
		{
			if (values != null) {
				int i = 0;
				foreach (uint n in values)
					SetUInt(section, name, n, i++);
			}
		}

		public void SetULongs(string section, string name, params ulong[] values)
		{
			if (values != null) {
				int i = 0;
				foreach (ulong n in values)
					SetULong(section, name, n, i++);
			}
		}

		public void SetLongs(string section, string name, params long[] values)
		{
			if (values != null) {
				int i = 0;
				foreach (long n in values)
					SetLong(section, name, n, i++);
			}
		}

		/// <summary>
		/// Stores the member name as a quoted string; Enum.GetName returns null for an undefined
		/// value, which SetString turns into an empty string.
		/// </summary>
		public void SetEnum<T>(
			string section,
			string name,
			T value,
			int index = 0) where T : Enum
			=> SetString(section, name, Enum.GetName(typeof(T), value), index);

		/// <summary>
		/// Uses ToString, so an undefined value is written as its number in text; items go to
		/// index, index+1 and onward.
		/// </summary>
		public void SetEnumList<T>(
			string section,
			string name,
			IEnumerable<T> list,
			int index = 0) where T : Enum
		{
			if (!list.IsNullOrEmpty()) {
				int i = 0;
				foreach (var n in list)
					SetString(section, name, n.ToString(), index + i++);
			}
		}

		/// <summary>
		/// A null value writes nothing and leaves any existing value untouched. ToBinary keeps the
		/// DateTimeKind in the high bits, and X16 writes all 16 hex digits.
		/// </summary>
		public void SetDateTime(
			string section,
			string name,
			DateTime? value,
			int index = 0)
		{
			if (value != null) {
				SetLong(section, name, value.Value.ToBinary(), index, "{0:X16}");
			}
		}

		/// <summary>
		/// format is passed to decimal.ToString, so it must be a numeric format such as "F2",
		/// unlike the composite "{0:X8}" style used for integers.
		/// </summary>
		public void SetFloat(string sectionPath, string name, decimal value, int index = 0, string format = null)
		{
			Value v = GetOrCreateNew(sectionPath, name, index);
			if (v != null) {
				v.type = Valuetype.Float;
				v.dval = value;
				v.format = format;
			}
		}

		public void SetFloats(string section, string name, params decimal[] values)
		{
			if (values != null) {
				int i = 0;
				foreach (decimal n in values)
					SetFloat(section, name, n, i++);
			}
		}

		/// <summary>Writes line for a quoted string. By deafult writes string at index 0. If already exists overwrites it.</summary>
		/// <param name="sectionPath">Path to section</param>
		/// <param name="name">Name of entry</param>
		/// <param name="value">string to be written</param>
		/// <param name="index">write to this index, negative to append after the last one</param>
		public void SetString(string sectionPath, string name, string value, int index = 0)
		{
			// A negative index appends after the last value. An index more than one past the end
			// yields null, so nothing is written, though GetOrCreateNew has already created the
			// section and entry.
			Value v = GetOrCreateNew(sectionPath, name, index);
			if (v != null) {
				v.type = Valuetype.String;
				v.sval = value ?? "";
			}
		}


		/// <summary>
		/// Null or empty input is stored as a plain empty string. Otherwise the UTF-8 bytes are
		/// encoded with FlatedBase64, and if encoding fails or throws nothing is written.
		/// </summary>
		public void SetEncryptedString(string section, string name, string value, int index = 0)
		{
			if (value.IsNullOrEmpty()) { SetString(section, name, value, index); return; }
			try {
				if (FlatedBase64.Encode(value?.ToUtf8ByteArray(), out string? output))
					SetString(section, name, output, index);
			}
			catch { }
		}


		/// <summary>
		/// Same overwrite-from-zero rule as SetIntList; null items are stored as empty strings.
		/// </summary>
		public void SetStrings(string section, string name, params string[] values)
		{
			if (values != null) {
				int i = 0;
				foreach (string s in values)
					SetString(section, name, s, i++);
			}
		}

		public void SetStringList(string section, string name, IEnumerable<string> list)
		{
			if (!list.IsNullOrEmpty()) {
				int i = 0;
				foreach (string s in list)
					SetString(section, name, s, i++);
			}
		}

		public void SetEncryptedStringList(string section, string name, List<string> list)
		{
			if (!list.IsNullOrEmpty()) {
				int i = 0;
				foreach (string s in list) {
					SetEncryptedString(section, name, s, i++);
				}
			}
		}

		/// <summary>
		/// Appends after the entry's existing values instead of overwriting from index 0, and falls
		/// back to SetStringList when the entry does not exist yet.
		/// </summary>
		public void AddStringList(string section, string name, List<string> list)
		{
			if (!list.IsNullOrEmpty()) {
				var e = GetEntry(section, name);
				if (e == null) {
					SetStringList(section, name, list);
					return;
				}
				int i = e.values.Count;
				foreach (string s in list)
					SetString(section, name, s, i++);
			}
		}

		/// <summary>
		/// Null or empty arrays are ignored. The array is stored by reference at index 0, so later
		/// changes by the caller show up in saved output.
		/// </summary>
		public void SetBlob(string section, string name, byte[] value)
		{
			if (value.IsNullOrEmpty())
				return;
			Value v = GetOrCreateNew(section, name, 0);
			if (v != null) {
				v.type = Valuetype.Blob;
				v.oval = value;
			}
		}

		/// <summary>
		/// Walks the dotted path from the root dictionary through subsections, with empty segments
		/// skipped ("a..b" equals "a.b"). Index -1 returns the last value; any other out-of-range
		/// index returns null.
		/// </summary>
		private Value? TryGetValue(string? sectionPath, string? name, int index)
		{
			if (sectionPath.IsNullOrEmpty())
				return null;

			var path = sectionPath.Split(pathDelim, StringSplitOptions.RemoveEmptyEntries);
			Section s = null;
			foreach (var p in path) {
				var subsections = (s==null ? body : s.subsections);
				if (!subsections.TryGetValue(p, out s))
					return null;
			}
			if (s != null && s.entries.ContainsKey(name)) {
				var e = s.entries[name];
				if (index >= 0 && index < e.values.Count)
					return e.values[index];
				if (index == -1)
					return e.values.Last();
			}
			return null;
		}

		/// <summary>
		/// Root sections keyed by name; the code that creates or renames sections keeps each
		/// Section.name equal to its key.
		/// </summary>
		private readonly Dictionary<string, Section> body = new();
		private static readonly char[] pathDelim = { '.' };
		private static readonly char[] pairsDelim = { '=' };
		/// <summary>
		/// Returns the section and its parent, which is null for a root section. A path made only
		/// of dots has no segments, so the loop never runs and false is returned.
		/// </summary>
		private bool TryGetSection(string? sectionPath, out Section? section, out Section? parent)
		{
			section = parent = null;
			if (sectionPath.IsNullOrEmpty())
				return false;

			var path = sectionPath.Split(pathDelim, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < path.Length; ++i) {
				var subsections = (parent == null ? body : parent.subsections);
				if (!subsections.TryGetValue(path[i], out section))
					return false;
				if (i == path.Length - 1)
					return true;
				parent = section;
			}
			return false;
		}

		/// <summary>
		/// Fails, with section null, when the path already exists, so it only ever creates.
		/// </summary>
		public bool AddSection(string pathPath, out Section section)
		{
			section = null;
			if (SectionExists(pathPath))
				return false;
			return TryGetOrCreateNewSectionByPath(pathPath, out section);
		}

		/// <summary>
		/// Creates every missing segment along the path and returns the last one. It returns false
		/// only for a null or empty path or one made only of dots.
		/// </summary>
		private bool TryGetOrCreateNewSectionByPath(string sectionPath, out Section? section)
		{
			section = null;
			if (sectionPath.IsNullOrEmpty())
				return false;

			Section? parent = null;
			var path = sectionPath.Split(pathDelim, StringSplitOptions.RemoveEmptyEntries);

			foreach (var p in path) {
				var subsections = (parent == null ? body : parent.subsections);
				if (!subsections.TryGetValue(p, out section)) {
					section = new Section { name = p };
					subsections[p] = section;
				}
				parent = section;
			}

			return section != null;
		}

		/// <summary>
		/// Gets or creates the section, the entry and the value slot. With two existing values,
		/// index 1 returns the existing value, index 2 or -1 appends a new one, and index 3 returns
		/// null. An appended slot is an Integer -1 until the caller overwrites it.
		/// </summary>
		private Value? GetOrCreateNew(string sectionPath, string name, int index)
		{
			if (!TryGetOrCreateNewSectionByPath(sectionPath, out Section s))
				return null;

			Entry e;
			if (s.entries.ContainsKey(name))
				e = s.entries[name];
			else {
				e = new Entry {	name = name	};
				s.entries[name] = e;
			}
			if (index < 0)
				index = e.values.Count;

			if (index < e.values.Count)
				return e.values[index];
			if (index == e.values.Count) {
				Value val = new Value("-1");
				e.values.Add(val);
				return val;
			}
			return null;
		}

		/// <summary>
		/// Without '*' or '?' this is an exact, case-sensitive comparison; otherwise
		/// FSExtensions.IsMatchTextWithWildCards decides.
		/// </summary>
		internal static bool PathElemHasMatch(string sectionName, string pathElement)
		{
			if (!pathElement.Contains('*') && !pathElement.Contains('?'))
				return sectionName == pathElement;
			return FSExtensions.IsMatchTextWithWildCards(sectionName, pathElement, false);
		}

		/// <summary>
		/// A null or empty path lists every section at every depth, parents before children. A
		/// single segment without '*' matches one root name exactly. Otherwise pattern segments are
		/// matched level by level and only sections exactly as deep as the pattern are returned, so
		/// "a.*" lists the direct children of root "a".
		/// </summary>
		public List<string> EnumSections(string sectionPath = null)
		{
			List<string> result = null;
			string[] paths = null;

			void Recurse(Section s, int from)
			{
				if (from >= paths.Length - 1)
				{
					// GetPath searches the tree again from the root to build each full path.
					if (PathElemHasMatch(s.name, paths[from]))
						result.Add(s.GetPath(this));
				}
				else if (PathElemHasMatch(s.name, paths[from]))
					foreach (Section n in s.subsections.Values)
						Recurse(n, from + 1);
			}

			if (sectionPath.IsNullOrEmpty()) {
				var allSections = new List<string>();
				WalkThrough((p,s) => { allSections.Add(s.GetPath(this)); return null; });
				return allSections;
			}

			result = new List<string>();
			paths = sectionPath.Split(pathDelim, StringSplitOptions.RemoveEmptyEntries);

			if (paths.Length == 1 && !sectionPath.Contains('*'))
			{
				foreach (var pair in body) // no wildcards
					if (pair.Key == sectionPath)
						result.Add(pair.Key);
				return result;
			}

			foreach (var n in body.Values)
				Recurse(n, 0);
			return result;
		}

		/// <summary>
		/// The name filter compares only the shorter length, case-insensitively, so "Color" matches
		/// "Col", "Color" and "Colors". Returns null for a missing section or when nothing matches.
		/// </summary>
		public List<string>? EnumNames(string sectionPath, string? name = null)
		{
			if (!TryGetSection(sectionPath, out Section s, out _))
				return null;
			var result = new List<string>();
			foreach (var e in s.entries.Values) {
				if (!name.IsNullOrEmpty()) {
					int len = Math.Min(name.Length, e.name.Length);
					if (string.Compare(name, 0, e.name, 0, len, StringComparison.InvariantCultureIgnoreCase) != 0)
						continue;
				}
				result.Add(e.name);
			}
			return (result.Count != 0 ? result : null);
		}

		public bool SectionExists(string? sectionPath)
			=> TryGetSection(sectionPath, out Section s, out Section p);

		/// <summary>
		/// A negative pos asks only whether the entry exists; otherwise pos must be a valid value
		/// index.
		/// </summary>
		public bool EntryExists(string? sectionPath, string? name, int pos = -1)
		{
			if (!TryGetSection(sectionPath, out Section s, out _))
				return false;
			return s.entries.ContainsKey(name) && (pos < 0 || pos < s.entries[name].values.Count);
		}

		/// <summary>
		/// Returns the live entry, so changes made through it are saved with this instance.
		/// </summary>
		public Entry? GetEntry(string sectionPath, string name)
		{
			if (!TryGetSection(sectionPath, out Section s, out _) || !s.entries.ContainsKey(name))
				return null;
			return s.entries[name];
		}
		/// <summary>
		/// The section must already exist. The entry is stored by reference under its own name,
		/// replacing any entry of that name.
		/// </summary>
		public void SetEntry(string sectionPath, Entry entry)
		{
			if (TryGetSection(sectionPath, out Section s, out _))
				s.entries[entry.name] = entry;
		}

		/// <summary>
		/// Removes the whole subtree, including all nested subsections.
		/// </summary>
		public bool RemoveSection(string sectionPath)
		{
			if (TryGetSection(sectionPath, out Section s, out Section p)) {
				(p == null ? body : p.subsections).Remove(s.name);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Works on text only, not the tree: ("a.b.c", "x") gives "a.b.x" and ("c", "x") gives "x".
		/// </summary>
		public string ReplaceLastPartOfPath(string sectionPath, string lastSection)
		{
			var path = sectionPath.Split(pathDelim, StringSplitOptions.RemoveEmptyEntries);
			string ret = "";
			for (int i=0; i<path.Length - 1; ++i)
				ret += ret.IsEmpty() ? path[i] : ("." + path[i]);
			ret += ret.IsEmpty() ? lastSection : ("." + lastSection);
			return ret;
		}

		/// <summary>
		/// Detaches the section with all its entries and subsections, then rebuilds the target
		/// path, creating intermediate sections, and reattaches it under its new last segment. With
		/// overwrite, an existing target is replaced and its content dropped. Renaming "a" to "a.b"
		/// leaves a new empty root "a" holding the old "a" as "b".
		/// </summary>
		public bool RenameSection(string sectionPath, string newSectionPath, bool overwrite)
		{
			if (newSectionPath.IsNullOrEmpty() || sectionPath == newSectionPath)
				return false;
			if (!overwrite && TryGetSection(newSectionPath, out Section ss, out Section ps))
				return false;

			if (!TryGetSection(sectionPath, out Section s, out Section p))
				return false;

			Dictionary<string, Section> masterOfS = (p == null ? body : p.subsections);
			masterOfS.Remove(s.name);

			var path = newSectionPath.Split(pathDelim, StringSplitOptions.RemoveEmptyEntries);
			p = null;
			for (int i = 0; i < path.Length; ++i) {
				var pp = path[i];

				Dictionary<string,Section> subsections = (p == null ? body : p.subsections);

				// create sections on the way
				if (i != path.Length - 1) // not last one - the one for rename
				{
					if (!subsections.TryGetValue(pp, out Section next)) {
						next = new Section { name = pp };
						subsections[pp] = next;
					}
					p = next;
				}
				else {
					s.name = pp;
					subsections[pp] = s;
					return true; // rename done
				}
			}
			return false;
		}

		/// <summary>
		/// Leaves the section in place even when its last entry is removed.
		/// </summary>
		public bool RemoveEntry(string sectionPath, string name)
		{
			if (TryGetSection(sectionPath, out Section s, out Section p) && s.entries.ContainsKey(name)) {
				s.entries.Remove(name);
				return true;
			}
			return false;
		}

		/// <summary>
		/// The path may contain wildcards, and a null or empty path applies the removal to every
		/// section at every depth.
		/// </summary>
		public void RemoveEntries(string sectionPath, params string[] names)
		{
			var sl = EnumSections(sectionPath);
			if (sl != null) {
				foreach (var e in sl) {
					foreach (var name in names) {
						this.RemoveEntry(e, name);
					}
				}
			}
		}

		/// <summary>
		/// Refuses when the new name is already taken, so no entry is ever overwritten.
		/// </summary>
		public bool RenameEntry(string sectionPath, string name, string newEntryName)
		{
			if (TryGetSection(sectionPath, out Section s, out _) && s.entries.ContainsKey(name) && !s.entries.ContainsKey(newEntryName))
			{
				Entry e = s.entries[name];
				e.name = newEntryName;
				s.entries[newEntryName] = e;
				s.entries.Remove(name);
				return true;
			}
			return false;
		}

		/// <summary>
		/// GetOrCreateNew creates the target section and entry, then Assign replaces all target
		/// values with copies of the source values; the same section path and name are used on both
		/// sides.
		/// </summary>
		public bool CopyEntryFrom(IniFileEx rhs, string section, string name)
		{
			Entry e = rhs.GetEntry(section, name);
			if (e == null)
				return false;
			_ = this.GetOrCreateNew(section, name, 0);
			var this_e = this.GetEntry(section, name);
			if (this_e == null)
				return false;
			this_e.Assign(e);
			return true;
		}
		
		/// <summary>
		/// The &amp;&amp; means the source entry is removed only after a successful copy.
		/// </summary>
		public bool MoveEntryFrom(IniFileEx rhs, string section, string name)
		{
			return
				this.CopyEntryFrom(rhs, section, name) &&
				rhs.RemoveEntry(section, name);
		}

		/// <summary>
		/// Same as the three-argument overload, but reads from rhs_section in the source.
		/// </summary>
		public bool CopyEntryFrom(IniFileEx rhs, string rhs_section, string section, string name)
		{
			Entry? e = rhs.GetEntry(rhs_section, name);
			if (e == null)
				return false;
			var v = this.GetOrCreateNew(section, name, 0);
			var this_e = this.GetEntry(section, name);
			if (this_e == null)
				return false;
			this_e.Assign(e);
			return true;
		}

		/// <summary>
		/// Assign copies the source name into the target, so the name is reset afterwards to keep
		/// it equal to the dictionary key it is stored under.
		/// </summary>
		public bool CopyEntryFrom(IniFileEx rhs, string rhs_section, string rhs_name, string section, string name)
		{
			Entry? e = rhs.GetEntry(rhs_section, rhs_name);
			if (e == null)
				return false;
			var v = this.GetOrCreateNew(section, name, 0);
			var this_e = this.GetEntry(section, name);
			if (this_e == null)
				return false;
			this_e.Assign(e);
			this_e.name = name;
			return true;
		}

		/// <summary>
		/// Deep-copies by writing this tree to text and loading it back, so sections with no
		/// entries and no descendants with entries are lost. With a section filter, every section
		/// whose path differs from the filter within the shorter length is removed: for "a.b", the
		/// sections "a", "a.b" and "a.b.c" stay while "c" and "a.c" go.
		/// </summary>
		public IniFileEx Clone(string? section = null)
		{
			var ini = new IniFileEx();
			ini.LoadFromString(this.ToString());

			if (!section.IsNullOrEmpty()) {
				var sl = ini.EnumSections(null);
				if (sl != null) {
					foreach (var s in sl) {
						int len = Math.Min(section.Length, s.Length);
						if (string.Compare(section, 0, s, 0, len, StringComparison.InvariantCultureIgnoreCase) != 0) {
							ini.RemoveSection(s);
						}
					}
				}
			}
			
			return ini;
		}

		// Adds entires and keeps existing of this object
		public void Add(IniFileEx? rhs, bool overwriteExistingEntries = true)
		{
			// Shares the source's Entry and Section objects by reference instead of copying them,
			// so later changes through either instance affect both. Same-named subsections are
			// merged recursively.
			void Recurse(Section from, Section to) {
				foreach (Entry e in from.entries.Values)
					if (to.entries.ContainsKey(e.name))
					{
						if (overwriteExistingEntries)
							to.entries[e.name] = e;
					}
					else
						to.entries[e.name] = e;

				foreach (var pair in from.subsections)
				{
					if (to.subsections.TryGetValue(pair.Key, out Section p))
						Recurse(pair.Value, p);
					else
						to.subsections[pair.Key] = pair.Value;
				}
			}

			if (rhs.IsNullOrEmpty())
				return;
			foreach (Section other in rhs.body.Values)
				if (body.ContainsKey(other.name))
				{
					Section int_ = body[other.name];
					Recurse(other, int_);
				}
				else
					body[other.name] = other;
		}

		/// <summary>
		/// Passed to Section.Assign: Overwrite replaces same-named entries and subsections, Skip
		/// keeps the existing ones, and ClearAll empties the target first.
		/// </summary>
		public enum ExistingEntries { Overwrite, Skip, ClearAll }

		/// <summary>
		/// Copies each rhs section matching the mask to the same path here; returns true only if
		/// every one was copied.
		/// </summary>
		public bool AddSections(IniFileEx? rhs, string rhsSectionsMask, ExistingEntries existingEntries)
		{
			if (rhs.IsNullOrEmpty() || rhsSectionsMask.IsNullOrEmpty())
				return false;
			var sections = rhs.EnumSections(rhsSectionsMask);
			if (sections.IsNullOrEmpty())
				return false;

			int added = 0;
			foreach (var s in sections) {
				if (AddSection(rhs, s, s, existingEntries))
					++added;
			}

			return added == sections.Count;
		}

		/// <summary>
		/// Creates the target path as needed, then deep-copies the source section into its last
		/// segment. The name is reset after Assign, which copies the source name, so a copy made
		/// under a different last segment keeps its dictionary key and name in step.
		/// </summary>
		public bool AddSection(IniFileEx rhs, string rhsSection, string sectionPath, ExistingEntries existingEntries)
		{
			if (rhs.IsNullOrEmpty() || rhsSection.IsNullOrEmpty())
				return false;

			if (!rhs.TryGetSection(rhsSection, out Section? src, out Section? p))
				return false;
			var path = sectionPath.Split(pathDelim, StringSplitOptions.RemoveEmptyEntries);
			Section? parent = null;
			for (int i = 0; i < path.Length; ++i)
			{
				var pp = path[i];
				var subsections = (parent == null ? body : parent.subsections);
				if (!subsections.TryGetValue(pp, out Section s))
				{
					s = new Section { name = pp };
					subsections[pp] = s;
				}
				if (i == path.Length - 1)
				{
					s.Assign(src, existingEntries);
					s.name = pp;
					return true;
				}
				parent = s;
			}
			return false;
		}

		/// <summary>
		/// Writes one entry per item, named prefix0, prefix1 and so on, each at the given value
		/// index, unlike SetStringList, which puts all items in one entry.
		/// </summary>
		public void SetStringEntriesList(List<string>? list, string section, string prefix, int index = 0)
		{
			if (!list.IsNullOrEmpty())
				for (int i = 0; i < list.Count; ++i)
					this.SetString(section, prefix + i.ToString(), list[i], index);
		}

		public List<string>? GetStringEntriesList(string section, string prefix, int index = 0)
		{
			List<string>? list = null;
			for (int i = 0; ; ++i) {
				// Reading stops at the first missing or empty string, so writing ["a", "", "c"]
				// reads back as ["a"].
				var s = this.GetString(section, prefix + i.ToString(), null, index);
				if (s.IsNullOrEmpty())
					break;
				(list ??= new List<string>()).Add(s);
			}
			return list;
		}

		public void SetIntEntriesList(List<int>? list, string section, string prefix, int index = 0)
		{
			if (!list.IsNullOrEmpty())
				for (int i = 0; i < list.Count; ++i)
					this.SetInt(section, prefix + i.ToString(), list[i], index);
		}

		public List<int>? GetIntEntriesList(string section, string prefix, int index = 0)
		{
			List<int>? list = null;
			for (int i = 0; ; ++i) {
				// EntryExists with index as pos stops at the first entry that is missing or lacks
				// that index. A value that is not an integer is read as -1 rather than ending the
				// list.
				if (!this.EntryExists(section, prefix + i.ToString(), index))
					break;
				var s = this.GetInt(section, prefix + i.ToString(), -1, index);
				(list ??= new List<int>()).Add(s);
			}
			return list;
		}

		/// <summary>
		/// Depth-first, visiting each section before its children. Whatever the callback returns
		/// for a section is passed as the parent argument for its children, so a caller can build a
		/// mirrored tree; root sections get null.
		/// </summary>
		public void WalkThrough(Func<object, Section, object> OnSection)
		{
			void LocalRecurse(object parentNode, Dictionary<string, Section> dsect)
			{
				foreach (var n in dsect.Values)
					LocalRecurse(OnSection(parentNode, n), n.subsections);
			}

			LocalRecurse(null, body);
		}

		/// <summary>
		/// Returns null for empty input or a failed load; the error details are discarded.
		/// </summary>
		public static IniFileEx? FromString(string from)
		{
			if (from.IsNullOrEmpty())
				return null;
			var o = new IniFileEx();
			if (!o.LoadFromString(from))
				return null;
			return o;
		}

		public static IniFileEx? FromFile(string from)
		{
			if (from.IsNullOrEmpty())
				return null;
			var o = new IniFileEx();
			if (!o.LoadFromFile(from))
				return null;
			return o;
		}

		/// <summary>
		/// Like FromFile, but hands the failed load's details to the caller.
		/// </summary>
		public static IniFileEx? FromFile(string from, out string? loadErrorDetails)
		{
			loadErrorDetails = null;
			if (from.IsNullOrEmpty())
				return null;
			var o = new IniFileEx();
			if (o.LoadFromFile(from))
				return o;
			loadErrorDetails = o.loadErrorDetails;
			return null;
		}

		/// <summary>
		/// A tagged value: type says which of bval, ival, dval, sval or oval holds the data, and
		/// the other fields are ignored.
		/// </summary>
		public class Value
		{
			public Value(string from) { FromString(from); }
			public Value(Value rhs) { Assign(rhs); }

			/// <summary>
			/// Blob arrays are copied and their format cleared, Object values are shared by
			/// reference, and oval is null for every other type.
			/// </summary>
			public void Assign(Value rhs)
			{
				type = rhs.type;
				format = rhs.format;
				sval = rhs.sval;
				dval = rhs.dval;
				ival = rhs.ival;
				bval = rhs.bval;
				oval = null;
				if (rhs.type == Valuetype.Blob)
				{
					if (rhs.oval is byte[] b) {
						format = null;
						oval = b.ToArray(); // copy
					}
				}
				else if (rhs.type == Valuetype.Object)
					oval = rhs.oval;
			}

			/// <summary>
			/// Classifies a token by checks in this order: quoted string, "0x" hex, number,
			/// true/false, 'f'-prefixed decimal, "&lt;&gt;" blob marker, '#' hex, else Unknown. A
			/// lone '"' counts as an empty string because its first and last character are the same
			/// quote.
			/// </summary>
			public void FromString(string from)
			{
				var c = from[0];
				if (c == '"' && from[^1] == '"')
				{
					type = Valuetype.String;
					if (from.Length > 2)
						sval = from[1..^1];
					else
						sval = "";
					return;
				}
				if (from.Length > 2 && c == '0')
				{
					if (from[1] == 'x' || from[1] == 'X')
					{
						type = Valuetype.Integer;
						// HexNumber parsing into a long accepts sixteen digits as two's
						// complement, so 0xFFFFFFFFFFFFFFFF becomes -1. The format is chosen so
						// the value writes back at its width: 0x1F becomes 0x0000001F, while -1
						// keeps X16.
						ival = long.TryParse(from.Remove(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out long i) ? i : 0;
						this.format = ((ulong)ival <= 0xffffffff) ? (string?)"{0:X8}" : "{0:X16}";
						return;
					}
				}
				if (c == '-' || char.IsDigit(c))
				{
					// A '.' makes a decimal, such as 1.5; otherwise a long, with parse failures
					// such as "-" stored as 0.
					if (from.Contains("."))
					{
						type = Valuetype.Float;
						dval = decimal.TryParse(from, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal d) ? d : 0;
						return;
					}
					type = Valuetype.Integer;
					ival = long.TryParse(from, out long i) ? i : 0;
					return;
				}
				if (from.Equals("true", StringComparison.InvariantCultureIgnoreCase))
				{
					type = Valuetype.Boolean;
					bval = true;
					return;
				}
				if (from.Equals("false", StringComparison.InvariantCultureIgnoreCase))
				{
					type = Valuetype.Boolean;
					bval = false;
					return;
				}
				if (c == 'f')
				{
					type = Valuetype.Float;
					dval = decimal.TryParse(from.Remove(0,1), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal d) ? d : 0;
					return;
				}
				if (from == "<>")
				{
					type = Valuetype.Blob;
					return;
				}
				if (c == '#') // readable color
				{
					type = Valuetype.Integer;
					// "#FF0000" gives 16711680; no format is set, so it writes back in decimal.
					ival = long.TryParse(from.Remove(0,1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out long i) ? i : 0;
					return;
				}
				type = Valuetype.Unknown;
			}

			/// <summary>
			/// Produces the text FromString parses back: "True" or "False", integers as decimal or
			/// as "0x" plus the formatted value, decimals with an "f" prefix, blobs as "&lt;&gt;",
			/// the encoded data and "&lt;eos&gt;" on separate lines. A failed blob encoding or an
			/// unhandled type gives "Unknown", which is dropped on reload.
			/// </summary>
			public override string ToString()
			{
				switch (type) {
					case Valuetype.Boolean:
						return bval.ToString();
					case Valuetype.Integer:
					{
						if (!format.IsNullOrEmpty())
							try {
								return "0x" + string.Format(format, ival);
							}
							catch { }
						return ival.ToString();
					}
					case Valuetype.Float:
						if (!format.IsNullOrEmpty())
							return "f" + dval.ToString(format).Replace(',', '.');
						return "f" + dval.ToString().Replace(',', '.');
					case Valuetype.String:
					{
						return IniFileBase.SourceStringToInternalRepresentation(sval);
					}
					case Valuetype.Blob:
						if (FlatedBase64.Encode(oval as byte[], out string? str))
							return "<>\r\n" + str + "\r\n<eos>";
						break;
					case Valuetype.Object:
						return oval.ToString();
				}
				return "Unknown";
			}

			public Valuetype type;
		
			public bool bval;
			public long	ival;
			public decimal dval;
			public string sval;
			public object oval;

			/// <summary>
			/// A composite format for integers such as "{0:X8}", or a numeric format for decimals;
			/// null or empty means plain output.
			/// </summary>
			public string format; // string format for output

			/// <summary>
			/// Maps T's TypeCode onto a stored type. Every integer width goes into ival, with ulong
			/// reinterpreted as long. float and double go through Convert.ToDecimal, and a value it
			/// rejects, such as NaN or Infinity, becomes 0. DateTime is stored via ToBinary. byte[]
			/// is kept by reference as a Blob. Any other Object type changes only format.
			/// </summary>
			public void Set<T>(T val, string format = null)
			{
				this.format = format;
				switch (Type.GetTypeCode(typeof(T))) {
					case TypeCode.Boolean: type = Valuetype.Boolean; bval = (bool)(object)val; break;

					case TypeCode.SByte:	type = Valuetype.Integer; ival = (long)(sbyte)(object)val; break;
					case TypeCode.Int16:	type = Valuetype.Integer; ival = (long)(short)(object)val; break;
					case TypeCode.Int32:	type = Valuetype.Integer; ival = (long)(int)(object)val; break;
					case TypeCode.Int64:	type = Valuetype.Integer; ival = (long)(object)val; break;
					case TypeCode.Byte:		type = Valuetype.Integer; ival = (long)(byte)(object)val; break;
					case TypeCode.Char:		type = Valuetype.Integer; ival = (long)(char)(object)val; break;
					case TypeCode.UInt16:	type = Valuetype.Integer; ival = (long)(ushort)(object)val; break;
					case TypeCode.UInt32:	type = Valuetype.Integer; ival = (long)(uint)(object)val; break;
					case TypeCode.UInt64:	type = Valuetype.Integer; ival = (long)(ulong)(object)val; break;

					case TypeCode.Single:	try { type = Valuetype.Float; dval = Convert.ToDecimal(val); } catch { dval = 0; } break;
					case TypeCode.Double:	try { type = Valuetype.Float; dval = Convert.ToDecimal(val); } catch { dval = 0; } break;
					case TypeCode.Decimal:	type = Valuetype.Float; dval = (decimal)(object)val; break;

					case TypeCode.DateTime:	type = Valuetype.Integer; ival = ((DateTime)(object)val).ToBinary(); break;

					case TypeCode.String: type = Valuetype.String; sval = (string)(object)val; break;

					case TypeCode.Object:
						if (typeof(T).Name == "Byte[]") {
							type = Valuetype.Blob;
							oval = val;
						} // ignore all others
						break;
				}
			}
		}

		/// <summary>
		/// Unknown marks tokens FromString cannot classify; ValuesFromString drops them.
		/// </summary>
		public enum Valuetype { Boolean, Integer, Float, String, Blob, Object, Unknown = -1 }

		/// <summary>
		/// A named entry holding one or more values; multiple values are written comma-separated on
		/// one line.
		/// </summary>
		public class Entry
		{
			public string name;
			public string comment;

			public bool IsEmpty()
				=> values.IsNullOrEmpty();

			/// <summary>
			/// Deep copy: every value is duplicated through Value's copy constructor.
			/// </summary>
			public static Entry Clone(Entry rhs)
			{
				var n = new Entry();
				n.Assign(rhs);
				return n;
			}

			public void Assign(Entry rhs)
			{
				// Without this guard, values.Clear() would empty the source before its values were
				// copied.
				if (this == rhs)
					return;
				name = rhs.name;
				values.Clear();
				foreach (Value aval in rhs.values)
					values.Add(new Value(aval));
			}

			public List<Value> values = new();

			/// <summary>
			/// Removes one token from the front of from and returns it trimmed, or null once from
			/// is empty. Because a quoted token ends at its next '"', a double quote inside the
			/// text can only appear as U+E022, which is mapped back here along with U+E00A and
			/// U+E00D. For "\"a,b\", 12 ,f1.5" the tokens are "\"a,b\"", "12" and "f1.5".
			/// </summary>
			private static string? GetToken(ref string from)
			{
				if (from == "")
					return null;
				System.Text.StringBuilder sb = new(from.Length + 16);

				int i = 0;
				if (from.Length > 0 && from[0] == '"') {
					sb.Append('"');
					for (++i; i < from.Length; ++i)
						if (from[i] == '"')
						{
							sb.Append('"');
							++i;
							break;
						}
						else
							sb.Append(from[i] switch { '\ue00a' => '\n', '\ue00d' => '\r', '\ue022' => '"', _ => from[i] });
					// A missing closing quote is added so that FromString still sees a quoted
					// string.
					if (sb[^1] != '"')
						sb.Append('"');
				}
				else
				for (; i < from.Length; ++i)
				{
					if (from[i] == ',') {
						++i;
						break;
					}
					sb.Append(from[i]);
				}

				// Skips spaces, control characters and extra commas, so empty fields between
				// commas yield no token.
				for (; i < from.Length && (from[i] <= ' ' || from[i] == ','); ++i)
					;

				if (i < from.Length)
					from = from[i..];
				else
					from = "";

				return sb.ToString().Trim();
			}

			/// <summary>
			/// Appends to the existing values without clearing them first.
			/// </summary>
			public void ValuesFromString(string from)
			{
				string tok;
				while ((tok = GetToken(ref from)) != null) {
					Value v = new(tok);
					if (v.type != Valuetype.Unknown)
						values.Add(v);
				}
			}

			public override string ToString()
			{
				// A blob entry writes only its first value, as a multi-line block.
				if (values[0].type == Valuetype.Blob)
					return values[0].ToString();

				string str = "";
				foreach (var v in values) {
					if (str != string.Empty)
						str += ",";
					str += v.ToString();
				}
				return str;
			}
		}

		/// <summary>
		/// A node of the tree: its own entries keyed by name and child sections keyed by name, with
		/// no link back to its parent.
		/// </summary>
		public class Section
		{
			public readonly Dictionary<string, Entry> entries = new();
			public readonly Dictionary<string, Section> subsections = new();

			public string name;
			public string comment;

			public void Clear()
			{
				name = null;
				comment = null;
				entries.Clear();
				subsections.Clear();
			}

			/// <summary>
			/// string.CompareTo compares using the current culture, unlike the ordinal sort used
			/// for root sections.
			/// </summary>
			public List<Entry> SortedEntries()
			{
				var result = entries.Values.ToList();
				result.Sort(new Comparison<Entry>((x, y) => x.name.CompareTo(y.name)));
				return result;
			}

			/// <summary>
			/// Children are written before the section's own header. A section without entries
			/// writes no header, because its children's dotted headers recreate it on load.
			/// </summary>
			public void SaveToStream(string? parentPath, StreamWriter txtWr, bool indent)
			{
				string path = (parentPath.IsNullOrEmpty() ? name : (parentPath + "." + name));

				foreach (var pair in subsections)
					pair.Value.SaveToStream(path, txtWr, indent);

				if (!entries.IsNullOrEmpty()) {
					// The blank line between sections appears only with indent and only when the
					// writer is a StreamWriterEx, whose count skips the first header.
					if (indent)
						if (txtWr is StreamWriterEx wrtrex)
							if (wrtrex.count++ > 0)
								txtWr.WriteLine("");
					txtWr.WriteLine("[{0}]", path);
					foreach (var e in SortedEntries())
						txtWr.WriteLine("{0}={1}", e.name, e);
				}
			}

			/// <summary>
			/// Same order as SaveToStream, but each written section always ends with a blank line.
			/// </summary>
			public void SaveToString(string parentPath, StringBuilder sb)
			{
				string path = (parentPath.IsNullOrEmpty() ? name : (parentPath + "." + name));

				foreach (var pair in subsections)
					pair.Value.SaveToString(path, sb);

				if (!entries.IsNullOrEmpty()) {
					sb.Append("[" + path + "]\r\n");
					foreach (var e in SortedEntries())
						sb.Append($"{e.name}={e}\r\n");
					sb.Append("\r\n");
				}
			}

			/// <summary>
			/// Searches the whole tree of ini for this instance by reference, building the dotted
			/// path on the way; returns null if the section is not in that tree.
			/// </summary>
			public string GetPath(IniFileEx ini)
			{
				string resultPath = null;
				Section Recurse(Dictionary<string, Section> dsect, string parentPath)
				{
					foreach (var pair in dsect)
					{
						var v = (parentPath.IsNullOrEmpty() ? pair.Key : parentPath + "." + pair.Key);
						if (this == pair.Value) {
							resultPath = v;
							return this;
						}
						if (Recurse(pair.Value.subsections, v) != null)
							return this;
					}
					return null;
				}

				Recurse(ini.body, "");
				return resultPath;
			}

			/// <summary>
			/// With ClearAll the section is emptied first, including its name and comment. With
			/// Overwrite, same-named entries and subsections are replaced by clones of the source.
			/// With Skip, existing ones are kept. Entries and subsections found only in the target
			/// survive except under ClearAll.
			/// </summary>
			public bool Assign(Section rhs, IniFileEx.ExistingEntries existingEntries)
			{
				if (rhs == null)
					return false;
				if (existingEntries == IniFileEx.ExistingEntries.ClearAll)
					Clear();
				name = rhs.name;
				comment = rhs.comment;
				foreach (var e in rhs.entries) {
					if (existingEntries == ExistingEntries.Overwrite)
						if (entries.ContainsKey(e.Key))
							entries.Remove(e.Key);
					if (existingEntries != ExistingEntries.Skip || !entries.ContainsKey(e.Key))
						entries[e.Key] = Entry.Clone(e.Value);
				}
				foreach (var s in rhs.subsections) {
					if (existingEntries == ExistingEntries.Overwrite)
						if (subsections.ContainsKey(s.Key))
							subsections.Remove(s.Key);
					if (existingEntries != ExistingEntries.Skip || !subsections.ContainsKey(s.Key))
						subsections[s.Key] = Clone(s.Value);
				}
				return false;
			}

			/// <summary>
			/// Deep copy: ClearAll on a new section clones every entry and nested subsection.
			/// </summary>
			public static Section Clone(Section rhs)
			{
				Section n = new Section();
				n.Assign(rhs, ExistingEntries.ClearAll);
				return n;
			}
		}

		/// <summary>
		/// Indent puts a blank line between written sections; SectionSort orders the root sections
		/// by ordinal name.
		/// </summary>
		[Flags]
		public enum SaveFlags { None = 0, Indent = 1, SectionSort = 2 }
	}
}
