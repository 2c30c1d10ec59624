// Stand-in for the document engine FCTaskProc (not part of this project): the types TaskLauncher exchanges with it.
using System;
using System.Collections.Generic;
using System.Drawing;
using TaskProcessor.Communicator;
using Utils;

namespace FCTaskProc
{
	public static class ITaskProc
	{
		public enum EHelperID
		{
			Unknown = -1, helperNull = Unknown, Invalid = Unknown, DefaultHelper = Unknown,
			// the helpers that Utils.HelperId names too (print and page-count helpers): same values
			MSOffice = (int)HelperId.MSOffice, Can2 = (int)HelperId.Can2, PdfSharp = (int)HelperId.PdfSharp, MuPdf = (int)HelperId.MuPdf,
			ProcessLauncher = (int)HelperId.ProcessLauncher, ExtractPDFMetaData = (int)HelperId.ExtractPDFMetaData,
			BEX_HELPER_ID_wasPdfRender = (int)HelperId.BEX_HELPER_ID_wasPdfRender, ExtractAttachmentsMSG = (int)HelperId.ExtractAttachmentsMSG,
			ENThumbnailer = (int)HelperId.ENThumbnailer, ExtractNotEmptyPages = (int)HelperId.ExtractNotEmptyPages,
			BEX_HELPER_ID_apireMSOConverter = 100, BEX_HELPER_ID_apireTextConverter, BEX_HELPER_ID_aspHTML2Renderer, BEX_HELPER_ID_aspOCRAuto,
			BEX_HELPER_ID_avlaPdfEditor, BEX_HELPER_ID_pdfmEmail2PdfConverter, BEX_HELPER_ID_pdfmPdf2PdfConverter, BEX_HELPER_ID_wasCellsConverter,
			Collage_FCImgLib, Collage_FreeImage, Excel, Excel2IniFile, ExtractAttachmentsPDFct2, ExtractFromArchive, FileList2Ini, HID_PDFCore, HTML2IniFile,
			HelperID_PrintCollagesOnePagePerJob, HelperID_PrintListOnePagePerJob, HelperID_TestFragmentOnePagePerJob, Merge_FreeImage,
			PDF2PDFAcrobat, PdfConv32, PrintFileList, TesseractOcr, ecPDFHelper32, ec_Def_ImageHelper32,
			helperAW_ImageConverter, helperAW_TiffEditor, helperAsposeCadConverter, helperAsposeCellsConverter, helperAsposeDiagramConverter,
			helperAsposeNoteConverter, helperAsposeSlidesConverter, helperCadVectorizer, helperCdrConverter, helperChmConverter, helperDicomConverter,
			helperDjvuConverter, helperDwg2DxfConverter, helperEbookConverter, helperEpubConverter, helperHtmlConverter, helperMailboxConverter,
			helperPostScriptConverter, helperQAPDF_CadConverter, helperQA_EmailEditor, helperQA_ImageConverter, helperQA_Project2Raster,
			helperRasterImageConverter, helperTexConverter, helperTextEditor, helperVectorImageConverter, helperWicConverter,
			helperWordPerfectConverter, helperXml2TextConverter, helperXps2PdfConverter, helperXpsConverter, helperXpsPackageConverter, helperXpsRenderer,
		}

		public enum EProcID
		{
			procDefault,
			procConvertFile,
			procOCRFile,
			procCopy,
			procGetDocInfo,
			procExtractEmbeddedFiles,
			procPrintFile,
			procPrintFileList,
			procCombineFileList,
			procFileListToIni,
			procAddFileMetadata, procAddListMetadata, procAddFileWatermark, procAddListWatermarks, procAppendFilesList, procPrependFilesList,
			procDeleteFileMetadata, procDeleteListMetadata, procExcludeFilePages, procExcludeListPages, procExtractFilePages, procExtractListPages,
			procInsertFilesList, procModifyFileMetadata, procModifyListMetadata, procDeleteFileWatermark, procDeleteListWatermarks,
			procModifyFileWatermark, procModifyListWatermarks, procRotateFilePages, procRotateListPages, procReplaceFilePages, procReplaceListPages,
			// printing features a helper may have
			AdvRedaction, CollagePages, DuplexMode, PaperSizeID, PrintAsImage, PrintDifferentPagesInDifferentColorMode, PrintInColor,
			PrintInGrayscale, PrintOnSeveralSrcTrays, PrintZoomLevel, SelectSrcTray, SelectSrcTrayByPaperSize,
		}

