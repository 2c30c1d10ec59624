/*
 * Holds the conversion, loading and signing settings of a task-processor client and turns them
 * into IniFile queries that SendCommand from the Communicator base delivers; answers are then read
 * back from that same IniFile. Query helpers such as IsFileSupportedForConversion, CanConvertFile
 * and IsFileProcessLocallyOnly call FillConversionsList lazily. It asks once for the conversions
 * reachable for the current outFormats and caches them, together with the applications that would
 * still need installing, and Cleanup empties those caches. The Load/Save pairs move fields to and
 * from persisted ini sections, and the Set_..._PIL methods build editor property lists directly
 * from an IniFile, so both sides must agree on section and entry names.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using Utils;
using Gfx = Utils.Gfx;
using Utils.Controls;
using static Utils.Controls.Tp_DataStructExtender;
using Utils.Localization;

namespace TaskProcessor.Communicator
{
	public partial class TaskInvoker : Communicator
	{
        #region Properties

		// EditOperation
		public string  tsa_timeStampServerUrl = "http://timestamp.digicert.com";
		/// <summary>
		/// Sent under Query by SignFile together with tsa_timeStampServerUrl above. It is persisted
		/// by LoadSignSetting and SaveSignSetting, which use an empty string as the default exactly
		/// like this initializer.
		/// </summary>
		public string  tsa_basicAuthCredentials = "";
        // AppsInfo
        public AppsInfo appInfo = new AppsInfo();
        /// <summary>
        /// Maps extensions to FileType values and back. FillConversionsList,
        /// IsFileSupportedForConversion, TryBuildOutputFilename, the OutFormats list entries and
        /// the SetHelper_ parsing in LoadConvertSetting all resolve types through it. appInfo above
        /// supplies the per-application status and extension list that fill needInstallApps.
        /// </summary>
        public FilesInfo fileInfo = new FilesInfo();
		// LoadingSettings
		public int rasterizationResolution = 300;
        /// <summary>
        /// Sent as Query/UseAntialiasing by ConvertFile and round-tripped by
        /// LoadCommunicatorSetting/SaveCommunicatorSetting, which default it to true like this
        /// initializer.
        /// </summary>
        public bool useAntialiasing = true;
		/// <summary>
		/// Sent as Query/PageRange. ConvertFile and SaveCommunicatorSetting both replace a null,
		/// empty or whitespace-only value with "all", so a blank range never reaches the service or
		/// the stored settings.
		/// </summary>
		public string pageRange = "all";
		/// <summary>
		/// Default used when the RecurseSubfolders entry is absent, both by LoadConvertSetting and
		/// by the picker built in Set_ConvertSection_PIL. recurseSubfolders further down holds the
		/// value actually loaded.
		/// </summary>
		public bool Def_RecurseSubfolders = false;
		/// <summary>
		/// Written into every ConvertFile and ConvertFileUsingExternalSettings query.
		/// IsFileProcessLocallyOnly is a separate check that answers per type pair from the cached
		/// conversion data instead of from this flag.
		/// </summary>
		public bool processFilesLocallyOnly = false;
		/// <summary>
		/// Not sent by ConvertFile; it reaches the service through OnFillLoadingSettings as
		/// LoadingSettings/CorruptFileAction and is persisted by the communicator load/save pair.
		/// </summary>
		public CorruptFileAction corruptFileAction = CorruptFileAction.TryToProcess;
		public bool skipRepeatedPages;
		public bool removeBlankPages;
		/// <summary>
		/// Source passwords, sent as a string list by GetDocumentPreview, ConvertFile and SignFile.
		/// LoadCommunicatorSetting reads them with GetEncryptedStringList and a null default, so
		/// this can be null when nothing is stored.
		/// </summary>
		public List<string> srcPwd;
		/// <summary>
		/// "*.*" is the include default both here and in LoadCommunicatorSetting.
		/// extractExcludeMask below stays null until configured and is then written as a null list.
		/// </summary>
		internal List<string> extractIncludeMask = new List<string> { "*.*" };
		internal List<string> extractExcludeMask;
		public SortAttachments sortAttachments = SortAttachments.Name;
		/// <summary>
		/// Written as an integer into Query/UnknownAttachmentAction; Ignore is also the default
		/// LoadCommunicatorSetting falls back to.
		/// </summary>
		public UnknownAttachmentAction unknownAttachmentAction = UnknownAttachmentAction.Ignore;
		public string placeholderPath = "Filename";
		/// <summary>
		/// Unlike the other attachment fields, this list and copyAttachmentsByMask below are always
		/// loaded and saved in the fixed Attachments section, not in the section passed to the
		/// communicator load and save methods.
		/// </summary>
		public List<string> insertPlaceholderInsteadOfAttachmentByMask;
		public Tp_CopyAttachmentsByMask copyAttachmentsByMask = new Tp_CopyAttachmentsByMask();
		/// <summary>
		/// When true, OnExecutorUnexpectedEnd calls KnownAppsCleaner.KillAll after the executor
		/// process ends unexpectedly.
		/// </summary>
		public bool killHangingProcesses = true;
		public bool useInternalEnginesWheneverPossible;
		/// <summary>
		/// No initializer, so it holds the enum's zero value until LoadConvertSetting reads it with
		/// CreateNewFile as the default.
		/// </summary>
		public ExistingFileMode existingFileActions;
		public WhatToDoWithUnresolvedMacros unresolvedMacros;

		/// <summary>
		/// Post-processing actions for passed and failed files. LoadAdditionalSettings and
		/// SaveAdditionalSettings keep them in their own PassedFilesAction and FailedFilesAction
		/// sections.
		/// </summary>
		public Tp_PostProcessFilesAction passedFilesAction = new Tp_PostProcessFilesAction();
		public Tp_PostProcessFilesAction failedFilesAction = new Tp_PostProcessFilesAction();

		/// <summary>
		/// When non-empty, ConvertFile adds the watermark built by CreateDemoVersionTextWatermark
		/// to each query. DemoVersionText_DefPageRange below becomes its page range and
		/// DemoVersionLink its url, with null turned into an empty string.
		/// </summary>
		public string DemoVersionText { set; get; }
		public string DemoVersionText_DefPageRange = "1,last";
		public string DemoVersionLink { set; get; }

		/// <summary>
		/// Source of edit operations. ConvertFile merges the enabled sections whose names start
		/// with EditOper_, and SignFile requires the enabled SigningFileData_ sections.
		/// </summary>
		public IniFile EditOperSettings { set; get; }

        /// <summary>
        /// Preferred helper order per (source, destination) type pair. LoadConvertSetting parses it
        /// from SetHelper_&lt;src&gt;_&lt;dst&gt; entries, and SaveConvertSetting and
        /// OnFillConvertSettings write it back. Each list keeps the order of the entry's values,
        /// and only known HelperId names are kept.
        /// </summary>
        internal Dictionary<Tuple<FileType, FileType>, List<HelperId>>
                 userPreferences = new Dictionary<Tuple<FileType, FileType>, List<HelperId>>();

        /// <summary>
        /// Output name template. The same default string appears in LoadConvertSetting and in the
        /// picker in Set_FilesAndFolders_PIL, so a new default has to be changed in all three
        /// places. TryBuildOutputFilename expands it locally, while ConvertFile sends it
        /// unexpanded.
        /// </summary>
        public string outFileNameTemplate = "{*SrcFilename}{*WorksheetName}{*SrcFileMPageNo}." + "{*DstFileExt}";
        public string attachedFileNameTemplate = "{*SrcFilename}." + "{*DstFileExt}";
		/// <summary>
		/// Attachment handling sent as Query/ConvertAttachments. Separate is also the default for
		/// LoadConvertSetting and for the list box in Set_ConvertSection_PIL.
		/// </summary>
		public TreatAttachments convertAttachments = TreatAttachments.Separate;
		public bool grayscale;
		/// <summary>
		/// Destination password. ConvertFile sends it in plain form as Query/DstPwd, and
		/// SaveConvertSetting/LoadConvertSetting store it through the encrypted-string helpers.
		/// </summary>
		public string dstPwd = "";

		/// <summary>
		/// Default true in the field, in LoadConvertSetting and in the Set_FilesAndFolders_PIL
		/// picker.
		/// </summary>
		public bool keepOutputFilesOnAnyError = true;
		public Tp_KeepOriginalFileDateTime keepOriginalDateTime = new Tp_KeepOriginalFileDateTime();
		/// <summary>
		/// Persisted by the convert load/save pair, but not written into the ConvertFile query
		/// shown here.
		/// </summary>
		public bool restoreSubfolders = true;
        public bool recurseSubfolders = false;
		public List<string> subfolderExcludeMasks;

        /// <summary>
        /// May be null when no SaveMetadata entry exists. ConvertFile and SaveConvertSetting then
        /// pass a null list to SetIntList through the ?. operator.
        /// </summary>
        public List<MetadataType> saveMetadata;
		public bool saveIccProfile;
		/// <summary>
		/// Sent as integers in Query/OcrLanguages. LoadConvertSetting replaces this list with a new
		/// one when the entry exists and clears the existing list object when it does not.
		/// </summary>
		public List<OCRLanguage> ocrLanguages = new List<OCRLanguage>();
        /// <summary>
        /// Languages offered by the OCR language picker, in this order. Each is shown as its enum
        /// name split at camel-case boundaries, so ChineseSimplified is shown as two words.
        /// </summary>
        public readonly OCRLanguage[] supportedLangs = { OCRLanguage.Arabic,
                                                         OCRLanguage.ChineseSimplified,
                                                         OCRLanguage.ChineseTraditional,
                                                         OCRLanguage.Dutch,
                                                         OCRLanguage.English,
                                                         OCRLanguage.French,
                                                         OCRLanguage.German,
                                                         OCRLanguage.Hebrew,
                                                         OCRLanguage.Italian,
                                                         OCRLanguage.Japanese,
                                                         OCRLanguage.Korean,
                                                         OCRLanguage.Persian,
                                                         OCRLanguage.Portuguese,
                                                         OCRLanguage.Russian,
                                                         OCRLanguage.Spanish,
                                                         OCRLanguage.Polish, };
		/// <summary>
		/// OCR defaults: the page range "all", 200 dpi and a limit of 10 tasks. LoadConvertSetting
		/// and the pickers in Set_ConvertOCR_PIL use the same values, so all three must change
		/// together.
		/// </summary>
		public string OCRPageRange = "all";
		public int OCRRasterizationResolution = 200;
		public int OCRTaskNumberLimit = 10;
		public bool OCRRemoveNoise;
		public bool OCRSimdEnabled = true;

        /////////////////////////////
		// LoadingSettings
        /////////////////////////////
      /////////// CAD
		public bool cad_tryUseSHXFonts = true;
		/// <summary>
		/// Null unless configured. SaveAdditionalSettings writes a single empty entry in that case,
		/// which matches the default list shown by the SHX font folder picker.
		/// </summary>
		public List<string> cad_SHXFontFolders;
		/// <summary>
		/// Default format with -1 dimensions, the same value the paper-size picker uses as its
		/// default. When the entry is missing, LoadAdditionalSettings builds it from the string
		/// "Default".
		/// </summary>
		public Paper.PD cad_paperSizeLimit = new Paper.PD(Paper.Format.Default, -1, -1);
		/// <summary>
		/// -1 is the default in the field, in LoadAdditionalSettings and in the Default line weight
		/// editor.
		/// </summary>
		public int cad_defaultLineWeight = -1;
		/// <summary>
		/// AsInDocument is -1 in the CadDisplayLineWeight enum at the end of the class, so -1 is
		/// also the integer default read from the CADLib section.
		/// </summary>
		public CadDisplayLineWeight cad_displayLineWeight = CadDisplayLineWeight.AsInDocument;
		/// <summary>
		/// No initializer, so it starts at the enum's zero member, which is also the value
		/// LoadAdditionalSettings falls back to.
		/// </summary>
		public CadPreset cad_preset;
      /// <summary>
      /// "*all*" is the shared default here, in LoadAdditionalSettings and in the CAD
      /// worksheet-name editor.
      /// </summary>
      public string cad_worksheetName = "*all*";
		public bool cad_splitWorksheets;
		public CadPrintModelView cad_printModelView = CadPrintModelView.Print;
		public bool cad_skipLayersWithoutPlotEnabledFlag;
		public bool cad_fontsToBold;
		public bool cad_whiteColorBlack;
		public bool cad_LoadAsGrayscale;
		public Tp_Margins cad_PageMargins = new Tp_Margins();
        public string cad_ctbFilepath;

      /////////// WORD
		internal bool doc_updateFields;
		/// <summary>
		/// The doc_ fields are internal. LoadAdditionalSettings reads them from the WORD section,
		/// SaveAdditionalSettings writes them back there, and OnFillLoadingSettings flattens them
		/// into LoadingSettings with a DOC. prefix.
		/// </summary>
		internal DOCMarkupMode doc_markupMode = DOCMarkupMode.AsIs;
		internal DOCExportCreateBookmarks doc_exportCreateBookmarks = DOCExportCreateBookmarks.ExportCreateWordBookmarks;
		internal bool doc_hideRevisions;
		internal bool doc_skipComments;
		internal bool doc_enableMacros;
		internal bool doc_DownscaleShapesToPageSize;
		internal bool doc_MailMerge;
		internal string doc_MailMergeDataSource;
		
      /////////// XLS and CSV
		public List<string> excel_worksheetNames = new List<string> { "*all*" };
		/// <summary>
		/// excel_worksheetNames above defaults to a single "*all*" entry. Its editor also splits
		/// typed text on commas through additionalSeparators, so "A,B" becomes two names.
		/// </summary>
		public bool excel_splitWorksheets;
		public bool excel_hideMainWnd = true;
		public ScaleMode excel_exportScaleMode = ScaleMode.AsIs;
		/// <summary>
		/// Paired with excel_exportScaleMode. The Export scale mode picker edits both through the
		/// ExportScaleMode and ExportZoomPercent entries of the EXCEL section.
		/// </summary>
		public int excel_exportZoomPercent = 100;
		public bool excel_PrintHeadings;
		public XlsPrintCommentsLocation excel_PrintComments = XlsPrintCommentsLocation.PrintSheetEnd;
		public PageOrientation excel_ExportPageOrientation = PageOrientation.AsInDocument;
		public bool excel_GridLines;
		public bool excel_AutoFitColumns;
		/// <summary>
		/// Stored in its own EO section, but flattened into LoadingSettings as
		/// EO.RenderHTMLAsForPrinting next to the XLS entries.
		/// </summary>
		public bool eo_RenderHTMLAsForPrinting;

      /////////// CSV
		public string csv_Separator = ";";
		/// <summary>
		/// csv_Separator above defaults to ";" and this flag to true, in the field, in
		/// LoadAdditionalSettings and in the CSV editors.
		/// </summary>
		public bool csv_AutoFitColumns = true;

      /////////// PPT
		public PptPrintOutputType ppt_PrintOutputType = PptPrintOutputType.ppPrintOutputSlides;

      /////////// MSG
		public Tp_Margins msg_PageMargins = new Tp_Margins { left = 20, top = 20, right = 20, bottom = 20 };
		/// <summary>
		/// msg_PageMargins above starts at 20 on every side. LoadAdditionalSettings passes the same
		/// four 20 defaults and the margins picker uses the same Tp_Margins default.
		/// </summary>
		public bool msg_keepHeader = true;
		public bool msg_ignoreIndents;
		public bool msg_fixTextRowsWidth;

      /////////// Visio
		public int visio_PauseAfterLoadingFile = 3;

      /////////// eDrawings
		public ScaleMode eDrawings_scaleMode = ScaleMode.Shrink;

      /////////// PCL
		internal int pcl_LinesPerPage = -1; // [-1, ...]
		/// <summary>
		/// Unlike the other loaded values, the PCL editor items in Set_FormatLoadingSettings_PIL
		/// take their initial values from this field and pcl_LinesPerPage, not from the IniFile
		/// passed in.
		/// </summary>
		internal bool pcl_DetectPLTFileDimension = true;

      /////////// ZPL
		public int zpl_dpmm = 8; // [6, 8, 12, 24]
		/// <summary>
		/// When set, the width and height editors are tied to it through AddDependencyItemInverted
		/// in Set_FormatLoadingSettings_PIL.
		/// </summary>
		public bool zpl_autoSize;
		/// <summary>
		/// Width and height are in inches. The editors limit them to 0.1 through 15 in steps of
		/// 0.5.
		/// </summary>
		public decimal zpl_Width = 4; //[inch]
		public decimal zpl_Height = 6; //[inch]
		public string zpl_ProxyHost = "";
		public int zpl_ProxyPort = 0; // [0, 65535]
		/// <summary>
		/// Neither this nor the request timeout below has an editor in this class. Both are
		/// persisted in the ZPL section and forwarded through LoadingSettings.
		/// </summary>
		public int zpl_MaxLabelsPerRequest = 30;
		public int zpl_NextRequestTimeout = 1000;

      /////////// TEXT
		public Tp_Font txt_Font = new Tp_Font();
		/// <summary>
		/// -1 is the default code page here, in LoadAdditionalSettings and in the code-page list
		/// box built from GetCodepagesList(true).
		/// </summary>
		public int txt_CodePage = -1;
		/// <summary>
		/// Default spacing 0.15, also used by LoadAdditionalSettings and the Line spacing editor.
		/// </summary>
		public decimal txt_LineSpacing = 0.15m;
		public Paper.PD txt_PaperSize = new Paper.PD(Paper.Format.A4, -1, -1);
		public Tp_Margins txt_PageMargins = new Tp_Margins { left = 20, top = 20, right = 20, bottom = 20 };

      /////////// PDF
		public bool pdf_DrawAnnotations = true;
		/// <summary>
		/// Starts as an empty Paper.PD, while LoadAdditionalSettings builds it from the string
		/// "Default" when the entry is missing. The same applies to pdf_FromMailPageSize below.
		/// </summary>
		public Paper.PD pdf_FromHtmlPageSize = new Paper.PD();
		public Paper.PD pdf_FromMailPageSize = new Paper.PD();
		public string pdf_PortfolioFilesSorting;
		public bool pdf_UpdateCertificateIcon;
		/// <summary>
		/// JPEG embedding of loaded images; pdf_LoadImageAsJPEGQuality below defaults to 75, and
		/// its editor limits it to 25 through 100.
		/// </summary>
		public bool pdf_LoadImageAsJPEG;
		public int  pdf_LoadImageAsJPEGQuality = 75;
		public bool pdf_considerTransparencyDuringRendering;
		public bool pdf_tryRemoveFakeCoverFromPortfolio;

      /////////// HTML
		public decimal html_ZoomLevel;
		/// <summary>
		/// html_ZoomLevel above has no initializer and is read with GetFloat without a default, so
		/// it starts at 0, which the Zoom level editor also uses.
		/// </summary>
		public int html_CodePage = -1;
		public Tp_Margins html_PageMargins = new Tp_Margins();
		public HtmlToPdfAutoFitMode html_AutoFitX = HtmlToPdfAutoFitMode.ShrinkToFit;
		/// <summary>
		/// No initializer, so it starts at the enum's zero value. The Auto fit Y list box and
		/// LoadAdditionalSettings both use 0 as the default too.
		/// </summary>
		public HtmlToPdfAutoFitMode html_AutoFitY;
		public bool html_AllowProprietaryMediaFormats = true;

      /////////// ImageRaser
		public Gfx.ColorProfileAction imageRaster_colorProfileAction = Gfx.ColorProfileAction.ApplyEmbeddedProfile;
		/// <summary>
		/// Path of an external ICC profile. LoadAdditionalSettings reads it with an empty-string
		/// default, while the field itself starts as null.
		/// </summary>
		public string imageRaster_IccProfilePath;

      /////////// SaveSettings
		public List<FileType> outFormats = new List<FileType>{};
		/// <summary>
		/// Save settings keyed by output type. ConvertFile refuses any type missing here with
		/// RC.UnknownFileFormat before sending. Set_OutFormats_PIL offers exactly these keys as
		/// selectable formats and builds one editor node per value. outFormats above starts empty
		/// and is filled by LoadConvertSetting.
		/// </summary>
		public Dictionary<FileType, FormatSaveSettings> ofms = new Dictionary<FileType, FormatSaveSettings> {
			{ FileType.Bmp  , new Bmp_SaveSettings  () },
			{ FileType.DocX , new DocX_SaveSettings () },
			{ FileType.Gif  , new Gif_SaveSettings  () },
			{ FileType.Jpeg , new Jpeg_SaveSettings () },
			{ FileType.Pdf  , new Pdf_SaveSettings  () },
			{ FileType.Png  , new Png_SaveSettings  () },
			{ FileType.Svg  , new Svg_SaveSettings  () },
			{ FileType.Text , new Text_SaveSettings () },
			{ FileType.Tiff , new Tiff_SaveSettings () },
			{ FileType.Xps  , new Xps_SaveSettings  () },
			{ FileType.XlsX , new XlsX_SaveSettings () },
			{ FileType.Ods  , new Ods_SaveSettings  () },
			{ FileType.Dxf  , new Dxf_SaveSettings  () },
			{ FileType.Csv  , new Csv_SaveSettings  () },
		};

		/// <summary>
		/// Typed views of ofms. Each one indexes the dictionary, so a removed key throws
		/// KeyNotFoundException, and the as-cast yields null if the entry holds another settings
		/// type. DocX and Svg have no accessor here.
		/// </summary>
		public Bmp_SaveSettings  S_Bmp  {get{ return ofms[FileType.Bmp ] as Bmp_SaveSettings;}}
		public Gif_SaveSettings  S_Gif  {get{ return ofms[FileType.Gif ] as Gif_SaveSettings;}}
		public Jpeg_SaveSettings S_Jpeg {get{ return ofms[FileType.Jpeg] as Jpeg_SaveSettings;}}
		public Pdf_SaveSettings  S_Pdf  {get{ return ofms[FileType.Pdf ] as Pdf_SaveSettings;}}
		public Xps_SaveSettings  S_Xps  {get{ return ofms[FileType.Xps ] as Xps_SaveSettings;}}
		public XlsX_SaveSettings S_XlsX {get{ return ofms[FileType.XlsX] as XlsX_SaveSettings;}}
		public Ods_SaveSettings  S_Ods  {get{ return ofms[FileType.Ods ] as Ods_SaveSettings;}}
		public Dxf_SaveSettings  S_Dxf  {get{ return ofms[FileType.Dxf ] as Dxf_SaveSettings;}}
		public Csv_SaveSettings  S_Csv  {get{ return ofms[FileType.Csv ] as Csv_SaveSettings;}}
		public Png_SaveSettings  S_Png  {get{ return ofms[FileType.Png ] as Png_SaveSettings;}}
		public Text_SaveSettings S_Text {get{ return ofms[FileType.Text] as Text_SaveSettings;}}
		public Tiff_SaveSettings S_Tiff {get{ return ofms[FileType.Tiff] as Tiff_SaveSettings;}}

		//---------------------------------------------
        #endregion Properties
        //---------------------------------------------

        #region Public Methods

        public override void Cleanup()
		{
			// Besides the base cleanup, the cached conversion data is emptied, so the next
			// FillConversionsList call queries the service again. allPossibleApps uses ?. because
			// FillConversionsList can set it to null.
			base.Cleanup();
			availableConversions.Clear();
			needInstallApps.Clear();
			allPossibleApps?.Clear();
		}

		/////////////////////////////////////////
		public virtual RC GetDocumentPreview(string filepath, string archive, string outFolder,
				out string previewFilepath, List<string> srcPwd)
		/////////////////////////////////////////
		{
			// previewFilepath is null on every path except a successful send.
			previewFilepath = null;

			// This method checks Busy, while the convert and sign methods check executorDoing.
			if (Busy)
				return RC.ProcessBusy;

			// Starts as UndefinedError so the finally block closes the log record with that code
			// if building or sending the query throws.
			RC rc = RC.UndefinedError;
			var logRec = CreateLogRecord("Get document preview");

			try
			{
				var ini = new IniFile();
				ini.SetString("Query", "Verb", "GetDocumentPreview");
				ini.SetString("Query", "Filepath", filepath);
				if (!string.IsNullOrEmpty(archive))
					ini.SetString("Query", "Archive", archive);
				ini.SetString("Query", "OutFolder", outFolder);
				// The output name is fixed, so repeated previews into the same folder ask for the
				// same Preview.png name.
				ini.SetString("Query", "OutFileNameTemplate", "Preview.png");
				ini.SetStringList("Query", "SrcPwd", srcPwd);
				ini.SetUInt("OutFormat_Png", "PixelType", 50397960u);
				// The preview is requested at 96 dpi on both axes.
				ini.SetInt("OutFormat_Png", "HorResolution", 96);
				ini.SetInt("OutFormat_Png", "VerResolution", 96);

				// t0 is taken right before the send, so AttachLogFromTL gets the time of the
				// service call alone.
				var t0 = DateTime.Now;
				rc = SendCommand(ini);
				AttachLogFromTL(logRec, rc, t0);

				if (rc == RC.Ok)
					previewFilepath = ini.GetString("Result", "Filepath", "");
				else
					log?.Error("Get document preview failed: " + rc.GetDescription() + "\n" + filepath);
			}
			finally
			{
				// Runs on success, on failure and on exceptions, so the record opened by
				// CreateLogRecord is always closed.
				CloseLogRecord(logRec, rc);
			}

			return rc;
		}

		/////////////////////////////////////////
		public RC FillConversionsList()
		/////////////////////////////////////////
		{
			// Once any pair is cached, the method returns at once without querying. Changes to
			// outFormats therefore have no effect until Cleanup empties the cache.
			if (availableConversions.Count > 0)
				return RC.Ok;

			var data = new IniFile();
			data.SetString("Query", "Verb", "GetConversionsForFormat");
			// One numbered entry per requested output type. For outFormats [Pdf, Png] the query
			// holds DstFormat_0=(int)Pdf and DstFormat_1=(int)Png, and i later maps answers back
			// by the same positions.
			int i = 0;
			foreach (FileType ft in outFormats)
				data.SetInt("Query", 
						string.Format("DstFormat_{0}", i++), 
						(int)ft);

		    RC rc = SendCommand(data);

			if (rc != RC.Ok)
			{
                log?.Error($"FillConversionsList(): rc {rc.GetDescription()}\n\n");
				// Storing an Unknown/Unknown pair makes the cache non-empty. Later calls therefore
				// return Ok at once without asking again until Cleanup, and lookups of real type
				// pairs still find nothing.
				availableConversions[new Tuple<FileType, FileType>(FileType.Unknown, FileType.Unknown)] = new Tp_SourceFileFormatSettings();
				return rc;
			}

			// The answer for outFormats[i] sits in section SrcFormat_i as entries F_0, F_1 and so
			// on. The inner loop stops at the first index FromIni returns null for, and a repeated
			// source format for the same output overwrites the earlier entry.
			i = 0;
			foreach (FileType outFormat in outFormats)
			{
				int j = 0;
				Tp_SourceFileFormatSettings src;
				while ((src = Tp_SourceFileFormatSettings.FromIni(data, 
								string.Format("SrcFormat_{0}", i),
								string.Format("F_{0}", j++))) != null)
					availableConversions[new Tuple<FileType, FileType>(src.format, outFormat)] = src;
				i++;
			}

            // Null when the answer has no AllPossibleApps entry. The block below is then skipped
            // and needInstallApps stays empty.
            allPossibleApps = data.GetIntList("Result", "AllPossibleApps")?.Cast<AppId>().ToList();

            if (allPossibleApps != null)
            {
                foreach (AppId appId in allPossibleApps)
                {
                    AppsInfo.AppItemInfo appInfo = this.appInfo.GetAppInfo(appId);
                    // Only applications whose status is not CanUsed are recorded. Each extension
                    // in the semicolon-separated exts string is resolved separately, so "doc;docx"
                    // adds the application under each type that resolves, and extensions that do
                    // not resolve are skipped.
                    if (appInfo != null && appInfo.status != AppStatus.CanUsed)
                    {
                        foreach (var ext in appInfo.exts.Split(';'))
                        {
                            if (fileInfo.GetFileType(ext, out FileType ft) != RC.Ok)
                                continue;
                            if (!needInstallApps.ContainsKey(ft))
                                needInstallApps.Add(ft, new List<Tuple<AppId, AppStatus>>());
                            needInstallApps[ft].Add(new Tuple<AppId, AppStatus>(appId, appInfo.status));
                        }
                    }
                }
            }

			// Ok is returned even when no conversions were found; callers only see that through
			// empty lookups.
			return RC.Ok;
		}

		/////////////////////////////////////////
		public bool IsFileSupportedForConversion(string filepath,
							out FileType fileType,
							out AppId needApp, out RC rc)
		/////////////////////////////////////////
		{
			// Defaults for every early return. needApp stays Unknown unless an install entry is
			// found below.
			needApp = AppId.Unknown;
			rc      = RC.FileFormatNotSupported;

			// The result of FillConversionsList is ignored. After a failed query only the
			// Unknown/Unknown marker is cached, so the lookups below find nothing.
			FillConversionsList();

			// If the type cannot be determined, GetFileType's code is returned in rc and the
			// method answers false.
			rc = GetFileType(filepath, fileInfo, out fileType);
			if (RC.Ok != rc)
				return false;

			// The file counts as supported as soon as any configured output format has a cached
			// conversion from its type.
			foreach (FileType dstFormat in outFormats)
				if (availableConversions.ContainsKey(new Tuple<FileType, FileType>(fileType, dstFormat)))
				{
					rc = RC.Ok;
					return true;
				}

			// Only the first recorded application for this source type is reported because of the
			// break. WrongVersion maps to UnsupportedAppVersion and every other status maps to
			// ApplicationIsNotInstalled.
			if (needInstallApps.ContainsKey(fileType))
				foreach (Tuple<AppId, AppStatus> appStatus in needInstallApps[fileType])
				{
					needApp = appStatus.Item1;
					rc = appStatus.Item2 == AppStatus.WrongVersion ?
						RC.UnsupportedAppVersion :
						RC.ApplicationIsNotInstalled;

					break;
				}

			return false;

		}

		/////////////////////////////////////////
		public bool CanConvertFile(FileType src, FileType dst)
		/////////////////////////////////////////
		{
			// Answers only from the cache, so a pair whose destination is not in outFormats is
			// always reported as not convertible.
			FillConversionsList();
			return availableConversions.ContainsKey(new Tuple<FileType, FileType>(src, dst));
		}

		/////////////////////////////////////////
		public bool IsFileProcessLocallyOnly(FileType src, FileType dst)
		/////////////////////////////////////////
		{
			FillConversionsList();

			// A pair with no cached conversion is treated as local, so the method returns true for
			// it.
			if (!availableConversions.TryGetValue(new Tuple<FileType, FileType>(src, dst),
						out Tp_SourceFileFormatSettings cnv))
				return true;

			// Otherwise the answer is the inverse of the uploadingFileToInternet flag the service
			// reported for that conversion.
			return !cnv.uploadingFileToInternet;
		}

		/////////////////////////////////////////
		public bool TryBuildOutputFilename(string srcFilepath, FileType outFileType,
					string outFolder, out string outFilepath)
		/////////////////////////////////////////
		{
			outFilepath = null;

			// With MultipageType.Split for Text, Pdf or Tiff no single name is built and false is
			// returned. A null MultipageType counts as the enum's default value through
			// GetValueOrDefault.
			switch (outFileType)
			{
			case FileType.Text: if (S_Text.MultipageType.GetValueOrDefault() == MultipageType.Split) return false; break;
			case FileType.Pdf:  if (S_Pdf. MultipageType.GetValueOrDefault() == MultipageType.Split) return false; break;
			case FileType.Tiff: if (S_Tiff.MultipageType.GetValueOrDefault() == MultipageType.Split) return false; break;
			}

			// Only the source path and the destination extension are given to the expander. Any
			// other macro in outFileNameTemplate is resolved by MacrosWrapper.Expand from these
			// alone.
			var mw = new MacrosWrapper
			{
				srcFilepath = srcFilepath,
				dstFileExt = fileInfo.GetFileExtensionByType(outFileType, "ext")
			};

			// The expanded template is joined to outFolder. For a source Report.doc, Pdf output
			// and a default template that expands to Report.pdf, the result is
			// outFolder\Report.pdf.
			outFilepath = LongPath.Combine(outFolder, mw.Expand(outFileNameTemplate));

			return true;
		}

		/////////////////////////////////////////
		public RC ConvertFile(FileSource fs, string outFolder, FileType outFileType,
				out IniFile result, IniFile additionalIni=null)
		/////////////////////////////////////////
		{
			result = null;

            // Refuses a new conversion while the executor is running; result stays null.
            if (executorDoing)
                return RC.ProcessBusy;

			var t0 = DateTime.Now;
			// A positive fs.fileSize is trusted, and otherwise the length is read from disk. The
			// value only feeds the log title through ByteSize2ShortString.
			long fileLength = (fs.fileSize > 0) ? fs.fileSize : fs.filepath.GetFileLength();
			string fileSize = LanguageExtension.ByteSize2ShortString(fileLength);
			RC rc = RC.UndefinedError;
			// Paths in the title are shortened with ShortenPathUsingMacros so the log shows
			// macro-based paths.
			var logRec = CreateLogRecord($"Convert \"{fs.filepath.ShortenPathUsingMacros()}\" (file size: {fileSize}) to {outFileType}, out folder: \"{outFolder.ShortenPathUsingMacros()}\"");

			try
			{

				var ini = new IniFile();
				// Job and Verb mark the IniFile as a convert query for the service.
				ini.SetString("Query", "Job", "Query");
				ini.SetString("Query", "Verb", "ConvertFile");
				ini.SetString("Query", "Filepath", fs.filepath);
				// For a file inside an archive, the Archive entry carries the archive path at
				// position 0. SetInt with a final argument of 1 adds fs.archiveDuplicateIndex as
				// the entry's second value.
				if (!string.IsNullOrEmpty(fs.archive))
				{
					ini.SetString("Query", "Archive", fs.archive);
					ini.SetInt("Query", "Archive", fs.archiveDuplicateIndex, 1);
				}
				ini.SetString("Query", "PageRange", string.IsNullOrWhiteSpace(pageRange) ? "all" : pageRange);
				ini.SetBool("Query",   "RemoveBlankPages", removeBlankPages);
				ini.SetStringList("Query", "SrcPwd", srcPwd);
				ini.SetString("Query", "DstPwd", dstPwd);
				ini.SetBool("Query", "KeepOutputFilesOnAnyError", keepOutputFilesOnAnyError);
				// keepOriginalDateTime writes its own entries into the Query section.
				keepOriginalDateTime.Set(ini, "Query");

				ini.SetStringList("Query", "ExtractIncludeMask", extractIncludeMask);
				ini.SetStringList("Query", "ExtractExcludeMask", extractExcludeMask);
				ini.SetInt("Query", "SortAttachments",      (int)sortAttachments);
				ini.SetInt("Query", "UnknownAttachmentAction",  (int)unknownAttachmentAction);
				ini.SetString("Query", "PlaceholderPath",    placeholderPath);
				// Attachment masks go to the Attachments section, matching where
				// LoadCommunicatorSetting reads them.
				ini.SetStringList("Attachments", "insertPlaceholderInsteadOfAttachmentByMask", insertPlaceholderInsteadOfAttachmentByMask);
				copyAttachmentsByMask.Set(ini, "Attachments");

				// The folder is normalized before sending, while the log title above used the raw
				// value.
				ini.SetString("Query", "OutFolder", outFolder.NormalizePath());
				ini.SetBool("Query", "ProcessFilesLocallyOnly", processFilesLocallyOnly);
				ini.SetInt("Query", "RasterizationResolution", rasterizationResolution);
                ini.SetBool("Query", "UseAntialiasing", useAntialiasing);
				ini.SetInt("Query", "ConvertAttachments",  (int)convertAttachments);
				ini.SetBool("Query", "Grayscale", grayscale);
				ini.SetString("Query", "OutFileNameTemplate",        outFileNameTemplate);
				ini.SetString("Query", "AttachedFilenameTemplate", attachedFileNameTemplate);
				ini.SetInt("Query", "ExistingFileActions", (int)existingFileActions);
				ini.SetIntList("Query", "SaveMetadata", saveMetadata?.Cast<int>().ToList());
				ini.SetBool("Query", "SaveIccProfile", saveIccProfile);
				ini.SetBool("Query", "UseInternalEnginesWheneverPossible", useInternalEnginesWheneverPossible);
				// This is the only setting written into the General section rather than Query.
				ini.SetInt("General", "UnresolvedMacros",         (int)unresolvedMacros);

				// The demo watermark is added as an edit-operation section with a fixed name, next
				// to the EditOper_ sections merged further down.
				if (!string.IsNullOrEmpty(DemoVersionText))
					CreateDemoVersionTextWatermark().Set(ini, "EditOper_666_AddDemoLabel");

				// SaveFileInfoSetting comes from the base class and fills the FileInfo section.
				// The threshold editors in Set_FileInfo_PIL write the same section and entries.
				SaveFileInfoSetting(ini, "FileInfo");
				ini.SetFileType("Query", "OutFormat", fileInfo, outFileType);
				ini.SetIntList("Query", "OcrLanguages", ocrLanguages.Cast<int>().ToList());
				ini.SetString("Query", "OcrPageRange", OCRPageRange);
				ini.SetInt("Query", "OCRRasterizationResolution", OCRRasterizationResolution);
				ini.SetInt("Query", "OCRTaskNumberLimit", OCRTaskNumberLimit);
				ini.SetBool("Query", "OCRRemoveNoise", OCRRemoveNoise);
				ini.SetBool("Query", "OCRSimdEnabled", OCRSimdEnabled);

				// Each format's settings object writes its own section named by SectionName. An
				// unsupported type returns before anything is sent, and the finally block then
				// closes the log with rc still UndefinedError.
				if (ofms.TryGetValue(outFileType, out FormatSaveSettings val))
					val.Set(ini, val.SectionName);
				else
				{
					log?.Error($"{outFileType} doesn't support for saving\n");
					return RC.UnknownFileFormat;
				}


				// если вдруг формат вывода ПДФ - это проигнорируется
				if (outFileType != FileType.Pdf) S_Pdf?.Set(ini, S_Pdf.SectionName);
				// Only enabled edit operations are cloned in. additionalIni is merged last, after
				// every generated section.
				ini.Add(EditOperationsHelper.CloneEnabledOnlyEditOpers(EditOperSettings, "EditOper_"));
				if (additionalIni != null) ini.Add(additionalIni);

			    // result is assigned even when rc is not Ok, so callers can read any error details
			    // the service wrote into it.
			    rc = SendCommand(ini);
                result = ini;

                AttachLogFromTL(logRec, rc, t0);
			}
			finally
			{
				CloseLogRecord(logRec, rc);
			}

			return rc;
		}

		/////////////////////////////////////////
        public virtual RC ConvertFileUsingExternalSettings(FileSource fs, string outFolder, 
								FileType outFileType, IniFile cnvSettings,
								out IniFile result)
		/////////////////////////////////////////
		{
			result = null;

            if (executorDoing)
                return RC.ProcessBusy;

			var t0 = DateTime.Now;
			long fileLength = (fs.fileSize > 0) ? fs.fileSize : fs.filepath.GetFileLength();
			string fileSize = LanguageExtension.ByteSize2ShortString(fileLength);
			RC rc = RC.UndefinedError;
			var logRec = CreateLogRecord($"ConvertFileUsingExternalSettings \"{fs.filepath.ShortenPathUsingMacros()}\" (file size: {fileSize}) to {outFileType}, out folder: \"{outFolder.ShortenPathUsingMacros()}\"");

			try
			{
				// A null or empty cnvSettings starts a new IniFile. Otherwise every setting comes
				// from cnvSettings.Clone(null), and only the identity, output and locality entries
				// below are overwritten, so values in cnvSettings for those entries never reach
				// the service.
				var ini = cnvSettings.IsNullOrEmpty() ? new IniFile() : cnvSettings.Clone(null);
				ini.SetString("Query", "Job", "Query");
				ini.SetString("Query", "Verb", "ConvertFile");
				ini.SetString("Query", "Filepath", fs.filepath);
				if (!string.IsNullOrEmpty(fs.archive))
				{
					ini.SetString("Query", "Archive", fs.archive);
					ini.SetInt("Query", "Archive", fs.archiveDuplicateIndex, 1);
				}

				ini.SetString("Query", "OutFolder", outFolder.NormalizePath());
				ini.SetFileType("Query", "OutFormat", fileInfo, outFileType);
				ini.SetBool("Query", "ProcessFilesLocallyOnly", processFilesLocallyOnly);

			    rc = SendCommand(ini);
                // result is a separate clone of the sent IniFile, taken after the response was
                // written into it.
                result = ini.Clone(null);

                AttachLogFromTL(logRec, rc, t0);
			}
			finally
			{
				CloseLogRecord(logRec, rc);
			}

			return rc;
		}

		/////////////////////////////////////////
		public virtual RC SignFile(FileSource fs, string outFolder, IniFile signingData, out string signedFile)
		/////////////////////////////////////////
		{
			signedFile = null;

			if (executorDoing)
				return RC.ProcessBusy;

			var t0 = DateTime.Now;
			// Unlike ConvertFile, the length always comes from disk. A length of 0 produces a
			// title without the size part.
			long fileLength = fs.filepath.GetFileLength();
			string title = fileLength == 0
				? $"Try to Sign \"{fs.filepath.ShortenPathUsingMacros()}\""
				: $"Try to Sign {LanguageExtension.ByteSize2ShortString(fileLength)} \"{fs.filepath.ShortenPathUsingMacros()}\"";
			RC rc = RC.UndefinedError;
			// With no log, logRec is null and the log calls below are skipped through the ?.
			// operators.
			var logRec = log?.RedirectOutputTo(log?.NewRec(title, "?"));

			try
			{
				var ini = new IniFile();
				ini.SetString("Query", "Verb", "SignFile");
				ini.SetString("Query", "Filepath", fs.filepath);
				if (!string.IsNullOrEmpty(fs.archive))
				{
					ini.SetString("Query", "Archive", fs.archive);
					ini.SetInt("Query", "Archive", fs.archiveDuplicateIndex, 1);
				}
				ini.SetStringList("Query", "SrcPwd", srcPwd);
				ini.SetString("Query", "OutFolder", outFolder.NormalizePath());
				// Signing settings go in the Query section, taken from the fields LoadSignSetting
				// fills.
				ini.SetString("Query", "tsa_timeStampServerUrl", tsa_timeStampServerUrl);
				ini.SetString("Query", "tsa_basicAuthCredentials", tsa_basicAuthCredentials);

				// Signing data must exist as enabled SigningFileData_ sections in
				// EditOperSettings. Without any, the method returns InvalidParameter before
				// anything is sent.
				var signingIni = EditOperationsHelper.CloneEnabledOnlyEditOpers(EditOperSettings, "SigningFileData_");
				if (signingIni == null || signingIni.IsEmpty())
				{
					log?.Error("No signature information available");
					return RC.InvalidParameter;
				}
				ini.Add(signingIni);

				rc = SendCommand(ini);
				AttachLogFromTL(logRec, rc, t0);

				if (rc == RC.Ok)
					signedFile = LongPath.Combine(outFolder, LongPath.GetFileName(fs.filepath));
			}
			finally
			{
				CloseLogRecord(logRec, rc);
			}

			return rc;
		}

		/////////////////////////////////////
		public virtual Tp_TextWatermark CreateDemoVersionTextWatermark()
		/////////////////////////////////////
		{
			// The watermark is always enabled and is marked not for printing. Its font size is in
			// percent units, it is rotated by 90 counter-clockwise, and it is placed with the
			// given offsets. The text, page range and link come from the DemoVersion fields.
			return new Tp_TextWatermark
			{
				enabled   = true,
				forPrinting = false,
				pageRange = DemoVersionText_DefPageRange,
				template  = DemoVersionText,
				font = new Tp_Font
				{
					family   = "Arial",
					size     = 1.75m,
					color    = 0xff081040,
					sizeUnit = Measurement.Unit.Percent,
				},
				horPos = Position.super,
				verPos = Position.super,
				horOffset = -0.75m,
				verOffset = -60.0m,
				rotationAngle = 90,
				rotationClockwise = false,
				backgroundColor = 0x30ffffff,
				url = DemoVersionLink ?? ""
			};
		}


        #endregion Public Methods

        #region Property Lists

		/////////////////////////////////////////
		public void Set_ConvertSection_PIL(PropertyItemList lst, in IniFile from, string group, params string[] entries)
		/////////////////////////////////////////
		{
			// Each requested entry name adds its editor in the order given, and names without a
			// case are silently ignored.
			foreach (string entry in entries)
			{
				switch (entry)
				{
				case "RecurseSubfolders":
					{
						// Both values come from the Convert section, and the recurse flag uses
						// Def_RecurseSubfolders as its default. The picker's default object
						// carries the same flag.
						bool recurse = from.GetBool("Convert", "RecurseSubfolders", Def_RecurseSubfolders);
						var excludeMasks = from.GetStringList("Convert", "SubfolderExcludeMasks", null);
						lst.AddRecurseSubfoldersPicker(group, "Convert", "RecurseSubfolders", T._("Recurse subfolders"),
								recurse, excludeMasks, new Tp_RecurseSubfolders { recurseSubfolders = Def_RecurseSubfolders })
							.HelpTooltip = T._("Enable or disable subfolder recursion. When enabled, the program will process files from subdirectories too. To exclude certain subdirectories, optionally enter their paths in the Exclude certain subfolders field");
					}
					break;

				case "Internal_Cnv_Eng":
					{
						var engines = new List<string>();
						// Current settings keep helper order as SetHelper_ entries. When none
						// exist, the older single Internal_Cnv_Eng list is shown as it is.
						var helperNames = from.EnumNames("Convert", "SetHelper_");
						if (helperNames != null)
						{
							foreach (string helperName in helperNames)
							{
								var values = from.GetStringList("Convert", helperName, null);
								if (values.IsNullOrEmpty())
									continue;
								// Each entry becomes one editable text line. SetHelper_Doc_Pdf
								// with values X and Y becomes the line SetHelper_Doc_Pdf="X","Y".
								string line = helperName + "=";
								foreach (string value in values)
								{
									line = line + "\"" + value + "\"";
									if (value != values.Last())
										line += ",";
								}
								engines.Add(line);
							}
						}
						else
						{
							var oldEngines = from.GetStringList("Convert", "Internal_Cnv_Eng", null);
							if (oldEngines != null)
								engines.AddRange(oldEngines);
						}

						// The editor saves its lines as the Internal_Cnv_Eng list. BeforeSave
						// first removes every SetHelper_ entry from the target ini, so the edited
						// list is the only source left, and LoadConvertSetting later turns it back
						// into SetHelper_ entries.
						lst.AddTextEditorPicker(group, "Convert", "Internal_Cnv_Eng", T._("Convert engine(s)"),
							new EditableStringList_PickerControl.Data
							{
								list = engines,
								defaultText = "",
								alternateColor = true,
								BeforeSave = ini =>
								{
									var names = ini.EnumNames("Convert", "SetHelper_");
									if (names != null)
										ini.RemoveEntries("Convert", names.ToArray());
								}
							}).HelpTooltip = T._("Enter name(s) of specific converting engines to change the priority of file conversion engines. Don't change this setting unless it was advised by our customer service");
					}
					break;

				case "ConvertAttachments":
					{
						// The "---" rows with value -1 are visual separators between the
						// separate-output, combined and original-attachments groups of choices.
						var items = new List<Tuple<string, int>>
						{
							new Tuple<string, int>(LocalizedEnums.GetNameOf_TreatAttachments(TreatAttachments.Ignore), (int)TreatAttachments.Ignore),
							new Tuple<string, int>(LocalizedEnums.GetNameOf_TreatAttachments(TreatAttachments.Separate), (int)TreatAttachments.Separate),
							new Tuple<string, int>(LocalizedEnums.GetNameOf_TreatAttachments(TreatAttachments.Separate_DocumentAndAttachments_SaveAttachmentsAsIs), (int)TreatAttachments.Separate_DocumentAndAttachments_SaveAttachmentsAsIs),
							new Tuple<string, int>(LocalizedEnums.GetNameOf_TreatAttachments(TreatAttachments.ConvertOnlyAttachments), (int)TreatAttachments.ConvertOnlyAttachments),
							new Tuple<string, int>("---", -1),
							new Tuple<string, int>(LocalizedEnums.GetNameOf_TreatAttachments(TreatAttachments.Combine), (int)TreatAttachments.Combine),
							new Tuple<string, int>(LocalizedEnums.GetNameOf_TreatAttachments(TreatAttachments.Combine_BeforeMainDocument), (int)TreatAttachments.Combine_BeforeMainDocument),
							new Tuple<string, int>(LocalizedEnums.GetNameOf_TreatAttachments(TreatAttachments.Combine_OnlyAttachments), (int)TreatAttachments.Combine_OnlyAttachments),
							new Tuple<string, int>("---", -1),
							new Tuple<string, int>(LocalizedEnums.GetNameOf_TreatAttachments(TreatAttachments.Convert_DocumentWithOriginalAttachments), (int)TreatAttachments.Convert_DocumentWithOriginalAttachments),
						};
						// The stored integer is read from Convert/ConvertAttachments with Separate
						// as both initial value and default.
						lst.AddListBox(group, "Convert", "ConvertAttachments", T._("Attachments handling"),
								from.GetInt("Convert", "ConvertAttachments", (int)TreatAttachments.Separate), (int)TreatAttachments.Separate, items)
							.HelpTooltip = T._("Set how the program must handle file with attachments, such as PDF Portfolio or Outlook Email message files");
					}
					break;

				case "insertPlaceholderInsteadOfAttachmentByMask":
					{
						// SaveDefaultValueToo is switched off, so an unchanged default mask list
						// is not written back.
						var picker = lst.AddTextEditorPicker(group, "Attachments", "insertPlaceholderInsteadOfAttachmentByMask",
								T._("Insert placeholder instead of attachment by file mask"),
								from.GetStringList("Attachments", "insertPlaceholderInsteadOfAttachmentByMask", null), "", true);
						picker.SaveDefaultValueToo = false;
						picker.HelpTooltip = T._("To insert a placeholder instead of specific types of attachments, use this mask. For example, *.xlsx");
					}
					break;

				case "copyAttachmentsByMask":
					// A null entry name is passed because the custom dialog writes its own entries
					// into the Attachments section.
					lst.AddCustomDialogPicker(group, "Attachments", (string)null, T._("Copy attachments by mask"),
							new CustomDialogData<CopyAttachmentsByMask_PickerControl>(from, null))
						.HelpTooltip = T._("Copy attachments by mask to the selected folder");
					break;
				}
			}
		}

		/////////////////////////////////////////
		public void Set_DocumentConvertingSettings_PIL(PropertyItemList lst, in IniFile from)
		/////////////////////////////////////////
		{
			// The page range and repeated-page options are delegated to Set_GeneralSection_PIL
			// from the base class, under this method's group.
			string group = T._("Document converting settings");
			Set_GeneralSection_PIL(lst, in from, group, "PageRange", "SkipRepeatedPages");

			// A missing SaveMetadata entry gives an empty list, so no metadata type is
			// preselected.
			var metadata = from.GetIntList("Convert", "SaveMetadata") ?? new List<int>();
			// Only the values 0, 1 and 3 are offered, each labelled as written here;
			// LoadConvertSetting casts the stored integers to MetadataType.
			var metadataChoices = new List<Tuple<int, string>>
			{
				new Tuple<int, string>(0, "EXIF"),
				new Tuple<int, string>(1, "IPTC"),
				new Tuple<int, string>(3, "XMP"),
			};
			var defMetadata = new List<int>();
			lst.AddListBoxMultiSelect(group, "Convert", "SaveMetadata", T._("Save metadata"),
					in metadata, in defMetadata, in metadataChoices, false)
				.HelpTooltip = T._("Save metadata from the source files such as EXIF, IPTC, XMP and keep it in the output files");
			lst.AddBool(group, "Convert", "SaveIccProfile", T._("Save ICC profile"), from.GetBool("Convert", "SaveIccProfile", false), false)
				.HelpTooltip = T._("Save the ICC color profile in the output file if it exists in the source image file");
			lst.AddBool(group, "Convert", "Grayscale", T._("Grayscale"), from.GetBool("Convert", "Grayscale", false), false);

			// The engine editor is added last, under the same document group.
			Set_ConvertSection_PIL(lst, in from, group, "Internal_Cnv_Eng");
		}

		/////////////////////////////////////////
		public void Set_Convert_PIL(PropertyItemList lst, in IniFile from, bool hasItemList, bool hasUdmMacros)
		/////////////////////////////////////////
		{
			// Groups are added in this order: task processor, page layout, attachments, document
			// settings, then files and folders. The order of calls sets the order of groups in the
			// list.
			string group = T._("Task processor");
			Set_GeneralSection_PIL(lst, in from, group, "DisabledHelpers", "KillHangingProcesses", "UseInternalEnginesWheneverPossible");

			group = T._("Page layout");
			Set_GeneralSection_PIL(lst, in from, group, "RasterizationResolution", "UseAntialiasing");

			group = T._("Attachments");
			// Attachment options are split between this class's convert section and the base
			// general section, but they are shown under one group.
			Set_ConvertSection_PIL(lst, in from, group, "ConvertAttachments", "insertPlaceholderInsteadOfAttachmentByMask", "copyAttachmentsByMask");
			Set_GeneralSection_PIL(lst, in from, group, "SortAttachments", "UnknownAttachmentAction", "PlaceholderPath", "ExtractIncludeMask", "ExtractExcludeMask");

			Set_DocumentConvertingSettings_PIL(lst, in from);
			Set_FilesAndFolders_PIL(lst, in from, hasItemList, hasUdmMacros);
		}

		/////////////////////////////////////////
		public void Set_Signing_PIL(PropertyItemList lst, in IniFile from)
		/////////////////////////////////////////
		{
		}

		/////////////////////////////////////////
		public void Set_FilesAndFolders_PIL(PropertyItemList lst, in IniFile from, bool hasItemList, bool hasUdmMacros)
		/////////////////////////////////////////
		{
			string group = T._("Files and folders");
			// Source passwords come from the base general-section builder.
			Set_GeneralSection_PIL(lst, in from, group, "SrcPwd");

			lst.AddBool(group, "Convert", "RestoreSubfolders", T._("Restore subfolders"), from.GetBool("Convert", "RestoreSubfolders", true), true)
				.HelpTooltip = T._("Keep the same subfolder structure as in the input folder (if a folder is set as a source)");

			Set_ConvertSection_PIL(lst, in from, group, "RecurseSubfolders");

			lst.AddListBox(group, "Convert", "ExistingFileActions", T._("Existing file action"),
					from.GetInt("Convert", "ExistingFileActions", 0), 0,
					LocalizedEnums.NamesOf<ExistingFileMode>(LocalizedEnums.GetNameOf_ExistingFileMode))
				.HelpTooltip = T._("Define what the program should do if the output folder already has a file with the same filename: Create new file, Overwrite, Skip");
			// The password is read through GetEncryptedString, matching SaveConvertSetting's
			// SetEncryptedString for DstPwd.
			lst.AddPasswordEdit(group, "Convert", "DstPwd", T._("Destination file password"), from.GetEncryptedString("Convert", "DstPwd", ""), "")
				.HelpTooltip = T._("Enter a password to password-protect converted files. Password protection will apply to all successfully processed files from the current session");
			lst.AddBool(group, "Convert", "KeepOutputFilesOnAnyError", T._("Keep output files on any error"), from.GetBool("Convert", "KeepOutputFilesOnAnyError", true), true)
				.HelpTooltip = T._("Define what the program should do if it encounters an error (for example, if a watermark file is missing). If changed to No, the program will not save files in the output folder in case of an error");
			// The default template string here must match the outFileNameTemplate initializer and
			// LoadConvertSetting. The same goes for the attached-file template below.
			lst.AddMacrosPicker(group, "Convert", "OutFileNameTemplate", T._("Output filename template"),
					from.GetString("Convert", "OutFileNameTemplate", "{*SrcFilename}{*WorksheetName}{*SrcFileMPageNo}.{*DstFileExt}"),
					"{*SrcFilename}{*WorksheetName}{*SrcFileMPageNo}.{*DstFileExt}",
					MacrosWrapper.Get_OutFilepathTemplate_MacroList(true, hasItemList, hasUdmMacros))
				.HelpTooltip = T._("Modify the output file name template using macros and/or arbitrary text. The default output name is: {*SrcFilename}{*WorksheetName}{*SrcFileMPageNo}.{*DstFileExt}\n{*SrcFilename} – source file name;\n{*WorksheetName} – worksheet file name (for Excel or CAD files);\n{*SrcFileMPageNo} – source file page number (\"M\" stands for multiple pages, this macro does not add page number \"1\" to single-page files);\n{*DstFileExt} – destination file extension.\nClick the {=} icon to add other built-in macros, such as date/time, source file's page number, and more");
			lst.AddMacrosPicker(group, "Convert", "AttachedFilenameTemplate", T._("Attached filename template"),
					from.GetString("Convert", "AttachedFilenameTemplate", "{*SrcFilename}.{*DstFileExt}"),
					"{*SrcFilename}.{*DstFileExt}",
					MacrosWrapper.Get_OutFilepathTemplate_MacroList(true, hasItemList, hasUdmMacros))
				.HelpTooltip = T._("Modify the attached file name template using macros and/or arbitrary text. The default output name is: {*SrcFilename}.{*DstFileExt}\n{*SrcFilename} – source file name;\n{*DstFileExt} – destination file extension.\nClick the {=} icon to add other built-in macros, such as date/time, source file's page number, and more");
			// The custom dialog reads and writes the keep-date entries itself;
			// KeepOriginalDateTime is the entry name passed for it.
			lst.AddCustomDialogPicker(group, "Convert", "KeepOriginalDateTime", T._("Keep source files' original date/time"),
					new CustomDialogData<KeepOriginalFileDateTime_PickerControl>(from, null))
				.HelpTooltip = T._("With this option enabled, you can save the source files' properties and keep them in the converted files' properties: last write (last modified) time and date");
		}

		/////////////////////////////////////////
		public void Set_ConvertPostProcessing_PIL(PropertyItemList lst, in IniFile from)
		/////////////////////////////////////////
		{
			string group = T._("Post processing");
			// Both pickers use the PostProcessing section with an empty entry name. Only
			// Data.succeedFiles tells the passed-files dialog from the failed-files one.
			lst.AddCustomDialogPicker(group, "PostProcessing", "", T._("Successfully processed files"),
					new CustomDialogData<PostActionOfProcessedFiles>(from, new PostActionOfProcessedFiles.Data { succeedFiles = true }))
				.HelpTooltip = T._("Choose an action to perform on the successfully converted files");
			lst.AddCustomDialogPicker(group, "PostProcessing", "", T._("Files that failed to process"),
					new CustomDialogData<PostActionOfProcessedFiles>(from, new PostActionOfProcessedFiles.Data { succeedFiles = false }))
				.HelpTooltip = T._("Select an action to be performed with files that failed to convert for some reason");
		}

		/////////////////////////////////////////
		public void Set_ConvertOCR_PIL(PropertyItemList lst, in IniFile from)
		/////////////////////////////////////////
		{
			string group = T._("OCR");

			// Without a stored list, the same single-value list used as the picker default is
			// preselected.
			var languages = from.GetIntList("Convert", "OcrLanguages") ?? new List<int> { 24 };
			var defLanguages = new List<int> { 24 };
			var choices = new List<Tuple<int, string>>();
			foreach (OCRLanguage lang in supportedLangs)
				choices.Add(new Tuple<int, string>((int)lang, lang.ToString().SplitToWordsByCamelCase()));

			lst.AddListBoxMultiSelect(group, "Convert", "OcrLanguages", T._("OCR languages"), in languages, in defLanguages, in choices, false)
				.HelpTooltip = T._("Select the language that is contained in your source file(s). For better results, only select the languages that are present in your source files");
			lst.AddPageRangePicker(group, "Convert", "OcrPageRange", T._("OCR page range"), from.GetString("Convert", "OcrPageRange", "all"), "all")
				.HelpTooltip = T._("Specify a page, specific pages, or a range of pages to be OCR processed");
			// Resolution range 54 to 16384 dpi in steps of 150, default 200; the task limit below
			// starts at 2.
			lst.AddLongUpDown(group, "Convert", "OCRRasterizationResolution", T._("OCR rasterization resolution"),
					from.GetInt("Convert", "OCRRasterizationResolution", 200), 200L, 54L, 16384L, 150L, "{0} dpi")
				.HelpTooltip = T._("OCR rasterization resolution value (DPI, Dots Per Inch) affects the quality of files when they are OCRed. Default value: 200 DPI");
			lst.AddLongUpDown(group, "Convert", "OCRTaskNumberLimit", T._("OCR task number limit"),
					from.GetInt("Convert", "OCRTaskNumberLimit", 10), 10L, 2L, int.MaxValue, 1L, null)
				.HelpTooltip = T._("OCR task number limit. Default value: 10");
			lst.AddBool(group, "Convert", "OCRRemoveNoise", T._("OCR remove noise"), from.GetBool("Convert", "OCRRemoveNoise", false), false)
				.HelpTooltip = T._("Enable or disable noise removal in input raster images to improve OCR accuracy by filtering out visual artifacts. Source files, such as scanned documents, may contain unwanted elements or distortions that can prevent from accurately identifying and converting text, which may result in errors");
			lst.AddBool(group, "Convert", "OCRSimdEnabled", T._("OCR SIMD enabled"), from.GetBool("Convert", "OCRSimdEnabled", true), true)
				.HelpTooltip = T._("Enable or disable SIMD (Single Instruction, Multiple Data) optimization for OCR processing. Enabling this feature improves performance by processing data in parallel, reducing the overall time needed for OCR tasks. Note: This option is only available on 64-bit Windows systems");
		}

		/////////////////////////////////////////
		public void Set_OutFormats_PIL(PrEdNode node, IniFile from)
		/////////////////////////////////////////
		{
			// Formats are ordered by enum name, case-insensitively under the invariant culture, so
			// the order does not depend on the user's locale.
			Comparison<FileType> byName = (x, y) => string.Compare(x.ToString(), y.ToString(), true, CultureInfo.InvariantCulture);

			var formats = new List<FileType>(ofms.Keys);
			formats.Sort(byName);

			var choices = new List<Tuple<int, string>>();
			foreach (FileType ft in formats)
				choices.Add(new Tuple<int, string>((int)ft, ft.ToString().ToUpperInvariant()));

			// Without a stored OutFormats list, every format in ofms is preselected. In that case
			// selected is the same list object as formats, sorted a second time.
			var selected = from.GetFileTypesList("Convert", "OutFormats", fileInfo) ?? formats;
			selected.Sort(byName);
			var selectedIds = new List<int>();
			foreach (FileType ft in selected)
				selectedIds.Add((int)ft);

			if (node.pil == null)
				node.pil = new PropertyItemList();

			// Picker default selection, given as raw FileType integers.
			var defFormats = new List<int> { 401, 407, 900, 902, 901, 904 };
			node.pil.AddListBoxMultiSelect(null, "Convert", "OutFormats", T._("Available output formats"),
					in selectedIds, in defFormats, in choices, false)
				.HelpTooltip = T._("Configure the list of all available output file formats. Please note that file conversion to formats that are not set as default (XPS, DOCX, GIF) may have limited functionality");

			// The More node collects the settings of less common formats; its property list is
			// created only when a format is moved there.
			var moreNode = node.Add(T._("More"), null);
			var lst = new PropertyItemList();

			foreach (FormatSaveSettings s in ofms.Values)
			{
				FileType ft = s.FileType;
				var parent = node;
				// Pdf, Text and types whose integer value lies between 900 and 902 stay directly
				// under node. Every other format gets its settings node under More.
				if (ft != FileType.Pdf && ft != FileType.Text && ((int)ft < 900 || (int)ft > 902))
				{
					parent = moreNode;
					if (moreNode.pil == null)
						moreNode.pil = new PropertyItemList();
				}

				// Each format writes its editors into a fresh list, which becomes that format's
				// child node. lst is replaced after each Add, so no two nodes share a list.
				s.Set_Format_PIL(lst, in from, s.SectionName, null);
				parent?.Add(s.Name.ToUpperInvariant(), lst);
				lst = new PropertyItemList();
			}
		}

		/////////////////////////////////////////
		public void Set_FormatLoadingSettings_PIL(PropertyItemList commonList, in IniFile from, bool forPrinting, PrEdNode root = null)
		/////////////////////////////////////////
		{
			// Each group's items are built in lst and then handed over by the local AddGroup
			// function.
			var lst = new PropertyItemList();

			// AddGroup gives the current list to root as a named child when a tree is given and
			// also appends its items to commonList. It then starts a new list, so each group's
			// items appear once in each target.
			void AddGroup(string groupName)
			{
				root?.Add(groupName, lst);
				commonList.AddRange(lst);
				lst = new PropertyItemList();
			}

			// Margin variables are reused by every group that reads four PageMargins values.
			decimal left, top, right, bottom;

			// CAD
			lst.Begin_SubGroup("File loading settings", "CAD");
			// Every group follows the same pattern: Begin_SubGroup, items, End_SubGroup, then
			// AddGroup. AddGroup must come after End_SubGroup so the closed subgroup moves as a
			// whole into commonList and the tree.
			lst.AddString(null, "CADLib", "WorksheetName", T._("Worksheet name"), from.GetString("CADLib", "WorksheetName", "*all*"), "*all*")
				.HelpTooltip = T._("Select which worksheets should be processed: all, default, or a specific worksheet");
			lst.AddBool(null, "CADLib", "SplitWorksheets", T._("Split worksheets"), from.GetBool("CADLib", "SplitWorksheets", false), false)
				.HelpTooltip = T._("Split multi-sheet drawings when processing Excel files and process each sheet independently");
			// Labels are produced per enum value by the lambda. Values without a case fall back to
			// their enum name.
			lst.AddListBox((string)null, "CADLib", "PrintModelView", T._("\"Model view\" tab processing"),
					from.GetInt("CADLib", "PrintModelView", (int)CadPrintModelView.Print), (int)CadPrintModelView.Print,
					LocalizedEnums.NamesOf<CadPrintModelView>(x =>
					{
						switch (x)
						{
						case CadPrintModelView.Skip:               return T._("Ignore \"Model view\" tab");
						case CadPrintModelView.Print:              return T._("Process all tabs");
						case CadPrintModelView.PrintOnlyModelView: return T._("Process \"Model view\" tab only");
						default:                                   return x.ToString();
						}
					}))
				.HelpTooltip = T._("Check whether you want to ignore the \"Model view\" tab, process only the \"Model view\" tab, or process all worksheet tabs");
			lst.AddBool(null, "CADLib", "SkipLayersWithoutPlotEnabledFlag", T._("Disable \"Not to Plot\" layers"), from.GetBool("CADLib", "SkipLayersWithoutPlotEnabledFlag", false), false)
				.HelpTooltip = T._("Some layers have \"Plot\" property turned off. By default, the program will process them like any other layer. Enable this option to skip \"Not to Plot\" layers processing");
			lst.AddBool(null, "CADLib", "FontsToBold", T._("Fonts to bold"), from.GetBool("CADLib", "FontsToBold", false), false)
				.HelpTooltip = T._("Try making fonts bold to make the text look thicker");
			lst.AddBool(null, "CADLib", "WhiteColorBlack", T._("Force white to black on white"), from.GetBool("CADLib", "WhiteColorBlack", false), false)
				.HelpTooltip = T._("White letters on a white background, in black color");
			lst.AddInt(null, "CADLib", "DefaultLineWeight", T._("Default line weight"), from.GetInt("CADLib", "DefaultLineWeight", -1), -1)
				.HelpTooltip = T._("Change how the lines of a CAD drawing should be rendered. You can make them thinner or thicker");
			lst.AddListBox((string)null, "CADLib", "DisplayLineWeight", T._("Display line weight"),
					from.GetInt("CADLib", "DisplayLineWeight", (int)CadDisplayLineWeight.AsInDocument), (int)CadDisplayLineWeight.AsInDocument,
					LocalizedEnums.NamesOf<CadDisplayLineWeight>(x =>
					{
						switch (x)
						{
						case CadDisplayLineWeight.Yes:          return T._("Yes");
						case CadDisplayLineWeight.No:           return T._("No");
						case CadDisplayLineWeight.AsInDocument: return T._("As in document");
						default:                                return x.ToString();
						}
					}))
				.HelpTooltip = T._("\"Yes\" means that the program uses line weights as in DWG or DXF drawing it processes;\n\"No\" means that the program uses the same standard thickness without applying any special size;\n\"As in document\" means that the program gets the line weight value from the DWG or DXF file header");
			lst.AddListBox((string)null, "CADLib", "Preset", T._("Preset"),
					from.GetInt("CADLib", "Preset", (int)CadPreset.AutoCad), (int)CadPreset.AutoCad,
					LocalizedEnums.NamesOf<CadPreset>(x =>
					{
						switch (x)
						{
						case CadPreset.AutoCad: return "AutoCAD";
						case CadPreset.Cadlib:  return "CadLib";
						default:                return x.ToString();
						}
					}))
				.HelpTooltip = T._("AutoCAD: Saving to PDF using AutoCAD/TrueView’s \"Publish to PDF\" standards; else Cadlib");
			// The CAD paper-size limit is edited in millimetres and built from the string
			// "Default" when the entry is missing.
			lst.AddPaperSizeForCADPicker(null, "CADLib", "PaperSizeLimit", T._("Paper size limit"),
					Paper.PD.FromIni(from, "CADLib", "PaperSizeLimit", "Default"),
					new Paper.PD(Paper.Format.Default, -1, -1), Measurement.Unit.Millimeter)
				.HelpTooltip = T._("Set the maximum paper size for processing CAD drawings. Select between \"Standard\" or \"Custom\" paper size");
			lst.AddBool(null, "CADLib", "TryUseSHXFonts", T._("Try to use SHX fonts"), from.GetBool("CADLib", "TryUseSHXFonts", true), true)
				.HelpTooltip = T._("By default, the program tries to use SHX fonts (if your drawings have them). This setting is enabled by default");
			// A missing folder list shows one empty row, the same shape SaveAdditionalSettings
			// writes for a null list.
			lst.AddFolderListPicker(null, "CADLib", "SHXFontFolders", T._("SHX font folders"),
					from.GetStringList("CADLib", "SHXFontFolders", null) ?? new List<string> { "" }, "")
				.HelpTooltip = T._("Specify the folder(s) with SHX fonts that are usually included with CAD software (AutoCAD, SolidWorks, etc.)");
			lst.AddBool(null, "CADLib", "LoadAsGrayscale", T._("Load as grayscale"), from.GetBool("CADLib", "LoadAsGrayscale", false), false)
				.HelpTooltip = T._("Make CAD drawings grayscale (in shades of gray)");
			lst.AddFilePicker(null, "CADLib", "CTBFilepath", T._("CTB or STB file path"), from.GetString("CADLib", "CTBFilepath", null), null, null)
				.HelpTooltip = T._("Optional path to Color-Dependent Plot Style Table (.ctb or .stb)");
			// PageMargins holds four indexed values, left, top, right and bottom, at positions 0
			// to 3, each defaulting to 0 here.
			left   = from.GetFloat("CADLib", "PageMargins", 0, 0);
			top    = from.GetFloat("CADLib", "PageMargins", 0, 1);
			right  = from.GetFloat("CADLib", "PageMargins", 0, 2);
			bottom = from.GetFloat("CADLib", "PageMargins", 0, 3);
			lst.AddMarginsPicker(null, "CADLib", "PageMargins", T._("Page margins"), left, top, right, bottom, new Tp_Margins())
				.HelpTooltip = T._("Set custom page margins for CAD drawings in points: left, right, top, and bottom");
			lst.End_SubGroup();
			AddGroup("CAD");

			// Email message
			lst.Begin_SubGroup("File loading settings", "Email message");
			// The page size for email messages is stored in the Format.PDF section as
			// FromMailPageSize, the entry pdf_FromMailPageSize is loaded from.
			lst.AddPaperSizePicker(null, "Format.PDF", "FromMailPageSize", T._("Page size"),
					Paper.PD.FromIni(from, "Format.PDF", "FromMailPageSize", "Default"), new Paper.PD(), Measurement.Unit.Inch, true)
				.HelpTooltip = T._("Set a specific page size when processing Email message files (e.g., EML, MSG)");
			// This option exists only in the printing variant of the list, so conversion settings
			// never show it.
			if (forPrinting)
				lst.AddBool(null, "MSG", "PageBreakAfterMessageHeader", T._("Print header on separate page"), from.GetBool("MSG", "PageBreakAfterMessageHeader", false), false)
					.HelpTooltip = T._("Print message header on separate page");
			// Message margins default to 20 at each position, matching msg_PageMargins and
			// LoadAdditionalSettings.
			left   = from.GetFloat("MSG", "PageMargins", 20, 0);
			top    = from.GetFloat("MSG", "PageMargins", 20, 1);
			right  = from.GetFloat("MSG", "PageMargins", 20, 2);
			bottom = from.GetFloat("MSG", "PageMargins", 20, 3);
			lst.AddMarginsPicker(null, "MSG", "PageMargins", T._("Page margins"), left, top, right, bottom,
					new Tp_Margins { left = 20, top = 20, right = 20, bottom = 20 })
				.HelpTooltip = T._("Set custom page margins for MSG files in points: left, right, top, and bottom margin");
			lst.AddBool(null, "MSG", "KeepHeader", T._("Keep message header"), from.GetBool("MSG", "KeepHeader", true), true)
				.HelpTooltip = T._("Save the header of the message");
			lst.AddBool(null, "MSG", "IgnoreIndents", T._("Ignore indents"), from.GetBool("MSG", "IgnoreIndents", false), false)
				.HelpTooltip = T._("Ignore indentation in the message");
			lst.AddBool(null, "MSG", "FixTextRowsWidth", T._("Adjust the text line width"), from.GetBool("MSG", "FixTextRowsWidth", false), false);
			lst.End_SubGroup();
			AddGroup("Email message");

			// Visio
			lst.Begin_SubGroup("File loading settings", "Visio");
			lst.AddInt(null, "Visio", "PauseAfterLoadingFile", T._("Pause after loading the file, in seconds"), from.GetInt("Visio", "PauseAfterLoadingFile", 3), null)
				.HelpTooltip = T._("Adds a time delay before processing a MS Visio file");
			lst.End_SubGroup();
			AddGroup("Visio");

			// eDrawings
			lst.Begin_SubGroup("File loading settings", "eDrawings");
			// Only these three scale modes are offered for the eDrawings section, and Shrink is
			// the default.
			var scaleModes = new List<Tuple<string, int>>
			{
				new Tuple<string, int>(LocalizedEnums.GetNameOf_ScaleMode(ScaleMode.Shrink), (int)ScaleMode.Shrink),
				new Tuple<string, int>(LocalizedEnums.GetNameOf_ScaleMode(ScaleMode.Fit),    (int)ScaleMode.Fit),
				new Tuple<string, int>(LocalizedEnums.GetNameOf_ScaleMode(ScaleMode.AsIs),   (int)ScaleMode.AsIs),
			};
			lst.AddListBox((string)null, "eDrawings", "ScaleMode", T._("Scale mode"),
					from.GetInt("eDrawings", "ScaleMode", (int)ScaleMode.Shrink), (int)ScaleMode.Shrink, scaleModes)
				.HelpTooltip = T._("Set output scaling mode when the \"eDrawings\" engine is used for processing CAD files");
			lst.End_SubGroup();
			AddGroup("eDrawings");

			// Excel
			lst.Begin_SubGroup("File loading settings", "Excel");
			lst.AddBool(null, "EXCEL", "SplitWorksheets", T._("Split worksheets"), from.GetBool("EXCEL", "SplitWorksheets", false), false)
				.HelpTooltip = T._("Split multi-sheet drawings of Excel files and process each sheet independently");
			lst.AddBool(null, "EXCEL", "HideMainWnd", T._("Hide main window"), from.GetBool("EXCEL", "HideMainWnd", true), true)
				.HelpTooltip = T._("Keep the Microsoft Excel window hidden while Excel files are processed");
			// The plain Scale mode picker is shown only when printing. It edits the ScaleMode and
			// ZoomLevel entries, which are different from the export entries below.
			if (forPrinting)
				lst.AddCustomDialogPicker((string)null, "EXCEL", T._("Scale mode"),
						new CustomDialogData<ScaleMode_PickerControl>(from, new ScaleMode_PickerControl.Data
						{
							en_scale = "ScaleMode",
							en_zoom = "ZoomLevel",
							value = ScaleMode.AsIs,
							defValue = ScaleMode.AsIs,
						}))
					.HelpTooltip = T._("Use a suitable scaling option so that Excel worksheets fit better");
			// The export picker limits choices to AsIs and Fit and edits ExportScaleMode and
			// ExportZoomPercent, the entries LoadAdditionalSettings reads into the excel_export
			// fields.
			lst.AddCustomDialogPicker((string)null, "EXCEL", T._("Export scale mode"),
					new CustomDialogData<ScaleMode_PickerControl>(from, new ScaleMode_PickerControl.Data
					{
						en_scale = "ExportScaleMode",
						en_zoom = "ExportZoomPercent",
						value = ScaleMode.AsIs,
						defValue = ScaleMode.AsIs,
						choices = new[] { ScaleMode.AsIs, ScaleMode.Fit },
					}))
				.HelpTooltip = T._("Set output scaling mode when the \"Cnv2Pdf\" engine is used for processing XLS, XLSX or CSV files");
			// The worksheet list defaults to a single "*all*" entry, and commas in typed text also
			// separate names.
			lst.AddTextEditorPicker((string)null, "EXCEL", "WorksheetNames", T._("Worksheet names"),
					new EditableStringList_PickerControl.Data
					{
						list = from.GetStringList("EXCEL", "WorksheetNames", new List<string> { "*all*" }),
						defaultText = "*all*",
						additionalSeparators = new[] { ',' },
					})
				.HelpTooltip = T._("Select which worksheets should be processed: all, default, or a specific worksheet");
			lst.AddBool(null, "EXCEL", "PrintHeadings", T._("Keep headings"), from.GetBool("EXCEL", "PrintHeadings", false), false)
				.HelpTooltip = T._("Add row and column headings (titles) on every page");
			lst.AddListBox((string)null, "EXCEL", "PrintComments", T._("Keep comments"),
					from.GetInt("EXCEL", "PrintComments", (int)XlsPrintCommentsLocation.PrintSheetEnd), (int)XlsPrintCommentsLocation.PrintSheetEnd,
					LocalizedEnums.NamesOf<XlsPrintCommentsLocation>(LocalizedEnums.GetNameOf_NL_XlsPrintCommentsLocation))
				.HelpTooltip = T._("Set how to handle comments (notes used for adding annotations or reminders in cells): add them at the end of sheet, as displayed on sheet, or ignore them");
			lst.AddListBox((string)null, "EXCEL", "ExportPageOrientation", T._("Export page orientation"),
					from.GetInt("EXCEL", "ExportPageOrientation", (int)PageOrientation.AsInDocument), (int)PageOrientation.AsInDocument,
					LocalizedEnums.NamesOf<PageOrientation>(LocalizedEnums.GetNameOf_PageOrientation))
				.HelpTooltip = T._("Choose page orientation when exporting from Excel");
			lst.AddBool(null, "EXCEL", "GridLines", T._("Show gridlines"), from.GetBool("EXCEL", "GridLines", false), false)
				.HelpTooltip = T._("Show the lines between rows and columns to make the sheet easier to read");
			lst.AddBool(null, "EXCEL", "AutoFitColumns", T._("Auto fit columns"), from.GetBool("EXCEL", "AutoFitColumns", false), false)
				.HelpTooltip = T._("");
			lst.End_SubGroup();
			AddGroup("Excel");

			// EO
			lst.Begin_SubGroup("File loading settings", "EO");
			lst.AddBool(null, "EO", "RenderHTMLAsForPrinting", T._("Render HTML as if for printing"), from.GetBool("EO", "RenderHTMLAsForPrinting", false), false)
				.HelpTooltip = T._("HTML may be rendered as if for printing or for screen display - there are different styles used to define what will be printed and what will be shown on screen. This setting toggles on/off the print page styling when processing HTML web pages");
			lst.End_SubGroup();
			AddGroup("EO");

			// CSV
			lst.Begin_SubGroup("File loading settings", "CSV");
			lst.AddString(null, "CSV", "Separator", T._("Separator"), from.GetString("CSV", "Separator", ";"), ";");
			lst.AddBool(null, "CSV", "AutoFitColumns", T._("Auto fit columns"), from.GetBool("CSV", "AutoFitColumns", true), true);
			lst.End_SubGroup();
			AddGroup("CSV");

			// PowerPoint
			lst.Begin_SubGroup("File loading settings", "PowerPoint");
			lst.AddListBox((string)null, "PPT", "PrintOutputType", T._("Slide layout"),
					from.GetInt("PPT", "PrintOutputType", (int)PptPrintOutputType.ppPrintOutputSlides), (int)PptPrintOutputType.ppPrintOutputSlides,
					LocalizedEnums.NamesOf<PptPrintOutputType>(LocalizedEnums.GetNameOf_NL_PptPrintOutputType))
				.HelpTooltip = T._("Set PowerPoint output layout");
			lst.End_SubGroup();
			AddGroup("PowerPoint");

			// HTML
			lst.Begin_SubGroup("File loading settings", "HTML");
			// The code-page list comes from GetCodepagesList(true), and -1 is both the initial
			// value and the default.
			lst.AddListBox((string)null, "Format.HTML", "CodePage", T._("Code page"), from.GetInt("Format.HTML", "CodePage", -1), -1, GetCodepagesList(true))
				.HelpTooltip = T._("Select character encoding for HTML files, e.g., \"Unicode\" or \"ASCII\"");
			// The HTML page size is stored in the Format.PDF section as FromHtmlPageSize, not in
			// Format.HTML.
			lst.AddPaperSizePicker(null, "Format.PDF", "FromHtmlPageSize", T._("Page size"),
					Paper.PD.FromIni(from, "Format.PDF", "FromHtmlPageSize", "Default"), new Paper.PD(), Measurement.Unit.Inch, true)
				.HelpTooltip = T._("Set a specific page size for processing HTML files");
			left   = from.GetFloat("Format.HTML", "PageMargins", 0, 0);
			top    = from.GetFloat("Format.HTML", "PageMargins", 0, 1);
			right  = from.GetFloat("Format.HTML", "PageMargins", 0, 2);
			bottom = from.GetFloat("Format.HTML", "PageMargins", 0, 3);
			lst.AddMarginsPicker(null, "Format.HTML", "PageMargins", T._("Page margins"), left, top, right, bottom, new Tp_Margins())
				.HelpTooltip = T._("Set custom page margins for HTML files in points: left, right, top, and bottom margin");
			// Zoom level 0 is both the initial value and the default here, matching the
			// html_ZoomLevel field.
			lst.AddFloat(null, "Format.HTML", "ZoomLevel", T._("Zoom level"), from.GetFloat("Format.HTML", "ZoomLevel", 0), 0m)
				.HelpTooltip = T._("Set \"Zoom level\" that allows you to fine-tune the scaling by setting a percentage of the original page size");
			lst.AddListBox((string)null, "Format.HTML", "AutoFitX", T._("Auto fit X"),
					from.GetInt("Format.HTML", "AutoFitX", (int)HtmlToPdfAutoFitMode.ShrinkToFit), (int)HtmlToPdfAutoFitMode.ShrinkToFit,
					LocalizedEnums.NamesOf<HtmlToPdfAutoFitMode>(LocalizedEnums.GetNameOf_NL_HtmlToPdfAutoFitMode))
				.HelpTooltip = T._("Automatically fit HTML pages into paper size by X-axis");
			// Auto fit Y defaults to 0, while Auto fit X above defaults to ShrinkToFit.
			lst.AddListBox((string)null, "Format.HTML", "AutoFitY", T._("Auto fit Y"),
					from.GetInt("Format.HTML", "AutoFitY", 0), 0,
					LocalizedEnums.NamesOf<HtmlToPdfAutoFitMode>(LocalizedEnums.GetNameOf_NL_HtmlToPdfAutoFitMode))
				.HelpTooltip = T._("Automatically fit HTML pages into paper size by Y-axis");
			lst.AddBool(null, "Format.HTML", "AllowProprietaryMediaFormats", T._("Allow proprietary media formats such as MP3/MP4, etc"),
					from.GetBool("Format.HTML", "AllowProprietaryMediaFormats", true), true)
				.HelpTooltip = T._("Allow proprietary media formats such as MP3/MP4, etc.");
			lst.End_SubGroup();
			AddGroup("HTML");

			// Raster images
			lst.Begin_SubGroup("File loading settings", "Raster images");
			lst.AddListBox((string)null, "ImageRaster", "ColorProfileAction", T._("Color profile action"),
					from.GetInt("ImageRaster", "ColorProfileAction", (int)Gfx.ColorProfileAction.ApplyEmbeddedProfile), (int)Gfx.ColorProfileAction.ApplyEmbeddedProfile,
					LocalizedEnums.NamesOf<Gfx.ColorProfileAction>(LocalizedEnums.GetNameOf_ColorProfileAction))
				.HelpTooltip = T._("Define what to do if the source image has an embedded or if you have an external color profile for it.\nUsing the image's embedded or external color profile, you can make printing more accurate with the use of actual colors");
			lst.AddFilePicker(null, "ImageRaster", "IccProfilePath", T._("ICC profile filepath"), from.GetString("ImageRaster", "IccProfilePath", ""), null, null)
				.HelpTooltip = T._("Set path to an ICC file containing an external color profile. Use together with Color profile action: Apply external profile");
			lst.End_SubGroup();
			AddGroup("Raster images");

			// PDF
			lst.Begin_SubGroup("File loading settings", "PDF");
			lst.AddBool(null, "Format.PDF", "DrawAnnotations", T._("Draw annotations"), from.GetBool("Format.PDF", "DrawAnnotations", true), true)
				.HelpTooltip = T._("Turn on/off PDF annotations when processing PDF documents");
			if (forPrinting)
				lst.AddBool(null, "Print", "Overprint", T._("Overprint"), from.GetBool("Print", "Overprint", false), false)
					.HelpTooltip = T._("Simulate overprinting. This feature simulates the blending and overprinting of colors in the color-separated output. When it's disabled, the color is painted over another and replaces the underlying color");
			// The stored value is the string "" for unsorted or "index", read from Format.PDF with
			// a null default.
			lst.AddListBox((string)null, "Format.PDF", "PortfolioFilesSorting", T._("Portfolio files pre-sorting"),
					from.GetString("Format.PDF", "PortfolioFilesSorting", null), "",
					new List<Tuple<string, string>>
					{
						new Tuple<string, string>("Unsorted", ""),
						new Tuple<string, string>("By index", "index"),
					})
				.HelpTooltip = T._("Enable pre-sorting of PDF Portfolio attachment files by index");
			// The certificate option is added only when useABC is set.
			if (useABC)
				lst.AddBool(null, "Format.PDF", "UpdateCertificateIcon", T._("Validate digital signature and update certificate appearance"),
						from.GetBool("Format.PDF", "UpdateCertificateIcon", false), false)
					.HelpTooltip = T._("If enabled, validates digital signatures. If a signature is valid or invalid, an approval or rejection icon will be added to the bottom of each page. Note: ABCPDF print engine must be selected (Settings → Print engine → PDF: ABCPDF)");
			lst.AddBool(null, "Format.PDF", "ConsiderTransparencyDuringRendering", T._("Consider transparency during rendering"),
					from.GetBool("Format.PDF", "ConsiderTransparencyDuringRendering", false), false)
				.HelpTooltip = T._("Controls whether PDF transparency (alpha channel) is preserved when rendering PDFs to raster images. If disabled, transparent areas will be filled with white");
			lst.End_SubGroup();
			AddGroup("PDF");

			// Image to PDF embedding
			string imageToPdf = T._("Image to PDF embedding");
			lst.Begin_SubGroup("File loading settings", imageToPdf);
			lst.AddBool(null, "Format.PDF", "LoadImageAsJPEG", T._("Load image as JPEG"), from.GetBool("Format.PDF", "LoadImageAsJPEG", false), false)
				.HelpTooltip = T._("When the program converts images (all image types except for JPEG) to PDF format, you can set the image to PDF embedding type to JPEG. It usually reduces the output file size");
			// JPEG quality is limited to 25 through 100 in steps of 1, default 75.
			lst.AddLongUpDown(null, "Format.PDF", "LoadImageAsJPEGQuality", T._("JPEG quality"),
					from.GetInt("Format.PDF", "LoadImageAsJPEGQuality", 75), 75L, 25L, 100L, 1L, "{0}%")
				.HelpTooltip = T._("Set JPEG image quality within 25-100% when using the Load image as JPEG setting");
			lst.End_SubGroup();
			AddGroup(imageToPdf);

			// TEXT
			lst.Begin_SubGroup("File loading settings", "TEXT");
			lst.AddListBox((string)null, "TextRender", "CodePage", T._("Code page"), from.GetInt("TextRender", "CodePage", -1), -1, GetCodepagesList(true))
				.HelpTooltip = T._("Select character encoding for plain text files, e.g., \"Unicode\" or \"ASCII\"");
			// The font editor is built by the Tp_DataStructExtender.Set extension from the font
			// read out of TextRender/Font, with a new Tp_Font as default.
			Tp_DataStructExtender.Set(Tp_Font.FromIni(from, "TextRender", "Font"), lst, (string)null, "TextRender", "Font", (string)null, new Tp_Font())
				.HelpTooltip = T._("Adjust stylistic attributes of a font: font type, color, size, style");
			lst.AddFloat(null, "TextRender", "LineSpacing", T._("Line spacing"), from.GetFloat("TextRender", "LineSpacing", 0.15m), 0.15m)
				.HelpTooltip = T._("Define a custom spacing between lines of text in points");
			// The text paper size defaults to A4 with -1 dimensions, is edited in millimetres, and
			// is built from the string "A4" when missing.
			lst.AddPaperSizePicker(null, "TextRender", "PaperSize", T._("Paper size"),
					Paper.PD.FromIni(from, "TextRender", "PaperSize", "A4"), new Paper.PD(Paper.Format.A4, -1, -1), Measurement.Unit.Millimeter, false)
				.HelpTooltip = T._("Set a specific page size for your text documents, e.g., A4 or Legal");
			// Text margins default to 20 at each position, matching txt_PageMargins.
			left   = from.GetFloat("TextRender", "PageMargins", 20, 0);
			top    = from.GetFloat("TextRender", "PageMargins", 20, 1);
			right  = from.GetFloat("TextRender", "PageMargins", 20, 2);
			bottom = from.GetFloat("TextRender", "PageMargins", 20, 3);
			lst.AddMarginsPicker(null, "TextRender", "PageMargins", T._("Page margins"), left, top, right, bottom,
					new Tp_Margins { left = 20, top = 20, right = 20, bottom = 20 })
				.HelpTooltip = T._("Set custom page margins for text drawings in points: left, right, top, and bottom");
			lst.End_SubGroup();
			AddGroup("TEXT");

			// Word
			lst.Begin_SubGroup("File loading settings", "Word");
			lst.AddBool(null, "WORD", "UpdateFields", T._("Update fields"), from.GetBool("WORD", "UpdateFields", false), false)
				.HelpTooltip = T._("Automatically update dynamic fields in Microsoft Word files (e.g., [Date], [Time], [Name]). As a result, the up-to-date values of Microsoft Word's built-in dynamic fields will be displayed in the outputs");
			lst.AddBool(null, "WORD", "HideRevisions", T._("Hide revisions"), from.GetBool("WORD", "HideRevisions", false), false)
				.HelpTooltip = T._("Process Word documents without revision marks (e.g., inserted and deleted text, formatting changes, moved paragraphs)");
			lst.AddBool(null, "WORD", "SkipComments", T._("Skip comments"), from.GetBool("WORD", "SkipComments", false), false)
				.HelpTooltip = T._("Process Word documents without comments if they were made inside a document");
			lst.AddListBox((string)null, "WORD", "MarkupMode", T._("Markup mode"),
					from.GetInt("WORD", "MarkupMode", (int)DOCMarkupMode.AsIs), (int)DOCMarkupMode.AsIs,
					LocalizedEnums.NamesOf<DOCMarkupMode>(LocalizedEnums.GetNameOf_NL_DOCMarkupMode))
				.HelpTooltip = T._("Select which revisions should be displayed on the output: balloon, inline or mixed revisions (or keep as is)");
			lst.AddListBox((string)null, "WORD", "ExportCreateBookmarks", T._("Keep bookmarks"),
					from.GetInt("WORD", "ExportCreateBookmarks", (int)DOCExportCreateBookmarks.ExportCreateWordBookmarks), (int)DOCExportCreateBookmarks.ExportCreateWordBookmarks,
					LocalizedEnums.NamesOf<DOCExportCreateBookmarks>(LocalizedEnums.GetNameOf_NL_DOCExportCreateBookmarks))
				.HelpTooltip = T._("Select which bookmarks should be displayed on a document: in-text, heading bookmarks (or disable all)");
			lst.AddBool(null, "WORD", "EnableMacros", T._("Enable macros"), from.GetBool("WORD", "EnableMacros", false), false)
				.HelpTooltip = T._("Enable or disable macros when converting a macro-enabled Word document");
			lst.AddBool(null, "WORD", "DownscaleShapesToPageSize", T._("Downscale shapes to page size"), from.GetBool("WORD", "DownscaleShapesToPageSize", false), false)
				.HelpTooltip = T._("Shrink large embedded images in Outlook EML, MSG, and Word files if they exceed the page size");
			lst.AddBool(null, "WORD", "MailMerge", T._("Mail merge"), from.GetBool("WORD", "MailMerge", false), false)
				.HelpTooltip = T._("Enable the mail merge feature if you're printing a Word file with embedded data from an Excel file. Specify the path to this Excel file next to the \"Mail merge data source\" setting. Use this feature together with the AsposeWords print engine selected for DOC and DOCX files.");
			lst.AddFilePicker(null, "WORD", "MailMergeDataSource", T._("Mail merge data source"), from.GetString("WORD", "MailMergeDataSource", ""), null, null)
				.HelpTooltip = T._("Set the path to an Excel file (XLS, XLSX, or CSV) to be used as the source file for the mail merge feature (\"Mail merge\" setting)");
			lst.End_SubGroup();
			AddGroup("Word");

			// PCL
			lst.Begin_SubGroup("File loading settings", "PCL");
			// The initial values come from the pcl_ fields, so this group shows the currently
			// loaded values, not those in from. The entry names carry their own PCL. prefix inside
			// the PCL section.
			lst.AddInt(null, "PCL", "PCL.LinesPerPage", T._("Lines per page"), pcl_LinesPerPage, -1)
				.HelpTooltip = T._("Set the number of lines per page. \"-1\" stands for the default value");
			lst.AddSeparator(null);
			lst.AddBool(null, "PCL", "PCL.DetectPLTFileDimension", T._("Detect .PLT file dimension"), pcl_DetectPLTFileDimension, true)
				.HelpTooltip = T._("Detects PLT file format which is a vector-based plotter file that contains information for a certain CAD file");
			lst.End_SubGroup();
			AddGroup("PCL");

			// ZPL
			lst.Begin_SubGroup("File loading settings", "ZPL");
			// The density box is editable, so a typed value is accepted besides the four listed
			// densities.
			var densityCbx = lst.AddEditableComboBox((string)null, "ZPL", "Dpmm", T._("Density"), from.GetInt("ZPL", "Dpmm", 8), 8,
					new List<Tuple<string, int>>
					{
						new Tuple<string, int>("6 dpmm (152 dpi)", 6),
						new Tuple<string, int>("8 dpmm (203 dpi)", 8),
						new Tuple<string, int>("12 dpmm (300 dpi)", 12),
						new Tuple<string, int>("24 dpmm (600 dpi)", 24),
					});
			// On SaveToIni the leading number of the combo text is stored. "12 dpmm (300 dpi)"
			// splits on spaces into "12", which parses to 12. Typed text "10" stores 10, and text
			// that does not parse writes nothing.
			densityCbx.CustomizableBehavior = (System.Windows.Controls.UserControl sender, string verb, object param, out object result) =>
			{
				result = null;
				if (verb == "SaveToIni" && param is IniFile ini && !string.IsNullOrEmpty(densityCbx.ComboText))
				{
					var parts = densityCbx.ComboText.Split(' ');
					if (int.TryParse(parts.Length == 0 ? densityCbx.ComboText : parts[0], out int dpmm))
						ini.SetInt(densityCbx.Section, densityCbx.Name, dpmm);
				}
				return false;
			};
			densityCbx.HelpTooltip = T._("Set ZPL print density (dpmm). It is a specific resolution that matches printhead spacing (8 dpmm = ~203 dpi, 12 dpmm =~ 300 dpi)");
			lst.AddSeparator(null);
			var autoSize = lst.AddBool(null, "ZPL", "AutoSize", T._("Auto size (from ZPL)"), from.GetBool("ZPL", "AutoSize", false), false);
			autoSize.HelpTooltip = T._("Auto size (calculated from ZPL)");
			// Width and height are limited to 0.1 through 15 inches in steps of 0.5 and shown with
			// an inch mark.
			var sizeItem = lst.AddFloatUpDown(null, "ZPL", "Width", T._("Width"), from.GetFloat("ZPL", "Width", 4), 4m, 0.1m, 15m, 0.5m, "{0}\"");
			sizeItem.HelpTooltip = T._("Set width for ZPL files, in inches");
			// Both size editors are linked to the AutoSize checkbox through an inverted
			// dependency.
			autoSize.AddDependencyItemInverted(sizeItem);
			sizeItem = lst.AddFloatUpDown(null, "ZPL", "Height", T._("Height"), from.GetFloat("ZPL", "Height", 6), 6m, 0.1m, 15m, 0.5m, "{0}\"");
			sizeItem.HelpTooltip = T._("Set height for ZPL files, in inches");
			autoSize.AddDependencyItemInverted(sizeItem);
			lst.End_SubGroup();
			AddGroup("ZPL");
		}

		/////////////////////////////////////////
		public void Set_FileInfo_PIL(PropertyItemList lst, in IniFile from, string group = null)
		/////////////////////////////////////////
		{
			// A null group falls back to the localized "File info" label.
			if (group == null)
				group = T._("File info");

			// The four thresholds are percentages from 0 to 100. The EmptyPage entries are the
			// same ones edited by Set_BlankPages_PIL, with the same 0.5 and 4 defaults, so the two
			// editors change one shared pair of values.
			lst.AddFloatUpDown(group, "FileInfo", "ColorPage_PixelThreshold", T._("Min pixels quantity threshold"),
					from.GetFloat("FileInfo", "ColorPage_PixelThreshold", 0.3m), 0.3m, 0m, 100m, 1m, "{0}%");
			lst.AddFloatUpDown(group, "FileInfo", "ColorPage_ChannelThreshold", T._("Min channels difference threshold"),
					from.GetFloat("FileInfo", "ColorPage_ChannelThreshold", 6m), 6m, 0m, 100m, 1m, "{0}%");
			lst.AddFloatUpDown(group, "FileInfo", "EmptyPage_PixelThreshold", T._("Min pixels quantity threshold (for empty pages)"),
					from.GetFloat("FileInfo", "EmptyPage_PixelThreshold", 0.5m), 0.5m, 0m, 100m, 1m, "{0}%");
			lst.AddFloatUpDown(group, "FileInfo", "EmptyPage_ChannelThreshold", T._("Min channels difference threshold (for empty pages)"),
					from.GetFloat("FileInfo", "EmptyPage_ChannelThreshold", 4m), 4m, 0m, 100m, 1m, "{0}%");
		}

		/////////////////////////////////////////
		public static void Set_BlankPages_PIL(PropertyItemList lst, in IniFile from, string group = null)
		/////////////////////////////////////////
		{
			// A null group falls back to the localized "Blank pages" label.
			if (group == null)
				group = T._("Blank pages");

			// The blank-page switch lives in the General section, while its thresholds share the
			// FileInfo entries.
			lst.AddBool(group, "General", "RemoveBlankPages", T._("Remove blank pages"), from.GetBool("General", "RemoveBlankPages", false), false)
				.HelpTooltip = T._("Remove blank pages from document");
			lst.AddFloatUpDown(group, "FileInfo", "EmptyPage_PixelThreshold", T._("Min pixels quantity threshold"),
					from.GetFloat("FileInfo", "EmptyPage_PixelThreshold", 0.5m), 0.5m, 0m, 100m, 1m, "{0}%")
				.HelpTooltip = T._("Set the minimal number of pixels per page as a tolerance threshold to determine whether a page is blank");
			lst.AddFloatUpDown(group, "FileInfo", "EmptyPage_ChannelThreshold", T._("Min channels difference threshold"),
					from.GetFloat("FileInfo", "EmptyPage_ChannelThreshold", 4m), 4m, 0m, 100m, 1m, "{0}%")
				.HelpTooltip = T._("Set the minimal difference of R, G, and B channels' values as a tolerance threshold to determine whether a page is blank");
		}

        #endregion Property Lists

        #region Protected Methods

        /////////////////////////////////////////
        public void LoadSignSetting(IniFile ini, string section)
        /////////////////////////////////////////
        {
            // The timestamp address default here matches the field initializer.
            tsa_timeStampServerUrl = ini.GetString(section, "tsa_timeStampServerUrl", "http://timestamp.digicert.com");
            tsa_basicAuthCredentials = ini.GetString(section, "tsa_basicAuthCredentials", "");
        }

        /////////////////////////////////////////
        public void SaveSignSetting(IniFile ini, string section)
        /////////////////////////////////////////
        {
            // Writes back exactly the two entries LoadSignSetting reads.
            ini.SetString(section, "tsa_timeStampServerUrl", tsa_timeStampServerUrl);
            ini.SetString(section, "tsa_basicAuthCredentials", tsa_basicAuthCredentials);
        }

        /////////////////////////////////////////
        public void LoadConvertSetting(IniFile ini, string section)
        /////////////////////////////////////////
        {
            // Every convert setting is read from the caller's section, with defaults matching the
            // field initializers and the editors.
            restoreSubfolders = ini.GetBool(section, "RestoreSubfolders", true);
            recurseSubfolders = ini.GetBool(section, "RecurseSubfolders", Def_RecurseSubfolders);
            subfolderExcludeMasks = ini.GetStringList(section, "SubfolderExcludeMasks", null);
            convertAttachments = (TreatAttachments)ini.GetInt(section, "ConvertAttachments", (int)TreatAttachments.Separate);
            grayscale = ini.GetBool(section, "Grayscale", false);
            // A missing entry gives CreateNewFile, while the field itself starts at the enum's
            // zero value.
            existingFileActions = (ExistingFileMode)ini.GetInt(section, "ExistingFileActions", (int)ExistingFileMode.CreateNewFile);
            saveMetadata = ini
                .GetIntList(section, "SaveMetadata")
                ?.Cast<MetadataType>()
                .ToList();
            // Read with the GetBool default.
            saveIccProfile = ini.GetBool(section, "SaveIccProfile");
            // Read through the encrypted-string helper, the counterpart of SaveConvertSetting.
            dstPwd = ini.GetEncryptedString(section, "DstPwd");
            keepOutputFilesOnAnyError = ini.GetBool(section, "KeepOutputFilesOnAnyError", true);
            keepOriginalDateTime.Get(ini, section);
            // An empty or missing list falls back to six default formats. FillConversionsList
            // queries with this list only while its cache is empty.
            outFormats = ini.GetFileTypesList(section, "OutFormats", fileInfo);
            if (outFormats.IsNullOrEmpty())
                outFormats = new List<FileType> { FileType.Jpeg, FileType.Pdf, FileType.Png,
                                                  FileType.Text, FileType.Tiff, FileType.Bmp };
            outFileNameTemplate = ini.GetString(section, "OutFileNameTemplate", "{*SrcFilename}{*WorksheetName}{*SrcFileMPageNo}." + "{*DstFileExt}");
            attachedFileNameTemplate = ini.GetString(section, "AttachedFilenameTemplate", "{*SrcFilename}." + "{*DstFileExt}");

            // A stored list replaces the field with a new list, and a missing entry clears the
            // existing list in place.
            var ocrLanguages = ini.GetIntList(section, "OcrLanguages");
            if (ocrLanguages != null)
            {
                this.ocrLanguages = ocrLanguages.Cast<OCRLanguage>().ToList();
            }
            else
            {
                this.ocrLanguages.Clear();
            }
            OCRPageRange = ini.GetString(section, "OcrPageRange", "all");
            OCRRasterizationResolution = ini.GetInt(section, "OCRRasterizationResolution", 200);
            OCRTaskNumberLimit         = ini.GetInt(section, "OCRTaskNumberLimit", 10);
            OCRRemoveNoise             = ini.GetBool(section, "OCRRemoveNoise", false);
            OCRSimdEnabled             = ini.GetBool(section, "OCRSimdEnabled", true);

            // Older settings kept helper order as one Internal_Cnv_Eng list. Existing SetHelper_
            // entries are removed first so the migrated lines replace them rather than mix with
            // them.
            if (ini.EntryExists(section, "Internal_Cnv_Eng"))
            {
                // clear all "SetHelper_XX_YY" entries
                var entries = ini.EnumNames(section, "SetHelper_");
                if (entries != null)
                    foreach (string entry in entries)
                        ini.RemoveEntry(section, entry);

                // move line "Internal_Cnv_Eng" to "SetHelper_XX_YY"
                var helpers = ini.GetStringList(section, "Internal_Cnv_Eng");
                // The list lines are turned back into ini text under the same section. A line
                // SetHelper_Doc_Pdf="X","Y" becomes an entry again once IniFile.FromString parses
                // it. Lines not starting with SetHelper_ are dropped, and the old entry is removed
                // afterwards.
                var helpersIni = "[" + section + "]\n";
                foreach (string x in helpers.Where(x => x.StartsWith("SetHelper_")))
                    helpersIni += x + "\n";
                ini.Add(IniFile.FromString(helpersIni));

                ini.RemoveEntry(section, "Internal_Cnv_Eng");
            }

            // The preference map is rebuilt from scratch on every load, so entries removed from
            // the ini disappear from it.
            userPreferences.Clear();
            var instructions = ini.EnumNames(section, "SetHelper_");
            if (instructions != null)
                foreach (string instruction in instructions)
                    if (instruction.Length > 13)
                    {
                        var src2dst = instruction.Substring(10).Split('_');
                        if (src2dst.Length < 2)
                            continue;
                        // Each part is resolved as the extension of a dummy file name such as
                        // "A.Doc". The two codes are OR-combined, and the entry is skipped unless
                        // the combination equals RC.Ok.
                        var allFileTypes = fileInfo.GetFileType("A." + src2dst[0], out FileType srcType, false);
                        allFileTypes |= fileInfo.GetFileType("A." + src2dst[1], out FileType dstType, false);
                        if (allFileTypes != RC.Ok)
                            continue;
                        var helpers = new List<HelperId>();
                        int p = 0;
                        // Values are read by position until the first empty one. Names that do not
                        // parse as HelperId are skipped, but reading continues, so "X","bad","Y"
                        // keeps X and Y if those parse.
                        while (true)
                        {
                            string helper = ini.GetString(section, instruction, "", p);
                            if (string.IsNullOrEmpty(helper))
                                break;
                            var hid = helper.TryEnumParse<HelperId>(HelperId.Unknown);
                            if (hid != HelperId.Unknown)
                                helpers.Add(hid);
                            p++;
                        }
                        // Entries without any valid helper add nothing, and when two entries
                        // resolve to the same pair only the first one is kept.
                        if (helpers.Count > 0)
                        {
                            var item = new Tuple<FileType, FileType>(srcType, dstType);
                            if (!userPreferences.ContainsKey(item))
                                userPreferences.Add(item, helpers);
                        }
                    }
        }

        /////////////////////////////////////////
        public void SaveConvertSetting(IniFile ini, string section)
        /////////////////////////////////////////
        {
            // SaveConvertSetting writes the convert fields into the caller's section with the
            // entry names LoadConvertSetting reads.
            ini.SetInt(section, "ConvertAttachments", (int)convertAttachments);
            ini.SetInt(section, "ExistingFileActions", (int)existingFileActions);
            ini.SetEncryptedString(section, "DstPwd", dstPwd);
            ini.SetBool(section, "KeepOutputFilesOnAnyError", keepOutputFilesOnAnyError);
            keepOriginalDateTime.Set(ini, section);
            ini.SetBool(section, "RecurseSubfolders", recurseSubfolders);
            ini.SetStringList(section, "SubfolderExcludeMasks", subfolderExcludeMasks);
            ini.SetBool(section, "RestoreSubfolders", restoreSubfolders);
            ini.SetBool(section, "Grayscale", grayscale);
            ini.SetIntList(section, "SaveMetadata", saveMetadata?.Cast<int>().ToList());
            ini.SetBool(section, "SaveIccProfile", saveIccProfile);
            ini.SetFileTypesList(section, "OutFormats", fileInfo, outFormats);
            ini.SetString(section, "OutFileNameTemplate", outFileNameTemplate);
            ini.SetString(section, "AttachedFilenameTemplate", attachedFileNameTemplate);

            ini.SetIntList(section, "OcrLanguages", ocrLanguages.Cast<int>().ToList());
            ini.SetString(section, "OcrPageRange", OCRPageRange);
            ini.SetInt(section, "OCRRasterizationResolution", OCRRasterizationResolution);
            ini.SetInt(section, "OCRTaskNumberLimit", OCRTaskNumberLimit);
            ini.SetBool(section, "OCRRemoveNoise", OCRRemoveNoise);
            ini.SetBool(section, "OCRSimdEnabled", OCRSimdEnabled);


            // Each preference is written as SetHelper_<src>_<dst> using the FileType names, with
            // one HelperId name per position. LoadConvertSetting reads these names back through
            // GetFileType as extensions.
            foreach (var x in userPreferences)
                for (int i = 0; i < x.Value.Count; i++)
                    ini.SetString(section, string.Format("SetHelper_{0}_{1}",
                                x.Key.Item1, x.Key.Item2),
                       Enum.GetName(typeof(HelperId), x.Value[i]), i);
        }

		/////////////////////////////////////////
		protected void OnFillConvertSettings(IniFile ini)
		/////////////////////////////////////////
		{
            // User settings
            if (!userPreferences.IsNullOrEmpty())
                foreach (var x in userPreferences)
                    for (int i = 0; i < x.Value.Count; i++)
                        ini.SetString("ConvertSettings",
                                    string.Format("SetHelper_{0}_{1}",
                                        x.Key.Item1,
                                        x.Key.Item2),
                                    Enum.GetName(typeof(HelperId), x.Value[i]), i);
		}

		/////////////////////////////////////////
		protected override void OnFillLoadingSettings(IniFile ini)
		/////////////////////////////////////////
		{
			// The base class fills its own loading settings first, and this override then adds the
			// per-format values.
			base.OnFillLoadingSettings(ini);

			// Every value is flattened into the single LoadingSettings section, with a format
			// prefix such as CAD., DOC. or XLS. in place of the separate sections used by the
			// additional-settings methods.
			ini.SetString("LoadingSettings", "CAD.WorksheetName", cad_worksheetName);
			ini.SetBool("LoadingSettings", "CAD.SplitWorksheets", cad_splitWorksheets);
			ini.SetInt("LoadingSettings", "CAD.PrintModelView", (int)cad_printModelView);
			ini.SetBool("LoadingSettings", "CAD.SkipLayersWithoutPlotEnabledFlag", cad_skipLayersWithoutPlotEnabledFlag);
			ini.SetBool("LoadingSettings", "CAD.FontsToBold", cad_fontsToBold);
			ini.SetBool("LoadingSettings", "CAD.WhiteColorBlack", cad_whiteColorBlack);
			cad_paperSizeLimit.SetToIni(ini, "LoadingSettings", "CAD.PaperSizeLimit");
			ini.SetInt("LoadingSettings", "CAD.DefaultLineWeight", cad_defaultLineWeight);
			ini.SetInt("LoadingSettings", "CAD.DisplayLineWeight", (int)cad_displayLineWeight);
			ini.SetInt("LoadingSettings", "CAD.Preset", (int)cad_preset);
			ini.SetBool("LoadingSettings", "CAD.LoadAsGrayscale", cad_LoadAsGrayscale);
			ini.SetString("LoadingSettings", "CAD.CTBFilepath", cad_ctbFilepath);
			cad_PageMargins.Set(ini, "LoadingSettings", "CAD.PageMargins");

			ini.SetBool("LoadingSettings", "DOC.UpdateFields", doc_updateFields);
			ini.SetInt("LoadingSettings", "DOC.MarkupMode", (int)doc_markupMode);
			ini.SetInt("LoadingSettings", "DOC.ExportCreateBookmarks", (int)doc_exportCreateBookmarks);
			ini.SetBool("LoadingSettings", "DOC.HideRevisions", doc_hideRevisions);
			ini.SetBool("LoadingSettings", "DOC.SkipComments", doc_skipComments);
			ini.SetBool("LoadingSettings", "DOC.EnableMacros", doc_enableMacros);
			ini.SetBool("LoadingSettings", "DOC.DownscaleShapesToPageSize", doc_DownscaleShapesToPageSize);
			ini.SetBool("LoadingSettings", "DOC.MailMerge", doc_MailMerge);
			ini.SetString("LoadingSettings", "DOC.MailMergeDataSource", doc_MailMergeDataSource);

			ini.SetStringList("LoadingSettings", "XLS.WorksheetNames", excel_worksheetNames);
			ini.SetBool("LoadingSettings", "XLS.SplitWorksheets", excel_splitWorksheets);
			ini.SetBool("LoadingSettings", "XLS.HideMainWnd", excel_hideMainWnd);
			ini.SetInt("LoadingSettings", "XLS.ExportScaleMode", (int)excel_exportScaleMode);
			ini.SetInt("LoadingSettings", "XLS.ExportZoomPercent", excel_exportZoomPercent);
			ini.SetBool("LoadingSettings", "XLS.PrintHeadings", excel_PrintHeadings);
			ini.SetInt("LoadingSettings", "XLS.PrintComments", (int)excel_PrintComments);
			ini.SetInt("LoadingSettings", "XLS.ExportPageOrientation", (int)excel_ExportPageOrientation);
			ini.SetBool("LoadingSettings", "XLS.GridLines", excel_GridLines);
			ini.SetBool("LoadingSettings", "XLS.AutoFitColumns", excel_AutoFitColumns);
			ini.SetBool("LoadingSettings", "EO.RenderHTMLAsForPrinting", eo_RenderHTMLAsForPrinting);
            
            ini.SetString("LoadingSettings", "CSV.Separator", csv_Separator);
			ini.SetBool("LoadingSettings", "CSV.AutoFitColumns", csv_AutoFitColumns);

			ini.SetInt("LoadingSettings", "PPT.PrintOutputType", (int)ppt_PrintOutputType);

			msg_PageMargins.Set(ini, "LoadingSettings", "MSG.PageMargins");
			ini.SetBool("LoadingSettings", "MSG.KeepHeader", msg_keepHeader);
			ini.SetBool("LoadingSettings", "MSG.IgnoreIndents", msg_ignoreIndents);
			ini.SetBool("LoadingSettings", "MSG.FixTextRowsWidth", msg_fixTextRowsWidth);
			
			ini.SetInt("LoadingSettings", "Visio.PauseAfterLoadingFile", visio_PauseAfterLoadingFile);
			
			ini.SetInt("LoadingSettings", "eDrawings.ScaleMode", (int)eDrawings_scaleMode);

			ini.SetBool("LoadingSettings", "PDF.DrawAnnotations", pdf_DrawAnnotations);
			ini.SetString("LoadingSettings", "PDF.PortfolioFilesSorting", pdf_PortfolioFilesSorting);

			pdf_FromHtmlPageSize.SetToIni(ini, "LoadingSettings", "PDF.FromHtmlPageSize");
			pdf_FromMailPageSize.SetToIni(ini, "LoadingSettings", "PDF.FromMailPageSize");
			ini.SetBool("LoadingSettings", "PDF.UpdateCertificateIcon", pdf_UpdateCertificateIcon);

			ini.SetBool("LoadingSettings", "PDF.LoadImageAsJPEG", pdf_LoadImageAsJPEG);
			ini.SetInt("LoadingSettings", "PDF.LoadImageAsJPEGQuality", pdf_LoadImageAsJPEGQuality);
			ini.SetBool("LoadingSettings", "PDF.ConsiderTransparencyDuringRendering", pdf_considerTransparencyDuringRendering);
			ini.SetBool("LoadingSettings", "PDF.TryRemoveFakeCoverFromPortfolio", pdf_tryRemoveFakeCoverFromPortfolio);

			txt_Font.Set(ini, "LoadingSettings", "TEXT.Font");
			ini.SetInt("LoadingSettings", "TEXT.CodePage", txt_CodePage);
			ini.SetFloat("LoadingSettings", "TEXT.LineSpacing", txt_LineSpacing);
			txt_PaperSize.SetToIni(ini, "LoadingSettings", "TEXT.PaperSize");
			txt_PageMargins.Set(ini, "LoadingSettings", "TEXT.PageMargins");

			ini.SetInt("LoadingSettings", "PCL.LinesPerPage", pcl_LinesPerPage);
			ini.SetBool("LoadingSettings", "PCL.DetectPLTFileDimension", pcl_DetectPLTFileDimension);

			ini.SetInt("LoadingSettings", "ZPL.dpmm", zpl_dpmm);
			ini.SetBool("LoadingSettings", "ZPL.AutoSize", zpl_autoSize);
			ini.SetFloat("LoadingSettings", "ZPL.Width",   zpl_Width);
			ini.SetFloat("LoadingSettings", "ZPL.Height",  zpl_Height);
			ini.SetString("LoadingSettings", "ZPL.ProxyHost", zpl_ProxyHost);
			ini.SetInt("LoadingSettings", "ZPL.ProxyPort", zpl_ProxyPort);
			ini.SetInt("LoadingSettings", "ZPL.MaxLabelsPerRequest", zpl_MaxLabelsPerRequest);
			ini.SetInt("LoadingSettings", "ZPL.NextRequestTimeout", zpl_NextRequestTimeout);

			ini.SetInt("LoadingSettings", "HTML.CodePage", html_CodePage);
			html_PageMargins.Set(ini, "LoadingSettings", "HTML.PageMargins");
			ini.SetFloat("LoadingSettings", "HTML.ZoomLevel",  html_ZoomLevel);
			ini.SetInt("LoadingSettings", "HTML.AutoFitX", (int)html_AutoFitX);
			ini.SetInt("LoadingSettings", "HTML.AutoFitY", (int)html_AutoFitY);
			ini.SetBool("LoadingSettings", "HTML.AllowProprietaryMediaFormats", html_AllowProprietaryMediaFormats);

			ini.SetInt("LoadingSettings", "ImageRaster.ColorProfileAction", (int)imageRaster_colorProfileAction);
			ini.SetString("LoadingSettings", "ImageRaster.IccProfilePath", imageRaster_IccProfilePath);

			// The skip-repeated-pages and corrupt-file options sit in LoadingSettings without a
			// prefix.
			ini.SetBool("LoadingSettings", "SkipRepeatedPages", skipRepeatedPages);

			ini.SetInt("LoadingSettings", "CorruptFileAction", (int)corruptFileAction);

			// Helper preferences are appended last, into their own ConvertSettings section of the
			// same IniFile.
			OnFillConvertSettings(ini);
		}

		/////////////////////////////////////////
		public override void LoadCommunicatorSetting(IniFile ini, string section, bool iniFileReadenOk)
		/////////////////////////////////////////
		{
			// The base settings are loaded first, and the fields below are read from the same
			// section.
			base.LoadCommunicatorSetting(ini, section, iniFileReadenOk);

			processFilesLocallyOnly = ini.GetBool(section, "ProcessFilesLocallyOnly", false);
			rasterizationResolution = ini.GetInt(section, "RasterizationResolution", 300);
			useAntialiasing = ini.GetBool(section, "UseAntialiasing", true);
			pageRange = ini.GetString(section, "PageRange", "all");
			skipRepeatedPages = ini.GetBool(section, "SkipRepeatedPages", false);
			removeBlankPages = ini.GetBool(section, "RemoveBlankPages", false);
				// The corrupt-file action defaults to TryToProcess, like the field initializer.
				corruptFileAction = (CorruptFileAction)ini.GetInt(section, "CorruptFileAction", (int)CorruptFileAction.TryToProcess);
			// Source passwords are stored encrypted; a missing entry gives null.
			srcPwd = ini.GetEncryptedStringList(section, "SrcPwd", null);
			sortAttachments = (SortAttachments)ini.GetInt(section, "SortAttachments",         (int)SortAttachments.Name);
			extractIncludeMask = ini.GetStringList(section, "ExtractIncludeMask", new List<string>{"*.*"});
			extractExcludeMask = ini.GetStringList(section, "ExtractExcludeMask",         null);
			unknownAttachmentAction    = (UnknownAttachmentAction)ini.GetInt(section, "UnknownAttachmentAction",     (int)UnknownAttachmentAction.Ignore);
			placeholderPath            = ini.GetString(section, "PlaceholderPath", "Filename");
			// These two attachment settings use the fixed Attachments section whatever section was
			// passed in.
			insertPlaceholderInsteadOfAttachmentByMask = ini.GetStringList("Attachments", "insertPlaceholderInsteadOfAttachmentByMask", null);
			copyAttachmentsByMask.Get(ini, "Attachments");

			killHangingProcesses = ini.GetBool(section, "KillHangingProcesses", true);
			useInternalEnginesWheneverPossible = ini.GetBool(section, "UseInternalEnginesWheneverPossible", false);
			// A missing entry gives LeaveTheMacroName, while the field itself starts at the enum's
			// zero value.
			unresolvedMacros = (WhatToDoWithUnresolvedMacros)ini.GetInt(section, "UnresolvedMacros", (int)WhatToDoWithUnresolvedMacros.LeaveTheMacroName);
		}


		/////////////////////////////////////////
		public override void SaveCommunicatorSetting(IniFile ini, string section)
		/////////////////////////////////////////
		{
			// The base settings are saved first, then this class's fields into the same section.
			base.SaveCommunicatorSetting(ini, section);

			ini.SetBool(section, "ProcessFilesLocallyOnly", processFilesLocallyOnly);
			ini.SetInt(section, "RasterizationResolution", rasterizationResolution);
			ini.SetBool(section, "UseAntialiasing", useAntialiasing);
			// A blank page range is stored as "all", matching what ConvertFile sends.
			ini.SetString(section, "PageRange", string.IsNullOrWhiteSpace(pageRange) ? "all" : pageRange);
			ini.SetBool(section, "SkipRepeatedPages", skipRepeatedPages);
			ini.SetBool(section, "RemoveBlankPages", removeBlankPages);
			ini.SetInt(section, "CorruptFileAction", (int)corruptFileAction);
			ini.SetEncryptedStringList(section, "SrcPwd", srcPwd);
			ini.SetInt(section, "SortAttachments",           (int)sortAttachments);
			ini.SetStringList(section, "ExtractIncludeMask",     extractIncludeMask);
			ini.SetStringList(section, "ExtractExcludeMask",     extractExcludeMask);
			ini.SetInt(section, "UnknownAttachmentAction",       (int)unknownAttachmentAction);
			ini.SetString(section, "PlaceholderPath",            placeholderPath);
			ini.SetStringList("Attachments", "insertPlaceholderInsteadOfAttachmentByMask", insertPlaceholderInsteadOfAttachmentByMask);
			copyAttachmentsByMask.Set(ini, "Attachments");

			ini.SetBool(section, "KillHangingProcesses", killHangingProcesses);
			ini.SetBool(section, "UseInternalEnginesWheneverPossible", useInternalEnginesWheneverPossible);
			ini.SetInt(section, "UnresolvedMacros", (int)unresolvedMacros);
		}


		/////////////////////////////////////////
		public virtual void LoadAdditionalSettings(IniFile ini)
		/////////////////////////////////////////
		{
			// Each format has its own fixed section here, the same sections the editors in
			// Set_FormatLoadingSettings_PIL write, so edited settings load directly.
			cad_worksheetName = ini.GetString("CADLib", "WorksheetName", "*all*");
			cad_splitWorksheets = ini.GetBool("CADLib", "SplitWorksheets", false);
			cad_printModelView = (CadPrintModelView)ini.GetInt("CADLib", "PrintModelView", (int)CadPrintModelView.Print);
			cad_skipLayersWithoutPlotEnabledFlag = ini.GetBool("CADLib", "SkipLayersWithoutPlotEnabledFlag", false);
			cad_fontsToBold = ini.GetBool("CADLib", "FontsToBold", false);
			cad_whiteColorBlack = ini.GetBool("CADLib", "WhiteColorBlack", false);
			cad_tryUseSHXFonts = ini.GetBool("CADLib", "TryUseSHXFonts", true);
			cad_SHXFontFolders = ini.GetStringList("CADLib", "SHXFontFolders", null);
			cad_paperSizeLimit = Paper.PD.FromIni(ini, "CADLib", "PaperSizeLimit", "Default");
			cad_defaultLineWeight = ini.GetInt("CADLib", "DefaultLineWeight", -1);
			cad_displayLineWeight = (CadDisplayLineWeight)ini.GetInt("CADLib", "DisplayLineWeight", (int)CadDisplayLineWeight.AsInDocument);
			cad_preset = (CadPreset)ini.GetInt("CADLib", "Preset", (int)CadPreset.AutoCad);
			cad_LoadAsGrayscale = ini.GetBool("CADLib", "LoadAsGrayscale", false);
			cad_ctbFilepath = ini.GetString("CADLib", "CTBFilepath", null);
			// The CAD margins are read without explicit defaults, while the MSG and text margins
			// below pass 20 for each side.
			cad_PageMargins.Get(ini, "CADLib", "PageMargins");


			doc_updateFields = ini.GetBool("WORD", "UpdateFields", false);
			doc_markupMode = (DOCMarkupMode)ini.GetInt("WORD", "MarkupMode", (int)DOCMarkupMode.AsIs);
			doc_exportCreateBookmarks = (DOCExportCreateBookmarks)ini.GetInt("WORD", "ExportCreateBookmarks", (int)DOCExportCreateBookmarks.ExportCreateWordBookmarks);
			doc_hideRevisions = ini.GetBool("WORD", "HideRevisions", false);
			doc_skipComments = ini.GetBool("WORD", "SkipComments", false);
			doc_enableMacros = ini.GetBool("WORD", "EnableMacros", false);
			doc_DownscaleShapesToPageSize = ini.GetBool("WORD", "DownscaleShapesToPageSize", false);
			doc_MailMerge = ini.GetBool("WORD", "MailMerge", false);
			doc_MailMergeDataSource = ini.GetString("WORD", "MailMergeDataSource", "");

			excel_worksheetNames = ini.GetStringList("EXCEL", "WorksheetNames", new List<string> { "*all*" });
			excel_splitWorksheets = ini.GetBool("EXCEL", "SplitWorksheets", false);
			excel_hideMainWnd = ini.GetBool("EXCEL", "HideMainWnd", true);
			excel_exportScaleMode = (ScaleMode)ini.GetInt("EXCEL", "ExportScaleMode", (int)ScaleMode.AsIs);
			excel_exportZoomPercent = ini.GetInt("EXCEL", "ExportZoomPercent", 100);
			excel_PrintHeadings = ini.GetBool("EXCEL", "PrintHeadings", false);
			excel_PrintComments = (XlsPrintCommentsLocation)ini.GetInt("EXCEL", "PrintComments", (int)XlsPrintCommentsLocation.PrintSheetEnd);
			excel_ExportPageOrientation = (PageOrientation)ini.GetInt("EXCEL", "ExportPageOrientation", (int)PageOrientation.AsInDocument);
			excel_GridLines = ini.GetBool("EXCEL", "GridLines", false);
			excel_AutoFitColumns = ini.GetBool("EXCEL", "AutoFitColumns", false);
			eo_RenderHTMLAsForPrinting = ini.GetBool("EO", "RenderHTMLAsForPrinting", false);

			csv_Separator = ini.GetString("CSV", "Separator", ";");
			csv_AutoFitColumns = ini.GetBool("CSV", "AutoFitColumns", true);

			ppt_PrintOutputType = (PptPrintOutputType)ini.GetInt("PPT", "PrintOutputType", (int)PptPrintOutputType.ppPrintOutputSlides);

			msg_PageMargins.Get(ini, "MSG", "PageMargins", 20, 20, 20, 20);
			msg_keepHeader = ini.GetBool("MSG", "KeepHeader", true);
			msg_ignoreIndents = ini.GetBool("MSG", "IgnoreIndents", false);
			msg_fixTextRowsWidth = ini.GetBool("MSG", "FixTextRowsWidth", false);

			visio_PauseAfterLoadingFile = ini.GetInt("Visio", "PauseAfterLoadingFile", 3);

			eDrawings_scaleMode = (ScaleMode)ini.GetInt("eDrawings", "ScaleMode", (int)ScaleMode.Shrink);

			pdf_DrawAnnotations = ini.GetBool("Format.PDF", "DrawAnnotations", true);
			pdf_PortfolioFilesSorting = ini.GetString("Format.PDF", "PortfolioFilesSorting", null);
			pdf_FromHtmlPageSize = Paper.PD.FromIni(ini, "Format.PDF", "FromHtmlPageSize", "Default");
			pdf_FromMailPageSize = Paper.PD.FromIni(ini, "Format.PDF", "FromMailPageSize", "Default");
			pdf_UpdateCertificateIcon = ini.GetBool("Format.PDF", "UpdateCertificateIcon", false);
			pdf_LoadImageAsJPEG = ini.GetBool("Format.PDF", "LoadImageAsJPEG", false);
			pdf_LoadImageAsJPEGQuality = ini.GetInt("Format.PDF", "LoadImageAsJPEGQuality", 75);
			pdf_considerTransparencyDuringRendering = ini.GetBool("Format.PDF", "ConsiderTransparencyDuringRendering", false);
			pdf_tryRemoveFakeCoverFromPortfolio = ini.GetBool("Format.PDF", "TryRemoveFakeCoverFromPortfolio", false);

			txt_Font.Get(ini, "TextRender", "Font");
			txt_CodePage = ini.GetInt("TextRender", "CodePage", -1);
			txt_LineSpacing = ini.GetFloat("TextRender", "LineSpacing", 0.15m);
			txt_PaperSize = Paper.PD.FromIni(ini, "TextRender", "PaperSize", "A4");
			txt_PageMargins.Get(ini, "TextRender", "PageMargins", 20, 20, 20, 20);

			// The PCL entry names carry their own PCL. prefix inside the PCL section.
			pcl_LinesPerPage = ini.GetInt("PCL", "PCL.LinesPerPage", -1);
			pcl_DetectPLTFileDimension = ini.GetBool("PCL", "PCL.DetectPLTFileDimension", true);

			zpl_dpmm = ini.GetInt("ZPL", "Dpmm", 8);
			// AutoSize is read with the GetBool default; the width and height defaults are 4 and 6
			// inches.
			zpl_autoSize = ini.GetBool("ZPL", "AutoSize");
			zpl_Width = ini.GetFloat("ZPL", "Width", 4m);
			zpl_Height = ini.GetFloat("ZPL", "Height", 6);
			zpl_ProxyHost = ini.GetString("ZPL", "ProxyHost", "");
			zpl_ProxyPort = ini.GetInt("ZPL", "ProxyPort", 0);
			zpl_MaxLabelsPerRequest = ini.GetInt("ZPL", "MaxLabelsPerRequest", 30);
			zpl_NextRequestTimeout = ini.GetInt("ZPL", "NextRequestTimeout", 1000);

			html_CodePage = ini.GetInt("Format.HTML", "CodePage", -1);
			html_PageMargins.Get(ini, "Format.HTML", "PageMargins");
			// Zoom level and AutoFitY are read without explicit defaults, matching their
			// uninitialized fields.
			html_ZoomLevel = ini.GetFloat("Format.HTML", "ZoomLevel");
			html_AutoFitX = (HtmlToPdfAutoFitMode)ini.GetInt("Format.HTML", "AutoFitX", (int)HtmlToPdfAutoFitMode.ShrinkToFit);
			html_AutoFitY = (HtmlToPdfAutoFitMode)ini.GetInt("Format.HTML", "AutoFitY");
			html_AllowProprietaryMediaFormats = ini.GetBool("Format.HTML", "AllowProprietaryMediaFormats", true);

			imageRaster_colorProfileAction = (Gfx.ColorProfileAction)ini.GetInt("ImageRaster", "ColorProfileAction", (int)Gfx.ColorProfileAction.ApplyEmbeddedProfile);
			imageRaster_IccProfilePath = ini.GetString("ImageRaster", "IccProfilePath", "");

			// The post-processing actions load from their own sections.
			passedFilesAction.Get(ini, "PassedFilesAction");
			failedFilesAction.Get(ini, "FailedFilesAction");
		}


		/////////////////////////////////////////
		public virtual void SaveAdditionalSettings(IniFile ini)
		/////////////////////////////////////////
		{
			// Mirrors LoadAdditionalSettings section for section, so every value saved here is
			// read back by it.
			ini.SetString("CADLib", "WorksheetName", cad_worksheetName);
			ini.SetBool("CADLib", "SplitWorksheets", cad_splitWorksheets);
			ini.SetInt("CADLib", "PrintModelView", (int)cad_printModelView);
			ini.SetBool("CADLib", "SkipLayersWithoutPlotEnabledFlag", cad_skipLayersWithoutPlotEnabledFlag);
			ini.SetBool("CADLib", "FontsToBold", cad_fontsToBold);
			ini.SetBool("CADLib", "WhiteColorBlack", cad_whiteColorBlack);
			ini.SetBool("CADLib", "TryUseSHXFonts", cad_tryUseSHXFonts);
			// A null folder list is written as one empty entry, the shape the SHX folder picker
			// shows by default.
			ini.SetStringList("CADLib", "SHXFontFolders", cad_SHXFontFolders ?? new List<string> { "" });
			cad_paperSizeLimit.SetToIni(ini, "CADLib", "PaperSizeLimit");
			ini.SetInt("CADLib", "DefaultLineWeight", cad_defaultLineWeight);
			ini.SetInt("CADLib", "DisplayLineWeight", (int)cad_displayLineWeight);
			ini.SetInt("CADLib", "Preset", (int)cad_preset);
			ini.SetBool("CADLib", "LoadAsGrayscale", cad_LoadAsGrayscale);
			ini.SetString("CADLib", "CTBFilepath", cad_ctbFilepath);
			cad_PageMargins.Set(ini, "CADLib", "PageMargins");

			ini.SetBool("WORD", "UpdateFields", doc_updateFields);
			ini.SetInt("WORD", "MarkupMode", (int)doc_markupMode);
			ini.SetInt("WORD", "ExportCreateBookmarks", (int)doc_exportCreateBookmarks);
			ini.SetBool("WORD", "HideRevisions", doc_hideRevisions);
			ini.SetBool("WORD", "SkipComments", doc_skipComments);
			ini.SetBool("WORD", "EnableMacros", doc_enableMacros);
			ini.SetBool("WORD", "DownscaleShapesToPageSize", doc_DownscaleShapesToPageSize);
			ini.SetBool("WORD", "MailMerge", doc_MailMerge);
			ini.SetString("WORD", "MailMergeDataSource", doc_MailMergeDataSource);

			ini.SetStringList("EXCEL", "WorksheetNames", excel_worksheetNames);
			ini.SetBool("EXCEL", "SplitWorksheets", excel_splitWorksheets);
			ini.SetBool("EXCEL", "HideMainWnd", excel_hideMainWnd);
			ini.SetInt("EXCEL", "ExportScaleMode", (int)excel_exportScaleMode);
			ini.SetInt("EXCEL", "ExportZoomPercent", excel_exportZoomPercent);
			ini.SetBool("EXCEL", "PrintHeadings", excel_PrintHeadings);
			ini.SetInt("EXCEL", "PrintComments", (int)excel_PrintComments);
			ini.SetInt("EXCEL", "ExportPageOrientation", (int)excel_ExportPageOrientation);
			ini.SetBool("EXCEL", "GridLines", excel_GridLines);
			ini.SetBool("EXCEL", "AutoFitColumns", excel_AutoFitColumns);

			ini.SetBool("EO", "RenderHTMLAsForPrinting", eo_RenderHTMLAsForPrinting);

			ini.SetString("CSV", "Separator", csv_Separator);
			ini.SetBool("CSV", "AutoFitColumns", csv_AutoFitColumns);

			ini.SetInt("PPT", "PrintOutputType", (int)ppt_PrintOutputType);

			msg_PageMargins.Set(ini, "MSG", "PageMargins");
			ini.SetBool("MSG", "KeepHeader", msg_keepHeader);
			ini.SetBool("MSG", "IgnoreIndents", msg_ignoreIndents);
			ini.SetBool("MSG", "FixTextRowsWidth", msg_fixTextRowsWidth);

			ini.SetInt("Visio", "PauseAfterLoadingFile", visio_PauseAfterLoadingFile);

			ini.SetInt("eDrawings", "ScaleMode", (int)eDrawings_scaleMode);

			ini.SetBool("Format.PDF", "DrawAnnotations", pdf_DrawAnnotations);
			pdf_FromHtmlPageSize.SetToIni(ini, "Format.PDF", "FromHtmlPageSize");
			pdf_FromMailPageSize.SetToIni(ini, "Format.PDF", "FromMailPageSize");
			ini.SetString("Format.PDF", "PortfolioFilesSorting", pdf_PortfolioFilesSorting);
			ini.SetBool("Format.PDF", "UpdateCertificateIcon", pdf_UpdateCertificateIcon);
			ini.SetBool("Format.PDF", "LoadImageAsJPEG", pdf_LoadImageAsJPEG);
			ini.SetInt("Format.PDF", "LoadImageAsJPEGQuality", pdf_LoadImageAsJPEGQuality);
			ini.SetBool("Format.PDF", "ConsiderTransparencyDuringRendering", pdf_considerTransparencyDuringRendering);
			ini.SetBool("Format.PDF", "TryRemoveFakeCoverFromPortfolio", pdf_tryRemoveFakeCoverFromPortfolio);

			txt_Font.Set(ini, "TextRender", "Font");
			ini.SetInt("TextRender", "CodePage", txt_CodePage);
			ini.SetFloat("TextRender", "LineSpacing", txt_LineSpacing);
			txt_PaperSize.SetToIni(ini, "TextRender", "PaperSize");
			txt_PageMargins.Set(ini, "TextRender", "PageMargins");

			ini.SetInt("PCL", "PCL.LinesPerPage", pcl_LinesPerPage);
			ini.SetBool("PCL", "PCL.DetectPLTFileDimension", pcl_DetectPLTFileDimension);

			ini.SetInt("ZPL", "Dpmm", zpl_dpmm);
			ini.SetBool("ZPL", "AutoSize", zpl_autoSize);
			ini.SetFloat("ZPL", "Width", zpl_Width);
			ini.SetFloat("ZPL", "Height", zpl_Height);
			ini.SetString("ZPL", "ProxyHost", zpl_ProxyHost);
			ini.SetInt("ZPL", "ProxyPort", zpl_ProxyPort);
			ini.SetInt("ZPL", "MaxLabelsPerRequest", zpl_MaxLabelsPerRequest);
			ini.SetInt("ZPL", "NextRequestTimeout", zpl_NextRequestTimeout);

			ini.SetInt("Format.HTML", "CodePage", html_CodePage);
			html_PageMargins.Set(ini, "Format.HTML", "PageMargins");
			ini.SetFloat("Format.HTML", "ZoomLevel", html_ZoomLevel);
			ini.SetInt("Format.HTML", "AutoFitX", (int)html_AutoFitX);
			ini.SetInt("Format.HTML", "AutoFitY", (int)html_AutoFitY);
			ini.SetBool("Format.HTML", "AllowProprietaryMediaFormats", html_AllowProprietaryMediaFormats);

			ini.SetInt("ImageRaster", "ColorProfileAction", (int)imageRaster_colorProfileAction);
			ini.SetString("ImageRaster", "IccProfilePath", imageRaster_IccProfilePath);

			// The post-processing actions are saved into their own sections, as
			// LoadAdditionalSettings expects.
			passedFilesAction.Set(ini, "PassedFilesAction");
			failedFilesAction.Set(ini, "FailedFilesAction");
		}

		/////////////////////////////////////////
		protected override void OnExecutorUnexpectedEnd()
		/////////////////////////////////////////
		{
			// Runs only when killHangingProcesses is set, and closes all known application
			// processes under the TaskInvoker tag.
			if (killHangingProcesses)
				KnownAppsCleaner.KillAll(log, "TaskInvoker");
		}


        #endregion Protected Methods

        #region Methods Specific to the Underlying Service/Application

        public void DbgDumpScript(bool flag = true)
        {
            // Sends a single Interface flag. The return code of SendCommand is discarded.
            var data = new IniFile();
            data.SetBool("Interface", "DbgDumpScript", flag);
            SendCommand(data);
        }


		/////////////////////////////////////////
		public void CloseAfterJob(IniFile ini)
		/////////////////////////////////////////
		{
			// Only marks the caller's query; nothing is sent here, so it must be called before
			// that IniFile goes to SendCommand.
			ini.SetBool("Query", "CloseAfterJob", true);
		}

		/// <summary>
		/// Lists *.placeholder files in the AttachmentPlaceholders folder under the application
		/// directory and returns their names without extension, first letter capitalized;
		/// stamp.placeholder becomes "Stamp". An empty folder gives an empty array, and any
		/// exception gives null.
		/// </summary>
		public string[] EnumPlaceholderFiles()
		{
			try
			{
				var files = LongDirectory.GetFiles(LongPath.Combine(AppContext.BaseDirectory, "AttachmentPlaceholders"),
														"*.placeholder", SearchOption.TopDirectoryOnly);
				for (int i = 0; i < files.Length; i++)
					files[i] = LongPath.GetFileNameWithoutExtension(files[i]).CapitalizeFirstLetter();
				return files;
			}
			catch { }

			return null;
		}

		/// <summary>
		/// Same listing as EnumPlaceholderFiles, for the FailedFilePlaceholders folder, with the
		/// same empty and null results.
		/// </summary>
		public string[] EnumFailedFilePlaceholderFiles()
		{
			try
			{
				var files = LongDirectory.GetFiles(LongPath.Combine(AppContext.BaseDirectory, "FailedFilePlaceholders"),
														"*.placeholder", SearchOption.TopDirectoryOnly);
				for (int i = 0; i < files.Length; i++)
					files[i] = LongPath.GetFileNameWithoutExtension(files[i]).CapitalizeFirstLetter();
				return files;
			}
			catch { }

			return null;
		}


        #endregion Methods Specific to the Underlying Service/Application

        #region Internals

        /// <summary>
        /// Cache keyed by (source, destination) type, filled by FillConversionsList and cleared by
        /// Cleanup. A non-empty cache stops FillConversionsList from querying again.
        /// </summary>
        readonly Dictionary<Tuple<FileType, FileType>, Tp_SourceFileFormatSettings> availableConversions
            = new Dictionary<Tuple<FileType, FileType>, Tp_SourceFileFormatSettings>();
        /// <summary>
        /// Applications that would enable a conversion but are not usable, keyed by source type.
        /// Each list keeps the order in which FillConversionsList met them, and
        /// IsFileSupportedForConversion reports only the first one.
        /// </summary>
        readonly Dictionary<FileType, List<Tuple<AppId, AppStatus>>> needInstallApps
			= new Dictionary<FileType, List<Tuple<AppId, AppStatus>>>();

        /// <summary>
        /// Set from the service's AllPossibleApps list by FillConversionsList, which can leave it
        /// null.
        /// </summary>
        public List<AppId> allPossibleApps = new List<AppId>();

        /// <summary>
        /// AsInDocument is -1, which is why -1 serves as the stored default for the display line
        /// weight.
        /// </summary>
        public enum CadDisplayLineWeight
            : int
        {
            Yes        = 0,
            No         = 1,
            AsInDocument = -1,
        }

        /// <summary>
        /// Stored as integers in the CADLib Preset entry, with 0 as the default.
        /// </summary>
        public enum CadPreset
            : int
        {
            AutoCad = 0,
            Cadlib  = 1,
        }
        /// <summary>
        /// Labelled in the Model view tab list box, with Print as the default everywhere it is
        /// read.
        /// </summary>
        public enum CadPrintModelView
            : int
        {
            Skip = 0,
            Print = 1,
            PrintOnlyModelView = 2,
        }

        #endregion Internals
    }
}
