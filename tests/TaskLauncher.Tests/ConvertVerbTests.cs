using System.Drawing;
using System.IO;
using System.IO.Compression;
using TaskProcessor.Communicator;
using Utils;
using Xunit;

namespace TaskLauncher.Tests
{
	public class ConvertVerbTests
	{
		internal static string Png(string dir, string name = "a.png")
		{
			var p = Path.Combine(dir, name);
			// One red pixel keeps the image from being a single flat colour.
			using (var b = new Bitmap(20, 10)) { b.SetPixel(1, 1, Color.Red); b.Save(p, System.Drawing.Imaging.ImageFormat.Png); }
			return p;
		}

		internal static IniFile Query(string verb, string src, string outDir, FileType to = FileType.Pdf)
		{
			var q = new IniFile();
			q.SetString("Query", "Verb", verb);
			q.SetString("Query", "Filepath", src);
			q.SetString("Query", "OutFolder", outDir);
			// OutFormat is written as the FileType number.
			q.SetInt("Query", "OutFormat", (int)to);
			return q;
		}

		internal static IniFile Run(IniFile q) => TLHost.Job(q.ToString());

		/// <summary>A PDF of as many pages as PNGs named, combined by the stand-in.</summary>
		internal static string Pdf(string dir, int pages = 1)
		{
			var q = Query("CombineFiles", null, dir);
			// The pages p0.png to p{pages-1}.png go in as F_0, F_1 and so on, numbered from 0 in
			// order.
			for (int i = 0; i < pages; i++)
				q.SetString("Query", "F_" + i, Png(dir, $"p{i}.png"));
			q.SetString("Query", "OutFileNameTemplate", "doc.pdf");
			return Run(q).GetString("Result", "OutFile");
		}

		[Fact]
		public void ConvertFile_PngToPdf()
		{
			var d = TLHost.TempDir("cnv1");
			var r = Run(Query("ConvertFile", Png(d), Path.Combine(d, "out")));
			Assert.Equal(0, r.GetInt("Result", "Retcode"));
			Assert.Equal(1, r.GetInt("Result", "Files"));
			Assert.True(File.Exists(Path.Combine(d, "out", "a.pdf")));
		}

		[Fact]
		public void CombineFiles_TwoPngsToOnePdf()
		{
			var d = TLHost.TempDir("comb");
			var q = Query("CombineFiles", null, d);
			q.SetString("Query", "F_0", Png(d, "a.png"));
			q.SetString("Query", "F_1", Png(d, "b.png"));
			var pdf = Run(q).GetString("Result", "OutFile");
			Assert.Equal(Path.Combine(d, "Combined.pdf"), pdf);	// the default name's macro
			Assert.True(File.Exists(pdf));
		}

		[Theory]
		[InlineData(1, "all", 2, "doc-1.tif")]		// split: a file per page
		[InlineData(2, "2", 1, "doc.tif")]			// page range
		[InlineData(3, "all", 1, "Combined.tif")]	// combine: no CombineFile given, its default name
		public void ConvertFile_MultipageModesAndRange(int multipage, string range, int files, string first)
		{
			var d = TLHost.TempDir("mp");
			// The source is a two-page PDF named doc.pdf, so the output names start with "doc"
			// unless the pages are combined.
			var q = Query("ConvertFile", Pdf(d, 2), Path.Combine(d, "out"), FileType.Tiff);
			q.SetInt("Query", "MultipageType", multipage);
			q.SetString("Query", "PageRange", range);
			var r = Run(q);
			Assert.Equal(0, r.GetInt("Result", "Retcode"));
			Assert.Equal(files, r.GetInt("Result", "Files"));
			Assert.Equal(first, Path.GetFileName(r.GetString("Result", "F_0")));
		}

		[Theory]
		[InlineData(0, "a (1).pdf")]	// a unique name
		[InlineData(1, "a.pdf")]		// overwrite
		[InlineData(2, null)]			// an error
		public void ConvertFile_ExistingFileModes(int mode, string name)
		{
			var d = TLHost.TempDir("efa");
			File.WriteAllText(Path.Combine(d, "a.pdf"), "old");
			// The output goes to d itself, where a.pdf already holds "old".
			var q = Query("ConvertFile", Png(d), d);
			q.SetInt("Query", "ExistingFileActions", mode);
			var r = Run(q);
			if (name == null) {	// each helper of the chain meets the file: an error, the file kept
				Assert.NotEqual(0, r.GetInt("Result", "Retcode"));
				Assert.Equal("old", File.ReadAllText(Path.Combine(d, "a.pdf")));
			} else
				Assert.Equal(Path.Combine(d, name), r.GetString("Result", "F_0"));
		}