		public enum EGetInfoMode
		{
			GetPagesCount, gimGetFilePagesCount = GetPagesCount,
			GetAttachmentsCount, gimGetEmbeddedFilesList = GetAttachmentsCount,
			GetEmptyPages, gimGetEveryPageImageIntegrity = GetEmptyPages,
			GetPagesWithBarcodes, gimGetEveryPageBarcodes = GetPagesWithBarcodes,
			GetPageSizes, gimGetEveryPageDimensions = GetPageSizes,
			GetPagesCountByColorType, gimGetFileColorSpaceAnalyze = GetPagesCountByColorType,
			GetFileMetadata, gimGetMetadataList = GetFileMetadata,
			gimGetMetadataList_Complex,
			GetPageColors,
			GetFileBookmarkList,
			GetFileTypeByFilenameExtension,
			GetFileTypeFromDocContent,
			EImpReturn_AsPageRange,
		}

		// values as Utils.MultipageType (the job INI's MultipageType): 1 split, 2 as is, 3 all into one file
		public enum EMultipageMode
		{
			EMM_ONE_NEW_FILE_BY_PAGE = 1,
			EMM_SAME_FILE = 2, TIFF = EMM_SAME_FILE,
			EMM_COMBINE_TO_ONE_FILE = 3, ecmpMultipage = EMM_COMBINE_TO_ONE_FILE, AppendPages = EMM_COMBINE_TO_ONE_FILE,
			EMM_ONE_NEW_FILE_BY_WORKSHEET = 4,
		}

		public enum ESplitMode { ESM_BY_PAGES, ESM_BY_BOOKMARKS }

		// values as Utils.ExistingFileMode (the job INI's ExistingFileActions)
		public enum ExistingFileActions
		{
			EFA_MakeUniqueName,
			EFA_Overwrite, Overwrite = EFA_Overwrite, ReplaceExisting = EFA_Overwrite, Dot_Replace_File = EFA_Overwrite,
			EFA_GenerateException,
			EFA_ClearExistingFile_AND_IfFailed_TryCreateUniqueFilename,
		}

		// same values as Utils.FileType
		public enum EFileType
		{
			ftPdf = FileType.Pdf, PDF = ftPdf, ftTiff = FileType.Tiff, ftPng = FileType.Png, ftJpeg = FileType.Jpeg, ftBmp = FileType.Bmp,
			ftGif = FileType.Gif, ftTxt = FileType.Text, ftDocx = FileType.DocX, ftXlsx = FileType.XlsX, ftPptx = FileType.PptX,
			ftRtf = FileType.Rtf, ftXml = FileType.Xml, ftHtml = FileType.Html, ftMsg = FileType.Msg, ftEml = FileType.Eml, ftZip = FileType.Zip,
			ftXps = FileType.Xps, XPS = ftXps, ftCsv = FileType.Csv, ftPs = FileType.Ps, ftPrn = FileType.Prn,
		}

		public enum EFTPItemType { ecFile, File = ecFile, ecSubFolder, Folder = ecSubFolder }
		public enum EFtpTransferMode { Binary, Active, Passive }
		public enum ETransferMethod { Copying, Moving }
		public enum ETraversalMode { NonRecursive, Recursive }
		public enum EMoveMode { SaveSubfolders, DeleteSubfolders }
		public enum EMessageAction { MarkAsRead, MoveToFolder, MoveToRecycleBin }
		public enum EConcatenationMode { cmAND, cmOR }
		public enum EUnitMeasure { Inch, Pixel }
		public enum EHtmlToPdfAutoFitMode { Never, Always, IfLarger }
		public enum EDisplayLineWeight { Default, Show, Hide }
		public enum EScaleMode { ScaleMode_Shrink, ScaleMode_Fit, None_, ScaleMode_Fill, Zoom10To500Percent = 8 }	// values as Utils.ScaleMode
		public enum EPageOrientation { PageOrientation_PrinterDef = -1, Portrait = 1, Landscape = 2 }	// Portrait | Landscape: as in the document
		public enum EDuplexMode { Default = -1, DuplexMode_PrinterDefault = Default, Simplex = 1, Vertical, Horizontal }
		public enum ESourceTrayId { SourceTray_EmptyTrayForJob = -3, SourceTray_Unset = -2 }
		public enum EPaperSizeId { PaperSizeUnset = -2 }
		public enum EResolutionID { Resolution_Unset = -999 }
		public enum EPrintZoomLevel { PrintZoomLevel_Default = 100 }
		public enum EPrinterColorMode { Default = -1, Grayscale = 1, Color = 2 }
		public enum EPageRangeSelection { All, Odd, Even }
		public enum EPrintOrder { OrderDirect, OrderReverse }
		public enum ECollationMode { CollationMode_Off, CollationMode_On }
		public enum EAutoRotation { AutoRotation_Disabled, AutoRotation_Allowed }
		public enum EHAlign { HAlign_Left = -1, HAlign_Middle, HAlign_Right }	// values as Utils.Position
		public enum EVAlign { VAlign_Top = -1, VAlign_Middle, VAlign_Bottom }

