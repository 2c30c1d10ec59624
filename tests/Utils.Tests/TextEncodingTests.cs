using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Utils.Tests
{
	public class TextEncodingTests
	{
		[Theory]
		[InlineData("utf8bom", "utf-8")]
		[InlineData("utf8", "utf-8")]
		[InlineData("ascii", "us-ascii")]
		[InlineData("utf16le", "utf-16")]
		[InlineData("utf16be", "utf-16BE")]
		[InlineData("utf16leNoNewline", "utf-16")]
		[InlineData("cp1251", "default")]
		public void DetectsFileEncoding(string kind, string expected)
		{
			const string text = "Привет, world\r\nline two\r\n";
			var bytes =
				kind == "utf8bom" ? Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray() :
				kind == "utf8" ? Encoding.UTF8.GetBytes(text) :
				kind == "ascii" ? Encoding.ASCII.GetBytes("plain text only") :
				kind == "utf16le" ? Encoding.Unicode.GetBytes(text) :
				kind == "utf16be" ? Encoding.BigEndianUnicode.GetBytes(text) :
				kind == "utf16leNoNewline" ? Encoding.Unicode.GetBytes("just ascii letters here") :
				new byte[] { 0xCF, 0xF0, 0xE8, 0xE2, 0xE5, 0xF2, 0x20, 0x41 };
			var path = Path.GetTempFileName();
			File.WriteAllBytes(path, bytes);
			var enc = DetectTextEncoding.GetFileEncoding(path, null);
			File.Delete(path);
			// When no encoding is detected, the result is null, shown here as "default".
			Assert.Equal(expected, enc?.WebName ?? "default");
		}
	}
}
