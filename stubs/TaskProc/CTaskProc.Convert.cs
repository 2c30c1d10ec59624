// Stand-in for the document engine FCTaskProc (not part of this project): conversion, OCR, combining and collages.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Utils;
using static FCTaskProc.ITaskProc;

namespace FCTaskProc
{
	// A page keeps what a plain reading knows of it: PDF pages are copied, raster frames redrawn, other pages stay blank.
	public partial class CTaskProc
	{
		class Page { public string file; public EFileType type; public int index; public double w = 8.27, h = 11.69, dpi = 72; }	// size in inches

		public RC ConvertFile(ref Convert_DataExchange de) => Logged(de, Convert(de, de.SaveSettings, de.EditOperationsList, EProcID.procConvertFile, de.SaveSettings?.sPageRange));

		/// <summary>No OCR engine here: the pages are written as for a conversion.</summary>
		public RC OCRFile(ref OCR_DataExchange de) => Logged(de, Convert(de, de.SaveSettings, null, EProcID.procOCRFile, de.sPageRange));

		static EFileType TargetType(CSaveSettings ss, EFileType src)
		{
			switch (ss)
			{
				case CPDFSaveSettings _: return EFileType.ftPdf;
				case CTIFFSaveSettings _: return EFileType.ftTiff;
				case CPNGSaveSettings _: return EFileType.ftPng;
				case CJPEGSaveSettings _: return EFileType.ftJpeg;
				case CBMPSaveSettings _: return EFileType.ftBmp;
				case CGIFSaveSettings _: return EFileType.ftGif;
				case CTEXTSaveSettings _: return EFileType.ftTxt;
				case CDOCXSaveSettings _: return EFileType.ftDocx;
				case CXLSXSaveSettings _: return EFileType.ftXlsx;
				case CRTFSaveSettings _: return EFileType.ftRtf;
				case CXPSSaveSettings _: return EFileType.ftXps;
				case CCSVSaveSettings _: return EFileType.ftCsv;
				case CXMLSaveSettings _: return EFileType.ftXml;
				case CPPTXSaveSettings _: return EFileType.ftPptx;
				case CMSGSaveSettings _: return EFileType.ftMsg;
				default: return src;	// plain save settings: a copy
			}
		}