		public delegate bool DataCallback(ref CDataCallback cbData);

		public class CDataCallback
		{
			public enum EProcStage
			{
				PS_Begin, Begin = PS_Begin,
				PS_Ini2Doc,
				PS_GrainBegin, BeginGrain = PS_GrainBegin,
				PS_GrainInProcess, Progress = PS_GrainInProcess, Processing = PS_GrainInProcess,
				PS_Finish, End = PS_Finish,
			}
			public class CGrain
			{
				public EProcID pid;
				public double duration;		// share of the whole job, 0..1
				public long nActual, nTotal;
				public bool bProgressIsValid;
			}
			public EProcStage ps;
			public List<CGrain> grains = new List<CGrain>();
			public int nActualGrain;
		}

		public class CGlobalSettings
		{
			public XmlLogger log;
			public DataCallback Callback;
			public string m_sTempFolderPath, m_sLogFilePath;
			public int nTimeoutInMilliseconds = 300000;
			public bool m_bUseABC, m_bUseTesseract, m_bUseCopyOfTheSourceFile, m_bTryUseActiveComInstance;
		}

		public class CHelperInfo
		{
			public EProcID procedureID;
			public bool checkInstalledApps, uploadingFileToInternet;
			public List<EFileType> srcFilesList, dstFilesList;
			public List<EGetInfoMode> getInfoMode;
			public List<AppId> externalAppsIDs;
		}

		/// <summary>Base of the objects that a constructor argument copies from (null: defaults).</summary>
		public abstract class CCopyable
		{
			protected CCopyable(object from = null)
			{
				if (from != null && from.GetType() == GetType())
					foreach (var f in GetType().GetFields())
						if (!f.IsInitOnly && !f.IsLiteral && !f.IsStatic)
							f.SetValue(this, f.GetValue(from));
			}
		}

		public class CFileData
		{
			public string m_sFileName, srcFileName;
			public long m_nFileSize;
			public DateTime m_nLastModifiedTime, m_MessageDeliveryTime = DateTime.MinValue;
			public int duplicateIndex = -1;
			public MacrosWrapper m_MacrosWrapper;
		}

		public class CDataExchange : CCopyable
		{
			public CDataExchange(object from = null) : base(from) { }
			public EHelperID helperID = EHelperID.DefaultHelper;
			public string sFile;
			public IniFile jobIniFile;
			public MacrosWrapper mw = new MacrosWrapper();
			public HashSet<string> saPassword = new HashSet<string>();
			public bool processFilesLocallyOnly;
			public List<CFileData> saOutFilesList = new List<CFileData>();
			public string lastError, loginErrorDetails;
		}

