/*
 * Inspects the characters of text, detecting CJK ideographs to switch the font face and checking
 * whether text is pure 7-bit ASCII.
 */
namespace Utils
{
	public static class Language
	{
		public static void CheckFontName(ref string faceName, string text)
		{
			if (TextContainsChinese(text))
				faceName = "MS Gothic";
		}


		public static bool TextContainsChinese(string text)
		{
			for (int i = 0; i < text.Length; ++i)
			{
				var c = text[i];
				// The four ranges are contiguous and together span U+4E00 to U+9FCC, the CJK
				// Unified Ideographs block.
				if ((c >= 0x4E00 && c <= 0x62FF)
					|| (c >= 0x6300 && c <= 0x77FF)
				    || (c >= 0x7800 && c <= 0x8CFF)
				    || (c >= 0x8D00 && c <= 0x9FCC)
				    )
					return true;
			}
			return false;
		}


		/// <summary>
		/// An empty string counts as ASCII.
		/// </summary>
		public static bool TextIsAscii(string text)
		{
			for (int i = 0; i < text.Length; ++i)
			{
				if (text[i] > 127)
					return false;
			}

			return true;
		}
	}
}