		[Fact]
		public void ConvertFile_MacrosInOutName()
		{
			var d = TLHost.TempDir("macro");
			var q = Query("ConvertFile", Png(d), d, FileType.Jpeg);
			// For a.png converted to Jpeg, {*SrcFilename} gives "a" and {*DstFileExt} gives "jpg",
			// which makes a-x.jpg.
			q.SetString("Query", "OutFileNameTemplate", "{*SrcFilename}-x.{*DstFileExt}");
			Assert.Equal(Path.Combine(d, "a-x.jpg"), Run(q).GetString("Result", "F_0"));
		}

		[Fact]
		public void ConvertFile_WithTextWatermarkEditOper()
		{
			var d = TLHost.TempDir("edit");
			var q = Query("ConvertFile", Png(d), d);
			// Index 0 makes this the first edit operation of the job.
			new Tp_TextWatermark { template = "DRAFT" }.Set(q, EditOperationsHelper.MakeSectionName(0, ProcId.AddTextWatermark));
			Assert.True(File.Exists(Run(q).GetString("Result", "F_0")));
		}

		[Fact]
		public void ConvertFile_MissingSource()
		{
			var d = TLHost.TempDir("miss");
			// Only a non-zero Retcode is required here. InfoVerbTests expects RC.FileNotFound for
			// the information verbs.
			Assert.NotEqual(0, Run(Query("ConvertFile", Path.Combine(d, "none.png"), d)).GetInt("Result", "Retcode"));
		}

		[Fact]
		public void CollageFiles_TwoPngsToPdf()
		{
			var d = TLHost.TempDir("coll");
			var q = Query("CollageFiles", null, d);
			q.SetString("Query", "F_0", Png(d, "a.png"));
			q.SetString("Query", "F_1", Png(d, "b.png"));
			q.SetInt("Query", "BuildMode", 1);
			var r = Run(q);
			// With no OutFileNameTemplate the collage gets the default name Collaged.pdf, and it
			// is reported as F_0 rather than OutFile.
			Assert.Equal(Path.Combine(d, "Collaged.pdf"), r.GetString("Result", "F_0"));
		}

		[Fact]
		public void AddWatermark_TextOnPng()
		{
			var d = TLHost.TempDir("wm");
			var q = Query("AddWatermark", Png(d), Path.Combine(d, "out"));
			new Tp_TextWatermark { template = "DRAFT" }.Set(q, "Watermark_1");
			var r = Run(q);
			Assert.Equal(Path.Combine(d, "out", "a.png"), r.GetString("Result", "F_0"));
		}

		[Fact]
		public void ConvertExcelToIniFile_CsvRows()
		{
			var d = TLHost.TempDir("xl");
			var csv = Path.Combine(d, "list.csv");
			// The CSV has a header row and two data rows. Items counts only the data rows, and F_1
			// is the second of them.
			File.WriteAllText(csv, "Name,Size\nx.pdf,1\ny.pdf,2\n");
			var q = Query("ConvertExcelToIniFile", csv, d);
			q.SetString("Query", "OutIniFilepath", Path.Combine(d, "list.ini"));
			Assert.Equal(0, Run(q).GetInt("Result", "Retcode"));
			var ini = new IniFile();
			Assert.True(ini.LoadFromFile(Path.Combine(d, "list.ini")));
			Assert.Equal(2, ini.GetInt("General", "Items"));
			Assert.Equal("y.pdf", ini.GetString("F_1", "Name"));
		}

		[Fact]
		public void ConvertToCmyk_Ghostscript()
		{
			var d = TLHost.TempDir("cmyk");
			var q = Query("ConvertToCmyk", Pdf(d), d);
			q.SetBool("Query", "UseGhostScript", true);
			q.SetString("Query", "DstFilepath", Path.Combine(d, "cmyk.tif"));
			// A low resolution keeps the rasterised TIFF small. The output path comes from
			// DstFilepath, not from OutFolder.
			q.SetInt("Query", "RasterizationResolution", 20);
			Assert.Equal(0, Run(q).GetInt("Result", "Retcode"));
			Assert.True(new FileInfo(Path.Combine(d, "cmyk.tif")).Length > 0);
		}