		#region save settings
		public class CSaveSettings
		{
			public string sOutFolder, sPageRange = "all";
			public ExistingFileActions nOverwriteExistingFile;
			public List<FileMetadataBase> metadataList;
		}
		public class CMultipageSaveSettings : CSaveSettings
		{
			public EMultipageMode nMultipageMode = EMultipageMode.EMM_SAME_FILE;
			public ESplitMode splitMode;
			public List<string> bookmarkForSplit;
			public int splitStep = 1, insertTo = -1;
		}
		public class CRasterSaveSettings : CMultipageSaveSettings
		{
			public int nResolution = 300;
			public bool bUseAntialiasing = true;
		}
		public class CPDFSaveSettings : CRasterSaveSettings
		{
			public Pdf_SaveSettings ps;
			public bool bGrayScale, cnv2PDFA_InsidePatagamesPDFium, bMinimumFileSize, bRasterize, bText2Curves, bKeepBookmarks = true;
			public Utils.FileFormat.PDF.FileVersion nPDFFileVersion;
			public Utils.FileFormat.PDF.Format pdfFormat;
			public decimal pageCreationWidth = -1, pageCreationHeight = -1;
			public string sNewFileBookmarksTitleTemplate, sDstPassword;
			public List<Tp_FileForAttachmentData> filesForAttaching;
			public Tp_WhatToDoWithExistingAttachments whatToDoWithExistingAttachments;
		}
		public class CTIFFSaveSettings : CRasterSaveSettings { public Tiff_SaveSettings ts; }
		public class CPNGSaveSettings : CRasterSaveSettings { public Png_SaveSettings ps; }
		public class CJPEGSaveSettings : CRasterSaveSettings { public Jpeg_SaveSettings js; }
		public class CBMPSaveSettings : CRasterSaveSettings { public Bmp_SaveSettings bs; }
		public class CGIFSaveSettings : CRasterSaveSettings { public Gif_SaveSettings gs; }
		public class CTEXTSaveSettings : CMultipageSaveSettings { public Text_SaveSettings ts; }
		public class CXPSSaveSettings : CMultipageSaveSettings { public Xps_SaveSettings xs; }
		public class CDOCXSaveSettings : CSaveSettings { public DocX_SaveSettings ds; }
		public class CXLSXSaveSettings : CSaveSettings { public XlsX_SaveSettings ds; }
		public class CODSSaveSettings : CSaveSettings { public Ods_SaveSettings os; }
		public class CPPTXSaveSettings : CSaveSettings { }
		public class CRTFSaveSettings : CSaveSettings { }
		public class CMSGSaveSettings : CSaveSettings { }
		public class CXMLSaveSettings : CSaveSettings { }
		public class CDXFSaveSettings : CSaveSettings { }
		public class CCSVSaveSettings : CSaveSettings { }
		public class CSVGSaveSettings : CSaveSettings { }
		#endregion

		#region per page actions
		public class CPerPageAction : CCopyable
		{
			public CPerPageAction(object from = null) : base(from) { }
			public string sPageRange = "all";
		}
		public class CPerPageWatermark : CPerPageAction
		{
			public CPerPageWatermark(object from = null) : base(from) { }
			public EPageRangeSelection nPageRangeSelection;
			public EHAlign nHorAlign;
			public EVAlign nVerAlign;
			public decimal horOffset, verOffset, boxWidth, imageSizePercent = -1;	// offsets and box width in units
			public Measurement.Unit units = Measurement.Unit.Percent;
			public int nRotationAngle, nOpacity = 100;	// degrees, clockwise when bRotationClockwise; percent
			public bool bRotationClockwise = true, bIgnoreHardMargins, bForeground = true;
			public uint backgroundColor = 0x00FFFFFF;	// ARGB
			public string sUrl;
		}
		public class CTextOnPageWatermark : CPerPageWatermark
		{
			public CTextOnPageWatermark(CTextOnPageWatermark from = null) : base(from) { }
			public string sTemplate;
			public Tp_Font font = new Tp_Font();
			public CPageMargins margins = new CPageMargins(0, 0, 0, 0);
			public bool bEmbedFont, bTextWrap = true;
		}
		public class CBarcodeOnPageWatermark : CPerPageWatermark
		{
			public CBarcodeOnPageWatermark(CBarcodeOnPageWatermark from = null) : base(from) { }
			public string sContents;
			public int nFormat;	// ZXing.BarcodeFormat
			public decimal width = 300, height = 300, margin;
			public Tp_Font font = new Tp_Font();
			public bool bPureBarcode, bGS1Format;
		}
		public class CImageFileOnPageWatermarkBase : CPerPageWatermark
		{
			public CImageFileOnPageWatermarkBase(object from = null) : base(from) { }
			public string sImageFilePath;
			public bool embedImage;
			public byte[] embeddedImageData;
		}
		public class CImageFileOnPageWatermark : CImageFileOnPageWatermarkBase { public CImageFileOnPageWatermark(CImageFileOnPageWatermark from = null) : base(from) { } }
		public class CPageSizeToInsert
		{
			public bool bUseExistingPageSize;
			public int nExistingPageIndex;
			public CPageSize size;
		}
		/// <summary>pagesToInsert: key is the number of pages before the insertion point.</summary>
		public class CInsertBlankPages : CPerPageAction { public Dictionary<string, List<CPageSizeToInsert>> pagesToInsert; }
		public class CPageMargins
		{
			public decimal left, top, right, bottom;
			public CPageMargins(decimal left, decimal top, decimal right, decimal bottom) { this.left = left; this.top = top; this.right = right; this.bottom = bottom; }
		}
		public class CPageSize { public decimal width, height; }	// inches
		#endregion