		RC Convert(CDataExchange de, CSaveSettings ss, List<CPerPageAction> ops, EProcID pid, string range)
		{
			if (ss == null || string.IsNullOrEmpty(de.sFile))
				return RC.InvalidParameter;
			if (!File.Exists(de.sFile))
				return RC.FileNotFound;
			EFileType src = TypeOf(de.sFile), dst = TargetType(ss, src);
			RC rc = CheckHelper(de.helperID, pid, src, dst);
			if (rc != RC.Ok)
				return rc;
			if (!Progress(CDataCallback.EProcStage.PS_Begin, pid))
				return RC.UserAbort;
			var mp = ss as CMultipageSaveSettings;
			EMultipageMode mode = mp?.nMultipageMode ?? EMultipageMode.EMM_SAME_FILE;
			bool wholeCopy = src == dst && (range ?? "all") == "all" && (ops == null || ops.Count == 0) && mode == EMultipageMode.EMM_SAME_FILE;
			try
			{
				if (wholeCopy)
				{
					string path = Free(OutName(de, ss.sOutFolder, dst), ss.nOverwriteExistingFile);
					if (path == null)
						return RC.FileAlreadyExists;
					File.Copy(de.sFile, path);
					de.saOutFilesList.Add(FileData(path, de.sFile, de.mw));
					return RC.Ok;
				}
				if ((rc = ReadPages(de.sFile, src, de.saPassword, out List<Page> all)) != RC.Ok)
					return rc;
				List<Page> pages = PageIndexes(range, all.Count).Select(i => all[i]).ToList();
				if (pages.Count == 0)
					return RC.NoPagesInRange;
				foreach (var ins in (ops ?? new List<CPerPageAction>()).OfType<CInsertBlankPages>())
					foreach (var kv in (ins.pagesToInsert ?? new Dictionary<string, List<CPageSizeToInsert>>()).OrderByDescending(x => int.Parse(x.Key)))
						pages.InsertRange(Math.Min(int.Parse(kv.Key), pages.Count), kv.Value.Select(p => p.bUseExistingPageSize && p.nExistingPageIndex < all.Count
							? new Page { w = all[p.nExistingPageIndex].w, h = all[p.nExistingPageIndex].h }
							: new Page { w = (double)(p.size?.width ?? 8.27m), h = (double)(p.size?.height ?? 11.69m) }));
				// the groups of pages that go to one file each
				bool singlePageFormat = dst == EFileType.ftPng || dst == EFileType.ftJpeg || dst == EFileType.ftBmp || dst == EFileType.ftGif;
				int step = mode == EMultipageMode.EMM_ONE_NEW_FILE_BY_PAGE ? Math.Max(1, mp.splitStep) : singlePageFormat ? 1 : pages.Count;
				var groups = Enumerable.Range(0, (pages.Count + step - 1) / step).Select(g => pages.Skip(g * step).Take(step).ToList()).ToList();
				string text = TextOf(de.sFile, src);
				for (int g = 0; g < groups.Count; g++)
				{
					var group = groups[g];
					string path = OutName(de, ss.sOutFolder, dst, g + 1, groups.Count);
					if (mode == EMultipageMode.EMM_COMBINE_TO_ONE_FILE && (dst == EFileType.ftPdf || dst == EFileType.ftTiff) && File.Exists(path))
					{	// add the pages to the file the caller names
						if ((rc = ReadPages(path, dst, de.saPassword, out List<Page> old)) != RC.Ok)
							return rc;
						string tmp = path + ".tmp";
						File.Copy(path, tmp, true);
						old.ForEach(p => p.file = tmp);
						int at = mp.insertTo < 0 || mp.insertTo > old.Count ? old.Count : mp.insertTo;
						group = old.Take(at).Concat(group).Concat(old.Skip(at)).ToList();
						File.Delete(path);
						try { rc = WritePages(path, dst, group, text, (ss as CRasterSaveSettings)?.nResolution ?? 150, de.saPassword); }
						finally { File.Delete(tmp); }
					}
					else if ((path = Free(path, ss.nOverwriteExistingFile)) == null)
						return RC.FileAlreadyExists;
					else
						rc = WritePages(path, dst, group, text, (ss as CRasterSaveSettings)?.nResolution ?? 150, de.saPassword);
					if (rc != RC.Ok)
						return rc;
					de.saOutFilesList.Add(FileData(path, de.sFile, de.mw));
					if (!Progress(CDataCallback.EProcStage.PS_GrainInProcess, pid, g + 1, groups.Count))
						return RC.UserAbort;
				}
				return RC.Ok;
			}
			catch (Exception ex)
			{
				de.lastError = ex.Message;
				return RC.FileConvertingFailed;
			}
			finally
			{
				Progress(CDataCallback.EProcStage.PS_Finish, pid);
			}
		}

		public RC CombineFilesList(ref Combine_DataExchange de) => Logged(de, Combine(de));

		RC Combine(Combine_DataExchange de)
		{
			var files = de.saFilesList.Select(x => x.filepath).ToList();
			EFileType dst = TargetType(de.SaveSettings, EFileType.ftPdf);
			if (files.Count == 0)
				return RC.FileListIsEmpty;
			return Join(de, files, dst, EProcID.procCombineFileList, (path, pages) => WritePages(path, dst, pages, "", 150, de.saPassword));
		}

		/// <summary>The inputs' first pages laid out in a grid on one sheet.</summary>
		public RC CollageFilesList(ref Collage_DataExchange de) => Logged(de, Collage(de));

