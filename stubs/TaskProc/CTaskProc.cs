// Stand-in for the document engine FCTaskProc (not part of this project): set-up, the helper table and what all calls share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Utils;
using static FCTaskProc.ITaskProc;

namespace FCTaskProc
{
	public partial class CTaskProc
	{
		public class CDIHelper { public CGlobalSettings m_gs; }
		public class CLoadingSettings
		{
			readonly Dictionary<string, object> values = new Dictionary<string, object>();
			public object GetValue(string key) => values.TryGetValue(key, out object v) ? v : null;
			public void SetValue(string key, object value) => values[key] = value;
		}

		public Func<string, MacrosWrapper, string> ExpandMacro;
		public Func<MacrosWrapper, string, List<string>, bool> TryFillMacrosFromFile;
		public CDIHelper m_DIHelper = new CDIHelper();
		public CLoadingSettings LoadingSettings = new CLoadingSettings();

		public RC Init(CGlobalSettings gs)
		{
			m_DIHelper.m_gs = gs ?? new CGlobalSettings();
			if (!string.IsNullOrEmpty(m_DIHelper.m_gs.m_sTempFolderPath))
				Directory.CreateDirectory(m_DIHelper.m_gs.m_sTempFolderPath);
			return RC.Ok;
		}

		public void Release() => m_DIHelper.m_gs = null;

