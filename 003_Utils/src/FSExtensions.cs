using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;

// File and folder helpers on path strings: they return false/empty instead of throwing.
namespace Utils
{
	public static partial class FSExtensions
	{
		public enum CopyFileMode
		{
			CM_DontOverwrite,
			CM_Overwrite,
			CM_MakeUniqueName,
			/// <summary>Overwrites the existing target unless it is newer than the source</summary>
			failIfOriginalIsNewer,

			/// <summary>
			/// These aliases share CM_Overwrite's value, so a switch or comparison cannot tell them
			/// apart.
			/// </summary>
			Overwrite = CM_Overwrite,
			ReplaceIfExisted = CM_Overwrite,
		}

		/// <summary>
		/// Windows paths compare case-insensitively; other systems compare ordinally.
		/// </summary>
		private static readonly StringComparison PathComparison = Os.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
		private static readonly char[] Separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

		#region Exists, info
		public static bool FileExists(this string path) => !path.IsNullOrEmpty() && File.Exists(LongPathHelpers.L(path));
		public static bool FolderExists(this string path) => !path.IsNullOrEmpty() && Directory.Exists(LongPathHelpers.L(path));
		/// <summary>
		/// Only top-level files count; a folder holding just subfolders gives false.
		/// </summary>
		public static bool FolderExistsAndContainsFiles(string path) => path.FolderExists() && Directory.EnumerateFiles(path).Any();

		public static long GetFileLength(this string path)
		{
			// A missing file and any error both give 0, so 0 does not tell an empty file from an
			// absent one.
			try { return path.FileExists() ? new FileInfo(LongPathHelpers.L(path)).Length : 0; }
			catch { return 0; }
		}

		public static FileAttributes GetFileAttributes(this string path)
		{
			try { return File.GetAttributes(LongPathHelpers.L(path)); }
			catch { return 0; }
		}

		public static bool TryGetCreationTime(this string path, out DateTime time)
		{
			// time stays DateTime.MinValue whenever false is returned.
			time = DateTime.MinValue;
			try
			{
				if (!path.FileExists()) return false;
				time = File.GetCreationTime(LongPathHelpers.L(path));
				return true;
			}
			catch { return false; }
		}

		public static bool TryGetLastWriteTime(this string path, out DateTime time)
		{
			time = DateTime.MinValue;
			return LongFile.TryGetLastWriteTime(path, ref time);
		}

		public static bool TryGetDriveCapacity(this string path, out ulong total, out ulong free)
		{
			total = free = 0;
			try
			{
				// A relative path resolves against the current directory before its root is taken;
				// both sizes are in bytes.
				var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
				total = (ulong)drive.TotalSize;
				free = (ulong)drive.AvailableFreeSpace;
				return true;
			}
			catch { return false; }
		}

		public static bool IsFolderWritable(string path)
		{
			try
			{
				// Probes by creating and deleting an empty randomly named file; failure of either
				// step gives false.
				string probe = LongPath.Combine(path, Guid.NewGuid().ToString("N") + ".tmp");
				File.WriteAllBytes(probe, new byte[0]);
				File.Delete(probe);
				return true;
			}
			catch { return false; }
		}
		#endregion

		#region Path strings
		/// <summary>Extension without the dot</summary>
		public static string GetExt(this string path) => LongPath.GetExtension(path).TrimStart('.');
		/// <summary>
		/// "a/b.TXT" gives "txt".
		/// </summary>
		public static string GetExtLower(this string path) => path.GetExt().ToLowerInvariant();
		public static string GetFileNameWithoutExtension(this string path) => LongPath.GetFileNameWithoutExtension(path);

		/// <summary>
		/// Null or empty input is returned unchanged; a separator is added only if neither
		/// separator already ends the path.
		/// </summary>
		public static string AppendTrailingSlash(string path) =>
			path.IsNullOrEmpty() || path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;

		/// <summary>
		/// Trailing separators are trimmed first, so "C:\a\b\" gives "C:\a", not "C:\a\b".
		/// </summary>
		public static string GetPrevLevelFolder(string path) => LongPath.GetDirectoryName(path.TrimEnd(Separators));

		/// <summary>The folders and file name the path consists of</summary>
		public static string[] GetAllSubPaths(this string path) => path.Split(Separators, StringSplitOptions.RemoveEmptyEntries);

		/// <summary>Full path without trailing separator</summary>
		public static string NormalizePath(this string path)
		{
			// GetFullPath throws on invalid or null input; callers such as IsPathEquals catch
			// that.
			string full = Path.GetFullPath(path);
			string trimmed = full.TrimEnd(Separators);
			// A bare root keeps its separator: trimming "C:\" would give the drive-relative "C:",
			// and "/" would become empty.
			return trimmed.Length == 0 || trimmed.EndsWith(Path.VolumeSeparatorChar) ? full : trimmed;
		}

