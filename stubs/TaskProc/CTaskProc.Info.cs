// Stand-in for the document engine FCTaskProc (not part of this project): what a plain reading of a file tells, its attachments, file lists.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using Utils;
using static FCTaskProc.ITaskProc;

namespace FCTaskProc
{
	public partial class CTaskProc
	{
		public RC GetFileInfo(ref GetInfo_DataExchange de) => GetDocInfo(ref de);

		public RC GetDocInfo(ref GetInfo_DataExchange de) => Logged(de, DocInfo(de));

		RC DocInfo(GetInfo_DataExchange de)
		{
			if (string.IsNullOrEmpty(de.sFile))
				return RC.InvalidParameter;
			if (!File.Exists(de.sFile))
				return RC.FileNotFound;
			EFileType type = TypeOf(de.sFile);
			RC rc = CheckHelper(de.helperID, EProcID.procGetDocInfo, type);
			if (rc != RC.Ok)
				return rc;
			switch (de.nMode)
			{
				case EGetInfoMode.GetFileTypeByFilenameExtension:
				case EGetInfoMode.GetFileTypeFromDocContent:
					de.nFileType = TypeOf(de.sFile, de.nMode == EGetInfoMode.GetFileTypeFromDocContent);
					return RC.Ok;
				case EGetInfoMode.GetAttachmentsCount:
					de.saEmbeddedFilesList = Attachments(de.sFile, type, de.saPassword).Select(a => new CFileData { m_sFileName = a.name, m_nFileSize = a.data.Length, m_nLastModifiedTime = a.time }).ToList();
					return RC.Ok;
				case EGetInfoMode.GetFileMetadata:
				case EGetInfoMode.gimGetMetadataList_Complex:
					de.metadataList = Metadata(de.sFile, type, de.saPassword);
					return RC.Ok;
				case EGetInfoMode.GetFileBookmarkList:
					if (type != EFileType.ftPdf)
						return RC.FileFormatNotSupported;
					using (PdfDocument doc = OpenPdf(de.sFile, de.saPassword))
					{
						if (doc == null)
							return RC.BadDocumentFile;
						de.bookmarkList = new List<string>();
						void Walk(PdfOutlineCollection ol) { foreach (PdfOutline o in ol) { de.bookmarkList.Add(o.Title); Walk(o.Outlines); } }
						Walk(doc.Outlines);
					}
					return RC.Ok;
				case EGetInfoMode.EImpReturn_AsPageRange:
					return RC.UnsupportedFeature;
			}
			// the modes that look at pages
			if ((rc = ReadPages(de.sFile, type, de.saPassword, out List<Page> all)) != RC.Ok)
				return rc;
			List<Page> pages = PageIndexes(de.sPageRange, all.Count).Select(i => all[i]).ToList();
			de.nPages = pages.Count;
			switch (de.nMode)
			{
				case EGetInfoMode.GetPageSizes:
					de.pageSizesList = pages.Select(p => Tuple.Create(p.index + 1, de.getPageSizeUnits == EUnitMeasure.Pixel
						? new SizeF((float)Math.Round(p.w * p.dpi), (float)Math.Round(p.h * p.dpi)) : new SizeF((float)p.w, (float)p.h))).ToList();
					break;
				case EGetInfoMode.GetPageColors:
				case EGetInfoMode.GetPagesCountByColorType:
					de.colorInfoPageList = pages.Select(p => Tuple.Create(p.index + 1, IsColor(p, de.minColorChannelsDifferencePercentThreshold, de.minColorPixelsQtyPercentThreshold))).ToList();
					de.nColorPages = de.colorInfoPageList.Count(x => x.Item2);
					de.nGrayPages = de.nPages - de.nColorPages;
					break;
				case EGetInfoMode.GetEmptyPages:
					de.sNotEmptyPages = CompactRange(pages.Where(p => !IsEmpty(p, de.minColorChannelsDifferencePercentThreshold, de.minEmptyPagePixelsQtyPercentThreshold)).Select(p => p.index + 1).ToList());
					de.nPages = all.Count;
					break;
				case EGetInfoMode.GetPagesWithBarcodes:
					de.saPagesWithBarcodes = new List<Tuple<int, List<string>>>();
					foreach (Page p in pages.Where(p => Raster.Contains(p.type) || p.type == EFileType.ftPdf))	// read from images and from PDF pages as Render draws them
					{
						var found = Barcodes(p, de.naAcceptableBarcodeFormats);
						if (found.Count > 0)
							de.saPagesWithBarcodes.Add(Tuple.Create(p.index + 1, found));
					}
					break;
			}
			return RC.Ok;
		}

