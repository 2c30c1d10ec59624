// Stand-in for the ABCpdf CMYK converter (ABCpdf is a commercial library, not part of this project): ConvertToCmyk
// without UseGhostScript reaches it; there is no ABCpdf here, so it answers that the application is not installed.
using Utils;

namespace FCTaskProc
{
	public static class ABCCMYKHelper
	{
		/// <summary>Converts the pages (pageRange) of a PDF to a CMYK PDF rasterized at resolution dpi with the ICC profile.</summary>
		public static RC PDFToCMYK(string srcFilepath, string dstFilepath, string pageRange, double resolution, bool saveAlpha,
			string iccProfileFilepath, XmlLogger log, string tempFolder)
		{
			log?.Error("ABCpdf is not installed: use [Query] UseGhostScript=1 to convert to CMYK\n");
			return RC.ApplicationIsNotInstalled;
		}
	}
}