		#region helper table: which helper does which procedure for which formats
		class Row
		{
			public EHelperID[] h; public EProcID[] p; public EFileType[] src, dst;
			public Row(EHelperID[] h, EProcID[] p, EFileType[] src, EFileType[] dst = null) { this.h = h; this.p = p; this.src = src; this.dst = dst ?? new EFileType[0]; }
		}
		static EHelperID[] H(params EHelperID[] a) => a;
		static EProcID[] P(params EProcID[] a) => a;
		static EFileType[] F(params object[] a) => a.SelectMany(x => x is EFileType[] l ? l : new[] { (EFileType)x }).ToArray();
		static readonly EFileType[] Raster = { EFileType.ftTiff, EFileType.ftPng, EFileType.ftJpeg, EFileType.ftBmp, EFileType.ftGif };
		static readonly EFileType[] Office = { EFileType.ftDocx, EFileType.ftXlsx, EFileType.ftPptx, EFileType.ftRtf, EFileType.ftTxt, EFileType.ftHtml };
		static readonly EProcID[] PrintFeatures = {
			EProcID.procPrintFile, EProcID.DuplexMode, EProcID.PaperSizeID, EProcID.PrintAsImage, EProcID.PrintInColor, EProcID.PrintInGrayscale,
			EProcID.SelectSrcTray, EProcID.SelectSrcTrayByPaperSize, EProcID.PrintOnSeveralSrcTrays, EProcID.PrintZoomLevel,
			EProcID.PrintDifferentPagesInDifferentColorMode, EProcID.CollagePages };
		static readonly Row[] Table = {
			new Row(H(EHelperID.BEX_HELPER_ID_wasPdfRender), P(EProcID.procConvertFile),
				F(EFileType.ftPdf, EFileType.ftXps, EFileType.ftDocx, EFileType.ftXlsx, EFileType.ftPptx, EFileType.ftTxt, EFileType.ftHtml, Raster),
				F(EFileType.ftPdf, EFileType.ftTxt, EFileType.ftXps, Raster)),
			new Row(H(EHelperID.BEX_HELPER_ID_avlaPdfEditor, EHelperID.BEX_HELPER_ID_pdfmPdf2PdfConverter, EHelperID.PdfSharp, EHelperID.HID_PDFCore,
				EHelperID.ecPDFHelper32, EHelperID.PDF2PDFAcrobat), P(EProcID.procConvertFile), F(EFileType.ftPdf, Raster), F(EFileType.ftPdf, EFileType.ftTxt, Raster)),
			new Row(H(EHelperID.helperAW_ImageConverter, EHelperID.BEX_HELPER_ID_apireTextConverter, EHelperID.BEX_HELPER_ID_apireMSOConverter), P(EProcID.procConvertFile),
				F(EFileType.ftDocx, EFileType.ftTxt, EFileType.ftHtml, EFileType.ftRtf, EFileType.ftXml), F(EFileType.ftPdf, EFileType.ftDocx, EFileType.ftTxt, EFileType.ftRtf)),
			new Row(H(EHelperID.helperAW_TiffEditor, EHelperID.ec_Def_ImageHelper32, EHelperID.helperRasterImageConverter), P(EProcID.procConvertFile), Raster, Raster),
			new Row(H(EHelperID.BEX_HELPER_ID_wasCellsConverter, EHelperID.helperAsposeCellsConverter), P(EProcID.procConvertFile),
				F(EFileType.ftXlsx, EFileType.ftCsv), F(EFileType.ftPdf, EFileType.ftXlsx, EFileType.ftCsv)),
			new Row(H(EHelperID.helperAsposeSlidesConverter), P(EProcID.procConvertFile), F(EFileType.ftPptx), F(EFileType.ftPdf)),
			new Row(H(EHelperID.BEX_HELPER_ID_pdfmEmail2PdfConverter, EHelperID.helperQA_EmailEditor), P(EProcID.procConvertFile),
				F(EFileType.ftMsg, EFileType.ftEml), F(EFileType.ftPdf, EFileType.ftDocx, EFileType.ftTxt)),
			new Row(H(EHelperID.helperTextEditor), P(EProcID.procConvertFile), F(EFileType.ftTxt), F(EFileType.ftTxt, EFileType.ftPdf)),
			new Row(H(EHelperID.BEX_HELPER_ID_aspOCRAuto, EHelperID.helperQA_ImageConverter, EHelperID.TesseractOcr), P(EProcID.procOCRFile), F(EFileType.ftPdf, Raster), F(EFileType.ftPdf)),
			new Row(H(EHelperID.Merge_FreeImage), P(EProcID.procConvertFile, EProcID.procCombineFileList), F(EFileType.ftPdf, Raster), F(EFileType.ftPdf)),
			new Row(H(EHelperID.Collage_FreeImage), P(EProcID.CollagePages), F(EFileType.ftPdf, Raster), F(EFileType.ftPdf)),
			new Row(H(EHelperID.Collage_FCImgLib), P(EProcID.CollagePages), Raster, F(EFileType.ftTiff)),
			new Row(H(EHelperID.PdfSharp, EHelperID.ExtractAttachmentsPDFct2, EHelperID.MuPdf), P(EProcID.procExtractEmbeddedFiles), F(EFileType.ftPdf)),
			new Row(H(EHelperID.ExtractAttachmentsMSG, EHelperID.ENThumbnailer), P(EProcID.procExtractEmbeddedFiles, EProcID.procGetDocInfo), F(EFileType.ftMsg, EFileType.ftEml)),
			new Row(H(EHelperID.ExtractFromArchive), P(EProcID.procExtractEmbeddedFiles), F(EFileType.ftZip)),
			new Row(H(EHelperID.PdfSharp, EHelperID.MuPdf, EHelperID.ProcessLauncher, EHelperID.ExtractPDFMetaData, EHelperID.BEX_HELPER_ID_wasPdfRender),
				P(EProcID.procGetDocInfo), F(EFileType.ftPdf, Raster)),
			new Row(H(EHelperID.ExtractNotEmptyPages), P(EProcID.procGetDocInfo), Raster),
			new Row(H(EHelperID.MSOffice), P(EProcID.procGetDocInfo, EProcID.procPrintFile), Office),
			new Row(H(EHelperID.Excel), P(EProcID.procPrintFile), F(EFileType.ftXlsx, EFileType.ftCsv)),
			new Row(H(EHelperID.Can2), PrintFeatures, F(EFileType.ftPdf, EFileType.ftXps, Raster)),
			new Row(H(EHelperID.PrintFileList, EHelperID.HelperID_PrintListOnePagePerJob, EHelperID.HelperID_PrintCollagesOnePagePerJob,
				EHelperID.HelperID_TestFragmentOnePagePerJob), P(EProcID.procPrintFileList), F(EFileType.ftPdf, Raster, Office)),
			new Row(H(EHelperID.Excel2IniFile, EHelperID.HTML2IniFile, EHelperID.FileList2Ini), P(EProcID.procFileListToIni), F(EFileType.ftXlsx, EFileType.ftCsv)),
		};
		static readonly EGetInfoMode[] InfoModes = (EGetInfoMode[])Enum.GetValues(typeof(EGetInfoMode));

