namespace Utils
{
	// print settings; the values are stored as int in INI files ([Print], [Query])

	public enum PaperSizeId
	{
		/// <summary>
		/// Negative values are sentinels that leave the choice to the printer or derive it from the
		/// page size.
		/// </summary>
		AsInPrinter = -1,
		PageSizeBased = -2,
	}

	public enum DuplexMode
	{
		AsInPrinter = -1,
		Simplex = 1,
		Vertical = 2,
		Horizontal = 3,
	}

	public enum PageOrientation
	{
		AsInPrinter = -1,
		Portrait = 1,
		Landscape = 2,
		AsInDocument = 3,
	}

	public enum PrinterColorMode
	{
		AsInPrinter = -1,
		/// <summary>
		/// Here 0 means AsInDocument, while -1 still means the printer's own setting.
		/// </summary>
		AsInDocument = 0,
		Grayscale = 1,
		Color = 2,
	}

	public enum PrinterResolution
	{
		/// <summary>
		/// AsInPrinter is -999 rather than -1 because -1 to -4 are taken by the quality levels.
		/// </summary>
		AsInPrinter = -999,
		Draft = -1,
		Low = -2,
		Medium = -3,
		High = -4,
	}

	public enum CollationMode
	{
		AsInPrinter = -1,
		ByPages = 0,
		ByDocuments = 1,
	}

	public enum PageRangeSelection
	{
		All = 0,
		Odd = 1,
		Even = 2,
	}

	public enum AutoRotation
	{
		Clockwise = 1,
	}

	// horizontal: left, center, right; vertical: top, center, bottom
	public enum Position
	{
		/// <summary>
		/// -1 is left or top and 1 is right or bottom, depending on the axis.
		/// </summary>
		sub = -1,
		center = 0,
		super = 1,
	}

	public enum PrintAttachments
	{
		Ignore = 0,
		AfterMainDocument = 1,
		BeforeMainDocument = 2,
		PrintOnlyAttachments = 3,
	}

	public enum CoverPageMode
	{
		OneCoverForAllCopies = 0,
		CoverForEachCopy = 1,
		BetweenPrintJobIfMaxCopiesPerJobIsSet = 2,
	}

	// the service page kind; written as "CoverPageType" of a print list entry
	public enum CoverPageType
	{
		Cover = 0,
		AttachmentCover = 1,
		EndCover = 2,
		AttachmentEndCover = 3,
		AllAttachments = 4,
		FolderCover = 5,
		Placeholder = 6,
		ServicePage_PrintServicePagesOnly = 7,
		cpFolderBanner = 8,
		cpAttachmentFolderBanner = 9,

		// spellings used by TaskLauncher
		ServicePage = Cover,
		cpBanner = Cover,
		AttachmentPage = AttachmentCover,
		cpAttachmentBanner = AttachmentCover,
		EndCoverPage = EndCover,
		AttachmentEndPage = AttachmentEndCover,
		AllAttachmentsCover = AllAttachments,
		cpAllAttachmentsBanner = AllAttachments,
		cpFolderCover = FolderCover,
		FailedFilePlaceholder = Placeholder,
		cpPlaceholder = Placeholder,
	}
}
