using System;

namespace Utils
{
	// the FSExtensions members that log (IXLogger) or take an ExistingFileMode
	public static partial class FSExtensions
	{
		public static bool CreateFolder_Logged(this string path, IXLogger log, string? errorMessage = null)
		{
			if (path.CreateFolder(out Exception? e))
				return true;
			// A null log skips reporting; the false result still tells the caller.
			log?.Error((errorMessage ?? $"Create folder \"{path.ShortenPathUsingMacros()}\" failed") + ": " + e?.Message);
			return false;
		}

		public static bool DeleteFolder_Logged(this string path, IXLogger log)
		{
			if (path.DeleteFolder(out Exception? e))
				return true;
			log?.Error($"Delete folder \"{path.ShortenPathUsingMacros()}\" failed: {e?.Message}");
			return false;
		}

		public static bool CopyFile_Logged(this string src, string dst, CopyFileMode mode, IXLogger log)
		{
			if (CopyOrMove(src, dst, mode, false, out string? error))
				return true;
			log?.Error($"Copy \"{src.ShortenPathUsingMacros()}\" to \"{dst.ShortenPathUsingMacros()}\" failed: {error}");
			return false;
		}

		/// <summary>
		/// Moves rather than copies, with the mode mapped to CopyFileMode; the error text is
		/// dropped.
		/// </summary>
		public static bool RenameFile(this string src, string dst, ExistingFileMode mode) =>
			CopyOrMove(src, dst, mode.ExistingFileMode2CopyFileMode(), true, out _);

		/// <summary>
		/// Unlike RenameFile this is not an extension method, so call it as
		/// FSExtensions.RenameFile_Logged(...).
		/// </summary>
		public static bool RenameFile_Logged(string src, string dst, ExistingFileMode mode, IXLogger log)
		{
			if (CopyOrMove(src, dst, mode.ExistingFileMode2CopyFileMode(), true, out string? error))
				return true;
			log?.Error($"Rename \"{src.ShortenPathUsingMacros()}\" to \"{dst.ShortenPathUsingMacros()}\" failed: {error}");
			return false;
		}
	}
}
