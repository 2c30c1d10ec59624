using System;
using System.Collections.Generic;

namespace Utils
{
	// File types in INI files: stored as int (FileType value); a name or an extension written by hand is read too
	public static partial class Func
	{
		/// <summary>
		/// Tries a stored int first. If there is none, it tries a FileType name (case-insensitive),
		/// then an extension looked up in fileInfo, with or without the leading dot.
		/// </summary>
		public static FileType GetFileType( this IniFile ini, string section, string name, FilesInfo fileInfo, int index = 0, FileType defValue = FileType.Unknown )
		{
			int? val = ini.GetInt( section, name, null, index );
			if( val.HasValue ) return (FileType)val.Value;

			var str = ini.GetString( section, name, null, index );
			if( str.IsNullOrEmpty() ) return defValue;
			if( Enum.TryParse( str, true, out FileType ft ) ) return ft;
			if( fileInfo != null && fileInfo.GetFileType( str.TrimStart( '.' ), out ft ) == RC.Ok ) return ft;
			return defValue;
		}

		public static void SetFileType( this IniFile ini, string section, string name, FilesInfo fileInfo, FileType value, int index = 0 )
		{
			ini.SetInt( section, name, (int)value, index );
		}

		/// <summary>
		/// Returns null, not an empty list, when no index yields a type. -1 marks an unreadable
		/// item so it is skipped, and the scan stops at the first missing index.
		/// </summary>
		public static List<FileType> GetFileTypesList( this IniFile ini, string section, string name, FilesInfo fileInfo )
		{
			List<FileType> list = null;
			for( int i = 0; ini.EntryExists( section, name, i ); i++ )
			{
				var ft = ini.GetFileType( section, name, fileInfo, i, (FileType)(-1) );
				if( ft != (FileType)(-1) ) (list ?? (list = new List<FileType>())).Add( ft );
			}
			return list;
		}

		public static void SetFileTypesList( this IniFile ini, string section, string name, FilesInfo fileInfo, List<FileType> list )
		{
			// All old indices are removed first, so a shorter list leaves no stale items behind.
			ini.RemoveEntry( section, name );
			if( list.IsNullOrEmpty() ) return;
			for( int i = 0; i < list.Count; i++ ) ini.SetFileType( section, name, fileInfo, list[i], i );
		}
	}
}
