// Stand-in for the document engine FCTaskProc (not part of this project): loading-setting value types.
using System;
using System.Collections.Generic;

namespace FCTaskProc
{
	public static class Constants
	{
		public enum XlPrintLocation { xlPrintNoComments = -4142, xlPrintSheetEnd = 1, xlPrintInPlace = 16 }
	}

	/// <summary>The font for text files turned into pages (a LOGFONT).</summary>
	public class CLogFont
	{
		public enum FontWeight { Thin = 100, Light = 300, Normal = 400, Bold = 700, Heavy = 900 }
		[Flags] public enum FontFlags { None = 0, Italic = 1, Underline = 2, StrikeOut = 4 }
		public enum FontCharSet : byte { Ansi = 0, Default = 1, Symbol = 2, Oem = 255 }
		public string sFaceName;
		public FontWeight nWeight = FontWeight.Normal;
		public FontFlags nFlags;
		public FontCharSet nCharSet = FontCharSet.Default;
	}

	[Flags]
	public enum TIFFPixelType
	{
		eBits8 = 0x1, eIsRGB = 0x2, ePtLzw = 0x4, eSampleIsUInt = 0x8, eNBitsPerSampleIsUInt = 0x10, eUse2BytesTag = 0x20,
	}
}

namespace EngineNG
{
	/// <summary>Which messages of a mailbox a POP3 call takes.</summary>
	public class MailInputFilters
	{
		public DateTime arrivedSince = DateTime.MinValue, arrivedBefore = DateTime.MaxValue;
		public string subject, from;
		public List<string> hasTheWords, doesntHaveWords;
		public bool? hasAttachment;
	}
}