		#region pages: colour, emptiness, barcodes
		/// <summary>The share (percent) of the sampled pixels that pass the test (r, g, b).</summary>
		static decimal PixelShare(Bitmap b, Func<byte, byte, byte, bool> test)
		{
			byte[] px = Bgr(b, out int stride);
			int step = Math.Max(1, (int)Math.Sqrt((double)b.Width * b.Height / 250000)), n = 0, hit = 0;
			for (int y = 0; y < b.Height; y += step)
				for (int x = 0, o = y * stride; x < b.Width; x += step, n++, o += 3 * step)
					if (test(px[o + 2], px[o + 1], px[o]))
						hit++;
			return n == 0 ? 0 : 100m * hit / n;
		}

		static Func<byte, byte, byte, bool> Chromatic(decimal channelPercent) => (r, g, b) => Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) > 255 * channelPercent / 100;
		static Func<byte, byte, byte, bool> Dark(decimal channelPercent) => (r, g, b) => Math.Min(r, Math.Min(g, b)) < 255 - 255 * channelPercent / 100;

		/// <summary>Runs f on a PDF page's content operators (as text), the images it draws (null: not decodable here) and their colour spaces.</summary>
		static T OnPdfPage<T>(Page p, Func<string, List<(Bitmap img, string colorSpace)>, T> f)
		{
			using (PdfDocument doc = OpenPdf(p.file, null))
			{
				PdfPage page = doc.Pages[p.index];
				var sb = new StringBuilder();
				foreach (PdfItem item in page.Contents.Elements)
					if (((item as PdfReference)?.Value ?? item) is PdfDictionary d && d.Stream != null)
						sb.Append(Encoding.GetEncoding("ISO-8859-1").GetString(d.Stream.UnfilteredValue)).Append('\n');
				var images = new List<(Bitmap, string)>();
				var xobjects = page.Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/XObject");
				foreach (PdfItem v in xobjects?.Elements.Values ?? Enumerable.Empty<PdfItem>())
					if ((v as PdfReference)?.Value is PdfDictionary img && img.Elements.GetName("/Subtype") == "/Image" && img.Stream != null)
						images.Add((PdfImage(img), img.Elements["/ColorSpace"]?.ToString() ?? ""));
				try { return f(sb.ToString(), images); }
				finally { images.ForEach(i => i.Item1?.Dispose()); }
			}
		}

