using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using TaskProcessor.Communicator;
using Utils;
using Xunit;

namespace TaskLauncher.Tests
{
	/// <summary>The information verbs (pages, colours, attachments, metadata, types, formats) and what all jobs share.</summary>
	public class InfoVerbTests
	{
		/// <summary>A PDF whose pages draw the given content streams ("" for an empty page), with a title and one bookmark.</summary>
		static string Pdf(string dir, params string[] pages)
		{
			var doc = new PdfDocument();
			doc.Info.Title = "Tiny";
			foreach (string content in pages)
			{
				PdfPage p = doc.AddPage();
				PdfContent c = p.Contents.AppendContent();
				// A fresh content may or may not already have a stream. Both cases get the given
				// bytes.
				if (c.Stream == null)
					c.CreateStream(Encoding.ASCII.GetBytes(content));
				else
					c.Stream.Value = Encoding.ASCII.GetBytes(content);
			}
			// doc.Pages[0] needs at least one page, so calling Pdf with no pages throws.
			doc.Outlines.Add("Chapter 1", doc.Pages[0]);
			string path = Path.Combine(dir, "doc.pdf");
			doc.Save(path);
			return path;
		}

		/// <summary>
		/// rg sets the RGB fill, and "re f" fills a 200 x 200 square at the origin. Grey has equal
		/// components, so it counts as a grey page.
		/// </summary>
		const string Red = "1 0 0 rg 0 0 200 200 re f", Grey = "0.5 0.5 0.5 rg 0 0 200 200 re f";

		static string Png(string dir, string name, Color c, int w = 40, int h = 20)
		{
			string path = Path.Combine(dir, name);
			using (var b = new Bitmap(w, h))
			{
				using (var g = Graphics.FromImage(b))
					g.Clear(c);
				b.Save(path, ImageFormat.Png);
			}
			return path;
		}

		/// <summary>
		/// more is appended as raw INI lines after Filepath.
		/// </summary>
		static IniFile Job(string verb, string file, string more = "") => TLHost.Job($"[Query]\nVerb=\"{verb}\"\nFilepath=\"{file}\"\n{more}");

		/// <summary>The client classes build a job and send it; this one hands what it would send to TLCore instead.</summary>
		class Client : Printer
		{
			internal class Sent : Exception { internal string Ini; }
			/// <summary>
			/// This runs after the base fill and throws with the job text, unwinding out of the
			/// client's call before anything is sent.
			/// </summary>
			protected override void OnFillLoadingSettings(IniFile ini)
			{
				base.OnFillLoadingSettings(ini);
				throw new Sent { Ini = ini.ToString() };
			}
			internal static IniFile Run(Action<Client> call)
			{
				// A call that never reaches OnFillLoadingSettings falls through to the
				// InvalidOperationException.
				try { call(new Client()); }
				catch (Sent s)
				{
					var ini = IniFile.FromString(s.Ini);
					return TLHost.Job(ini.ToString());
				}
				throw new InvalidOperationException("nothing sent");
			}
		}

		[Fact]
		public void PagesCount()
		{
			string pdf = Pdf(TLHost.TempDir("pc"), "", "", "");
			var r = Client.Run(c => c.GetPagesCount(pdf, null, out _, false));
			// The -1 default makes a missing key fail the check instead of matching 0.
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			Assert.Equal(3, r.GetInt("Result", "PagesCount", -1));
		}

		[Fact]
		public void ColorBWPagesCount()
		{
			var r = Job("ColorBWPagesCount", Pdf(TLHost.TempDir("cbw"), Red, Grey, ""));
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			Assert.Equal(3, r.GetInt("Result", "PagesCount", -1));
			Assert.Equal(1, r.GetInt("Result", "ColorPagesCount", -1));
			// The pages are Red, Grey and empty. That gives 1 colour page, and the grey and empty
			// pages make 2 grey ones.
			Assert.Equal(2, r.GetInt("Result", "GrayPagesCount", -1));
		}

		/// <summary>A page with 1% dark pixels is not empty under the default threshold (0.5%), empty under the client's 2%.</summary>
		[Theory]
		[InlineData(0.5, "1")]
		[InlineData(2, "")]
		public void NotEmptyPages(decimal pixelThreshold, string expected)
		{
			string png = Png(TLHost.TempDir("nep"), "a.png", Color.White, 100, 100);
			using (var b = new Bitmap(png))
			using (var copy = new Bitmap(b))
			{
				using (var g = Graphics.FromImage(copy))
					g.FillRectangle(Brushes.Black, 0, 0, 10, 10);
				// GDI+ keeps the file open while a Bitmap loaded from it is alive. Disposing it
				// first lets the copy be saved over the same path.
				b.Dispose();
				copy.Save(png, ImageFormat.Png);
			}
			var r = Client.Run(c => { c.emptyPage_PixelThreshold = pixelThreshold; c.GetNotEmptyPages(png, null, "all", out _, out _, null); });
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			Assert.Equal(expected, r.GetString("Result", "NotEmptyPages"));
			Assert.Equal(1, r.GetInt("Result", "PagesCount", -1));
		}