		RC Collage(Collage_DataExchange de)
		{
			var files = de.jobIniFile?.GetStringEntriesList("Collage", "F_");
			if (files == null || files.Count == 0)
				files = (de.saFilesList ?? new string[0]).ToList();
			if (files.Count == 0)
				return RC.FileListIsEmpty;
			// the helper makes its own format (TL passes TIFF save settings to both)
			EFileType dst = de.helperID == EHelperID.Collage_FreeImage ? EFileType.ftPdf : TargetType(de.SaveSettings, EFileType.ftTiff);
			return Join(de, files, dst, EProcID.CollagePages, (path, pages) =>
			{
				pages = pages.GroupBy(p => p.file).Select(x => x.First()).ToList();
				int cols = (int)Math.Ceiling(Math.Sqrt(pages.Count)), rows = (pages.Count + cols - 1) / cols, cw = 600, ch = 800;
				using (var sheet = new Bitmap(cols * cw, rows * ch))
				using (var gr = Graphics.FromImage(sheet))
				{
					gr.Clear(Color.White);
					for (int i = 0; i < pages.Count; i++)
						using (Bitmap b = Render(pages[i], 100))
						{
							double k = Math.Min((double)cw / b.Width, (double)ch / b.Height);
							gr.DrawImage(b, i % cols * cw, i / cols * ch, (int)(b.Width * k), (int)(b.Height * k));
						}
					string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
					sheet.Save(tmp, ImageFormat.Png);
					try { return WritePages(path, dst, new List<Page> { new Page { file = tmp, type = EFileType.ftPng, w = cols * 6, h = rows * 8 } }, "", 100, null); }
					finally { File.Delete(tmp); }
				}
			});
		}

		RC Join(CDataExchange de, List<string> files, EFileType dst, EProcID pid, Func<string, List<Page>, RC> write)
		{
			var pages = new List<Page>();
			foreach (string f in files)
			{
				List<Page> p = null;
				RC rc = CheckHelper(de.helperID, pid, TypeOf(f), dst);
				if (rc == RC.Ok)
					rc = ReadPages(f, TypeOf(f), de.saPassword, out p);
				if (rc != RC.Ok)
					return rc;
				pages.AddRange(p);
			}
			CSaveSettings ss = de is Combine_DataExchange c ? c.SaveSettings : ((Collage_DataExchange)de).SaveSettings;
			if (de.mw.srcFilepath == null)
				de.mw.srcFilepath = files[0];
			try
			{
				string path = Free(OutName(de, ss?.sOutFolder, dst), ss?.nOverwriteExistingFile ?? ExistingFileActions.EFA_MakeUniqueName);
				if (path == null)
					return RC.FileAlreadyExists;
				RC rc = write(path, pages);
				if (rc == RC.Ok)
					de.saOutFilesList.Add(FileData(path, files[0], de.mw));
				return rc;
			}
			catch (Exception ex)
			{
				de.lastError = ex.Message;
				return RC.FileSavingFailed;
			}
		}

		#region reading
		static PdfDocument OpenPdf(string path, IEnumerable<string> passwords, PdfDocumentOpenMode mode = PdfDocumentOpenMode.Import)
		{
			foreach (string pw in new[] { "" }.Concat(passwords ?? new string[0]))
				try { return PdfReader.Open(path, pw, mode); }
				catch (Exception) { }
			return null;
		}

