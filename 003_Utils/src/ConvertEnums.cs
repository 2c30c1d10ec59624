namespace Utils
{
	// conversion settings; the values are stored as int in INI files

	// conversion/print engines (helpers) of the task processor
	public enum HelperId
	{
		Unknown = -1,
		Acrobat = 1,
		Cnv2Pdf = 2,
		Cnv2Tiff = 3,
		EOPdf = 4,
		CanvasImaging = 5,
		AdvRedactorPDF = 6,
		MSOffice = 7,
		Can2 = 8,
		// helpers that count pages (FileInfoWrapper keeps the engine's page-count helpers as HelperId)
		PdfSharp = 9,
		MuPdf = 10,
		ProcessLauncher = 11,
		ExtractPDFMetaData = 12,
		BEX_HELPER_ID_wasPdfRender = 13,
		ExtractAttachmentsMSG = 14,
		ENThumbnailer = 15,
		ExtractNotEmptyPages = 16,
	}

	// edit operations; the name is part of the section name: [EditOper_<N>_<ProcId>]
	public enum ProcId
	{
		Undefined = 0,
		AddTextWatermark = 1,
		AddImageWatermark = 2,
		AddBarcode = 3,
		AddTextAnnotation = 4,
		AddSignature = 5,
		AddDigitalSignature = 6,
		PageAutoRotate = 7,
		PageResize = 8,
		PageRotate = 9,
		PageGrayscale = 10,
		PagePainter = 11,
		PageAutoCrop = 12,
		PageCropMargins = 13,
		PageCanvasRectangle = 14,
		InsertBlankPages = 15,
		PageRasterize = 16,
		PageReplaceColor = 17,
		PageTextRemove = 18,
		InsertPageFromFile = 19,

		// operations that only TaskLauncher names
		MergePDF = 20,
		CheckPagesCount = 21,
		ReDoOCR = 22,
		Posterize = 23,
		Flattern = 24,
		FlatternNoCleanup = 25,
		RemoveUnusedResources = 26,
		RedactPages = 27,
		AdvRedaction = 28,
	}

	public enum MultipageType
	{
		Split = 1,
		AsIs = 2,
		Append = 3,
	}

	public enum FitMode
	{
		None_or_Stretch = -1,
		FitInSize = 0,
		Thumbnail = 1,
		FitWidth = 2,
		FitHeight = 3,
		FillInSize = 4,
	}

	public enum HtmlToPdfAutoFitMode
	{
		None = 0,
		ScaleToFit = 1,
		ShrinkToFit = 2,
	}

	// MS Word WdRevisionsMode, AsIs: leave the document's one
	public enum DOCMarkupMode
	{
		AsIs = -1,
		BalloonRevisions = 0,
		InLineRevisions = 1,
		MixedRevisions = 2,
	}

	// MS Word WdExportCreateBookmarks
	public enum DOCExportCreateBookmarks
	{
		ExportCreateNoBookmarks = 0,
		ExportCreateHeadingBookmarks = 1,
		ExportCreateWordBookmarks = 2,
	}

	// MS PowerPoint PpPrintOutputType
	public enum PptPrintOutputType
	{
		ppPrintOutputSlides = 1,
		ppPrintOutputTwoSlideHandouts = 2,
		ppPrintOutputThreeSlideHandouts = 3,
		ppPrintOutputSixSlideHandouts = 4,
		ppPrintOutputNotesPages = 5,
		ppPrintOutputOutline = 6,
		ppPrintOutputFourSlideHandouts = 8,
		ppPrintOutputNineSlideHandouts = 9,
		ppPrintOutputOneSlideHandouts = 10,
	}

	public enum CorruptFileAction
	{
		StopProcessing = 0,
		TryToProcess = 1,
		AsSuccessWithWarning = 2,
	}

	// what to do when the target file exists ("ExistingFileActions")
	public enum ExistingFileMode
	{
		CreateNewFile = 0,
		Overwrite = 1,
		Skip = 2,
		ClearExistingFile_AND_IfFailed_TryCreateUniqueFilename = 3,
	}

	public static class ExistingFileModeExtensions
	{
		public static FSExtensions.CopyFileMode ExistingFileMode2CopyFileMode(this ExistingFileMode mode)
		{
			switch (mode)
			{
				case ExistingFileMode.Overwrite:
				case ExistingFileMode.ClearExistingFile_AND_IfFailed_TryCreateUniqueFilename:
					return FSExtensions.CopyFileMode.CM_Overwrite;
				case ExistingFileMode.Skip:
					return FSExtensions.CopyFileMode.CM_DontOverwrite;
				default:
					return FSExtensions.CopyFileMode.CM_MakeUniqueName;
			}
		}
	}

	// "OcrLanguages" int list; English = 24 is the stored default, the others follow in list order
	public enum OCRLanguage
	{
		Arabic = 20,
		ChineseSimplified = 21,
		ChineseTraditional = 22,
		Dutch = 23,
		English = 24,
		French = 25,
		German = 26,
		Hebrew = 27,
		Italian = 28,
		Japanese = 29,
		Korean = 30,
		Persian = 31,
		Portuguese = 32,
		Russian = 33,
		Spanish = 34,
		Polish = 35,
	}

	// metadata kinds ("SaveMetadata" list)
	public enum MetadataType
	{
		UNKNOWN = -1,
		EXIF = 0,
		IPTC = 1,
		XMP = 2,
		ICC = 3,
		PDF = 4,
		MSG = 5,
	}

	// Win32 LOGFONT lfCharSet values
	public enum CharacterSet
	{
		ANSI_CHARSET = 0,
		DEFAULT_CHARSET = 1,
		SYMBOL_CHARSET = 2,
		MAC_CHARSET = 77,
		SHIFTJIS_CHARSET = 128,
		HANGUL_CHARSET = 129,
		JOHAB_CHARSET = 130,
		GB2312_CHARSET = 134,
		CHINESEBIG5_CHARSET = 136,
		GREEK_CHARSET = 161,
		TURKISH_CHARSET = 162,
		VIETNAMESE_CHARSET = 163,
		HEBREW_CHARSET = 177,
		ARABIC_CHARSET = 178,
		BALTIC_CHARSET = 186,
		RUSSIAN_CHARSET = 204,
		THAI_CHARSET = 222,
		EASTEUROPE_CHARSET = 238,
		OEM_CHARSET = 255,
	}
}