		[Fact]
		public void AppendPDFToPDFViaAcrobat_AppendsToDst()
		{
			var d = TLHost.TempDir("app");
			var dst = Pdf(d, 1);
			var src = Path.Combine(d, "src.pdf");
			// src is a copy of the one-page dst, so appending leaves dst with 2 pages. A second
			// PagesCount job checks this.
			File.Copy(dst, src);
			var q = Query("AppendPDFToPDFViaAcrobat", src, null);
			q.SetString("Query", "DstFilepath", dst);
			Assert.Equal(0, Run(q).GetInt("Result", "Retcode"));
			Assert.Equal(2, Run(Query("PagesCount", dst, null)).GetInt("Result", "PagesCount"));
		}

		static string Zip(string path, params (string name, string data)[] items)
		{
			using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
				foreach (var (name, data) in items)
					using (var w = new StreamWriter(z.CreateEntry(name).Open())) w.Write(data);
			return path;
		}

		[Theory]
		[InlineData(true, "in.txt", "top.txt")]	// the inner zip opened too
		[InlineData(false, "inner.zip", "top.txt")]
		public void ExtractContent_ZipWithNestedZip(bool nested, string a, string b)
		{
			var d = TLHost.TempDir("ext");
			var inner = Zip(Path.Combine(d, "inner.zip"), ("in.txt", "x"));
			var outer = Zip(Path.Combine(d, "outer.zip"), ("top.txt", "y"), ("inner.zip", ""));
			// Zip writes only text entries, so the empty placeholder is swapped here for the real
			// bytes of inner.zip.
			using (var z = ZipFile.Open(outer, ZipArchiveMode.Update)) { z.GetEntry("inner.zip").Delete(); z.CreateEntryFromFile(inner, "inner.zip"); }
			var q = Query("ExtractContent", outer, Path.Combine(d, "out"));
			// With nesting on, in.txt from inner.zip is listed. With it off, inner.zip itself is
			// listed.
			q.SetBool("Query", "ExtractNestedArchives", nested);
			var r = Run(q);
			var names = new System.Collections.Generic.List<string>();
			for (int i = 0; i < r.GetInt("Result", "Files"); i++)
				names.Add(Path.GetFileName(r.GetString("Result", "F_" + i)));
			Assert.Contains(a, names);
			Assert.Contains(b, names);
		}

		[Fact]
		public void ExtractContent_7z()
		{
			var d = TLHost.TempDir("ext7z");
			File.WriteAllText(Path.Combine(d, "a.txt"), "x");
			// This needs a 7z executable on the PATH. WaitForExit makes sure in.7z is complete
			// before the job reads it.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("7z", "a in.7z a.txt") { WorkingDirectory = d, UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
			var r = Run(Query("ExtractContent", Path.Combine(d, "in.7z"), Path.Combine(d, "out")));
			Assert.Equal(1, r.GetInt("Result", "Files"));
			Assert.Equal("x", File.ReadAllText(r.GetString("Result", "F_0")));
		}

		static string EmlWithAttachment(string d)
		{
			var eml = Path.Combine(d, "m.eml");
			// Header lines end in CRLF, and an empty line ends the headers. The second part
			// between the --XX markers is the attachment, and --XX-- closes the message.
			File.WriteAllText(eml, "From: a@b.c\r\nSubject: s\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"XX\"\r\n\r\n--XX\r\nContent-Type: text/plain\r\n\r\nbody\r\n--XX\r\nContent-Type: text/plain; name=\"att.txt\"\r\nContent-Disposition: attachment; filename=\"att.txt\"\r\n\r\nhello\r\n--XX--\r\n");
			return eml;
		}

		static string MsgWithAttachment(string d)
		{
			var msg = Path.Combine(d, "m.msg");
			using (var root = OpenMcdf.RootStorage.Create(msg)) {
				// This builds an OpenMcdf compound file with one attachment storage. It holds a
				// data stream and a file name stream written as UTF-16 by Encoding.Unicode.
				var att = root.CreateStorage("__attach_version1.0_#00000000");
				using (var s = att.CreateStream("__substg1.0_37010102")) s.Write(new byte[] { 104, 105 }, 0, 2);
				var name = System.Text.Encoding.Unicode.GetBytes("att.txt");
				using (var s = att.CreateStream("__substg1.0_3707001F")) s.Write(name, 0, name.Length);
			}
			return msg;
		}

