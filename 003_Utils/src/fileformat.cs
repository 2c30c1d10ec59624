using System;
using System.IO;

// ReSharper disable All

namespace Utils
{
	/// <summary>
	/// Defines extensions for FileFormat enumeration.
	/// </summary>
    public static class FileFormatExtensions
	{
		/// <summary>
		/// Identifies the physical size in decipoint of the PLT file.
		/// </summary>
		/// <param name="filepath">The PLT file pathname to examine.</param>
		/// <param name="widthDecipoint">
		/// Return parameter for deciphering the width of the PLT file.
		/// </param>
		/// <param name="heightDecipoint">
		/// Return parameter for deciphering the height of the PLT file.
		/// </param>
		/// <param name="errorDetails">
		/// Detailed error information, if any.
		/// </param>
		/// <returns>
		/// Returns true if the size could be successfully determined, 
		/// otherwise returns false.
		/// </returns>
		public static bool TryGetPLTFileDimensionInDecipoints(
			string filepath, out int widthDecipoint, out int heightDecipoint, out string errorDetails)
		{
			int Plu2Decipoint(int plu)
			{
				// Converts plotter units to decipoints: plu / 40 gives mm, / 25.4 gives inches, *
				// 720 gives decipoints, and + 0.5 rounds. 4000 plu = 100 mm = 2834.6, stored as
				// 2835.
				return (int)((plu / 40.0 /* mm */ / 25.4 /* mm */ * 720d /* decipoints */) + 0.5);
			}

			widthDecipoint = 0;
			heightDecipoint = 0;
			errorDetails = null; 
			
			bool result = false;

			try
			{
				byte[] header = new byte[64];

				using (Stream fileStream = LongFile.Open(
								filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					// A file shorter than 64 bytes returns false with errorDetails still null.
					if (fileStream.Read(header, 0, header.Length) < header.Length)
						return false;
				}
				
				if (!ArrayExtensions.ByteArrayEquals(header, 0,
					new byte[] { 27, 69, 27, 37, 48, 66, 66, 80, 73, 78, 80, 83 }, 0, 12)) // "<ESC>E<ESC>%0BBPINPS"
						return false;

				int  x = 0;
				int  y = 0;
				bool f = true; // X value

				// Digits before the comma build x and digits after it build y; any other character
				// ends the scan.
				for (int i = 12; i < header.Length; ++i)
				{
					char ch = (char)header[i];

					if (ch == ',')
					{
						f = false; continue;
					}
					else if (!Char.IsDigit(ch)) break;

					if (f) x = x * 10 + ch - '0';
					else   y = y * 10 + ch - '0';
				}

				// A missing comma or missing digits leaves one value zero, which is rejected.
				if (x == 0 || y == 0) {
					return false;
				}

				widthDecipoint = Plu2Decipoint(x);
				heightDecipoint = Plu2Decipoint(y);

				result = true;
			}
			catch (Exception exc)
			{
				// Only an exception fills errorDetails.
				errorDetails = exc.ToString();
			}

			return result;
		}
	}
}