		static Image OpenImage(string path) => Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));

		/// <summary>The pages of a file: a PDF's page objects, an image's frames, the page count a DOCX notes, else one page.</summary>
		static RC ReadPages(string path, EFileType type, IEnumerable<string> passwords, out List<Page> pages)
		{
			pages = new List<Page>();
			if (!File.Exists(path))
				return RC.FileNotFound;
			try
			{
				switch (type)
				{
					case EFileType.ftPdf:
						using (PdfDocument doc = OpenPdf(path, passwords))
						{
							if (doc == null)
								return RC.BadDocumentFile;
							for (int i = 0; i < doc.PageCount; i++)
								pages.Add(new Page { file = path, type = type, index = i, w = doc.Pages[i].Width.Point / 72, h = doc.Pages[i].Height.Point / 72 });
						}
						break;
					case EFileType.ftTiff: case EFileType.ftPng: case EFileType.ftJpeg: case EFileType.ftBmp: case EFileType.ftGif:
						using (Image img = OpenImage(path))
						{
							int n = type == EFileType.ftTiff ? img.GetFrameCount(FrameDimension.Page) : 1;
							for (int i = 0; i < n; i++)
							{
								if (n > 1)
									img.SelectActiveFrame(FrameDimension.Page, i);
								pages.Add(new Page { file = path, type = type, index = i, w = img.Width / Dpi(img.HorizontalResolution), h = img.Height / Dpi(img.VerticalResolution), dpi = Dpi(img.HorizontalResolution) });
							}
						}
						break;
					default:
						if ((int)type < 0)
							return RC.UnknownFileFormat;
						int count = 1;
						if (type == EFileType.ftDocx || type == EFileType.ftXps)
							using (ZipArchive zip = ZipFile.OpenRead(path))
								count = type == EFileType.ftXps ? Math.Max(1, zip.Entries.Count(e => e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase)))
									: int.TryParse(ZipText(zip, "docProps/app.xml") is string app ? Regex.Match(app, @"<Pages>(\d+)</Pages>").Groups[1].Value : "", out int n) ? n : 1;
						for (int i = 0; i < count; i++)
							pages.Add(new Page { file = path, type = type, index = i });
						break;
				}
				return RC.Ok;
			}
			catch (Exception)
			{
				return RC.BadDocumentFile;
			}
		}

		static double Dpi(float r) => r > 1 ? r : 96;

		static string ZipText(ZipArchive zip, string name)
		{
			ZipArchiveEntry e = zip.GetEntry(name);
			if (e == null)
				return null;
			using (var r = new StreamReader(e.Open()))
				return r.ReadToEnd();
		}

		/// <summary>The text a plain reading finds: text files as they are, the paragraphs of a DOCX, the words of an HTML page, the cells of an XLSX.</summary>
		static string TextOf(string path, EFileType type)
		{
			try
			{
				switch (type)
				{
					case EFileType.ftTxt: case EFileType.ftCsv: case EFileType.ftXml:
						return File.ReadAllText(path);
					case EFileType.ftHtml:
						return WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(File.ReadAllText(path), @"<(script|style)[\s\S]*?</\1>|<[^>]*>", " ", RegexOptions.IgnoreCase), @"[ \t]+", " ")).Trim();
					case EFileType.ftDocx:
						using (ZipArchive zip = ZipFile.OpenRead(path))
						{
							XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
							return string.Join("\n", XDocument.Parse(ZipText(zip, "word/document.xml")).Descendants(w + "p").Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value))));
						}
					case EFileType.ftXlsx:
						return string.Join("\n", ReadSheet(path).Select(r => string.Join(";", r)));
				}
			}
			catch (Exception) { }
			return "";
		}

		/// <summary>The rows of the first worksheet of an XLSX (or of a CSV).</summary>
		static List<List<string>> ReadSheet(string path)
		{
			if (TypeOf(path) == EFileType.ftCsv)
				return File.ReadAllLines(path).Select(l => l.Split(';', ',').Select(c => c.Trim('"')).ToList()).ToList();
			XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
			using (ZipArchive zip = ZipFile.OpenRead(path))
			{
				string ss = ZipText(zip, "xl/sharedStrings.xml");
				var shared = ss == null ? new List<string>() : XDocument.Parse(ss).Root.Elements(x + "si").Select(si => string.Concat(si.Descendants(x + "t").Select(t => t.Value))).ToList();
				var rows = new List<List<string>>();
				foreach (XElement row in XDocument.Parse(ZipText(zip, "xl/worksheets/sheet1.xml")).Descendants(x + "row"))
				{
					var cells = new List<string>();
					foreach (XElement c in row.Elements(x + "c"))
					{
						int col = Regex.Match((string)c.Attribute("r") ?? "", "^[A-Z]+").Value.Aggregate(0, (a, ch) => a * 26 + ch - 'A' + 1) - 1;
						while (col > cells.Count)
							cells.Add("");
						string v = (string)c.Element(x + "v") ?? string.Concat(c.Descendants(x + "t").Select(t => t.Value));
						cells.Add((string)c.Attribute("t") == "s" && int.TryParse(v, out int si) && si < shared.Count ? shared[si] : v);
					}
					rows.Add(cells);
				}
				return rows;
			}
		}
		#endregion

		#region writing
		static readonly Lazy<string> gsExe = new Lazy<string>(GhostScriptHelper.GetGhostScriptExePath);

		/// <summary>A PDF page rendered by Ghostscript at dpi; null for other pages, or where Ghostscript is not installed or can't open the file.</summary>
		static Bitmap Ghostscript(Page p, int dpi)
		{
			if (p.type != EFileType.ftPdf || p.file == null || gsExe.Value == null)
				return null;
			string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
			try
			{
				var psi = new ProcessStartInfo(gsExe.Value, $"-q -dNOPAUSE -dBATCH -dSAFER -sDEVICE=png16m -r{dpi} -dFirstPage={p.index + 1} -dLastPage={p.index + 1} \"-sOutputFile={png}\" \"{p.file}\"")
					{ UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
				using (Process gs = Process.Start(psi))
				{
					gs.StandardError.ReadToEnd();
					gs.WaitForExit();
					if (gs.ExitCode != 0 || !File.Exists(png))
						return null;
				}
				using (Image img = OpenImage(png))
				{
					var b = new Bitmap(img);
					b.SetResolution(dpi, dpi);
					return b;
				}
			}
			catch (Exception)
			{
				return null;
			}
			finally
			{
				File.Delete(png);
			}
		}

		/// <summary>The page drawn as a bitmap: an image frame as it is, a PDF page as Ghostscript renders it, else (no Ghostscript, or it
		/// can't open the file) a PDF page that draws one image as that image, any other page white.</summary>
		static Bitmap Render(Page p, int dpi)
		{
			if (p.file != null && (p.type == EFileType.ftTiff || p.type == EFileType.ftPng || p.type == EFileType.ftJpeg || p.type == EFileType.ftBmp || p.type == EFileType.ftGif))
				using (Image img = OpenImage(p.file))
				{
					if (p.index > 0)
						img.SelectActiveFrame(FrameDimension.Page, p.index);
					return new Bitmap(img);
				}
			if (Ghostscript(p, dpi) is Bitmap rendered)
				return rendered;
			var b = new Bitmap(Math.Max(1, Math.Min(10000, (int)(p.w * dpi))), Math.Max(1, Math.Min(10000, (int)(p.h * dpi))));
			b.SetResolution(dpi, dpi);
			using (var g = Graphics.FromImage(b))
			{
				g.Clear(Color.White);
				if (p.type == EFileType.ftPdf && p.file != null)
					OnPdfPage(p, (s, images) => { if (images.Count == 1 && images[0].img != null) g.DrawImage(images[0].img, 0, 0, b.Width, b.Height); return 0; });
			}
			return b;
		}

		static RC WritePages(string path, EFileType dst, List<Page> pages, string text, int dpi, IEnumerable<string> passwords)
		{
			switch (dst)
			{
				case EFileType.ftPdf:
					var opened = new Dictionary<string, PdfDocument>();
					try
					{
						using (var doc = new PdfDocument())
						{
							foreach (Page p in pages)
							{
								if (p.type == EFileType.ftPdf && p.file != null)
								{
									if (!opened.TryGetValue(p.file, out PdfDocument src))
										opened[p.file] = src = OpenPdf(p.file, passwords);
									doc.AddPage(src.Pages[p.index]);
									continue;
								}
								PdfPage page = doc.AddPage();
								page.Width = XUnit.FromInch(p.w);
								page.Height = XUnit.FromInch(p.h);
								if (p.file != null && p.type != EFileType.ftPdf && Raster.Contains(p.type))
									using (Bitmap b = Render(p, dpi))
									using (var ms = new MemoryStream())
									{
										b.Save(ms, ImageFormat.Jpeg);
										ms.Position = 0;
										using (XGraphics g = XGraphics.FromPdfPage(page))
										using (XImage img = XImage.FromStream(ms))
											g.DrawImage(img, 0, 0, page.Width.Point, page.Height.Point);
									}
							}
							doc.Save(path);
						}
					}
					finally
					{
						foreach (var d in opened.Values)
							d?.Dispose();
					}
					return RC.Ok;
				case EFileType.ftTiff: case EFileType.ftPng: case EFileType.ftJpeg: case EFileType.ftBmp: case EFileType.ftGif:
					var bitmaps = pages.Select(p => Render(p, dpi)).ToList();
					try
					{
						if (dst == EFileType.ftTiff)
							WriteTiff(path, bitmaps, dpi);
						else
							bitmaps[0].Save(path, dst == EFileType.ftPng ? ImageFormat.Png : dst == EFileType.ftJpeg ? ImageFormat.Jpeg : dst == EFileType.ftBmp ? ImageFormat.Bmp : ImageFormat.Gif);
					}
					finally
					{
						bitmaps.ForEach(b => b.Dispose());
					}
					return RC.Ok;
				case EFileType.ftTxt: case EFileType.ftCsv:
					File.WriteAllText(path, text, Encoding.UTF8);
					return RC.Ok;
				case EFileType.ftHtml:
					File.WriteAllText(path, "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"></head><body><pre>" + WebUtility.HtmlEncode(text) + "</pre></body></html>\n", Encoding.UTF8);
					return RC.Ok;
				case EFileType.ftRtf:
					File.WriteAllText(path, @"{\rtf1\ansi " + Regex.Replace(text, @"[\\{}]", @"\$0").Replace("\n", "\\par\n") + "}", Encoding.ASCII);
					return RC.Ok;
				case EFileType.ftDocx:
					WriteOpenXml(path, "word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml",
						"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument",
						"<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
						string.Concat(text.Split('\n').Select(l => $"<w:p><w:r><w:t xml:space=\"preserve\">{Xml(l)}</w:t></w:r></w:p>")) + "</w:body></w:document>");
					return RC.Ok;
				case EFileType.ftXlsx:
					WriteOpenXml(path, "xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml",
						"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument",
						"<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
						("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>"),
						("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" +
							string.Concat(text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => "<row>" + string.Concat(l.Split(';').Select(c => $"<c t=\"inlineStr\"><is><t>{Xml(c)}</t></is></c>")) + "</row>")) +
							"</sheetData></worksheet>"));
					return RC.Ok;
				case EFileType.ftXps:
					WriteXps(path, pages);
					return RC.Ok;
				case EFileType.ftPs: case EFileType.ftPrn:
					File.WriteAllText(path, $"%!PS-Adobe-3.0\n%%Pages: {pages.Count}\n%%EndComments\n" + string.Concat(pages.Select((p, i) =>
						FormattableString.Invariant($"%%Page: {i + 1} {i + 1}\n<< /PageSize [{p.w * 72:0.##} {p.h * 72:0.##}] >> setpagedevice\nshowpage\n"))) + "%%EOF\n", Encoding.ASCII);
					return RC.Ok;
				default:
					return RC.FileFormatNotSupported;
			}
		}

		/// <summary>An XPS package of blank fixed pages of the pages' sizes.</summary>
		static void WriteXps(string path, List<Page> pages)
		{
			const string ns = "http://schemas.microsoft.com/xps/2005/06";
			using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
			{
				void Add(string name, string xml)
				{
					using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
						w.Write(xml);
				}
				Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
					"<Default Extension=\"fdseq\" ContentType=\"application/vnd.ms-package.xps-fixeddocumentsequence+xml\"/><Default Extension=\"fdoc\" ContentType=\"application/vnd.ms-package.xps-fixeddocument+xml\"/>" +
					"<Default Extension=\"fpage\" ContentType=\"application/vnd.ms-package.xps-fixedpage+xml\"/></Types>");
				Add("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"R0\" Type=\"http://schemas.microsoft.com/xps/2005/06/fixedrepresentation\" Target=\"/FixedDocSeq.fdseq\"/></Relationships>");
				Add("FixedDocSeq.fdseq", $"<FixedDocumentSequence xmlns=\"{ns}\"><DocumentReference Source=\"/Documents/1/FixedDoc.fdoc\"/></FixedDocumentSequence>");
				Add("Documents/1/FixedDoc.fdoc", $"<FixedDocument xmlns=\"{ns}\">" + string.Concat(pages.Select((p, i) => $"<PageContent Source=\"Pages/{i + 1}.fpage\"/>")) + "</FixedDocument>");
				for (int i = 0; i < pages.Count; i++)
					Add($"Documents/1/Pages/{i + 1}.fpage", FormattableString.Invariant($"<FixedPage xmlns=\"{ns}\" Width=\"{pages[i].w * 96:0.##}\" Height=\"{pages[i].h * 96:0.##}\" xml:lang=\"en-US\"/>"));
			}
		}

		/// <summary>A multipage TIFF: one IFD per page, 8-bit RGB, PackBits rows (GDI+ on Mono cannot add frames).</summary>
		static void WriteTiff(string path, List<Bitmap> pages, int dpi)
		{
			using (var w = new BinaryWriter(File.Create(path)))
			{
				w.Write(new byte[] { (byte)'I', (byte)'I', 42, 0 });
				long nextIfdAt = w.BaseStream.Position;
				w.Write(0);
				foreach (Bitmap b in pages)
				{
					long dataAt = w.BaseStream.Position;
					byte[] bgr = Bgr(b, out int stride);
					for (int y = 0; y < b.Height; y++)
					{
						var row = new byte[b.Width * 3];
						for (int x = 0; x < b.Width; x++)
						{
							row[x * 3] = bgr[y * stride + x * 3 + 2]; row[x * 3 + 1] = bgr[y * stride + x * 3 + 1]; row[x * 3 + 2] = bgr[y * stride + x * 3];
						}
						for (int i = 0; i < row.Length;)
						{	// PackBits: a run of up to 128 equal bytes, else up to 128 literal bytes
							int run = 1;
							while (i + run < row.Length && run < 128 && row[i + run] == row[i])
								run++;
							if (run > 1)
							{
								w.Write((sbyte)(1 - run)); w.Write(row[i]); i += run;
								continue;
							}
							int lit = 1;
							while (i + lit < row.Length && lit < 128 && (i + lit + 1 >= row.Length || row[i + lit] != row[i + lit + 1]))
								lit++;
							w.Write((sbyte)(lit - 1)); w.Write(row, i, lit); i += lit;
						}
					}
					long dataLen = w.BaseStream.Position - dataAt, extraAt = w.BaseStream.Position;
					w.Write((short)8); w.Write((short)8); w.Write((short)8); w.Write(dpi); w.Write(1);	// BitsPerSample values, resolution rational
					if (w.BaseStream.Position % 2 != 0)
						w.Write((byte)0);
					long ifdAt = w.BaseStream.Position;
					w.BaseStream.Position = nextIfdAt; w.Write((int)ifdAt); w.BaseStream.Position = ifdAt;
					var tags = new (short tag, short type, int count, int value)[] {
						(256, 4, 1, b.Width), (257, 4, 1, b.Height), (258, 3, 3, (int)extraAt), (259, 3, 1, 32773), (262, 3, 1, 2), (273, 4, 1, (int)dataAt),
						(277, 3, 1, 3), (278, 4, 1, b.Height), (279, 4, 1, (int)dataLen), (282, 5, 1, (int)extraAt + 6), (283, 5, 1, (int)extraAt + 6), (296, 3, 1, 2) };
					w.Write((short)tags.Length);
					foreach (var t in tags)
					{
						w.Write(t.tag); w.Write(t.type); w.Write(t.count);
						if (t.type == 3 && t.count == 1) { w.Write((short)t.value); w.Write((short)0); } else w.Write(t.value);
					}
					nextIfdAt = w.BaseStream.Position;
					w.Write(0);
				}
			}
		}

		/// <summary>The pixels as 24-bit BGR rows.</summary>
		static byte[] Bgr(Bitmap b, out int stride)
		{
			BitmapData d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
			try
			{
				stride = d.Stride;
				var buf = new byte[d.Stride * b.Height];
				System.Runtime.InteropServices.Marshal.Copy(d.Scan0, buf, 0, buf.Length);
				return buf;
			}
			finally
			{
				b.UnlockBits(d);
			}
		}

		static string Xml(string s) => System.Security.SecurityElement.Escape(s.TrimEnd('\r'));

		/// <summary>The smallest OPC package: content types, the package relation to the main part, the main part and its own parts.</summary>
		static void WriteOpenXml(string path, string main, string mainType, string relType, string mainXml, params (string name, string xml)[] parts)
		{
			using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
			{
				void Add(string name, string xml)
				{
					using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
						w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml);
				}
				Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
					$"<Override PartName=\"/{main}\" ContentType=\"{mainType}\"/>" +
					string.Concat(parts.Where(p => p.name.Contains("worksheets")).Select(p => $"<Override PartName=\"/{p.name}\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) + "</Types>");
				Add("_rels/.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{relType}\" Target=\"{main}\"/></Relationships>");
				Add(main, mainXml);
				foreach (var p in parts)
					Add(p.name, p.xml);
			}
		}
		#endregion
	}
}