		public RC GetHelperInfo(EHelperID hid, ref CHelperInfo info)
		{
			var rows = Table.Where(r => r.h.Contains(hid)).ToList();
			if (rows.Count == 0)
				return RC.UnknownOrDisabledHelper;
			EProcID pid = info.procedureID;
			rows = rows.Where(r => r.p.Contains(pid)).ToList();
			if (rows.Count == 0)
				return RC.UnsupportedFeature;
			info.srcFilesList = rows.SelectMany(r => r.src).Distinct().ToList();
			info.dstFilesList = rows.SelectMany(r => r.dst).Distinct().ToList();
			info.getInfoMode = pid == EProcID.procGetDocInfo ? InfoModes.Distinct().ToList() : null;
			info.externalAppsIDs = null;	// the stand-in needs no other program
			info.uploadingFileToInternet = false;
			return RC.Ok;
		}

		/// <summary>A named helper must do the procedure for the formats; the default helper lets the engine choose.</summary>
		static RC CheckHelper(EHelperID hid, EProcID pid, EFileType src, EFileType? dst = null)
		{
			if (hid == EHelperID.DefaultHelper)
				return RC.Ok;
			var rows = Table.Where(r => r.h.Contains(hid) && r.p.Contains(pid)).ToList();
			if (rows.Count == 0)
				return Table.Any(r => r.h.Contains(hid)) ? RC.UnsupportedFeature : RC.UnknownOrDisabledHelper;
			return rows.Any(r => r.src.Contains(src) && (dst == null || r.dst.Contains(dst.Value))) ? RC.Ok : RC.FileFormatNotSupported;
		}
		#endregion

		#region shared
		static readonly FilesInfo filesInfo = new FilesInfo();

		static EFileType TypeOf(string path, bool bySignature = false)
		{
			FilesInfo.TryGetFileType(path, out FileType ft, bySignature);
			return (EFileType)ft;
		}

		static string Ext(EFileType ft) => filesInfo.GetFileExtensionByType((FileType)ft, ft.ToString().Substring(2).ToLowerInvariant());

		/// <summary>The engine's record of a call, added to its log (m_sLogFilePath) that TaskLauncher reads after each call.</summary>
		RC Logged(CDataExchange de, RC rc, [CallerMemberName] string call = null)
		{
			string path = m_DIHelper.m_gs?.m_sLogFilePath;
			var log = new XmlLogger { Loc = FileLogger.Location.customFileLocation, DupFilenameMode = FileLogger.DuplicateFilenameMode.AppendToExistingLog };
			if (string.IsNullOrEmpty(path) || !log.Open(path, out _, out _))
				return rc;
			string text = $"{call} {de.sFile}: {rc.GetDescription()}";
			string details = de.lastError ?? de.loginErrorDetails;
			if (rc == RC.Ok)
				log.Ok(text);
			else
				log.Error(string.IsNullOrEmpty(details) ? text : $"{text} ({details})");
			log.Close();
			return rc;
		}

		/// <summary>Calls the job's progress callback; false: the caller cancelled.</summary>
		bool Progress(CDataCallback.EProcStage ps, EProcID pid, int actual = 0, int total = 0)
		{
			var cb = m_DIHelper.m_gs?.Callback;
			if (cb == null)
				return true;
			var cd = new CDataCallback { ps = ps };
			cd.grains.Add(new CDataCallback.CGrain { pid = pid, duration = 1.0, nActual = actual, nTotal = total, bProgressIsValid = total > 0 });
			return cb(ref cd);
		}

