using System.Drawing;
using Utils;

namespace TaskProcessor.Communicator
{
	// Base of the output-side settings that edit operations may need (e.g. the page size of the PDF output)
	public class Tp_BaseSettings : Tp_Base
	{
	}

	public class Tp_PdfOutput : Tp_BaseSettings
	{
		public Paper.PD pageFormat = new Paper.PD();
	}

	public static class Tp_PdfOutputExtensions
	{
		// page size in points; empty when the size is not set
		public static SizeF GetPaperSize(this Paper.PD pd)
		{
			// Null or non-positive sizes give default(SizeF), which is 0 x 0.
			if (pd == null || pd.inchX <= 0 || pd.inchY <= 0)
				return default;
			// 72 points per inch; for example, 8.5 x 11 in gives 612 x 792 pt.
			return new SizeF((float)(pd.inchX * 72), (float)(pd.inchY * 72));
		}
	}
}
