using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

// Path/File/Directory wrappers: on Windows paths of MAX_PATH and longer get the "\\?\" prefix, elsewhere plain System.IO.
namespace Utils
{
	public static class LongPathHelpers
	{
		/// <summary>
		/// Returns the path unchanged when already prefixed or when not on Windows. Other paths are
		/// made absolute first, because the "\\?\" form allows no relative parts. A UNC path such
		/// as \\srv\share\a becomes \\?\UNC\srv\share\a.
		/// </summary>
		public static string GetWin32LongPath(string path)
		{
			if (!Os.IsWindows() || path.StartsWith(@"\\?\"))
				return path;
			path = Path.GetFullPath(path);
			return path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
		}

		/// <summary>
		/// Marshal.GetLastWin32Error is only meaningful right after a P/Invoke declared with
		/// SetLastError, before any other call can overwrite the code.
		/// </summary>
		public static void ThrowWin32Exception()
		{
			throw new Win32Exception(Marshal.GetLastWin32Error());
		}

		/// <summary>
		/// Only paths of 260 characters or more get the prefix, so shorter relative paths still
		/// resolve against the current directory.
		/// </summary>
		internal static string L(string path) => LongPath.IsPathLong(path) ? GetWin32LongPath(path) : path;
	}

	public static class LongPath
	{
		public const int MaxPath = 260;

		/// <summary>
		/// Counts the characters of the string as given, before any expansion to a full path.
		/// </summary>
		public static bool IsPathLong(string path) => Os.IsWindows() && path != null && path.Length >= MaxPath;

		public static string Combine(params string[] paths) => Path.Combine(paths);

		/// <summary>
		/// Adds a separator only when neither side already has one at the join: "a" and "b" give
		/// "a" + separator + "b", while "a\" and "b" give "a\b". Unlike Path.Combine, a rooted
		/// path2 does not discard path1.
		/// </summary>
		public static string Join(string path1, string path2)
		{
			if (string.IsNullOrEmpty(path1)) return path2;
			if (string.IsNullOrEmpty(path2)) return path1;
			bool sep = path1[path1.Length - 1] == Path.DirectorySeparatorChar || path1[path1.Length - 1] == Path.AltDirectorySeparatorChar
				|| path2[0] == Path.DirectorySeparatorChar || path2[0] == Path.AltDirectorySeparatorChar;
			return sep ? path1 + path2 : path1 + Path.DirectorySeparatorChar + path2;
		}

		public static string GetDirectoryName(string path) => Path.GetDirectoryName(path);
		public static string GetExtension(string path) => Path.GetExtension(path);
		public static string GetFileName(string path) => Path.GetFileName(path);
		public static string GetFileNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(path);
		public static string GetFullPath(string path) => Path.GetFullPath(path);
		public static string GetTempPath() => Path.GetTempPath();
	}

	public static class LongFile
	{
		public static FileStream Create(string path) => File.Create(LongPathHelpers.L(path));

		public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share) =>
			new FileStream(LongPathHelpers.L(path), mode, access, share);

		/// <summary>Opens the file for reading; the caller owns (and disposes) the returned handle</summary>
		public static SafeFileHandle GetFileHandle(string path)
		{
			var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			GC.SuppressFinalize(fs); // the handle must outlive this stream object
			return fs.SafeFileHandle;
		}

		public static byte[] ReadAllBytes(string path) => File.ReadAllBytes(LongPathHelpers.L(path));
		public static string[] ReadAllLines(string path) => File.ReadAllLines(LongPathHelpers.L(path));
		public static string ReadAllText(string path) => File.ReadAllText(LongPathHelpers.L(path));
		public static void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(LongPathHelpers.L(path), bytes);
		public static void WriteAllText(string path, string contents) => File.WriteAllText(LongPathHelpers.L(path), contents);
		public static void WriteAllText(string path, string contents, Encoding encoding) => File.WriteAllText(LongPathHelpers.L(path), contents, encoding);

		public static DateTime GetLastWriteTime(string path) => File.GetLastWriteTime(LongPathHelpers.L(path));

		/// <summary>
		/// Returns false and leaves time unchanged when the file is missing or any exception
		/// occurs.
		/// </summary>
		public static bool TryGetLastWriteTime(string path, ref DateTime time)
		{
			try
			{
				if (!File.Exists(LongPathHelpers.L(path)))
					return false;
				time = File.GetLastWriteTime(LongPathHelpers.L(path));
				return true;
			}
			catch { return false; }
		}

		/// <summary>
		/// Any failure, such as a missing file or denied access, is reported as false instead of
		/// being thrown.
		/// </summary>
		public static bool TrySetLastWriteTime(string path, DateTime time)
		{
			try
			{
				File.SetLastWriteTime(LongPathHelpers.L(path), time);
				return true;
			}
			catch { return false; }
		}
	}

	public static class LongDirectory
	{
		public static bool Exists(string path) => Directory.Exists(LongPathHelpers.L(path));
		public static string[] GetDirectories(string path) => Directory.GetDirectories(path);
		public static string[] GetFiles(string path, string searchPattern, SearchOption searchOption = SearchOption.TopDirectoryOnly) =>
			Directory.GetFiles(path, searchPattern, searchOption);
	}
}