		public static string NormalizePath_Upper(this string path) => path.NormalizePath().ToUpperInvariant();

		public static bool IsPathEquals(this string path1, string path2)
		{
			// If either path cannot be normalized, the raw strings are compared instead.
			try { return string.Equals(path1.NormalizePath(), path2.NormalizePath(), PathComparison); }
			catch { return string.Equals(path1, path2, PathComparison); }
		}

		public static bool IsSubfolderOf(string path, string folder)
		{
			// The trailing separator keeps "C:\ab" from counting as inside "C:\a"; the folder
			// itself is not its own subfolder.
			string f = AppendTrailingSlash(folder.NormalizePath());
			return path.NormalizePath().StartsWith(f, PathComparison);
		}

		/// <summary>Replaces the characters not allowed in file names</summary>
		public static string MakeSafeFilename(this string name, char replacement = '_')
		{
			// Separators, ':' and the wildcard characters are replaced on every platform, even
			// where GetInvalidFileNameChars omits them.
			var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
			return new string(name.Select(c => invalid.Contains(c) ? replacement : c).ToArray());
		}

		/// <summary>Replaces the known folders the path starts with by environment macros (%TEMP%, …), for short log messages</summary>
		public static string ShortenPathUsingMacros(this string path)
		{
			if (path.IsNullOrEmpty()) return path;
			// The first match wins, so the more specific folders must stay ahead of %USERPROFILE%,
			// which can contain them.
			var folders = new List<Tuple<string, string>> {
				Tuple.Create(Path.GetTempPath(), "%TEMP%"),
				Tuple.Create(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "%LOCALAPPDATA%"),
				Tuple.Create(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "%APPDATA%"),
				Tuple.Create(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "%PROGRAMDATA%"),
				Tuple.Create(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "%USERPROFILE%"),
			};
			foreach (var f in folders)
			{
				// The match must end at a separator or at the end of the path, so "C:\Users\ab"
				// does not match a profile "C:\Users\a".
				string folder = f.Item1.TrimEnd(Separators);
				// A special folder that resolves to empty is skipped.
				if (folder.Length > 0 && path.StartsWith(folder, PathComparison)
					&& (path.Length == folder.Length || Array.IndexOf(Separators, path[folder.Length]) >= 0))
					return f.Item2 + path.Substring(folder.Length);
			}
			return path;
		}