		/// <summary>A PDF image as a bitmap where a plain reading decodes it: JPEG data, or 8-bit RGB/grey samples.</summary>
		static Bitmap PdfImage(PdfDictionary img)
		{
			try
			{
				string filter = img.Elements["/Filter"]?.ToString() ?? "", cs = img.Elements["/ColorSpace"]?.ToString() ?? "";
				if (filter == "/DCTDecode")
					return new Bitmap(new MemoryStream(img.Stream.Value));
				int w = img.Elements.GetInteger("/Width"), h = img.Elements.GetInteger("/Height"), comps = cs == "/DeviceRGB" ? 3 : cs == "/DeviceGray" ? 1 : 0;
				byte[] raw = filter.Contains("DCT") ? null : img.Stream.UnfilteredValue;
				if (img.Elements.GetInteger("/BitsPerComponent") != 8 || comps == 0 || raw == null || raw.Length < w * h * comps)
					return null;
				var b = new Bitmap(w, h, PixelFormat.Format24bppRgb);
				BitmapData d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
				var buf = new byte[d.Stride * h];
				for (int y = 0; y < h; y++)
					for (int x = 0; x < w; x++)
						for (int c = 0; c < 3; c++)
							buf[y * d.Stride + x * 3 + 2 - c] = raw[(y * w + x) * comps + (comps == 3 ? c : 0)];
				System.Runtime.InteropServices.Marshal.Copy(buf, 0, d.Scan0, buf.Length);
				b.UnlockBits(d);
				return b;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>An image page, or a PDF page that Ghostscript renders: enough pixels whose channels differ. Another PDF page: a chromatic colour
		/// operator, or such an image (an image that cannot be decoded here counts as colour when its colour space is not grey).</summary>
		static bool IsColor(Page p, decimal channelPercent, decimal pixelPercent)
		{
			using (Bitmap b = Raster.Contains(p.type) ? Render(p, 72) : Ghostscript(p, 72))
				if (b != null)
					return PixelShare(b, Chromatic(channelPercent)) > pixelPercent;
			if (p.type != EFileType.ftPdf)
				return false;
			return OnPdfPage(p, (s, images) =>
			{
				const string num = @"(-?[\d.]+)\s+";
				bool Num(string v) => double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) && d != 0;
				return Regex.Matches(s, num + num + num + @"(rg|RG)\b").Cast<Match>().Any(m => m.Groups[1].Value != m.Groups[2].Value || m.Groups[2].Value != m.Groups[3].Value)
					|| Regex.Matches(s, num + num + num + num + @"(k|K)\b").Cast<Match>().Any(m => Num(m.Groups[1].Value) || Num(m.Groups[2].Value) || Num(m.Groups[3].Value))
					|| images.Any(i => i.img == null ? !i.colorSpace.Contains("Gray") : PixelShare(i.img, Chromatic(channelPercent)) > pixelPercent);
			});
		}

		/// <summary>An image page, or a PDF page that Ghostscript renders: few enough dark pixels. Another PDF page: nothing drawn but images that are
		/// such pages. Other pages count as not empty.</summary>
		static bool IsEmpty(Page p, decimal channelPercent, decimal pixelPercent)
		{
			using (Bitmap b = Raster.Contains(p.type) ? Render(p, 72) : Ghostscript(p, 72))
				if (b != null)
					return PixelShare(b, Dark(channelPercent)) <= pixelPercent;
			if (p.type != EFileType.ftPdf)
				return false;
			return OnPdfPage(p, (s, images) => !Regex.IsMatch(s, @"(^|\s)(Tj|TJ|'|""|f\*?|F|B\*?|b\*?|S|s|sh|BI)(\s|$)")
				&& images.All(i => i.img != null && PixelShare(i.img, Dark(channelPercent)) <= pixelPercent));
		}

		static List<string> Barcodes(Page p, List<int> formats)
		{
			var reader = new ZXing.BarcodeReader { AutoRotate = true };
			reader.Options.TryHarder = true;
			if (formats != null && formats.Count > 0)
				reader.Options.PossibleFormats = formats.Select(f => (ZXing.BarcodeFormat)f).ToList();
			using (Bitmap b = Render(p, 150))
				return (reader.DecodeMultiple(b) ?? new ZXing.Result[0]).Select(r => r.Text).ToList();
		}
		#endregion

		#region attachments and metadata
		/// <summary>The files a PDF (embedded files, file annotations), an EML (MIME attachments), an MSG (attachment storages) or a ZIP holds.</summary>
		static List<(string name, byte[] data, DateTime time)> Attachments(string path, EFileType type, IEnumerable<string> passwords)
		{
			var list = new List<(string name, byte[] data, DateTime time)>();
			DateTime ft = File.GetLastWriteTime(path);
			switch (type)
			{
				case EFileType.ftZip:
					using (ZipArchive zip = ZipFile.OpenRead(path))
						foreach (ZipArchiveEntry e in zip.Entries.Where(e => e.Name != ""))
							using (var ms = new MemoryStream())
							{
								e.Open().CopyTo(ms);
								list.Add((e.FullName, ms.ToArray(), e.LastWriteTime.LocalDateTime));
							}
					break;
				case EFileType.ftMsg:
					using (var root = OpenMcdf.RootStorage.OpenRead(path))
						foreach (var e in root.EnumerateEntries().Where(e => e.Type == OpenMcdf.EntryType.Storage && e.Name.StartsWith("__attach_version1.0_")).ToList())
						{
							OpenMcdf.Storage st = root.OpenStorage(e.Name);
							if (MsgStream(st, "37010102") is byte[] data)	// attached by value (an attached message is a storage: not taken)
								list.Add((MsgString(st, "3707") ?? MsgString(st, "3704") ?? "attachment", data, ft));
						}
					break;
				case EFileType.ftEml:
					foreach (var part in MimeParts(File.ReadAllText(path, Encoding.GetEncoding("ISO-8859-1"))).Where(x => x.fileName != null))
						list.Add((part.fileName, part.data, ft));
					break;
				case EFileType.ftPdf:
					using (PdfDocument doc = OpenPdf(path, passwords))
					{
						if (doc == null)
							break;
						void FileSpec(PdfItem item, string fallback)
						{
							var fs = (item as PdfReference)?.Value as PdfDictionary ?? item as PdfDictionary;
							var ef = fs?.Elements.GetDictionary("/EF");
							var stream = ((ef?.Elements["/F"] as PdfReference)?.Value as PdfDictionary)?.Stream;
							if (stream != null)
								list.Add((fs.Elements.GetString("/UF") is string uf && uf != "" ? uf : fs.Elements.GetString("/F") is string f && f != "" ? f : fallback, stream.UnfilteredValue, ft));
						}
						void NameTree(PdfDictionary node)
						{
							if (node == null)
								return;
							var names = node.Elements.GetArray("/Names");
							for (int i = 0; names != null && i + 1 < names.Elements.Count; i += 2)
								FileSpec(names.Elements[i + 1], names.Elements.GetString(i));
							foreach (PdfItem kid in node.Elements.GetArray("/Kids")?.Elements ?? Enumerable.Empty<PdfItem>())
								NameTree((kid as PdfReference)?.Value as PdfDictionary);
						}
						NameTree(doc.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles"));
						foreach (PdfPage page in doc.Pages)
							foreach (PdfItem a in page.Elements.GetArray("/Annots")?.Elements ?? Enumerable.Empty<PdfItem>())
								if ((a as PdfReference)?.Value is PdfDictionary annot && annot.Elements.GetName("/Subtype") == "/FileAttachment")
									FileSpec(annot.Elements["/FS"], "attachment");
					}
					break;
			}
			return list;
		}

		/// <summary>The leaf parts of a MIME message: their headers, decoded bytes and file name (null for the message's own text).</summary>
		static List<(Dictionary<string, string> headers, byte[] data, string fileName)> MimeParts(string raw)
		{
			var result = new List<(Dictionary<string, string>, byte[], string)>();
			var headers = MimeHeaders(raw, out string body);
			string ct = headers.TryGetValue("content-type", out string v) ? v : "text/plain";
			string boundary = Regex.Match(ct, @"boundary=""?([^"";]+)""?", RegexOptions.IgnoreCase).Groups[1].Value;
			if (ct.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) && boundary != "")
			{
				string[] parts = body.Split(new[] { "--" + boundary }, StringSplitOptions.None);
				foreach (string part in parts.Skip(1).Where(x => !x.StartsWith("--")))
					result.AddRange(MimeParts(part.TrimStart('\r', '\n')));
				return result;
			}
			string cd = headers.TryGetValue("content-disposition", out string d) ? d : "";
			string name = Regex.Match(cd + ";" + ct, @"(?:file)?name\*?=""?([^"";]+)""?", RegexOptions.IgnoreCase).Groups[1].Value;
			string cte = headers.TryGetValue("content-transfer-encoding", out string e) ? e.Trim().ToLowerInvariant() : "";
			byte[] data = cte == "base64" ? System.Convert.FromBase64String(Regex.Replace(body, @"\s", ""))
				: cte == "quoted-printable" ? Encoding.GetEncoding("ISO-8859-1").GetBytes(Regex.Replace(Regex.Replace(body, "=\r?\n", ""), "=([0-9A-Fa-f]{2})", m => ((char)System.Convert.ToByte(m.Groups[1].Value, 16)).ToString()))
				: Encoding.GetEncoding("ISO-8859-1").GetBytes(body);
			bool isFile = cd.StartsWith("attachment", StringComparison.OrdinalIgnoreCase) || name != "";
			result.Add((headers, data, isFile ? (name != "" ? DecodeWord(name) : "attachment") : null));
			return result;
		}

		static Dictionary<string, string> MimeHeaders(string raw, out string body)
		{
			var m = Regex.Match(raw, @"\r?\n\r?\n");
			string head = m.Success ? raw.Substring(0, m.Index) : raw;
			body = m.Success ? raw.Substring(m.Index + m.Length) : "";
			var headers = new Dictionary<string, string>();
			foreach (string line in Regex.Replace(head, @"\r?\n[ \t]+", " ").Split('\n'))
			{
				int i = line.IndexOf(':');
				if (i > 0 && !headers.ContainsKey(line.Substring(0, i).Trim().ToLowerInvariant()))
					headers[line.Substring(0, i).Trim().ToLowerInvariant()] = line.Substring(i + 1).Trim();
			}
			return headers;
		}

		/// <summary>Decodes =?charset?B|Q?...?= words of a header.</summary>
		static string DecodeWord(string s) => Regex.Replace(s, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", m =>
		{
			Encoding enc;
			try { enc = Encoding.GetEncoding(m.Groups[1].Value); } catch (Exception) { enc = Encoding.UTF8; }
			byte[] b = m.Groups[2].Value.ToUpperInvariant() == "B" ? System.Convert.FromBase64String(m.Groups[3].Value)
				: Encoding.GetEncoding("ISO-8859-1").GetBytes(Regex.Replace(m.Groups[3].Value.Replace('_', ' '), "=([0-9A-Fa-f]{2})", h => ((char)System.Convert.ToByte(h.Groups[1].Value, 16)).ToString()));
			return enc.GetString(b);
		});

		static byte[] MsgStream(OpenMcdf.Storage st, string tagType)
		{
			return st.TryOpenStream("__substg1.0_" + tagType, out OpenMcdf.CfbStream s) ? ReadAll(s) : null;
		}

		static string MsgString(OpenMcdf.Storage st, string tag) => MsgStream(st, tag + "001F") is byte[] u ? Encoding.Unicode.GetString(u).TrimEnd('\0')
			: MsgStream(st, tag + "001E") is byte[] a ? Encoding.Default.GetString(a).TrimEnd('\0') : null;

		/// <summary>The properties of an MSG (subject, sender, recipients, delivery time) as the MSG.* keys that TaskLauncher's macros read.</summary>
		static Dictionary<string, string> MsgInfo(string path)
		{
			using (var root = OpenMcdf.RootStorage.OpenRead(path))
			{
				var info = new Dictionary<string, string>
				{
					["MSG.Subject"] = MsgString(root, "0037") ?? "", ["MSG.FromName"] = MsgString(root, "0C1A") ?? "",
					["MSG.FromAddress"] = MsgString(root, "5D01") ?? MsgString(root, "0C1F") ?? "", ["MSG.ToName"] = MsgString(root, "0E04") ?? "",
				};
				byte[] props = root.TryOpenStream("__properties_version1.0", out OpenMcdf.CfbStream ps) ? ReadAll(ps) : null;
				for (int i = 32; props != null && i + 16 <= props.Length; i += 16)	// 32-byte header, then tag, flags, 8-byte value
					if (BitConverter.ToUInt32(props, i) == 0x0E060040)	// PR_MESSAGE_DELIVERY_TIME
						info["MSG.MessageDeliveryTime"] = DateTime.FromFileTimeUtc(BitConverter.ToInt64(props, i + 8)).ToBinary().ToString();
				return info;
			}
		}

		static byte[] ReadAll(Stream s)
		{
			using (s)
			using (var ms = new MemoryStream())
			{
				s.CopyTo(ms);
				return ms.ToArray();
			}
		}

		/// <summary>The header facts of an EML as the MSG.* keys that TaskLauncher's macros read.</summary>
		static Dictionary<string, string> MailInfo(string path)
		{
			var h = MimeHeaders(File.ReadAllText(path, Encoding.GetEncoding("ISO-8859-1")), out _);
			string Get(string k) => h.TryGetValue(k, out string v) ? DecodeWord(v) : "";
			string Addr(string s) => Regex.Match(s, @"<([^>]+)>").Success ? Regex.Match(s, @"<([^>]+)>").Groups[1].Value : s.Trim();
			string Name(string s) => Regex.Match(s, @"^\s*""?([^""<]*?)""?\s*<").Groups[1].Value;
			var info = new Dictionary<string, string>
			{
				["MSG.Subject"] = Get("subject"), ["MSG.FromAddress"] = Addr(Get("from")), ["MSG.FromName"] = Name(Get("from")),
				["MSG.ToAddress"] = Addr(Get("to")), ["MSG.ToName"] = Name(Get("to")), ["MSG.CcAddress"] = Addr(Get("cc")),
			};
			if (DateTime.TryParse(Regex.Replace(Get("date"), @"\s*\([^)]*\)$", ""), out DateTime date))
				info["MSG.MessageDeliveryTime"] = date.ToUniversalTime().ToBinary().ToString();
			return info;
		}

		static List<FileMetadataBase> Metadata(string path, EFileType type, IEnumerable<string> passwords)
		{
			var list = new List<FileMetadataBase>();
			if (type == EFileType.ftEml || type == EFileType.ftMsg)
				list.Add(new FileMetadataMSG { info = type == EFileType.ftMsg ? MsgInfo(path) : MailInfo(path) });
			else if (type == EFileType.ftPdf)
				using (PdfDocument doc = OpenPdf(path, passwords))
				{
					if (doc == null)
						return list;
					var md = new FileMetadataPdf();
					foreach (var kv in doc.Info.Elements)
						md.info[kv.Key.TrimStart('/')] = doc.Info.Elements.GetString(kv.Key);
					list.Add(md);
				}
			return list;
		}

		public RC ExtractEmbeddedFiles(ref Extract_DataExchange de) => Logged(de, ExtractEmbeddedFiles(de));

		RC ExtractEmbeddedFiles(Extract_DataExchange de)
		{
			if (!File.Exists(de.sFile ?? ""))
				return RC.FileNotFound;
			EFileType type = TypeOf(de.sFile);
			RC rc = CheckHelper(de.helperID, EProcID.procExtractEmbeddedFiles, type);
			if (rc != RC.Ok)
				return rc;
			string folder = string.IsNullOrEmpty(de.sOutFolder) ? Path.GetDirectoryName(Path.GetFullPath(de.sFile)) : de.sOutFolder;
			Directory.CreateDirectory(folder);
			IEnumerable<string> Masks(HashSet<string> set) => (set ?? new HashSet<string>()).Select(m => m.StartsWith("(_|_)") ? m.Substring(m.LastIndexOf('>') + 1) : m);
			try
			{
				foreach (var a in Attachments(de.sFile, type, de.saPassword))
				{
					string name = Path.GetFileName(a.name.Replace('\\', '/'));
					if ((de.saAttachmentFilesIncludeMasks?.Count > 0 && !MatchesMask(name, Masks(de.saAttachmentFilesIncludeMasks))) || MatchesMask(name, Masks(de.saAttachmentFilesExcludeMasks)))
						continue;
					var mw = de.mw.Clone();
					mw.srcFilepath = name;
					mw.DataSource = de.sFile;
					mw.dstFileExt = Path.GetExtension(name).TrimStart('.');
					string template = mw.attachmentFileNameTemplate;
					string outName = string.IsNullOrEmpty(template) ? name : ExpandMacro?.Invoke(template, mw) ?? mw.Expand(template);
					string stem = Path.Combine(folder, Path.GetFileNameWithoutExtension(outName)), ext = Path.GetExtension(outName), path = stem + ext;
					for (int i = 1; File.Exists(path); i++)
						path = $"{stem} ({i}){ext}";
					File.WriteAllBytes(path, a.data);
					de.saExtractedFilesList.Add(FileData(path, de.sFile));
				}
				return RC.Ok;
			}
			catch (Exception ex)
			{
				de.lastError = ex.Message;
				return RC.ExtractEmbeddedFileListError;
			}
		}
		#endregion

		/// <summary>The rows of a spreadsheet written to an INI: one section F_n per row, keyed by the asked headers found in the first row.</summary>
		public RC GetFilesList(ref GetList_DataExchange de) => Logged(de, FilesList(de));

		RC FilesList(GetList_DataExchange de)
		{
			if (!File.Exists(de.sFile ?? ""))
				return RC.FileNotFound;
			RC rc = CheckHelper(de.helperID, EProcID.procFileListToIni, TypeOf(de.sFile));
			if (rc != RC.Ok)
				return rc;
			List<List<string>> rows;
			try { rows = ReadSheet(de.sFile); }
			catch (Exception) { return RC.BadDocumentFile; }
			if (rows.Count == 0)
				return RC.FileListIsEmpty;
			var cols = rows[0].Select((h, i) => (h: h.Trim(), i)).Where(c => de.headers.Count == 0 || de.headers.Any(m => MatchesMask(c.h, new[] { m }))).ToList();
			var ini = new IniFile();
			int n = 0;
			foreach (var row in rows.Skip(1).Where(r => r.Any(c => c != "")))
			{
				foreach (var c in cols.Where(c => c.i < row.Count))
					ini.SetString($"F_{n}", c.h.TrimStart('#'), row[c.i]);
				n++;
			}
			ini.SetInt("General", "Items", n);
			return ini.SaveToFile(de.sINIFilePath) ? RC.Ok : RC.FileSavingFailed;
		}
	}
}