		#region metadata
		public class FileMetadataBase { public byte[] binaryData; }
		public class FileMetadataExif : FileMetadataBase { }
		public class FileMetadataIptc : FileMetadataBase { }
		public class FileMetadataIcc : FileMetadataBase { }
		public class FileMetadataXmp : FileMetadataBase { }
		public class FileMetadataPdf : FileMetadataBase { public Dictionary<string, string> info = new Dictionary<string, string>(); }
		public class FileMetadataMSG : FileMetadataBase { public Dictionary<string, string> info = new Dictionary<string, string>(); }
		#endregion

		#region conversion, info, lists
		public class Convert_DataExchange : CDataExchange
		{
			public CSaveSettings SaveSettings;
			public List<CPerPageAction> EditOperationsList = new List<CPerPageAction>();
		}
		public class OCR_DataExchange : CDataExchange
		{
			public CSaveSettings SaveSettings;
			public string sPageRange = "all";
			public int nOCRResolution = 300, nOCRTaskNumberLimit = 10;
			public bool removeNoise, simdEnabled = true;
			public HashSet<OCRLanguage> OCRLanguages = new HashSet<OCRLanguage>();
		}
		public class Extract_DataExchange : CDataExchange
		{
			public Extract_DataExchange(Extract_DataExchange from = null) : base(from) { }
			public int nFileDuplicateNo = -1;
			public HashSet<string> saAttachmentFilesIncludeMasks = new HashSet<string>(), saAttachmentFilesExcludeMasks = new HashSet<string>();
			public string sOutFolder;
			public List<CFileData> saExtractedFilesList = new List<CFileData>();
		}
		public class GetInfo_DataExchange : CDataExchange
		{
			public GetInfo_DataExchange(GetInfo_DataExchange from = null) : base(from) { }
			public EGetInfoMode nMode;
			public string sPageRange = "all";
			public EUnitMeasure getPageSizeUnits = EUnitMeasure.Inch;
			public decimal minColorPixelsQtyPercentThreshold = 0.3m, minColorChannelsDifferencePercentThreshold = 6m, minEmptyPagePixelsQtyPercentThreshold = 0.5m;
			public List<int> naAcceptableBarcodeFormats;
			// answers
			public int nPages, nColorPages, nGrayPages;
			public EFileType nFileType;
			public string sNotEmptyPages;
			public List<CFileData> saEmbeddedFilesList = new List<CFileData>();
			public List<Tuple<int, bool>> colorInfoPageList;				// page no, is color
			public List<Tuple<int, SizeF>> pageSizesList;				// page no, size
			public List<Tuple<int, List<string>>> saPagesWithBarcodes = new List<Tuple<int, List<string>>>();
			public List<FileMetadataBase> metadataList;
			public List<string> bookmarkList;
		}
		public class GetList_DataExchange : CDataExchange
		{
			public string sINIFilePath;
			public HashSet<string> headers = new HashSet<string>();
		}
		public class Combine_DataExchange : CDataExchange
		{
			public class InputFileInfo { public string filepath; }
			public List<InputFileInfo> saFilesList = new List<InputFileInfo>();
			public CSaveSettings SaveSettings;
		}
		public class Collage_DataExchange : CDataExchange
		{
			public string[] saFilesList;
			public CSaveSettings SaveSettings;
		}
		#endregion

