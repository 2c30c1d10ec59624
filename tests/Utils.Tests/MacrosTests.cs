using System.IO;
using Xunit;

namespace Utils.Tests
{
	public class MacrosTests
	{
		[Fact]
		public void ExpandsFileNameMacros()
		{
			var src = Path.Combine(Path.GetTempPath(), "Report.final.docx");
			var m = new MacrosWrapper { srcFilepath = src, srcFilePage = 7, srcFilePages = 120, worksheetName = "Q1/Q2" };
			// Only the last dot starts the extension. Page 7 comes out as "-007".
			Assert.Equal("Report.final-007.pdf", m.Expand("{SrcFileName}{SrcFileMPageNo}.pdf"));
			Assert.Equal("REPORT.FINAL docx", m.Expand("{SrcFileName(\"upper\")} {SrcFileExt}"));
			Assert.Equal(Path.GetDirectoryName(src), m.Expand("{SrcFileFolder}"));
			// The "*" prefix adds a leading dash, and "/" becomes "_".
			Assert.Equal("-Q1_Q2", m.Expand("{*WorksheetName}"));
			Assert.Equal("p.007 of 120", m.Expand("p.{SrcFilePageNo(\"D*\")} of {SrcFilePages}"));
			// Unknown macros and unclosed braces are left as they are.
			Assert.Equal("{Unknown} {SrcFileName", m.Expand("{Unknown} {SrcFileName"));
		}
	}
}