		/// <summary>Wildcards * and ? over the whole text</summary>
		public static bool IsMatchTextWithWildCards(string text, string mask, bool caseSensitive = true)
		{
			// Escaping first keeps every other regex character literal; "*.log" becomes
			// "^.*\.log$". Singleline lets * span newlines.
			string rx = "^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
			return Regex.IsMatch(text, rx, (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.Singleline);
		}

		/// <summary>Matches the file name against a mask with * and ?; with checkExistens the file must exist too</summary>
		public static bool IsMatchFilenameWithWildCards(this string filename, string mask, bool caseSensitive = false, bool checkExistens = false)
		{
			// The disk is checked only after the cheap string checks pass.
			if (filename.IsNullOrEmpty() || mask.IsNullOrEmpty() || (checkExistens && !filename.FileExists()))
				return false;
			// For file names the default is case-insensitive, unlike IsMatchTextWithWildCards.
			return IsMatchTextWithWildCards(filename, mask, caseSensitive);
		}

		/// <summary>The path itself if free, else "name (N).ext" with the first free N</summary>
		public static string MakeFilenameUnique(this string path)
		{
			// An existing folder with that name also counts as taken.
			if (!path.FileExists() && !path.FolderExists())
				return path;
			string dir = LongPath.GetDirectoryName(path) ?? "", name = LongPath.GetFileNameWithoutExtension(path), ext = LongPath.GetExtension(path);
			// N starts at 1 and has no upper bound: "a.txt" gives "a (1).txt", then "a (2).txt".
			for (int n = 1; ; n++)
			{
				string p = LongPath.Combine(dir, $"{name} ({n}){ext}");
				if (!p.FileExists() && !p.FolderExists())
					return p;
			}
		}

		/// <summary>A not existing folder path "prefix-XXXXXXXX" in the parent folder, created if asked</summary>
		public static string GetUniqueFolder(this string parentFolder, string prefix, bool create = false)
		{
			string path;
			// The suffix is the first 8 hex digits of a new GUID; retried until neither a file nor
			// a folder has the name.
			do path = LongPath.Combine(parentFolder, prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			while (path.FolderExists() || path.FileExists());
			// The path is returned whether or not creation succeeded.
			if (create)
				path.CreateFolder();
			return path;
		}

		/// <summary>A not existing file path "prefix-XXXXXXXX.ext" in the folder</summary>
		public static string GetUniqueFilepath(this string folder, string prefix, string ext)
		{
			string path;
			// A leading dot is stripped, so "log" and ".log" both give "prefix-1a2b3c4d.log".
			do path = LongPath.Combine(folder, prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "." + ext.TrimStart('.'));
			while (path.FolderExists() || path.FileExists());
			return path;
		}
		#endregion

		#region Create, delete, copy, rename
		public static bool CreateFolder(this string path) => path.CreateFolder(out _);

		public static bool CreateFolder(this string path, out Exception? error)
		{
			error = null;
			try
			{
				// CreateDirectory also creates missing parents and succeeds if the folder already
				// exists.
				Directory.CreateDirectory(LongPathHelpers.L(path));
				return true;
			}
			catch (Exception e)
			{
				error = e;
				return false;
			}
		}

		/// <summary>Creates the folder and gives everyone full access to it (Windows ACL; elsewhere only creates)</summary>
		public static bool Folder_GrantAccess(string path)
		{
			// On Windows, an inheritable allow rule for Everyone is added to the existing rules;
			// false means the folder may exist without it.
			if (!path.CreateFolder())
				return false;
			if (!Os.IsWindows())
				return true;
			try
			{
				var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
				var ds = Directory.GetAccessControl(path);
				ds.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl,
					InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
				Directory.SetAccessControl(path, ds);
				return true;
			}
			catch { return false; }
		}

		/// <summary>True if the file is gone (or was not there)</summary>
		public static bool DeleteFile(this string path)
		{
			try
			{
				// An absent file counts as success.
				if (path.FileExists())
				{
					// Attributes are reset first because File.Delete throws on a read-only file.
					File.SetAttributes(LongPathHelpers.L(path), FileAttributes.Normal);
					File.Delete(LongPathHelpers.L(path));
				}
				return true;
			}
			catch { return false; }
		}

		/// <summary>Deletes the folder with its contents; true if it is gone (or was not there)</summary>
		public static bool DeleteFolder(this string path) => path.DeleteFolder(out _);

		private static bool DeleteFolder(this string path, out Exception? error)
		{
			error = null;
			try
			{
				if (path.FolderExists())
					Directory.Delete(LongPathHelpers.L(path), true);
				return true;
			}
			catch (Exception e)
			{
				error = e;
				return false;
			}
		}

		public static bool CopyFile(string src, string dst, CopyFileMode mode = CopyFileMode.CM_Overwrite) => CopyOrMove(src, dst, mode, false, out _);

		private static bool CopyOrMove(string src, string dst, CopyFileMode mode, bool move, out string? error)
		{
			error = null;
			try
			{
				// The mode only matters when the target exists; CM_Overwrite and its aliases fall
				// through and overwrite.
				if (dst.FileExists())
				{
					switch (mode)
					{
						case CopyFileMode.CM_DontOverwrite:
							error = "the target file exists";
							return false;
						case CopyFileMode.CM_MakeUniqueName:
							dst = dst.MakeFilenameUnique();
							break;
						case CopyFileMode.failIfOriginalIsNewer:
							// UTC write times are compared; equal times still allow the overwrite.
							if (File.GetLastWriteTimeUtc(LongPathHelpers.L(dst)) > File.GetLastWriteTimeUtc(LongPathHelpers.L(src)))
							{
								error = "the target file is newer";
								return false;
							}
							break;
					}
				}
				// Missing target folders are created, so copying into a new tree works.
				string? dir = LongPath.GetDirectoryName(dst);
				if (!dir.IsNullOrEmpty())
					Directory.CreateDirectory(LongPathHelpers.L(dir));
				if (move)
				{
					// An existing target is deleted first because File.Move does not overwrite.
					if (dst.FileExists() && !dst.DeleteFile())
					{
						error = "cannot delete the target file";
						return false;
					}
					File.Move(LongPathHelpers.L(src), LongPathHelpers.L(dst));
				}
				else
					File.Copy(LongPathHelpers.L(src), LongPathHelpers.L(dst), true);
				return true;
			}
			catch (Exception e)
			{
				error = e.Message;
				return false;
			}
		}

		/// <summary>Keeps the newest historySize files "prefix*.ext" of the folder and deletes the older ones</summary>
		public static void FilesGarbageCollector(this string folder, string prefix, string ext, int historySize)
		{
			try
			{
				// Files are sorted newest first by write time; a historySize of 0 or less deletes
				// every match.
				var old = new DirectoryInfo(folder).GetFiles(prefix + "*." + ext.TrimStart('.'))
					.OrderByDescending(f => f.LastWriteTimeUtc).Skip(historySize);
				foreach (var f in old)
					f.FullName.DeleteFile();
			}
			catch { }
		}
		#endregion
	}
}