		static string PdfWithAttachment(string d)
		{
			// Object i+1 is objs[i]. The catalog names att.txt as object 4, whose /EF points at
			// stream object 5, and /Length 5 matches the five bytes of "hello".
			var objs = new[] { "<</Type/Catalog/Pages 2 0 R/Names<</EmbeddedFiles<</Names[(att.txt) 4 0 R]>>>>>>", "<</Type/Pages/Kids[3 0 R]/Count 1>>",
				"<</Type/Page/Parent 2 0 R/MediaBox[0 0 100 100]>>", "<</Type/Filespec/F(att.txt)/EF<</F 5 0 R>>>>", "<</Type/EmbeddedFile/Length 5>>stream\nhello\nendstream" };
			var sb = new System.Text.StringBuilder("%PDF-1.4\n");
			var offs = new int[objs.Length];
			// Each offset is taken before its object is appended. All the text is ASCII, so a
			// character count equals the byte offset in the saved file.
			for (int i = 0; i < objs.Length; i++) { offs[i] = sb.Length; sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
			int xref = sb.Length;
			// Entry 0 is the free-list head, followed by one entry per object numbered 1 to 5, so
			// Size is objs.Length + 1 = 6. Each entry line is 20 bytes: 10 digits, space, 5
			// digits, space, flag, space, newline.
			sb.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
			foreach (var o in offs) sb.Append($"{o:D10} 00000 n \n");
			sb.Append($"trailer\n<</Size {objs.Length + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
			var pdf = Path.Combine(d, "att.pdf");
			File.WriteAllText(pdf, sb.ToString());
			return pdf;
		}

		/// <summary>Attachments through the engine: the container and its attachment are listed.</summary>
		[Theory]
		[InlineData("eml")]
		[InlineData("msg")]
		[InlineData("pdf")]
		public void ExtractContent_Attachments(string kind)
		{
			var d = TLHost.TempDir("att" + kind);
			var src = kind == "eml" ? EmlWithAttachment(d) : kind == "msg" ? MsgWithAttachment(d) : PdfWithAttachment(d);
			var r = Run(Query("ExtractContent", src, Path.Combine(d, "out")));
			Assert.Equal(0, r.GetInt("Result", "Retcode"));
			// This only checks that att.txt appears somewhere in the result.
			Assert.Contains("att.txt", r.ToString());
		}

		/// <summary>After the call TaskLauncher appends the engine's log (TPLog.HelperLogPath) to its own and prints it.</summary>
		[Fact]
		public void ExtractContent_AppendsEngineLog()
		{
			var d = TLHost.TempDir("tplog");
			// The console is cleared so that the text checked below comes from this job alone.
			TLHost.Start().Text.Clear();
			var r = Run(Query("ExtractContent", EmlWithAttachment(d), Path.Combine(d, "out")));
			var text = TLHost.Start().Text.ToString();
			Assert.DoesNotContain("Append from", r + text);
			// The engine's line names out/m.eml in the output folder, not the source path.
			Assert.Contains("ExtractEmbeddedFiles " + Path.Combine(d, "out", "m.eml") + ": Ok", text);
		}

		[Theory]
		[InlineData(FileType.Pdf, "BEX_HELPER_ID_wasPdfRender")]
		[InlineData(FileType.Jpeg, "helperAW_TiffEditor")]
		public void ConvertFile_HelperChainChoice(FileType to, string helper)
		{
			var d = TLHost.TempDir("chain");
			TLHost.Start().Text.Clear();
			Run(Query("ConvertFile", Png(d), d, to));
			// The console line names the chosen helper and the format pair, such as Png -> Pdf.
			Assert.Contains($"ConvertFile ({helper}, Png -> {to})", TLHost.Start().Text.ToString());
		}

		[Theory]
		[InlineData("CsScript", RC.UnsupportedFeature)]
		[InlineData("Restart", RC.PluginRestartRequest)]
		public void FixedAnswerVerbs(string verb, RC rc)
		{
			// Neither verb is given a file or a folder. Each answers with its fixed Retcode.
			Assert.Equal((int)rc, TLHost.Job(Query(verb, null, null).ToString()).GetInt("Result", "Retcode"));
		}
	}
}
