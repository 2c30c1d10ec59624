/*
 * Keeps INI-style settings in memory as a dictionary of sections, each mapping entry names to
 * entries that hold an ordered list of typed values (string, long, decimal, bool or byte blob).
 * LoadFromStream(TextReader) parses text line by line into that structure, and SaveToStream and
 * ToString write it back with each section's entries sorted by name. Typed getters all resolve
 * through FindExisting and return the caller's default when the section, entry, index or stored
 * type does not match. Setters resolve through GetOrCreateNew, which creates sections and entries
 * on demand but can only overwrite or append one past the end of a value list. Blob values are
 * written as FlatedBase64 text on the lines after the entry, closed by an "<eos>" line, and the
 * loader reads them back the same way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Utils.Compression;


namespace Utils
{
	[DebuggerDisplay( "Sections: {GetSectionCount()}" )]
	public class IniFile : IniFileBase, System.Collections.IEnumerable
	{
		/// <summary>
		/// Used for both reading and writing streams. The StreamReader built with it still switches
		/// encoding when the input starts with a byte order mark.
		/// </summary>
		public Encoding Encoding { get; set; } = Encoding.Unicode;

		/// <summary>
		/// Reset to null at the start of every load and set to the exception text, or a format
		/// message, when a load returns false.
		/// </summary>
		public string loadErrorDetails;
		public string saveErrorDetails;

		public IniFile()
		{
		}

		public bool IsEmpty() { return body.IsNullOrEmpty(); }

		public int GetSectionCount() { return body.Count; }

		public void Clear() { body.Clear(); }

		#region Load / Save
		/// <summary>
		/// Loading does not clear existing sections, so calling this on a non-empty instance merges
		/// the file into it, with same-named entries replaced by the file's.
		/// </summary>
		public bool LoadFromFile( string filepath )
		{
			loadErrorDetails = null;
			try
			{
				using( var stream = new FileStream( filepath, FileMode.Open, FileAccess.Read ) )
					return LoadFromStream( stream );
			}
			catch( Exception exc )
			{
				loadErrorDetails = exc.ToString();
				if( (exc as IOException) is var ioe && ioe != null )
				{
					// The low word of HResult carries the Win32 error code; 0x20 is a sharing
					// violation, so the process holding the file is looked up and appended to the
					// details.
					if( (ioe.HResult & 0xFFFF) == 0x20 )
					{
						string lockdetails = ProcessExtensions.WhoIsLockingAsString( filepath );
						if( !lockdetails.IsNullOrEmpty() ) loadErrorDetails = loadErrorDetails + "\n" + lockdetails;
						else loadErrorDetails += "\nСan't get the process that locked the file";
					}
				}
			}
			return false;
		}


		/// <summary>
		/// The bytes produced by ToStream are decoded with Encoding, so they must match it or begin
		/// with a byte order mark.
		/// </summary>
		public bool LoadFromString( string str )
		{

			using( var stream = str.ToStream() )
				return LoadFromStream( stream );
		}

		public bool LoadFromStream( Stream ins )
		{
			loadErrorDetails = null;
			try
			{
				// Disposing the reader also closes the caller's stream.
				using( TextReader txtRd = new StreamReader( ins, Encoding ) )
					return LoadFromStream( txtRd );
			}
			catch( Exception exc )
			{
				loadErrorDetails = exc.ToString();
			}

			return false;
		}

		public bool LoadFromStream( TextReader txtRd )
		{
			loadErrorDetails = null;
			try
			{
				// Stays null until the first "[...]" header, so key lines before any section are
				// ignored.
				Section curSect = null;
				string line;
				while( (line = txtRd.ReadLine()) != null )
				{
					line = line.Trim();
					if( line == "" || line[0] == ';' ) continue;

					if( line.StartsWith( '[' ) && line.EndsWith( ']' ) )
					{
						// Only the brackets are removed; "[ A ]" gives the section name " A " with
						// its spaces.
						line = line.Substring( 1, line.Length - 2 );
						if( !body.TryGetValue( line, out curSect ) )
						{
							curSect = new Section { name = line };
							body[line] = curSect;
						}
					}
					else if( curSect != null && char.IsLetter( line[0] ) )
					{
						// Splits at the first '=' only: "a=b=c" gives name "a" and value text
						// "b=c". The name is not trimmed, so "key = 5" stores the name "key " with
						// a trailing space.
						string[] tokens = line.Split( new char[] { '=' }, 2 );
						if( tokens.Length == 2 )
						{
							var entry = new Entry { name = tokens[0] };
							entry.ValuesFromString( tokens[1] );
							// Entries whose value text yields no recognised token are dropped
							// rather than stored empty.
							if( !entry.IsEmpty() )
							{
								if( entry.values[0].type == Valuetype.Blob )
								{
									string blob = "";
									// Every following line up to "<eos>" is consumed as blob text,
									// section headers included, so a missing terminator swallows
									// the rest of the input.
									while( (line = txtRd.ReadLine()) != null )
									{
										line = line.Trim();
										if( line == "<eos>" ) break;
										blob += line;
									}

									var memstr = new MemoryStream();
									// A blob that fails to decode drops its whole entry; the lines
									// already read are not re-parsed.
									if( FlatedBase64.Decode( blob, memstr ) )
									{
										entry.values[0].value = memstr.ToArray();
									}
									else continue;
								}

								// A repeated key in the same section replaces the earlier one, so
								// the last occurrence wins.
								curSect.entries[entry.name] = entry;
							}
						}
					}
				}

				if( IsEmpty() )
					loadErrorDetails = "Settings file is corrupted or has incorrect format";

				// Success only requires at least one section, counting sections already present
				// before this load; a file with just "[A]" succeeds.
				return !IsEmpty();
			}
			catch( Exception exc )
			{
				loadErrorDetails = exc.ToString();
			}

			return false;
		}

		public bool SaveToFile( string filepath )
		{
			saveErrorDetails = null;
			try
			{

				using( var stream = new FileStream(
					filepath,
					FileMode.OpenOrCreate, FileAccess.Write
				) )
				{
					stream.SetLength( 0 ); //  создать с нуля - иначе если новый файл будет меньше существующего,
											//  то в нем сохранятся старые "хвосты"

					return SaveToStream( stream );
				}


			}
			catch( Exception exc )
			{
				saveErrorDetails = exc.ToString();
			}

			return false;
		}

		/// <summary>
		/// The writer is disposed on return, which closes the stream passed in.
		/// </summary>
		public bool SaveToStream( Stream outs )
		{
			saveErrorDetails = null;
			try
			{
				using( TextWriter txtWr = new StreamWriter( outs, Encoding ) )
				{
					foreach( var s in body.Values )
					{
						if( s != body.Values.First() ) txtWr.WriteLine( "" ); //  много пустых строчек подряд не ставить
						txtWr.WriteLine( "[" + s.name + "]" );
						foreach( var e in s.SortedEntries() )
						{
							// Blob entries serialise to several lines here ("<>", the encoded
							// text, "<eos>"), which is the layout the loader expects.
							txtWr.WriteLine( e.name + "=" + e.ToString() );
						}
					}
				}
				return true;
			}
			catch( Exception exc )
			{
				saveErrorDetails = exc.ToString();
			}

			return false;
		}
		#endregion Load / Save

		#region Convert to string
		/// <summary>
		/// Builds the same text as SaveToStream but always with "\r\n" line ends, optionally
		/// prefixed by a U+FEFF byte order mark character; on any exception it falls back to the
		/// base class's ToString.
		/// </summary>
		public string ToString( bool writeBOM )
		{
			try
			{
				StringBuilder sb = writeBOM ? new StringBuilder( "\uFEFF" ) : new StringBuilder();
				foreach( var s in body.Values )
				{
					if( s != body.Values.First() ) sb.Append( "\r\n" );
					sb.Append( "[" + s.name + "]\r\n" );
					foreach( var e in s.SortedEntries() )
					{
						sb.Append( e.name + "=" + e.ToString() + "\r\n" );
					}
				}
				return sb.ToString();
			}
			catch { }
			return base.ToString();
		}

		/// <summary>
		/// Same output as ToString(true). Clone feeds this text back through LoadFromString.
		/// </summary>
		public override string ToString()
		{
			try
			{
				StringBuilder sb = new StringBuilder( "\uFEFF" );
				foreach( var s in body.Values )
				{
					if( s != body.Values.First() ) sb.Append( "\r\n" );
					sb.Append( "[" + s.name + "]\r\n" );
					foreach( var e in s.SortedEntries() )
					{
						sb.Append( e.name + "=" + e.ToString() + "\r\n" );
					}
				}
				return sb.ToString();
			}
			catch { }
			return base.ToString();
		}
		#endregion Convert to string

		#region Get
		/// <summary>
		/// Index -1 selects the last value of the entry. Convert.ToInt64 is used because a Long
		/// value may hold a boxed int, short, char or other integer type rather than a long.
		/// </summary>
		public long GetLong( string section, string name, long defValue, int index = 0 )
		{
			var val = FindExisting( section, name, index );
			if( val != null && val.type == Valuetype.Long ) return Convert.ToInt64( val.value );

			return defValue;
		}

		/// <summary>
		/// The cast reinterprets bits, so a stored -1 comes back as 18446744073709551615.
		/// </summary>
		public ulong GetULong( string section, string name, ulong defValue, int index = 0 ) => (ulong)GetLong( section, name, (long)defValue, index );

		public int GetInt( string section, string name ) => GetInt( section, name, 0 );

		/// <summary>
		/// The cast keeps the low 32 bits: a stored 0x100000001 returns 1.
		/// </summary>
		public int GetInt( string section, string name, int defValue, int index = 0 ) => (int)GetLong( section, name, defValue, index );

		public int? GetInt( string section, string name, int? defValue, int index = 0 )
		{
			var val = FindExisting( section, name, index );
			if( val != null && val.type == Valuetype.Long ) return (int)Convert.ToInt64( val.value );

			return defValue;
		}

		public uint GetUInt( string section, string name, uint defValue, int index = 0 ) => (uint)GetLong( section, name, defValue, index );

		/// <summary>
		/// Collects values from index 0 until the first missing or non-Long one, so a string in the
		/// middle ends the list. Returns null, not an empty list, when nothing matches.
		/// </summary>
		public List<int> GetIntList( string section, string name )
		{
			List<int> list = null;
			int index = 0;
			for(; ; )
			{
				var val = FindExisting( section, name, index );
				if( val == null || val.type != Valuetype.Long ) break;

				(list ?? (list = new List<int>())).Add( (int)Convert.ToInt64( val.value ) );
				index++;
			}
			return list;
		}

		public List<uint> GetUIntList( string section, string name )
		{
			List<uint> list = null;
			int index = 0;
			for( ; ; )
			{
				var val = FindExisting( section, name, index );
				if( val == null || val.type != Valuetype.Long ) break;

				(list ?? (list = new List<uint>())).Add( (uint)Convert.ToInt64( val.value ) );
				index++;
			}
			return list;
		}

		public T GetEnum<T>( string section, string name ) where T : struct, Enum => GetEnum( section, name, default( T ) );

		/// <summary>
		/// The stored value is first tried as an enum name, case-insensitively; Enum.TryParse also
		/// accepts numeric text, even for numbers with no defined member. Otherwise the value is
		/// read as an integer with the default as fallback.
		/// </summary>
		public T GetEnum<T>( string section, string name, T defValue, int index = 0 )
			where T : struct, Enum
		{
			var str = GetString( section, name, null, index );
			if( !str.IsNullOrEmpty() && Enum.TryParse( str, true, out T result ) ) return result;

			return (T)(object)GetInt( section, name, (int)(object)defValue, index );
		}

		public T? GetEnum<T>( string section, string name, T? defValue, int index = 0 )
			where T : struct, Enum
		{
			var str = GetString( section, name, null, index );
			if( !str.IsNullOrEmpty() && Enum.TryParse( str, true, out T result ) ) return result;

			// Unlike the non-nullable overload, an integer is accepted only when it names a
			// defined member.
			if( GetInt( section, name, null, index ) is int val && Enum.IsDefined( typeof( T ), val ) ) return (T)(object)val;
			return defValue;
		}
		/// <summary>
		/// Starts at the given index. A value that is not a string ends the scan, while a string
		/// that does not parse is skipped and scanning continues.
		/// </summary>
		public List<T> GetEnumList<T>( string section, string name, List<T> defValue = null, int index = 0 )
			where T : struct, Enum
		{
			List<T> list = null;
			for( ; EntryExists( section, name, index ); index++ )
			{
				var str = GetString( section, name, null, index );
				if( str == null ) break;
				if( Enum.TryParse( str, true, out T result ) )
				{
					(list ?? (list = new List<T>())).Add( result );
				}
			}
			if( !list.IsNullOrEmpty() ) return list;
			return defValue;
		}


		public bool GetBool( string section, string name ) => GetBool( section, name, false );

		/// <summary>
		/// Accepts both Boolean values and Long values, where any non-zero number counts as true; a
		/// quoted string such as "yes" yields the default.
		/// </summary>
		public bool GetBool( string section, string name, bool defValue, int index = 0 )
		{
			var val = FindExisting( section, name, index );
			if( val != null )
			{
				if( val.type == Valuetype.Boolean ) return (bool)val.value;
				if( val.type == Valuetype.Long ) return 0 != Convert.ToInt64( val.value );
			}
			return defValue;
		}

		public bool? GetBool( string section, string name, bool? defValue, int index = 0 )
		{
			var val = FindExisting( section, name, index );
			if( val != null )
			{
				if( val.type == Valuetype.Boolean ) return (bool)val.value;
				if( val.type == Valuetype.Long ) return 0 != Convert.ToInt64( val.value );
			}
			return defValue;
		}


		/// <summary>
		/// Values are stored as DateTime.ToBinary longs, and 0 means "no date". An unspecified-kind
		/// DateTime.MinValue encodes as 0, so it reads back as null. If FromBinary throws, null is
		/// returned even when a default was given.
		/// </summary>
		public DateTime? GetDateTime( string section, string name, DateTime? defValue, int index = 0 )
		{
			try
			{
				var valued = GetLong( section, name, defValue?.ToBinary() ?? 0, index );
				if( valued == 0 ) return null;
				return DateTime.FromBinary( valued );
			}
			catch { }
			return null;
		}

		public decimal GetFloat( string section, string name ) => GetFloat( section, name, 0m );

		/// <summary>
		/// Long values are widened to decimal, so "5" and "f5" both return 5.
		/// </summary>
		public decimal GetFloat( string section, string name, decimal defValue, int index = 0 )
		{
			var val = FindExisting( section, name, index );
			if( val != null )
			{
				if( val.type == Valuetype.Float ) return Convert.ToDecimal( val.value );
				if( val.type == Valuetype.Long ) return Convert.ToInt64( val.value );
			}
			return defValue;
		}

		public decimal? GetFloat( string section, string name, decimal? defValue, int index = 0 )
		{
			var val = FindExisting( section, name, index );
			if( val != null )
			{
				if( val.type == Valuetype.Float ) return Convert.ToDecimal( val.value );
				if( val.type == Valuetype.Long ) return Convert.ToInt64( val.value );
			}
			return defValue;
		}

		[return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull( "defValue" )]
		public string GetString( string section, string name, string defValue = "", int index = 0 )
		{
			var val = FindExisting( section, name, index );
			// Only String values qualify: a numeric value yields the default, not its text.
			if( val != null && val.type == Valuetype.String ) return val.value.ToString();

			return defValue;
		}

		/// <summary>
		/// The stored text is run through FlatedBase64 and read as UTF-8. If decoding fails or
		/// throws, the stored text itself is returned, so plain values read back unchanged.
		/// </summary>
		public string GetEncryptedString( string section, string name, string defValue = "", int index = 0 )
		{
			var str = GetString( section, name, null, index );
			if( str != null )
			{
				try
				{
					using( var memstr = new MemoryStream() )
						if( FlatedBase64.Decode( str, memstr ) )
						{
							memstr.Position = 0;
							return memstr.ToArray().FromUtf8ToUnicodeString();
						}
				}
				catch { }
				return str;
			}
			return defValue;
		}
		/// <summary>
		/// Decodes the bytes with ToUnicodeString instead of UTF-8. Unlike GetEncryptedString, a
		/// decode failure returns the default rather than the raw text.
		/// </summary>
		public string GetEncryptedString_Utf16( string section, string name, string defValue = "", int index = 0 )
		{
			try
			{
				var str = GetString( section, name, null, index );
				if( str != null )
				{
					using( var memstr = new MemoryStream() )
						if( FlatedBase64.Decode( str, memstr ) )
						{
							memstr.Position = 0;
							return memstr.ToArray().ToUnicodeString();
						}
				}
			}
			catch { }
			return defValue;
		}

		/// <summary>
		/// Reads values from index 0 until the first non-string one; empty strings are kept. Gives
		/// the default when none are found.
		/// </summary>
		public List<string> GetStringList( string section, string name, List<string> defValue = null )
		{
			List<string> list = null;
			int index = 0;
			for(; ; )
			{
				var str = GetString( section, name, null, index++ );
				if( str == null ) break;

				(list ?? (list = new List<string>())).Add( str );
			}
			if( !list.IsNullOrEmpty() ) return list;
			return defValue;
		}

		public List<string> GetEncryptedStringList( string section, string name, List<string> defValue = null )
		{
			List<string> list = null;
			int index = 0;
			for(; ; )
			{
				var str = GetEncryptedString( section, name, null, index++ );
				if( str == null ) break;

				(list ?? (list = new List<string>())).Add( str );
			}
			if( !list.IsNullOrEmpty() ) return list;
			return defValue;
		}

		/// <summary>
		/// Returns the stored array itself, so changes made by the caller change this file's data;
		/// GetBlobVal returns a copy instead.
		/// </summary>
		public byte[] GetBlobRef( string section, string name )
		{
			var val = FindExisting( section, name, 0 );
			if( val != null && val.type == Valuetype.Blob ) return val.value as byte[];

			return null;
		}

		public byte[] GetBlobVal( string section, string name )
		{
			var val = FindExisting( section, name, 0 );
			if( val != null && val.type == Valuetype.Blob ) return (val.value as byte[]).Clone() as byte[];

			return null;
		}

		public object GetValue( string section, string name, int index = 0 )
		{
			return FindExisting( section, name, index )?.value ?? null;
		}
		#endregion Get

		#region Set
		/// <summary>
		/// Fails silently when index is more than one past the last value, though the section and a
		/// placeholder entry may already have been created. A non-empty format makes Value.ToString
		/// write "0x" plus the formatted number, so it must produce hex digits, e.g. "{0:X8}".
		/// </summary>
		public void SetLong( string section, string name, long value, int index = 0, string format = null )
		{
			var val = GetOrCreateNew( section, name, index );
			if( val != null )
			{
				val.type = Valuetype.Long;
				val.format = format;
				val.value = value;
			}
		}

		public void SetULong( string section, string name, ulong value, int index = 0, string format = null ) => SetLong( section, name, (long)value, index, format );

		public void SetInt( string section, string name, int value, int index = 0, string format = null )  => SetLong( section, name, value, index, format );
		public void SetUInt( string section, string name, uint value, int index = 0, string format = null ) => SetLong( section, name, value, index, format );

		/// <summary>
		/// Writes items at indices 0..n-1; old values beyond the list length stay in the entry. The
		/// same holds for the other list and params setters below.
		/// </summary>
		public void SetIntList( string section, string name, IEnumerable<int> list )
		{
			if( !list.IsNullOrEmpty() )
			{
				int index = 0;
				foreach( var item in list ) SetInt( section, name, item, index++ );
			}
		}
		public void SetInts( string section, string name, params int[] values )
		{
			if( values != null )
			{
				int index = 0;
				foreach( var item in values ) SetInt( section, name, item, index++ );
			}
		}
		public void SetLongs( string section, string name, params long[] values )
		{
			if( values != null )
			{
				int index = 0;
				foreach( var item in values ) SetLong( section, name, item, index++ );
			}
		}
		public void SetUIntList( string section, string name, List<uint> list )
		{
			if( !list.IsNullOrEmpty() )
			{
				int index = 0;
				foreach( var item in list ) SetUInt( section, name, item, index++ );
			}
		}
		public void SetUInts( string section, string name, params uint[] values )
		{
			if( values != null )
			{
				int index = 0;
				foreach( var item in values ) SetUInt( section, name, item, index++ );
			}
		}
		public void SetULongs( string section, string name, params ulong[] values )
		{
			if( values != null )
			{
				int index = 0;
				foreach( var item in values ) SetULong( section, name, item, index++ );
			}
		}
		/// <summary>
		/// Stores the member name; for a value with no single name (e.g. combined flags)
		/// Enum.GetName returns null and an empty string is stored.
		/// </summary>
		public void SetEnum<T>( string section, string name, T value, int index = 0 )
			where T : Enum
			=> SetString( section, name, Enum.GetName( typeof( T ), value ), index );

		public void SetEnumList<T>( string section, string name, List<T> list, int index = 0 )
			where T : Enum
		{
			if( !list.IsNullOrEmpty() )
			{
				int i = 0;
				foreach( var item in list ) SetString( section, name, item.ToString(), index + i++ );
			}
		}

		/// <summary>
		/// Saved as the value's ToString text, "True" or "False", which Value.FromString reads back
		/// case-insensitively.
		/// </summary>
		public void SetBool( string section, string name, bool value, int index = 0 )
		{
			var val = GetOrCreateNew( section, name, index );
			if( val != null )
			{
				val.type = Valuetype.Boolean;
				val.value = value;
			}
		}

		public void SetDateTime( string section, string name, DateTime? value, int index = 0 )
		{
			// A null value leaves any existing value untouched rather than clearing it.
			if( value != null ) SetLong( section, name, value.Value.ToBinary(), index );
		}

		public void SetFloat( string section, string name, decimal value, int index = 0, string format = null )
		{
			var val = GetOrCreateNew( section, name, index );
			if( val != null )
			{
				val.type = Valuetype.Float;
				val.value = value;
				val.format = format;
			}
		}
		public void SetFloats( string section, string name, params decimal[] values )
		{
			if( values != null )
			{
				int index = 0;
				foreach( var item in values ) SetFloat( section, name, item, index++ );
			}
		}

		public void SetString( string section, string name, string value, int index = 0 )
		{
			var val = GetOrCreateNew( section, name, index );
			if( val != null )
			{
				val.type = Valuetype.String;
				val.value = value ?? "";
			}
		}

		/// <summary>
		/// Null or empty input is stored as a plain empty string. If encoding fails or throws,
		/// nothing is written and the previous value stays.
		/// </summary>
		public void SetEncryptedString( string section, string name, string value, int index = 0 )
		{
			if( value.IsNullOrEmpty() ) SetString( section, name, value, index );
			else
			{
				try
				{
					if( FlatedBase64.Encode( value.ToUtf8ByteArray(), out var encoded ) )
					{
						SetString( section, name, encoded, index );
					}
				}
				catch { }
			}
		}

		public void SetStrings( string section, string name, params string[] values )
		{
			if( values != null )
			{
				int index = 0;
				foreach( var item in values ) SetString( section, name, item, index++ );
			}
		}

		public void SetStringList( string section, string name, IEnumerable<string> list )
		{
			if( !list.IsNullOrEmpty() )
			{
				int index = 0;
				foreach( var item in list ) SetString( section, name, item, index++ );
			}
		}
		public void SetEncryptedStringList( string section, string name, List<string> list )
		{
			if( !list.IsNullOrEmpty() )
			{
				int index = 0;
				foreach( var item in list ) SetEncryptedString( section, name, item, index++ );
			}
		}


		/// <summary>
		/// Appends after the entry's existing values, so index starts at the current count rather
		/// than 0.
		/// </summary>
		public void AddStringList( string section, string name, List<string> list )
		{
			if( !list.IsNullOrEmpty() )
			{
				var entry = GetEntry( section, name );
				if( entry == null )
				{
					SetStringList( section, name, list );
					return;
				}
				int index = entry.values.Count;
				foreach( var item in list ) SetString( section, name, item, index++ );
			}
		}


		/// <summary>
		/// Null or empty arrays are ignored. The array is stored by reference at index 0 without
		/// copying.
		/// </summary>
		public void SetBlob( string section, string name, byte[] value )
		{
			if( value.IsNullOrEmpty() ) return;
			var val = GetOrCreateNew( section, name, 0 );
			if( val != null )
			{
				val.type = Valuetype.Blob;
				val.value = value;
			}
		}

		// for collection initialisers: new IniFile { { "Query", "Verb", "PrintFile" } }
		public void Add( string section, string name, object value ) => SetValue( section, name, value );

		/// <summary>
		/// Enumerates Section objects, which is what collection-initializer support requires.
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => body.Values.GetEnumerator();

		/// <summary>
		/// Chooses the stored type from the runtime type name. Booleans become Long 1 or 0, unlike
		/// SetBool. A char is kept as a boxed char: GetLong reads 'A' as 65, but it is saved as
		/// "A". Unlisted types such as byte or DateTime are stored as Unknown and saved with their
		/// own ToString.
		/// </summary>
		public void SetValue( string section, string name, object value, int index = 0 )
		{
			if( value == null ) return;

			var val = GetOrCreateNew( section, name, index );
			if( val != null )
			{
				switch( value.GetType().Name.ToLowerInvariant() )
				{
					case "string":
						val.type = Valuetype.String;
						val.value = value;
						return;
					case "boolean":
						val.type = Valuetype.Long;
						val.value = (bool)value ? 1 : 0;
						return;
					case "uint16":
					case "uint32":
					case "uint64":
					case "char":
					case "int16":
					case "int32":
					case "int64":
						val.type = Valuetype.Long;
						val.value = value;
						return;
					case "single":
					case "double":
					case "decimal":
						val.type = Valuetype.Float;
						val.value = value;
						return;
				}
				val.type = Valuetype.Unknown;
				val.value = value;
			}
		}
		#endregion Set

		#region Helpers
		/// <summary>
		/// Index -1 returns the last value; any other index outside 0..count-1, or a missing
		/// section or entry, gives null.
		/// </summary>
		private Value FindExisting( string section, string name, int index )
		{
			if(
				body.TryGetValue( section, out var sect ) &&
				sect.entries.ContainsKey( name )
			)
			{
				var entry = sect.entries[name];
				if( index >= 0 && index < entry.values.Count ) return entry.values[index];
				if( index == -1 ) return entry.values.Last();
			}
			return null;
		}
		/// <summary>
		/// New entries are seeded with one Long value -1, so index 0 already exists and callers
		/// overwrite it. A negative index means "append". Example: on a one-value entry, index 1
		/// appends, index 0 returns the existing value, index 3 returns null.
		/// </summary>
		private Value GetOrCreateNew( string section, string name, int index )
		{
			if( !body.TryGetValue( section, out var sect ) )
			{
				sect = new Section { name = section };
				body[section] = sect;
			}

			Entry entry = null;
			if( sect.entries.ContainsKey( name ) ) entry = sect.entries[name];
			else
			{
				entry = new Entry { name = name };
				entry.ValuesFromString( "-1" );
				sect.entries[name] = entry;
			}

			if( index < 0 ) index = entry.values.Count;

			if( index < entry.values.Count ) return entry.values[index];
			if( index == entry.values.Count )
			{
				var val = new Value( "-1" );
				entry.values.Add( val );
				return val;
			}
			return null;
		}
		/// <summary>
		/// Keys are compared case-sensitively, as the default string comparer does.
		/// </summary>
		private readonly Dictionary<string, Section> body = new Dictionary<string, Section>();
		#endregion Helpers

		#region Editor
		/// <summary>
		/// Filters section names by a case-insensitive prefix. Returns null, not an empty list,
		/// when nothing matches.
		/// </summary>
		public List<string> EnumSections( string section = null )
		{
			var rslt = new List<string>();
			foreach( var s in body.Values )
			{
				if( !section.IsNullOrEmpty() )
				{
					if( s.name.StartsWith( section, StringComparison.InvariantCultureIgnoreCase ) )
						rslt.Add( s.name );
				}
				else rslt.Add( s.name );
			}
			return rslt.Count > 0 ? rslt : null;
		}

		public List<string> EnumNames( string section, string name = null )
		{
			if( !body.TryGetValue( section, out var curSect ) || curSect.entries.Count == 0 ) return null;
			var rslt = new List<string>();
			foreach( var e in curSect.entries.Values )
			{
				if( !name.IsNullOrEmpty() )
				{
					// Compares only the shorter length, so the match works in both directions:
					// name "abc" matches entries "ab" and "abcd".
					int rng = Math.Min( name.Length, e.name.Length );
					if( string.Compare(
								name, 0,
								e.name, 0,
								rng, StringComparison.InvariantCultureIgnoreCase
					) == 0 ) rslt.Add( e.name );
				}
				else rslt.Add( e.name );
			}
			return rslt.Count > 0 ? rslt : null;
		}

		public bool SectionExists( string section ) => body.ContainsKey( section ); 

		public Section GetSection( string sectionName )
		{
			if( !body.ContainsKey( sectionName ) ) return null;
			return body[sectionName];
		}

		/// <summary>
		/// The section is stored under sectionName, but saving writes section.name, so the two
		/// should agree.
		/// </summary>
		public void AddSection( string sectionName, Section section )
		{
			if( section != null ) body[sectionName] = section;
		}

		/// <summary>
		/// A negative pos only checks that the entry exists; otherwise pos must be a valid value
		/// index.
		/// </summary>
		public bool EntryExists( string section, string name, int pos = -1 )
		{
			if( !body.TryGetValue( section, out var curSect ) ) return false;
			return curSect.entries.ContainsKey( name ) && ( pos < 0 || pos < curSect.entries[name].values.Count ); 
		}

		public Entry GetEntry( string section, string name )
		{
			if( !body.TryGetValue( section, out var curSect ) ) return null;
			if( !curSect.entries.ContainsKey( name ) ) return null;
			return curSect.entries[name];
		}

		/// <summary>
		/// Does nothing if the section does not exist. Stores the given object under entry.name,
		/// not a copy.
		/// </summary>
		public void SetEntry( string section, Entry entry )
		{
			if( body.TryGetValue( section, out var curSect ) ) curSect.entries[entry.name] = entry;
		}

		public bool RemoveSection( string section )
		{
			if( body.ContainsKey( section ) )
			{
				body.Remove( section );
				return true;
			}
			return false;
		}
		/// <summary>
		/// A section already named newSectionName is replaced.
		/// </summary>
		public bool RenameSection( string sectionName, string newSectionName )
		{
			if( !body.TryGetValue( sectionName, out var curSect ) ) return false;

			body.Remove( sectionName );
			curSect.name = newSectionName;
			body[curSect.name] = curSect;
			return true;
		}

		public bool RemoveEntry( string section, string name )
		{
			if( !body.TryGetValue( section, out var curSect ) ) return false;
			if( curSect.entries.ContainsKey( name ) )
			{
				curSect.entries.Remove( name );
				return true;
			}
			return false;
		}

		public void RemoveEntries( string section, params string[] names )
		{
			var sects = section.IsNullOrEmpty() ? EnumSections() : new List<string> { section };	// none named: every section
			if( sects == null ) return;
			foreach( var sect in sects )
				foreach( var name in names ) RemoveEntry( sect, name );
		}

		/// <summary>
		/// Refuses when the target name is already in use, so no entry is overwritten.
		/// </summary>
		public bool RenameEntry( string sectionName, string name, string newEntryName )
		{
			if( body.ContainsKey( sectionName ) )
			{
				var section = body[sectionName];
				if( section.entries.ContainsKey( name ) && !section.entries.ContainsKey( newEntryName ) )
				{
					var entry = section.entries[name];
					entry.name = newEntryName;
					section.entries[newEntryName] = entry;
					section.entries.Remove( name );
					return true;
				}
			}
			return false;
		}




		/// <summary>
		/// GetOrCreateNew ensures the target entry exists, then Assign replaces its values with
		/// copies of the source's values.
		/// </summary>
		public bool CopyEntryFrom( IniFile rhs, string section, string name )
		{
			var re = rhs.GetEntry( section, name );
			if( re == null ) return false;
			GetOrCreateNew( section, name, 0 );
			var te = GetEntry( section, name );
			if( te == null ) return false;

			te.Assign( re );
			return true;
		}

		/// <summary>
		/// The source entry is removed only after the copy succeeds.
		/// </summary>
		public bool MoveEntryFrom( IniFile rhs, string section, string name )
		{
			return CopyEntryFrom( rhs, section, name ) &&
					rhs.RemoveEntry( section, name );
		}
		public bool CopyEntryFrom( IniFile rhs, string rhs_section, string section, string name )
		{
			var re = rhs.GetEntry( rhs_section, name );
			if( re == null ) return false;
			GetOrCreateNew( section, name, 0 );
			var te = GetEntry( section, name );
			if( te == null ) return false;

			te.Assign( re );
			return true;
		}

		public bool CopyEntryFrom( IniFile rhs, string rhs_section, string rhs_name, string section, string name )
		{
			var re = rhs.GetEntry( rhs_section, rhs_name );
			if( re == null ) return false;
			GetOrCreateNew( section, name, 0 );
			var te = GetEntry( section, name );
			if( te == null ) return false;

			// Assign copies the source name as well, so the target name has to be restored
			// afterwards.
			te.Assign( re );
			te.name = name;
			return true;
		}

		/// <summary>
		/// Copies through a text round trip, so only what survives serialisation is kept. A
		/// non-empty section argument keeps only sections whose names start with it,
		/// case-insensitively.
		/// </summary>
		public IniFile Clone( string section = null )
		{
			var rslt = new IniFile();
			rslt.LoadFromString( ToString() );
			if( !section.IsNullOrEmpty() )
			{
				var sections = rslt.EnumSections();
				if( sections != null )
				{
					foreach( var sect in sections )
					{
						if( !sect.StartsWith( section, StringComparison.InvariantCultureIgnoreCase ) ) rslt.RemoveSection( sect );
					}
				}
			}
			return rslt;
		}


		/// <summary>
		/// Merges by sharing the other file's Section and Entry objects, not copies, so later edits
		/// through either instance affect both.
		/// </summary>
		public void Add( IniFile rhs, bool overwriteExistingEntries = true )
		{
			if( rhs == null ) return;
			foreach( var rsect in rhs.body.Values )
			{
				if( body.ContainsKey( rsect.name ) )
				{
					var tsect = body[rsect.name];
					foreach( var re in rsect.entries.Values )
					{
						if( tsect.entries.ContainsKey( re.name ) )
						{
							if( overwriteExistingEntries ) tsect.entries[re.name] = re;
						}
						else tsect.entries[re.name] = re;
					}
				}
				else body[rsect.name] = rsect;
			}
		}

		/// <summary>
		/// Only the section with exactly this name, compared case-sensitively, is merged, by
		/// reference as above.
		/// </summary>
		public void Add( IniFile rhs, string section, bool overwriteExistingEntries = true )
		{
			foreach( var rsect in rhs.body.Values )
			{
				if( rsect.name != section ) continue;
				if( body.ContainsKey( rsect.name ) )
				{
					var tsect = body[rsect.name];
					foreach( var re in rsect.entries.Values )
					{
						if( tsect.entries.ContainsKey( re.name ) )
						{
							if( overwriteExistingEntries ) tsect.entries[re.name] = re;
						}
						else tsect.entries[re.name] = re;
					}
				}
				else body[rsect.name] = rsect;
			}
		}

		/// <summary>
		/// Stores each item under its own key prefix0, prefix1, ..., all at the same value index.
		/// </summary>
		public void SetStringEntriesList( List<string> list, string section, string prefix, int index = 0 )
		{
			if( !list.IsNullOrEmpty() )
			{
				for( int i = 0; i < list.Count; i++ ) SetString( section, prefix + i.ToString(), list[i], index );
			}
		}


		/// <summary>
		/// Stops at the first missing or empty string, so an empty item in the saved list truncates
		/// the result there.
		/// </summary>
		public List<string> GetStringEntriesList( string section, string prefix, int index = 0 )
		{
			List<string> list = null;
			int i = 0;
			for(; ; )
			{
				var str = GetString( section, prefix + i.ToString(), null, index );
				if( str.IsNullOrEmpty() ) break;

				(list ?? (list = new List<string>())).Add( str );
				i++;
			}
			return list;
		}
		public void SetIntEntriesList( List<int> list, string section, string prefix, int index = 0 )
		{
			if( !list.IsNullOrEmpty() )
			{
				for( int i = 0; i < list.Count; i++ ) SetInt( section, prefix + i.ToString(), list[i], index );
			}
		}

		/// <summary>
		/// Stops when key prefix+i, or its value at index, is missing. A value that is not Long is
		/// read as -1.
		/// </summary>
		public List<int> GetIntEntriesList( string section, string prefix, int index = 0 )
		{
			List<int> list = null;
			int i = 0;
			for(; ; )
			{ 
				if( !EntryExists( section, prefix + i.ToString(), index ) ) break;
				var item = GetInt( section, prefix + i.ToString(), -1, index );

				(list ?? ( list = new List<int>() )).Add( item );
				i++;
			}
			return list;
		}

		/// <summary>
		/// Returns null both for empty input and when parsing yields no sections.
		/// </summary>
		public static IniFile FromString( string from )
		{
			if( from.IsNullOrEmpty() ) return null;

			var rslt = new IniFile();
			if( !rslt.LoadFromString( from ) ) return null;
			return rslt;
		}

		public static IniFile FromFile( string from )
		{
			if( from.IsNullOrEmpty() ) return null;

			var rslt = new IniFile();
			if( !rslt.LoadFromFile( from ) ) return null;
			return rslt;
		}

		public static IniFile FromFile( string from, out string loadErrorDetails )
		{
			loadErrorDetails = null;
			if( from.IsNullOrEmpty() ) return null;

			var rslt = new IniFile();
			if( rslt.LoadFromFile( from ) ) return rslt;
			loadErrorDetails = rslt.loadErrorDetails;
			return null;
		}

		/// <summary>
		/// Keeps entries of this file that are absent from subtrahend or whose serialised text
		/// differs. Entries found only in subtrahend are ignored, and sections without such entries
		/// are left out.
		/// </summary>
		public IniFile Difference( IniFile subtrahend )
		{
			var res = new IniFile();
			var sections = EnumSections();
			if( sections != null )
			{
				foreach( var itemSect in sections )
				{
					var names = EnumNames( itemSect );
					if( names != null )
					{
						foreach( var itemN in names )
						{
							if( subtrahend.EntryExists( itemSect, itemN ) )
							{
								var a = GetEntry( itemSect, itemN )?.ToString();
								var s = subtrahend.GetEntry( itemSect, itemN )?.ToString();
								if( a != s ) res.CopyEntryFrom( this, itemSect, itemN );
							}
							else res.CopyEntryFrom( this, itemSect, itemN );
						}
					}
				}
			}
			return res;
		}

		#endregion Editor

		#region Components
		/// <summary>
		/// One typed value. The type decides how value is read by the getters and how ToString
		/// writes it.
		/// </summary>
		public class Value
		{
			public Valuetype type;
			public string format; //  for Long & Float
			public object value;

			public Value( string from )
			{
				FromString( from );
			}

			public Value( Value rhs )
			{
				Assign( rhs );
			}

			/// <summary>
			/// Blob arrays are copied; long, decimal and bool values are reboxed, and other objects
			/// such as strings are kept as the same reference.
			/// </summary>
			public void Assign( Value rhs )
			{
				type = rhs.type;
				format = rhs.format;
				if( rhs.type == Valuetype.Blob )
				{
					if( rhs.value is byte[] arr )
					{
						type = Valuetype.Blob;
						format = null;
						value = arr.ToArray();
					}
				}
				else
				{
					value = valToStorage( rhs.value );
				}
			}

			/// <summary>
			/// Classifies one token. "\"text\"" gives String; "0x..." gives hex Long; text starting
			/// with '-' or a digit gives Float when it contains '.', otherwise Long; "true" or
			/// "false" gives Boolean; "#..." gives hex Long; "f..." gives Float; "&lt;&gt;" gives
			/// an empty Blob; anything else is Unknown.
			/// </summary>
			public void FromString( string from )
			{
				if( from.Length == 0 )
				{
					type = Valuetype.Unknown;
					return;
				}
				var ch = from[0];
				if( ch == '"' && from[from.Length - 1] == '"' )
				{
					type = Valuetype.String;
					if( from.Length > 2 )
						value = from.Substring( 1, from.Length - 2 );
					else value = "";
					return;
				}
				// Needs at least one digit after "0x"; a bare "0x" falls through to the decimal
				// branch and parses as 0.
				if( from.Length > 2 && ch == '0' && ( from[1] == 'x' || from[1] == 'X' ) )
				{
					type = Valuetype.Long;
					value = long.TryParse( from.Remove( 0, 2 ), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long tmp ) ? tmp : 0L;
					// Remembers a hex format so the value is written back in hex: "0xFF" becomes
					// 255 with "{0:X8}" and is saved as "0x000000FF". Values above uint.MaxValue
					// get 16 digits.
					format = (ulong)(long)value > uint.MaxValue ? "{0:X16}" : "{0:X8}";
					return;
				}
				if( ch == '-' || Char.IsDigit( ch ) )
				{
					if( from.Contains( "." ) )
					{
						type = Valuetype.Float;
						value = decimal.TryParse( from, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal tmp ) ? tmp : decimal.Zero;
						return;
					}
					type = Valuetype.Long;
					// Parse failures give 0 rather than Unknown: "1e5" or "-" both load as 0.
					value = long.TryParse( from, out long tmp2 ) ? tmp2 : 0L;
					return;
				}
				// Checked before the 'f' prefix branch; otherwise "false" would be read as a Float
				// from "alse" and become 0.
				if( from.Equals( "true", StringComparison.InvariantCultureIgnoreCase ) )
				{
					type = Valuetype.Boolean;
					value = true;
					return;
				}
				if( from.Equals( "false", StringComparison.InvariantCultureIgnoreCase ) )
				{
					type = Valuetype.Boolean;
					value = false;
					return;
				}
				if( ch == '#' )
				{
					type = Valuetype.Long;
					// Unlike "0x", no format is kept, so the value is saved back in decimal.
					value = long.TryParse( from.Remove( 0, 1 ), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var tmp ) ? tmp : 0L;
					return;
				}
				if( ch == 'f' )
				{
					type = Valuetype.Float;
					value = decimal.TryParse( from.Remove( 0, 1 ), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal tmp ) ? tmp : decimal.Zero;
					return;
				}
				if( from == "<>" )
				{
					type = Valuetype.Blob;
					return;
				}
				type = Valuetype.Unknown;
			}
			public override string ToString()
			{
				switch( type )
				{
					case Valuetype.Long:
						// A boxed int comes from SetValue, and unboxing it as long would throw,
						// hence the type-code check.
						if( !format.IsNullOrEmpty() ) return "0x" + string.Format( format, Type.GetTypeCode( value.GetType() ) == TypeCode.Int32 ? (int)value : (long)value );
						break;
					case Valuetype.Float:
						if( !format.IsNullOrEmpty() && value is decimal fv ) return "f" + fv.ToString( format ).Replace( ',', '.' );
						// The comma replacement keeps output loadable in cultures whose decimal
						// separator is a comma, since loading parses with the invariant culture.
						return "f" + value.ToString().Replace( ',', '.' );
					case Valuetype.String:
						return SourceStringToInternalRepresentation( value as string );
					case Valuetype.Blob:
						// Writes the "<>" marker, the encoded text and "<eos>" on separate lines;
						// the loader gathers the middle lines back into one string.
						if( FlatedBase64.Encode( value as byte[], out var encoded ) ) return "<>\r\n" + encoded + "\r\n<eos>";
						break;
				}
				return value.ToString();
			}
			/// <summary>
			/// Normalises long, decimal and bool to fresh boxes of the same type; other types pass
			/// through unchanged.
			/// </summary>
			internal static object valToStorage( object val )
			{
				switch( val )
				{
					case long value: return value;
					case decimal value: return value;
					case bool value: return value;
					default: return val;
				}
			}
		}
		/// <summary>
		/// A named entry with one or more comma-separated values, in file order.
		/// </summary>
		public class Entry
		{
			public string name;
			public List<Value> values = new List<Value>();

			public bool IsEmpty() => values.Count == 0;

			public void Assign( Entry rhs )
			{
				// Without this guard, values.Clear() would empty the source list before it could
				// be copied.
				if( this == rhs ) return;
				name = rhs.name;
				values.Clear();
				foreach( var item in rhs.values ) values.Add( new Value( item ) );
			}

			/// <summary>
			/// Removes the first token from the front of from and returns it, or null once from is
			/// empty.
			/// </summary>
			private static string GetToken( ref string from )
			{
				if( from == "" ) return null;
				var rslt = new StringBuilder( from.Length + 16 );
				int pos = 0;
				// Quoted tokens keep their quotes so Value.FromString sees a String. Commas inside
				// are kept, and the private-use characters U+E00A, U+E00D and U+E022 are turned
				// back into '\n', '\r' and '"'. A missing closing quote is added.
				if( from.Length > 0 && from[0] == '"' )
				{
					rslt.Append( '"' );
					pos++;
					var len = from.Length;
					for( ; pos < len; pos++ )
					{
						if( from[pos] == '"' )
						{
							rslt.Append( '"' );
							pos++;
							break;
						}
						rslt.Append( from[pos] switch
						{
							'\uE00A' => '\n',
							'\uE00D' => '\r',
							'\uE022' => '"',
							char c => c,
						} );
					}
					if( rslt[rslt.Length - 1] != '"' ) rslt.Append( '"' );
				}
				else for( ; pos < from.Length; pos++ )
				{
					if( from[pos] == ',' )
					{
						pos++;
						break;
					}
					rslt.Append( from[pos] );
				}
				while( pos < from.Length && ( from[pos] <= ' ' || from[pos] == ',' ) ) pos++;
				if( pos < from.Length ) from = from.Substring( pos );
				else from = "";
				return rslt.ToString().Trim();
			}
			/// <summary>
			/// Appends to the existing list rather than replacing it. Unknown tokens are dropped,
			/// so an entry can end up with no values.
			/// </summary>
			public void ValuesFromString( string from )
			{
				 while( GetToken( ref from ) is var tok && tok != null )
				 {
					 Value val = new Value( tok );
					 if( val.type != Valuetype.Unknown ) values.Add( val );
				 }
			}

			public override string ToString()
			{
				// A blob entry is written from its first value only, as its multi-line form.
				if( values[0].type == Valuetype.Blob ) return values[0].ToString();

				var str = "";
				foreach( var item in values )
				{
					if( str != "" ) str += ",";
					str += item.ToString();
				}

				return str;
			}
		}
		public class Section
		{
			public string name;
			public Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

			/// <summary>
			/// Returns a sorted copy of the entries, leaving the dictionary untouched; the sort
			/// uses culture-sensitive string comparison.
			/// </summary>
			public List<Entry> SortedEntries()
			{
				var result = entries.Values.ToList();
				result.Sort( ( x, y ) => x.name.CompareTo( y.name ) );
				return result;
			}
		}
		public enum Valuetype
		{
			String, Long, Float, Blob, Boolean,
			/// <summary>
			/// Set for text that FromString cannot classify; ValuesFromString drops such values.
			/// </summary>
			Unknown = -1,
		}

		#endregion Components
	}
}