		/// <summary>The output path that the caller's macros give; page (1-based) of pages is set when one input gives several files.</summary>
		string OutName(CDataExchange de, string folder, EFileType dst, int page = 0, int pages = 0)
		{
			MacrosWrapper mw = de.mw ?? (de.mw = new MacrosWrapper());
			if (string.IsNullOrEmpty(mw.srcFilepath))
				mw.srcFilepath = de.sFile;
			if (string.IsNullOrEmpty(mw.DataSource))
				mw.DataSource = de.sFile;
			mw.dstFileExt = Ext(dst);
			if (pages > 1)
			{
				mw.srcFilePage = page;
				mw.srcFilePages = pages;
			}
			string template = string.IsNullOrEmpty(mw.outFileNameTemplate) ? "{*SrcFilename}{*SrcFileMPageNo}.{*DstFileExt}" : mw.outFileNameTemplate;
			string name = ExpandMacro?.Invoke(template, mw) ?? mw.Expand(template);
			if (string.IsNullOrEmpty(folder))
				folder = Path.GetDirectoryName(Path.GetFullPath(de.sFile));
			Directory.CreateDirectory(folder);
			return Path.Combine(folder, name);
		}

		/// <summary>The path to write: the same once an existing file is removed, a unique one, or null when an existing file is an error.</summary>
		static string Free(string path, ExistingFileActions efa)
		{
			if (!File.Exists(path))
				return path;
			switch (efa)
			{
				case ExistingFileActions.EFA_Overwrite:
					File.Delete(path);
					return path;
				case ExistingFileActions.EFA_GenerateException:
					return null;
				case ExistingFileActions.EFA_ClearExistingFile_AND_IfFailed_TryCreateUniqueFilename:
					try { File.Delete(path); return path; }
					catch (IOException) { }
					catch (UnauthorizedAccessException) { }
					break;
			}
			string stem = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path)), ext = Path.GetExtension(path);
			for (int i = 1; ; i++)
				if (!File.Exists(path = $"{stem} ({i}){ext}"))
					return path;
		}

		static CFileData FileData(string path, string srcFile = null, MacrosWrapper mw = null)
		{
			var fi = new FileInfo(path);
			return new CFileData { m_sFileName = path, m_nFileSize = fi.Length, m_nLastModifiedTime = fi.LastWriteTime, srcFileName = srcFile == null ? null : Path.GetFileName(srcFile), m_MacrosWrapper = mw?.Clone() };
		}

		/// <summary>0-based page indexes of a range such as "all", "1-3,5", "7-" within pages.</summary>
		static List<int> PageIndexes(string range, int pages)
		{
			var list = new List<int>();
			if (string.IsNullOrWhiteSpace(range) || range.Trim().Equals("all", StringComparison.OrdinalIgnoreCase))
				return Enumerable.Range(0, pages).ToList();
			foreach (string part in range.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] ab = part.Split('-');
				if (!int.TryParse(ab[0].Trim(), out int a))
					a = 1;
				int b = ab.Length == 1 ? a : int.TryParse(ab[1].Trim(), out int e) ? e : pages;
				for (int i = Math.Max(a, 1); i <= Math.Min(b, pages); i++)
					list.Add(i - 1);
			}
			return list;
		}

		/// <summary>"1-3,5" from 1-based page numbers.</summary>
		static string CompactRange(List<int> pages)
		{
			var parts = new List<string>();
			for (int i = 0; i < pages.Count; i++)
			{
				int j = i;
				while (j + 1 < pages.Count && pages[j + 1] == pages[j] + 1)
					j++;
				parts.Add(i == j ? $"{pages[i]}" : $"{pages[i]}-{pages[j]}");
				i = j;
			}
			return string.Join(",", parts);
		}

		static bool MatchesMask(string name, IEnumerable<string> masks)
		{
			foreach (string m in masks)
				if (System.Text.RegularExpressions.Regex.IsMatch(name, "^" + System.Text.RegularExpressions.Regex.Escape(m).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
					System.Text.RegularExpressions.RegexOptions.IgnoreCase))
					return true;
			return false;
		}
		#endregion
	}
}