		#region printing
		public class CPagesCollage
		{
			public int nHorPagesOnTheSheet = 1, nVerPagesOnTheSheet = 1;
			public bool bStartNextDocOnNewSheet = true, bDrawFrameRect = true, bBookletMode;
			public decimal horSpace = 0.5M, verSpace = 0.5M;	// percent of the sheet
			public uint frameRectColor = 0xff000000;	// ARGB
			public CTextOnPageWatermark textWatermark;
			public Tp_PagesCollage.PageOrder nPageOrder;
			public Tp_PagesCollage.BookletBinding nBookletBinding;
		}
		public class CPrintSettings : CCopyable
		{
			public CPrintSettings(CPrintSettings from = null) : base(from) { }
			public string sPrinterName, sPageRange = "all", sPrintingColorProfile, sPrintoutFilePath;
			public EPrinterColorMode nColorMode = EPrinterColorMode.Default;
			public bool bUseAntialiasing = true, bPrintAsImage, bVectorizeText, bAllowCustomPaperSizeCreation, bIgnoreHardMargins, bPrintCutMarks, bOverprint, bPrintToFile;
			public int rasterizationResolution = 300, nCopies = 1, nPaperSizeID = -2, nSourceTrayID = -2, nResolutionID = -999;
			public int nHorOffset, nVerOffset, nZoomPercent = 100, nCutMarksOffset, m_nPagesPerPrintJob;
			public EPageRangeSelection nPageRangeSelection;
			public EPrintOrder nReverseOrder;
			public ECollationMode nCollate = ECollationMode.CollationMode_On;
			public EPageOrientation nPageOrientation = EPageOrientation.Portrait | EPageOrientation.Landscape;
			public EDuplexMode nDuplexMode = EDuplexMode.Default;
			public EAutoRotation nAutoRotate = EAutoRotation.AutoRotation_Allowed;
			public EHAlign nHorAlign;
			public EVAlign nVerAlign;
			public EScaleMode nScaleMode;
			public decimal minColorPixelsQtyPercentThreshold = 0.3m, minColorChannelsDifferencePercentThreshold = 6m;
			public Dictionary<string, int> TrayIDForPages;
			public Dictionary<string, EPrinterColorMode> ColorModeForPages = new Dictionary<string, EPrinterColorMode>();
			public Dictionary<string, Tuple<EHAlign, EVAlign>> AlignForPages;	// page range -> alignment
			public CPagesCollage PagesCollage = new CPagesCollage();
			public List<CPerPageWatermark> printInWatermarks;
		}
		public class Print_DataExchange : CDataExchange
		{
			public CPrintSettings PrintSettings;
			public bool bStartNewPrintSession, bCanTryAnotherHelper = true;
			public int nPrintedPages;
		}
		public class CListItemData
		{
			public string sFilePath;
			public Dictionary<string, string> fileMacros = new Dictionary<string, string>();
			public CPrintSettings PrintSettings;
			public int nSrcListItemIndex = -1, nPrintedPages;
			public bool bStartPrintingOnFrontSide;
			public RC printRetcode;
		}
		public class PrintList_DataExchange : CDataExchange
		{
			public CPrintSettings CommonPrintSettings;
			public List<CListItemData> itemsList = new List<CListItemData>();
			public bool bPrintExtraEmptyEvenPageInDuplex, bStartNewPrintSession;
			public string sPrintJobName;
		}
		public class CombineAndPrintList_DataExchange : CDataExchange
		{
			public CPrintSettings PrintSettings;
			public List<CListItemData> itemsList = new List<CListItemData>();
			public bool bStartNewPrintSession;
			public string sPrintJobName;
		}
		#endregion

		#region FTP / SFTP: the server is a local folder named by sHostName
		public class CFTPItemData
		{
			public string sName;
			public EFTPItemType nType;
			public long nSize;
			public DateTime dtModified;
			public List<CFTPItemData> subitemsList;
		}
		public class CFTPItem
		{
			public string sMaskToFindItems, sOutFolder;
			public ETransferMethod nTransferMethod;
			public ETraversalMode nTraversalMode;
			public ExistingFileMode nOverwriteExistingFile;
		}
		public class CFTPUploadItem
		{
			public string sMaskToFindLocalItems, sDirOnServer;
			public ETransferMethod nTransferMethod;
			public ETraversalMode nTraversalMode;
			public ExistingFileMode nOverwriteExistingFile;
		}
		public class CServerDataExchange : CDataExchange
		{
			public string sHostName, sUserName, sPassword, sAccessToken, sOutFolder;
			public int nServerPort;
			public SslMode ssl;
			public Authentication authentication;
		}
		public class FTP_ItemsList_DataExchange : CServerDataExchange
		{
			public bool bSslAcceptAllCertificates, bRecurseSubFolders;
			public EFtpTransferMode nTransferMode;
			public string sActualDir;
			public List<CFTPItemData> itemsList = new List<CFTPItemData>();
		}
		public class SFTP_ItemsList_DataExchange : FTP_ItemsList_DataExchange { public Tp_FtpSettings fts; }
		public class FTP_Items_DataExchange : CServerDataExchange
		{
			public bool bSslAcceptAllCertificates, deleteEmptySubfolders;
			public EFtpTransferMode nTransferMode;
			public EMoveMode nMoveMode;
			public List<CFTPItem> itemsList = new List<CFTPItem>();
		}
		public class SFTP_Items_DataExchange : FTP_Items_DataExchange { public Tp_FtpSettings fts; }
		public class FTP_UploadItems_DataExchange : CServerDataExchange
		{
			public bool bSslAcceptAllCertificates;
			public EFtpTransferMode nTransferMode;
			public List<CFTPUploadItem> itemsList = new List<CFTPUploadItem>();
		}
		public class SFTP_UploadItems_DataExchange : FTP_UploadItems_DataExchange { public Tp_FtpSettings fts; }
		#endregion