		[Fact]
		public void PagesWithBarcodes()
		{
			string dir = TLHost.TempDir("bc"), path = Path.Combine(dir, "qr.png");
			var writer = new ZXing.BarcodeWriter { Format = ZXing.BarcodeFormat.QR_CODE, Options = { Width = 200, Height = 200 } };
			using (Bitmap b = writer.Write("hello-42"))
				b.Save(path, ImageFormat.Png);
			var r = Job("PagesWithBarcodes", path);
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			// The barcode is on page 1 of the image and is reported in section P_0.
			Assert.Equal(1, r.GetInt("P_0", "Page", -1));
			Assert.Equal("hello-42", r.GetString("P_0", "Data"));
		}

		[Fact]
		public void PageSizes()
		{
			var r = Job("PageSizes", Png(TLHost.TempDir("ps"), "a.png", Color.White, 40, 20));
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			Assert.Equal(1, r.GetInt("Result", "PagesCount", -1));
			Assert.Equal(0, r.GetInt("Result", "PageSize_0", -1));
			// Fields 1 and 2 carry the PNG's size of 40 x 20.
			Assert.Equal(40m, r.GetFloat("Result", "PageSize_0", 0, 1));
			Assert.Equal(20m, r.GetFloat("Result", "PageSize_0", 0, 2));
		}

		[Fact]
		public void PageColors()
		{
			// PageRange "2" selects only the red page, so one page is reported.
			var r = Job("PageColors", Pdf(TLHost.TempDir("pcol"), Grey, Red), "PageRange=\"2\"");
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			Assert.Equal(1, r.GetInt("Result", "PagesCount", -1));
			Assert.Equal(1, r.GetInt("Result", "PageColor_0", -1));
			Assert.True(r.GetBool("Result", "PageColor_0", false, 1));
		}

		[Fact]
		public void AttachmentsCount()
		{
			string eml = Path.Combine(TLHost.TempDir("att"), "a.eml");
			File.WriteAllText(eml, "Subject: s\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\nhi\r\n"
				+ "--b\r\nContent-Disposition: attachment; filename=\"one.txt\"\r\n\r\none\r\n--b\r\nContent-Disposition: attachment; filename=\"two.txt\"\r\n\r\nseven\r\n--b--\r\n");
			// The plain text part has no attachment disposition and is not counted. F_1 is
			// two.txt, the second attachment.
			var r = Job("AttachmentsCount", eml, "GetAttachmentsFileList=1");
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			Assert.Equal(2, r.GetInt("Result", "AttachmentsCount", -1));
			Assert.Equal("two.txt", r.GetString("F_1", "Path"));
			Assert.Equal("7", r.GetString("F_1", "Size"));
		}

		[Fact]
		public void GetFileMetadata()
		{
			var r = Job("GetFileMetadata", Pdf(TLHost.TempDir("md"), ""));
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			Assert.Equal(1, r.GetInt("Result", "Count", -1));
			Assert.Equal("Tiny", r.GetString("PDF", "Title"));
		}

		[Fact]
		public void GetFileBookmarkList()
		{
			var r = Job("GetFileBookmarkList", Pdf(TLHost.TempDir("bm"), "", ""));
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			Assert.Equal(1, r.GetInt("Result", "Count", -1));
			Assert.Equal("Chapter 1", r.GetString("Result", "Bookmark_0"));
		}

		/// <summary>By name, or with CheckBySign by the content: a PNG named .bmp.</summary>
		[Theory]
		[InlineData(false, FileType.Bmp)]
		[InlineData(true, FileType.Png)]
		public void GetFileType(bool bySign, FileType expected)
		{
			var r = Job("GetFileType", Png(TLHost.TempDir("ft"), "a.bmp", Color.Red), $"CheckBySign={(bySign ? 1 : 0)}");
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			Assert.Equal((int)expected, r.GetInt("Result", "FileType", -1));
		}