		#region mail: the server is a local folder of .eml files named by the host setting
		public class CMessageFileData : CFileData { public string m_sMessageUniqueID; }
		public class CMessageData
		{
			public string sUniqueID, sSubject, sFrom;
			public DateTime msgDate;
			public bool bHasAttachment;
			public long nLength;
		}
		public class CMailServerDataExchange : CServerDataExchange
		{
			public ExistingFileActions nOverwriteExistingFile;
			public string errorDetails;
			public new List<CMessageFileData> saOutFilesList = new List<CMessageFileData>();
		}
		public class POP3_CheckMailBoxSettings_DataExchange : CMailServerDataExchange { public int totalMessageCount; }
		public class POP3_MessageInfoList_DataExchange : CMailServerDataExchange
		{
			public EngineNG.MailInputFilters filters;
			public List<CMessageData> messageInfoList = new List<CMessageData>();
		}
		public class POP3_Messages_DataExchange : CMailServerDataExchange
		{
			public EngineNG.MailInputFilters filters;
			public List<string> saMessageUniqueIDs = new List<string>();
		}
		public class POP3_MessagesDelete_DataExchange : CMailServerDataExchange { public List<string> saMessageUniqueIDs = new List<string>(); }
		public class CIMAPFolder { public string sName; public int nTotalMessages; }
		public class CSearchParameter { public EConcatenationMode nConcatenationMode; public List<string> saStrings; }
		public class CMessageAction { public string sUniqueID; public Dictionary<EMessageAction, string> acts = new Dictionary<EMessageAction, string>(); }
		public class CIMAPDataExchange : CMailServerDataExchange
		{
			public string sImapSrv, sImapStartFolder;
		}
		public class IMAP_CheckConnection_DataExchange : CIMAPDataExchange
		{
			public Tp_IncomingEMailSettings ims;
			public int messageCount, totalMessageCount, recentMessageCount, firstUnseenMessageNumber, notSeenMessageCount;
			public string connectionWarning;
			public List<CIMAPFolder> foldersList = new List<CIMAPFolder>();
		}
		public class IMAP_MessagesList_DataExchange : CIMAPDataExchange
		{
			public bool bOnlyUnreadMessages;
			public DateTime arrivedSince = DateTime.MinValue, arrivedBefore = DateTime.MaxValue;
			public string sFromContains, sSubjectContains;
			public CSearchParameter saBodyContains, saBodyNotContains;
			public List<CMessageData> messagesList = new List<CMessageData>();
		}
		public class IMAP_Messages_DataExchange : CIMAPDataExchange
		{
			public bool bKeepMessageUnread;
			public Dictionary<string, CMessageData> saMessageUniqueIDs = new Dictionary<string, CMessageData>();
			public Func<string, string, bool> CheckMailBody;		// subject, body -> take the message
		}
		public class IMAP_MessagesActions_DataExchange : CIMAPDataExchange { public List<CMessageAction> msgsActions = new List<CMessageAction>(); }
		public class CMailMSGAddress { public string sEmail, sPersonName; }
		public class CMSGItemData
		{
			public List<CMailMSGAddress> targets, bcc;
			public string sSubject, sMessageBody, sMessageBodyFilePath;
			public bool bodyInTextFormat;
			public List<string> saAttachments;
		}
		public class SMTP_SendMessages_DataExchange : CServerDataExchange
		{
			public string sServerName;
			public decimal timeout;
			public CMailMSGAddress from;
			public List<CMSGItemData> messagesList = new List<CMSGItemData>();
		}
		#endregion
	}
}