		[Fact]
		public void GetDocumentPreview()
		{
			string dir = TLHost.TempDir("prev"), pdf = Pdf(dir, Red, "");
			var r = Client.Run(c => c.GetDocumentPreview(pdf, null, Path.Combine(dir, "out"), out _, null));
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			string png = r.GetString("Result", "Filepath");
			Assert.Equal(Path.Combine(dir, "out", "Preview.png"), png);
			using (var b = new Bitmap(png))
			{
				Assert.InRange(b.Height, 1122, 1123);
				// PDF coordinates start at the bottom left, so the 0..200 square covers the point
				// 10 px up from the image's bottom edge.
				Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), b.GetPixel(10, b.Height - 10).ToArgb());	// the page's red box (Ghostscript)
			}
		}

		[Fact]
		public void GetConversionsForFormat()
		{
			var r = Client.Run(c => { c.outFormats = new System.Collections.Generic.List<FileType> { FileType.Tiff }; c.FillConversionsList(); });
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			var sources = new System.Collections.Generic.List<FileType>();
			// This reads F_0, F_1 and so on under SrcFormat_0 until FromIni returns null.
			// sources.Count gives the next index because it grows by one per entry.
			for (Tp_SourceFileFormatSettings f; (f = Tp_SourceFileFormatSettings.FromIni(r, "SrcFormat_0", $"F_{sources.Count}")) != null;)
				sources.Add(f.format);
			Assert.Contains(FileType.Png, sources);
			Assert.Contains(FileType.Pdf, sources);
		}

		[Fact]
		public void GetPrintFormats()
		{
			var r = Client.Run(c => c.FillPrintFormatsList());
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			Assert.Contains(HelperId.Can2, r.GetEnumList<HelperId>("Result", "F_Pdf"));
		}

		/// <summary>The engine the print settings pin for PDF (SetHelper_Pdf, "auto-select" off) reaches TL from the client's settings.</summary>
		[Theory]
		[InlineData("", true)]
		[InlineData("SetHelper_Pdf=\"Can2\",0\n", false)]
		public void GetResolvedPrintSettingsForFile(string setHelper, bool autoSelect)
		{
			string pdf = Pdf(TLHost.TempDir("rps"), "");
			var r = Client.Run(c =>
			{
				c.ps.Load(IniFile.FromString("[General]\nCanUseTaskLauncher=0\n[Query]\nCopies=1\n" + setHelper), "Query");
				c.GetResolvedPrintSettingsForFile(pdf, out _, out _);
			});
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			Assert.Equal((int)HelperId.Can2, r.GetInt("Result", "HelperId", -1));
			// The default is the opposite of the expected value, so a missing field fails the
			// check.
			Assert.Equal(autoSelect, r.GetBool("Result", "HelperId", !autoSelect, 1));
		}

		/// <summary>Job=A,B: A's output is B's input; only the last step writes to OutFolder; every file A writes goes on to B.</summary>
		[Fact]
		public void JobChain()
		{
			string dir = TLHost.TempDir("chain"), png = Png(dir, "a.png", Color.Red), outDir = Path.Combine(dir, "out");
			var r = TLHost.Job($"[Query]\nJob=\"A\",\"B\"\nFilepath=\"{png}\"\nOutFolder=\"{outDir}\"\n"
				+ $"[A]\nVerb=\"ConvertFile\"\nOutFormat={(int)FileType.Pdf}\n[B]\nVerb=\"ConvertFile\"\nOutFormat={(int)FileType.Tiff}\n");
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			Assert.Equal(1, r.GetInt("Result", "Files", -1));
			Assert.Equal(Path.Combine(outDir, "a.tif"), r.GetString("Result", "F_0"));
			// A's PDF is not left in OutFolder; only B's a.tif is there.
			Assert.Equal(new[] { "a.tif" }, Directory.GetFiles(outDir).Select(Path.GetFileName));

			// A splits a 2-page PDF into a TIFF a page: B converts both
			r = TLHost.Job($"[Query]\nJob=\"A\",\"B\"\nFilepath=\"{Pdf(dir, Red, Grey)}\"\nOutFolder=\"{outDir}\"\n"
				+ $"[A]\nVerb=\"ConvertFile\"\nOutFormat={(int)FileType.Tiff}\nMultipageType=1\n[B]\nVerb=\"ConvertFile\"\nOutFormat={(int)FileType.Pdf}\n");
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			// A's two TIFF pages become two PDFs from B.
			Assert.Equal(2, r.GetInt("Result", "Files", -1));
		}

		/// <summary>[Interface] RunCmd types a console command; the job, with no verb, answers Ok.</summary>
		[Fact]
		public void InterfaceRunsCommand()
		{
			var con = TLHost.Start();
			con.Text.Clear();
			var r = TLHost.Job("[Interface]\nRunCmd=\"help\"\n");
			Assert.Equal(0, r.GetInt("Result", "Retcode", -1));
			Assert.Contains("run <script path>", con.Text.ToString());
		}

		/// <summary>A job with no known verb: unsupported, unless a settings section was all it carried.</summary>
		[Theory]
		[InlineData("[Query]\nVerb=\"NoSuchVerb\"\n", RC.UnsupportedFeature)]
		[InlineData("[ConvertSettings]\nSetHelper_Png_Pdf=\"PdfSharp\"\n", RC.Ok)]
		public void NoKnownVerb(string ini, RC expected)
		{
			Assert.Equal((int)expected, TLHost.Job(ini).GetInt("Result", "Retcode", -1));
		}

		/// <summary>A source file that is not there fails each information verb.</summary>
		[Theory]
		[InlineData("PagesCount", "x.pdf")]
		[InlineData("AttachmentsCount", "x.eml")]
		[InlineData("GetFileMetadata", "x.pdf")]
		public void MissingSourceFile(string verb, string name)
		{
			var r = Job(verb, Path.Combine(TLHost.TempDir("miss2"), name));
			Assert.Equal((int)RC.FileNotFound, r.GetInt("Result", "Retcode", -1));
		}
	}
}
