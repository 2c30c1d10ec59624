/*
 * Expands macro placeholders in templates into text drawn from the public fields: the source file
 * and page, the destination, list, copy and set counters, e-mail fields, Bates numbers and the
 * environment. Expand builds a MacrosExpander whose OnMacro callback does the dispatch. A leading
 * '*' on a name selects file-path mode, and the name is then lowercased. OnPreviewExpandMacro may
 * rewrite it and OnCustomProcessMacro may answer first; otherwise it is matched against the
 * lowercase constants, with AdditionalMacroshandler as the last fallback. Callers fill the fields
 * directly, through FillMacrosFromDict and FillEMailMacrosFromDict, or through
 * СreateTheNameOfExtractedFile, which also changes the source path. The static Get_*_MacroList
 * methods build nested (label, value) menus of macro strings, with null entries between groups.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Utils.Localization;

namespace Utils {
	/// <summary>
	/// One instance holds the state for the file being processed, and Expand reads that state at
	/// call time. A template expanded before and after a field changes gives different text.
	/// </summary>
	public class MacrosWrapper {
		// Macros.
		public const string Macro_SFFullPath = "SrcFileFullpath";
		/// <summary>
		/// Every public Macro_ value is the name used in templates and the exact key
		/// FillMacrosFromDict compares against. Expand instead matches the lowercase copies below,
		/// so case in a template does not matter.
		/// </summary>
		public const string Macro_SFFolder = "SrcFileFolder";
		public const string Macro_SFFolderName = "SrcFileFolderName";
		public const string Macro_SFName = "SrcFileName";
		public const string Macro_SFExt = "SrcFileExt";
		public const string Macro_SFType = "SrcFileType";
		public const string Macro_SFDate = "SrcFileDate";
		public const string Macro_SFTime = "SrcFileTime";
		public const string Macro_SFCreationDate = "SrcFileCreationDate";
		public const string Macro_SFCreationTime = "SrcFileCreationTime";
		public const string Macro_SFPages = "SrcFilePages";
		public const string Macro_SFPageNo = "SrcFilePageNo";
		/// <summary>
		/// Unlike SrcFilePageNo, this macro gives empty text for a single-page source and uses
		/// srcFilePage without mapping 0 to 1.
		/// </summary>
		public const string Macro_SFMPageNo = "SrcFileMPageNo";
		public const string Macro_DFName = "DstFilename";
		public const string Macro_DFExt = "DstFileExt";
		/// <summary>
		/// Expands to the page count, halved and rounded up when hasDuplex is set.
		/// </summary>
		public const string Macro_PaperSheetsNumber = "PaperSheetsNumber";
		public const string Macro_WSName = "WorksheetName";
		public const string Macro_BMName = "BookmarkName";
		public const string Macro_ContainerName = "ContainerName";
		public const string Macro_Time = "Time";
		public const string Macro_Date = "Date";
		public const string Macro_Author = "Author";
		public const string Macro_Creator = "Creator";
		public const string Macro_CustomText = "CustomText";
		public const string Macro_Copies = "Copies";
		public const string Macro_Copy = "Copy";
		public const string Macro_ListItemNo = "ListItemNo";
		public const string Macro_ListItems = "ListItems";
		public const string Macro_AttNo = "AttNo";
		public const string Macro_SetNo = "SetNo";
		public const string Macro_SetNumber = "SetNumber";
		/// <summary>
		/// The template names PubDocs and MyDocs differ from the constant names, and templates must
		/// use the strings.
		/// </summary>
		public const string Macro_CommonDocuments = "PubDocs";
		public const string Macro_MyDocuments = "MyDocs";
		// EMail
		public const string Macro_MsgDeliveryTime = "MsgDeliveryTime";
		public const string Macro_MsgFromAddress = "MsgFromAddress";
		public const string Macro_MsgFromName = "MsgFromName";
		public const string Macro_MsgToAddress = "MsgToAddress";
		public const string Macro_MsgCcAddress = "MsgCcAddress";
		public const string Macro_MsgBccAddress = "MsgBccAddress";
		public const string Macro_MsgToName = "MsgToName";
		public const string Macro_MsgSubject = "MsgSubject";
		// ! EMail
		public const string Macro_UserName = "User";
		public const string Macro_ComputerName = "Computer";
		public const string Macro_TotalPages = "TotalPages";
		public const string Macro_ConsecutivePageNo = "ConsecutivePageNo";
		/// <summary>
		/// The three Bates macros number pages from bates1: the first number, the current page's
		/// number and the last page's number.
		/// </summary>
		public const string Macro_Bates1 = "Bates1";
		public const string Macro_BatesI = "BatesI";
		public const string Macro_BatesN = "BatesN";

		/// <summary>
		/// Runs before any other handling, with the name already stripped of '*' and lowercased.
		/// Whatever it assigns to the name, the parameters or forFilePath is what the rest of the
		/// dispatch sees.
		/// </summary>
		public delegate void PreviewExpandMacro(ref string macro, ref string[] parameters, ref bool forFilePath);

		// Lowercase version.
		private static readonly string lw_Macro_SFFullPath = Macro_SFFullPath.ToLowerInvariant();
		/// <summary>
		/// Expand lowercases each incoming name and compares it with these copies through 'when'
		/// guards. Static readonly fields cannot be case labels, which is why the guards are used.
		/// A new macro needs a public constant, a copy here and a case in Expand. Being private and
		/// not literal, these copies are skipped by GetKnownMacros.
		/// </summary>
		private static readonly string lw_Macro_SFFolder = Macro_SFFolder.ToLowerInvariant();
		private static readonly string lw_Macro_SFFolderName = Macro_SFFolderName.ToLowerInvariant();
		private static readonly string lw_Macro_SFName = Macro_SFName.ToLowerInvariant();
		private static readonly string lw_Macro_SFExt = Macro_SFExt.ToLowerInvariant();
		private static readonly string lw_Macro_SFType = Macro_SFType.ToLowerInvariant();
		private static readonly string lw_Macro_SFDate = Macro_SFDate.ToLowerInvariant();
		private static readonly string lw_Macro_SFTime = Macro_SFTime.ToLowerInvariant();
		private static readonly string lw_Macro_SFCreationDate = Macro_SFCreationDate.ToLowerInvariant();
		private static readonly string lw_Macro_SFCreationTime = Macro_SFCreationTime.ToLowerInvariant();
		private static readonly string lw_Macro_SFPages = Macro_SFPages.ToLowerInvariant();
		private static readonly string lw_Macro_PaperSheetsNumber = Macro_PaperSheetsNumber.ToLowerInvariant();
		private static readonly string lw_Macro_SFPageNo = Macro_SFPageNo.ToLowerInvariant();
		private static readonly string lw_Macro_SFMPageNo = Macro_SFMPageNo.ToLowerInvariant();
		private static readonly string lw_Macro_DFName = Macro_DFName.ToLowerInvariant();
		private static readonly string lw_Macro_DFExt = Macro_DFExt.ToLowerInvariant();
		private static readonly string lw_Macro_WSName = Macro_WSName.ToLowerInvariant();
		private static readonly string lw_Macro_BMName = Macro_BMName.ToLowerInvariant();
		private static readonly string lw_Macro_ContainerName = Macro_ContainerName.ToLowerInvariant();
		private static readonly string lw_Macro_Time = Macro_Time.ToLowerInvariant();
		private static readonly string lw_Macro_Date = Macro_Date.ToLowerInvariant();
		private static readonly string lw_Macro_Author = Macro_Author.ToLowerInvariant();
		private static readonly string lw_Macro_Creator = Macro_Creator.ToLowerInvariant();
		private static readonly string lw_Macro_CustomText = Macro_CustomText.ToLowerInvariant();
		private static readonly string lw_Macro_Copies = Macro_Copies.ToLowerInvariant();
		private static readonly string lw_Macro_Copy = Macro_Copy.ToLowerInvariant();
		private static readonly string lw_Macro_ListItemNo = Macro_ListItemNo.ToLowerInvariant();
		private static readonly string lw_Macro_ListItems = Macro_ListItems.ToLowerInvariant();
		private static readonly string lw_Macro_AttNo = Macro_AttNo.ToLowerInvariant();
		private static readonly string lw_Macro_SetNo = Macro_SetNo.ToLowerInvariant();
		private static readonly string lw_Macro_SetNumber = Macro_SetNumber.ToLowerInvariant();
		private static readonly string lw_Macro_CommonDocuments = Macro_CommonDocuments.ToLowerInvariant();
		private static readonly string lw_Macro_MyDocuments = Macro_MyDocuments.ToLowerInvariant();
		// EMail
		private static readonly string lw_Macro_MsgDeliveryTime = Macro_MsgDeliveryTime.ToLowerInvariant();
		private static readonly string lw_Macro_MsgFromAddress = Macro_MsgFromAddress.ToLowerInvariant();
		private static readonly string lw_Macro_MsgFromName = Macro_MsgFromName.ToLowerInvariant();
		private static readonly string lw_Macro_MsgToAddress = Macro_MsgToAddress.ToLowerInvariant();
		private static readonly string lw_Macro_MsgCcAddress = Macro_MsgCcAddress.ToLowerInvariant();
		private static readonly string lw_Macro_MsgBccAddress = Macro_MsgBccAddress.ToLowerInvariant();
		private static readonly string lw_Macro_MsgToName = Macro_MsgToName.ToLowerInvariant();
		private static readonly string lw_Macro_MsgSubject = Macro_MsgSubject.ToLowerInvariant();
		// ! EMail
		private static readonly string lw_Macro_UserName = Macro_UserName.ToLowerInvariant();
		private static readonly string lw_Macro_ComputerName = Macro_ComputerName.ToLowerInvariant();
		private static readonly string lw_Macro_TotalPages = Macro_TotalPages.ToLowerInvariant();
		private static readonly string lw_Macro_ConsecutivePageNo = Macro_ConsecutivePageNo.ToLowerInvariant();
		private static readonly string lw_Macro_Bates1 = Macro_Bates1.ToLowerInvariant();
		private static readonly string lw_Macro_BatesI = Macro_BatesI.ToLowerInvariant();
		private static readonly string lw_Macro_BatesN = Macro_BatesN.ToLowerInvariant();

		/// <summary>
		/// A value of 0 counts as page 1 for SrcFilePageNo, ConsecutivePageNo and BatesI.
		/// SrcFileMPageNo prints it as it is.
		/// </summary>
		public int srcFilePage;
		/// <summary>
		/// Within this class, only Clone reads this field.
		/// </summary>
		public string outFileNameTemplate;
		/// <summary>
		/// Used by СreateTheNameOfExtractedFile. When null or empty, "{*SrcFilename}.{*DstFileExt}"
		/// is used in its place.
		/// </summary>
		public string attachmentFileNameTemplate;
		/// <summary>
		/// When null or empty, every SrcFile path, name, type, date and time macro returns null.
		/// </summary>
		public string srcFilepath;
		public string dstFilename;
		public string dstFileExt;
		public string worksheetName;
		public string bookmarkName;
		/// <summary>
		/// Its digit count sets the zero-padding of page numbers; for example, 250 pages pad page 7
		/// to "007".
		/// </summary>
		public int srcFilePages = 1;
		public string author, creator, customText;
		public string containerName;
		/// <summary>
		/// -1 means unset. Copies and Copy return null while copies &lt;= 0, and Copy shows "?"
		/// while copy is still -1.
		/// </summary>
		public int copies = -1, copy = -1;
		/// <summary>
		/// Language passed to NumberToWords when a page-number format contains "Words".
		/// </summary>
		public string langId = "en";
		/// <summary>
		/// ListItemNo returns null while listItemNo &lt; 0. A positive listItems turns on padding
		/// and the "D*" and "{0" formats.
		/// </summary>
		public int listItemNo = -1, listItems = -1;
		/// <summary>
		/// AttNo gives empty text, not null, while attNo &lt; 0.
		/// </summary>
		public int attNo = -1;
		/// <summary>
		/// SetNo and SetNumber return null while negative.
		/// </summary>
		public int setNo = -1, setNumber = -1;
		public string msgDeliveryTime, msgFromAddress, msgFromName, msgToAddress, msgCcAddress, msgBccAddress, msgToName, msgSubject;
		/// <summary>
		/// Numbered texts that CustomText(n) selects by n; when n is missing or not found,
		/// customText is used.
		/// </summary>
		public Dictionary<int, string> customTexts;
		/// <summary>
		/// The last container seen by СreateTheNameOfExtractedFile, so containerName is extended
		/// only when the container changes.
		/// </summary>
		private string containerPath;
		/// <summary>
		/// While null, TotalPages and ConsecutivePageNo give empty text. FillMacrosFromDict creates
		/// it on demand.
		/// </summary>
		public TaskProcessor.Communicator.Tp_PrintPageNumbering printPageNumbering;
		/// <summary>
		/// BatesI is bates1 - 1 + page, and BatesN is bates1 - 1 + srcFilePages.
		/// </summary>
		public int bates1 = 1;
		/// <summary>
		/// When set, PaperSheetsNumber becomes (srcFilePages + 1) / 2, so 5 pages give 3 sheets.
		/// </summary>
		public bool hasDuplex;
		/// <summary>
		/// Consulted only after no built-in case matched. In file-path mode its non-null result
		/// goes through MakeSafeFilename with '_'.
		/// </summary>
		public Func<string, string[], string> AdditionalMacroshandler;
		/// <summary>
		/// Consulted before the built-in cases, so a non-null result overrides any macro, including
		/// built-in names.
		/// </summary>
		public Func<string, string[], string> OnCustomProcessMacro;
		public PreviewExpandMacro OnPreviewExpandMacro;
		// the file the macros' data comes from (the container of an extracted file): read for e-mail fields, EXIF, barcodes
		public string DataSource;
		// values worked out once while expanding (e.g. by recognition), by macro
		public Dictionary<string, string> TemporaryMacro = new Dictionary<string, string>();
		// the attachments of the e-mail being processed, by name
		public Dictionary<string, EMailAttachment> eMailAttachments;

		/// <summary>
		/// A data holder for one attachment. ReceiveDate starts at DateTime.MinValue and Size at -1
		/// until they are filled.
		/// </summary>
		public class EMailAttachment {
			public string Name, ContentId;
			public DateTime ReceiveDate = DateTime.MinValue;
			public long Size = -1;
			public uint Checksum;
			public byte[] FileData;
		}

		/// <summary>
		/// These appear in menu values right after Date and Time, as in "*Date*LocalDate*".
		/// </summary>
		public const string LocalDatePlaceholder = "*LocalDate*";
		public const string LocalTimePlaceholder = "*LocalTime*";
		public const string LocalDateTimePlaceholder = "*LocalDateTime*";

		/// <summary>
		/// Passed to every regular-expression application in Expand: the SrcFileName parameters and
		/// the MsgSubject parameter.
		/// </summary>
		public string rexpDelimiterString = "";

		/// <summary>
		/// Copies the state fields into a new instance. customTexts gets its own dictionary, or
		/// null when empty. eMailAttachments and printPageNumbering stay shared with the original.
		/// The three callbacks, TemporaryMacro and rexpDelimiterString are not copied, so the clone
		/// starts with none of the callbacks, an empty TemporaryMacro and an empty delimiter.
		/// </summary>
		public MacrosWrapper Clone () {
			return new MacrosWrapper {
				outFileNameTemplate				= outFileNameTemplate,
				attachmentFileNameTemplate		= attachmentFileNameTemplate,
				srcFilepath						= srcFilepath,
				DataSource						= DataSource,
				eMailAttachments				= eMailAttachments,
				dstFilename						= dstFilename,
				dstFileExt						= dstFileExt,
				worksheetName					= worksheetName,
				bookmarkName					= bookmarkName,
				srcFilePages					= srcFilePages,
				srcFilePage						= srcFilePage,
				containerName					= containerName,
				containerPath					= containerPath,
				author							= author,
				creator							= creator,
				customText						= customText,
				customTexts						= customTexts.IsNullOrEmpty() ? null : new Dictionary<int, string> (customTexts),
				langId							= langId,
				copies							= copies,
				copy							= copy,
				listItemNo						= listItemNo,
				listItems						= listItems,
				attNo							= attNo,
				setNo							= setNo,
				setNumber						= setNumber,
				msgDeliveryTime					= msgDeliveryTime,
				msgFromAddress					= msgFromAddress,
				msgFromName						= msgFromName,
				msgToAddress					= msgToAddress,
				msgCcAddress					= msgCcAddress,
				msgBccAddress					= msgBccAddress,
				msgToName						= msgToName,
				msgSubject						= msgSubject,
				printPageNumbering				= printPageNumbering,
				bates1							= bates1,
				hasDuplex						= hasDuplex
			};
		}

		/// <summary>
		/// Each call builds a new MacrosExpander, which calls OnMacro with each macro's name and
		/// parameters and receives defValue as given. Passing true for _forFilePath puts every
		/// macro into file-path mode; otherwise only names starting with '*' use it. Any exception
		/// inside OnMacro is caught, and that macro then yields null, as an unknown name does.
		/// </summary>
		public string Expand (string template, string defValue = null, bool? _forFilePath = null) {
			return new MacrosExpander {
				OnMacro = delegate(string macro, string[] parameters) {
					try {
						// A name like "*Date" selects file-path mode even when _forFilePath is
						// false. A false argument never turns the star off.
						bool forFilePath = _forFilePath == true || macro.StartsWith("*");
						// All later comparisons and handlers see the bare lowercase name, so
						// "{*SrcFileName}" and "{srcfilename}" reach the same case.
						macro = macro.TrimStart('*').ToLowerInvariant();

						if (OnPreviewExpandMacro != null)
							OnPreviewExpandMacro (ref macro, ref parameters, ref forFilePath);
						// A non-null answer here skips the preview-adjusted built-in cases
						// entirely.
						string result = OnCustomProcessMacro == null ? null : OnCustomProcessMacro (macro, parameters);
						if (result != null)
							return result;

						// string may be empty! (if parameter1 is empty)
						bool isParam(ref string[] ps) => ps.Length > 0 && !ps[0].IsEmpty();

						// Applies every parameter in order, but only when the first one is
						// non-empty. "upper" and "lower" change the case. Any other non-empty
						// parameter is applied as a regular expression, and if that application
						// fails the text becomes empty. Empty parameters after the first are
						// skipped. Only SrcFileName uses this helper.
						string func(string str, ref string[] ps) {
							if (!isParam(ref ps))
								return str;

							foreach (string p in ps) {
								switch (p.ToLowerInvariant()) {
								case "upper":
									str = str.ToUpperInvariant();
									continue;

								case "lower":
									str = str.ToLowerInvariant();
									continue;
								}

								if (!p.IsNullOrEmpty() && !RegexpWrapper.TryApplyRegexp_FlagG (ref str, p, rexpDelimiterString))
									str = "";
							}

							return str;
						}

						// Counts the decimal digits of srcFilePages to build a standard numeric
						// format. For 250 pages the loop runs three times and returns "D3"; for 0
						// or fewer pages it returns plain "D".
						string func_SFPageNo() {
							int pages = srcFilePages;
							int digits = 0;
							while (pages > 0) {
								digits ++;
								pages /= 10;
							}

							return digits == 0 ? "D" : string.Format ("D{0}", digits);
						}

						// Same digit count as above, based on listItems: 25 items give "D2", so
						// item 7 prints as "07".
						string func_ListItemNo() {
							int pages = listItems;
							int digits = 0;
							while (pages > 0) {
								digits ++;
								pages /= 10;
							}

							return digits == 0 ? "D" : string.Format ("D{0}", digits);
						}

						// Same digit count, based on printPageNumbering.totalPages, and plain "D"
						// when there is no numbering.
						string func_ConsecutiveMPageNo() {
							if (printPageNumbering == null)
								return "D";

							int pages = printPageNumbering.totalPages;
							int digits = 0;
							while (pages > 0) {
								digits ++;
								pages /= 10;
							}

							return digits == 0 ? "D" : string.Format ("D{0}", digits);
						}

						// Each case returns directly. A null result means "no value" to the
						// caller, and a name with no case drops to the fallback handler below.
						switch (macro) {
						case string m when m == lw_Macro_SFFullPath:
							if (srcFilepath.IsNullOrEmpty())
								return null;

							// SrcFileFullpath(n) picks the n-th entry, counted from 1, of the
							// path's sub-paths. The pre-decrement turns n = 1 into index 0. A
							// non-numeric or out-of-range n gives empty text, not the full path.
							if (isParam(ref parameters)) {
								if (int.TryParse (parameters[0], out int pn)) {
									string[] substrs = srcFilepath.GetAllSubPaths();
									if (--pn >= 0 && pn < substrs.Length)
										return substrs[pn];
								}
								return "";
							}
							else
								return srcFilepath;

						case string m when m == lw_Macro_SFFolder:
							if (srcFilepath.IsNullOrEmpty())
								return null;

							return LongPath.GetDirectoryName (srcFilepath);

						case string m when m == lw_Macro_SFFolderName:
							if (srcFilepath.IsNullOrEmpty())
								return null;

							// The name of the folder that holds the source file, not its full
							// path.
							return LongPath.GetFileName (LongPath.GetDirectoryName (srcFilepath));

						case string m when m == lw_Macro_SFName:
							if (srcFilepath.IsNullOrEmpty())
								return null;

							// Routed through func, so regex, "upper" and "lower" parameters work
							// on the name without extension.
							return func (LongPath.GetFileNameWithoutExtension (srcFilepath), ref parameters);

						case string m when m == lw_Macro_SFExt:
							if (srcFilepath.IsNullOrEmpty())
								return null;

							// The extension without its leading dot.
							return LongPath.GetExtension (srcFilepath).TrimStart('.');

						case string m when m == lw_Macro_SFType:
							if (srcFilepath.IsNullOrEmpty())
								return null;
							else {
								// Null when GetFileType returns non-zero or no description exists
								// for the type.
								FilesInfo fi = new FilesInfo ();
								if (fi.GetFileType (srcFilepath, out FileType docType) == 0) {
									FilesInfo.FileFormatDescription ffd = fi.GetFileDescrByType(docType);
									if (ffd != null)
										return ffd.name;
								}

								return null;
							}

						case string m when m == lw_Macro_SFDate:
							if (srcFilepath.IsNullOrEmpty())
								return null;

							// With no format given, the default depends on the mode. In file-path
							// mode dashes are used, because '/' cannot appear in a file name;
							// elsewhere the '/' is the .NET culture date separator.
							if (!isParam(ref parameters))
								parameters[0] = forFilePath ? "MM-dd-yyyy" : "MM/dd/yyyy";
							srcFilepath.TryGetLastWriteTime(out DateTime srcFileDateTime);
							return srcFileDateTime.ToString (parameters[0]);

						case string m when m == lw_Macro_SFTime:
							if (srcFilepath.IsNullOrEmpty ())
								return null;

							if (!isParam(ref parameters))
								parameters[0] = forFilePath ? "HH.mm.ss" : "HH\\:mm\\:ss";
							srcFilepath.TryGetLastWriteTime(out DateTime srcFileDateTime2);
							return srcFileDateTime2.ToString (parameters[0]);

						case string m when m == lw_Macro_SFCreationDate:
							if (srcFilepath.IsNullOrEmpty())
								return null;

							if (!isParam(ref parameters))
								parameters[0] = forFilePath ? "MM-dd-yyyy" : "MM/dd/yyyy";
							srcFilepath.TryGetCreationTime(out DateTime srcFileCreationDateTime);
							return srcFileCreationDateTime.ToString (parameters[0]);

						case string m when m == lw_Macro_SFCreationTime:
							if (srcFilepath.IsNullOrEmpty ())
								return null;

							if (!isParam(ref parameters))
								parameters[0] = forFilePath ? "HH.mm.ss" : "HH\\:mm\\:ss";
							srcFilepath.TryGetCreationTime(out DateTime srcFileCreationDateTime2);
							return srcFileCreationDateTime2.ToString (parameters[0]);

						case string m when m == lw_Macro_SFPages:
							return srcFilePages.ToString();

						case string m when m == lw_Macro_PaperSheetsNumber:
							return (hasDuplex ? (srcFilePages + 1) / 2 : srcFilePages).ToString();

						case string m when m == lw_Macro_SFPageNo:
							// Page 0 is shown as 1, so a value never set still prints a sensible
							// number.
							int pageNo = srcFilePage == 0 ? 1 : srcFilePage;

							// Without a format the number is padded to the width of the page
							// count; 12 pages give page 3 as "03".
							if (!isParam(ref parameters))
								return pageNo.ToString (func_SFPageNo());

							// "Words" anywhere in the parameter, in any case, spells the number
							// out in langId's language.
							if (parameters[0].Contains ("Words", StringComparison.InvariantCultureIgnoreCase))
								return pageNo.NumberToWords (langId);

							// "D*" is replaced by the computed width, so "D*" with 150 pages
							// becomes "D3".
							if (parameters[0].Contains ("D*"))
								parameters[0] = parameters[0].Replace ("D*", func_SFPageNo());

							// A parameter containing "{0" is a composite format: "_{0:D2}" for
							// page 4 gives "_04". Any other parameter is a numeric format string.
							return parameters[0].Contains ("{0") ? string.Format (parameters[0], pageNo) : pageNo.ToString (parameters[0]);

						case string m when m == lw_Macro_SFMPageNo:
							// Single-page sources give empty text, so the default suffix appears
							// only on multi-page output.
							if (srcFilePages <= 1)
								return "";

							// The default prefixes a dash: with 12 pages, page 3 gives "-03".
							if (!isParam(ref parameters))
								return string.Format ("-{0:" + func_SFPageNo() + "}", srcFilePage);

							if (parameters[0].Contains ("Words", StringComparison.InvariantCultureIgnoreCase))
								return srcFilePage.NumberToWords (langId);

							if (parameters[0].Contains ("D*"))
								parameters[0] = parameters[0].Replace ("D*", func_SFPageNo());

							return parameters[0].Contains ("{0") ? string.Format (parameters[0], srcFilePage) : srcFilePage.ToString (parameters[0]);

						case string m when m == lw_Macro_TotalPages:
							// Empty while no numbering exists. The value is the stored total, not
							// srcFilePages.
							return printPageNumbering == null ? "" : printPageNumbering.totalPages.ToString();

						case string m when m == lw_Macro_ConsecutivePageNo:
							if (printPageNumbering != null) {
								// Numbering continues from startNumber: a start of 101 and page 3
								// give 103, padded to the digit count of totalPages. There is no
								// "Words" option here.
								int consecutivePageNo = srcFilePage == 0 ? 1 : srcFilePage;
								consecutivePageNo += printPageNumbering.startNumber - 1;

								if (!isParam(ref parameters))
									return consecutivePageNo.ToString (func_ConsecutiveMPageNo());

								if (parameters[0].Contains ("D*"))
									parameters[0] = parameters[0].Replace ("D*", func_ConsecutiveMPageNo());

								return parameters[0].Contains ("{0") ? string.Format (parameters[0], consecutivePageNo) : consecutivePageNo.ToString (parameters[0]);
							}
							else 
								return "";

						case string m when m == lw_Macro_DFName:
							return dstFilename;

						case string m when m == lw_Macro_DFExt:
							return dstFileExt;

						case string m when m == lw_Macro_WSName: {
								// A worksheet name gets a leading dash so it can be appended to a
								// file name directly. Without a name the text is empty and no dash
								// is added.
								string s = worksheetName.IsNullOrEmpty() ? "" : "-" + worksheetName;
								return forFilePath ? s.MakeSafeFilename('_') : s;
							}

						case string m when m == lw_Macro_BMName: {
								// A missing bookmark name gives empty text; unlike the worksheet
								// name, no dash is added.
								string s = bookmarkName.IsNullOrEmpty() ? "" : bookmarkName;
								return forFilePath ? s.MakeSafeFilename('_') : s;
							}

						case string m when m == lw_Macro_ContainerName:
							return containerName.IsNullOrEmpty() ? "" : containerName;

						case string m when m == lw_Macro_Time: {
								if (!isParam(ref parameters))
									parameters[0] = "t";
								string s = DateTime.Now.ToString (parameters[0]);
								return forFilePath ? s.MakeSafeFilename('.') : s;
							}

						case string m when m == lw_Macro_Date: {
								if (!isParam(ref parameters))
									parameters[0] = "d";
								string s = DateTime.Now.ToString (parameters[0]);
								return forFilePath ? s.MakeSafeFilename('.') : s;
							}

						case string m when m == lw_Macro_Author:
							return author;

						case string m when m == lw_Macro_Creator:
							return creator;

						case string m when m == lw_Macro_CustomText:
							// CustomText(2) returns customTexts[2] when that entry exists. A
							// missing, non-numeric or absent entry falls back to customText.
							if (isParam(ref parameters) && int.TryParse (parameters[0], out int customTextNo) && !customTexts.IsNullOrEmpty() && customTexts.TryGetValue(customTextNo, out string _customText))
								return _customText;
							else
								return customText;

						case string m when m == lw_Macro_Copies:
							if (copies <= 0)
								return null;

							return copies.ToString();

						case string m when m == lw_Macro_Copy:
							if (copies <= 0)
								return null;

							// Copy stays null until copies is positive, and shows "?" while the
							// copy number is unset.
							return copy == -1 ? "?" : copy.ToString();

						case string m when m == lw_Macro_ListItemNo:
							if (listItemNo < 0)
								return null;

							// Padding and the "D*" and "{0" forms are available only when the list
							// size is known. Otherwise a parameter is used as a plain numeric
							// format.
							if (listItems > 0) {
								if (!isParam(ref parameters))
									return listItemNo.ToString (func_ListItemNo());

								if (parameters[0].Contains ("D*"))
									parameters[0] = parameters[0].Replace ("D*", func_ListItemNo());

								return parameters[0].Contains ("{0") ? string.Format (parameters[0], listItemNo) : listItemNo.ToString (parameters[0]);
							}

							return isParam(ref parameters) ? listItemNo.ToString (parameters[0]) : listItemNo.ToString();

						case string m when m == lw_Macro_ListItems:
							if (listItems < 0)
								return null;

							return listItems.ToString();

						case string m when m == lw_Macro_AttNo:
							if (attNo < 0)
								return "";

							// A parameter containing "{0" is a composite format; otherwise it is a
							// numeric format. Without one, the plain number is used.
							return isParam(ref parameters) ? (parameters[0].Contains ("{0") ? string.Format (parameters[0], attNo) : attNo.ToString (parameters[0])) : attNo.ToString();

						case string m when m == lw_Macro_SetNo:
							if (setNo < 0)
								return null;

							return isParam(ref parameters) ? setNo.ToString(parameters[0]) : setNo.ToString();

						case string m when m == lw_Macro_SetNumber:
							if (setNumber < 0)
								return null;

							return isParam(ref parameters) ? setNumber.ToString (parameters[0]) : setNumber.ToString();

						case string m when m == lw_Macro_CommonDocuments:
							return Environment.GetFolderPath (Environment.SpecialFolder.CommonDocuments);

						case string m when m == lw_Macro_MyDocuments:
							// SpecialFolder.Personal is the user's documents folder.
							return Environment.GetFolderPath (Environment.SpecialFolder.Personal);

						case string m when m == lw_Macro_MsgDeliveryTime:
							if (!isParam(ref parameters))
								parameters[0] = forFilePath ? "dd.MM.yyyy HH.mm.ss" : "dd.MM.yyyy HH:mm:ss";

							string msgDT = msgDeliveryTime ?? "";
							try {
								// msgDeliveryTime holds DateTime.ToBinary output as decimal text.
								// FromBinary restores it, and the value is shown in local time.
								// Null, non-numeric or out-of-range text gives empty text.
								DateTime dt = DateTime.FromBinary (long.Parse (msgDT));
								msgDT = dt.ToLocalTime().ToString (parameters[0]);
							}
							catch {
								msgDT = "";
							}
							return forFilePath ? msgDT.MakeSafeFilename('_') : msgDT;

						case string m when m == lw_Macro_MsgFromAddress:
							// Each address and name field yields empty text when null. In
							// file-path mode it is made file-name safe with '_'.
							return msgFromAddress == null ? "" : forFilePath ? msgFromAddress.MakeSafeFilename('_') : msgFromAddress;

						case string m when m == lw_Macro_MsgFromName:
							return msgFromName == null ? "" : forFilePath ? msgFromName.MakeSafeFilename('_') : msgFromName;

						case string m when m == lw_Macro_MsgToAddress:
							return msgToAddress == null ? "" : forFilePath ? msgToAddress.MakeSafeFilename('_') : msgToAddress;

						case string m when m == lw_Macro_MsgCcAddress:
							return msgCcAddress == null ? "" : forFilePath ? msgCcAddress.MakeSafeFilename('_') : msgCcAddress;

						case string m when m == lw_Macro_MsgBccAddress:
							return msgBccAddress == null ? "" : forFilePath ? msgBccAddress.MakeSafeFilename('_') : msgBccAddress;

						case string m when m == lw_Macro_MsgToName:
							return msgToName == null ? "" : forFilePath ? msgToName.MakeSafeFilename('_') : msgToName;

						case string m when m == lw_Macro_MsgSubject:
							// The subject is made file-name safe before the regex runs, so the
							// pattern sees the sanitized text. The regex's return value is not
							// checked, unlike in func, which empties the text when application
							// fails.
							string msgSubj = msgSubject;
							if (msgSubj != null && forFilePath)
								msgSubj = msgSubj.MakeSafeFilename('_');

							if (isParam(ref parameters))
								RegexpWrapper.TryApplyRegexp_FlagG (ref msgSubj, parameters[0], rexpDelimiterString);

							return msgSubj == null ? "" : msgSubj;

						case string m when m == lw_Macro_UserName:
							return Environment.UserName;

						case string m when m == lw_Macro_ComputerName:
							return Environment.MachineName;

						case string m when m == lw_Macro_Bates1:
							if (!isParam(ref parameters))
								return bates1.ToString();

							return parameters[0].Contains ("{0") ? string.Format (parameters[0], bates1) : bates1.ToString (parameters[0]);

						case string m when m == lw_Macro_BatesI: {
								// With bates1 100 and page 3, v is 102; page 0 counts as 1, like
								// SrcFilePageNo.
								int v = bates1 - 1 + (srcFilePage == 0 ? 1 : srcFilePage);

								if (!isParam(ref parameters))
									return v.ToString();

								return parameters[0].Contains ("{0") ? string.Format (parameters[0], v) : v.ToString (parameters[0]);
							}

						case string m when m == lw_Macro_BatesN: {
								// With bates1 100 and 20 pages, the last number is 119.
								int v = bates1 - 1 + srcFilePages;

								if (!isParam(ref parameters))
									return v.ToString();

								return parameters[0].Contains ("{0") ? string.Format (parameters[0], v) : v.ToString (parameters[0]);
							}
						}

						// Reached only when no case matched. Its non-null result is made file-name
						// safe in file-path mode.
						if (AdditionalMacroshandler != null) {
							string res = AdditionalMacroshandler (macro, parameters);
							if (res != null)
								return forFilePath ? res.MakeSafeFilename('_') : res;
						}
					}
					catch { }

					// Unknown names, and handlers that threw, both end here with null.
					return null;
				}
			}.Expand (template, defValue);
		}

		/// <summary>
		/// Updates the state and then expands the attachment template. On each new container, the
		/// container's short name is appended to containerName with dots. "a.zip" gives "a.", and a
		/// later "b.rar" makes it "a..b.". The extracted name is added to srcFilepath, so repeated
		/// calls nest the path deeper. dstFileExt is taken from the extracted name.
		/// </summary>
		public string СreateTheNameOfExtractedFile (string container, string extractedFileName) {
			if (containerPath != container) {
				containerPath = container;
				string containerShortName = Path.GetFileNameWithoutExtension (container);
				if (containerName == null)
					containerName = containerShortName + ".";
				else
					containerName += "." + containerShortName + ".";
			}

			srcFilepath = LongPath.Combine (srcFilepath, extractedFileName);
			dstFileExt = extractedFileName.GetExt();
			return Expand (attachmentFileNameTemplate.IsNullOrEmpty() ? "{*SrcFilename}.{*DstFileExt}" : attachmentFileNameTemplate);
		}

		/// <summary>
		/// Keys are compared exactly, including case, against the public Macro_ names; unknown keys
		/// are ignored. For the integer fields, a failed int.TryParse still stores 0. So a
		/// non-numeric "Copies" sets copies to 0, and Copies then returns null.
		/// </summary>
		public void FillMacrosFromDict (Dictionary<string, string> from) {
			if (from.IsNullOrEmpty ())
				return;

			foreach (string key in from.Keys) {
				switch (key) {
				case Macro_DFName:
					dstFilename = from [key];
					break;

				case Macro_DFExt:
					dstFileExt = from [key];
					break;

				case Macro_WSName:
					worksheetName = from [key];
					break;

				case Macro_BMName:
					bookmarkName = from [key];
					break;

				case Macro_ContainerName:
					containerName = from [key];
					break;

				case Macro_Author:
					author = from [key];
					break;

				case Macro_Creator:
					creator = from [key];
					break;

				case Macro_CustomText:
					customText = from [key];
					break;

				case Macro_Copies:
					int.TryParse (from [key], out copies);
					break;

				case Macro_Copy:
					int.TryParse (from [key], out copy);
					break;

				case Macro_ListItemNo:
					int.TryParse (from [key], out listItemNo);
					break;

				case Macro_ListItems:
					int.TryParse (from [key], out listItems);
					break;

				case Macro_AttNo:
					int.TryParse (from [key], out attNo);
					break;

				case Macro_SetNo:
					int.TryParse (from [key], out setNo);
					break;

				case Macro_SetNumber:
					int.TryParse (from [key], out setNumber);
					break;

				case Macro_ConsecutivePageNo:
					// Unlike the other integer keys, a non-numeric value here changes nothing. A
					// numeric one creates printPageNumbering if needed and sets its start number.
					if (int.TryParse (from[key], out int newStartNumber)) {
						if (printPageNumbering == null)
							printPageNumbering = new TaskProcessor.Communicator.Tp_PrintPageNumbering();

						printPageNumbering.startNumber = newStartNumber;
					}
					break;

				case Macro_TotalPages:
					// Sets the total used by TotalPages and for ConsecutivePageNo padding,
					// creating printPageNumbering if needed.
					if (int.TryParse (from[key], out int newTotalPages)) {
						if (printPageNumbering == null)
							printPageNumbering = new TaskProcessor.Communicator.Tp_PrintPageNumbering();

						printPageNumbering.totalPages = newTotalPages;
					}
					break;
				}
			}
		}

		// EMail.

		public void FillEMailMacrosFromDict (Dictionary<string, string> from) {
			// Reads only the "MSG." keys that EMailKeyFromMacroName produces and ignores all
			// others.
			if (from.IsNullOrEmpty ())
				return;

			foreach (string key in from.Keys) {
				switch (key) {
				case "MSG.MessageDeliveryTime":
					msgDeliveryTime = from [key];
					break;

				case "MSG.FromAddress":
					msgFromAddress = from [key];
					break;

				case "MSG.FromName":
					msgFromName = from [key];
					break;

				case "MSG.ToAddress":
					msgToAddress = from [key];
					break;

				case "MSG.CcAddress":
					msgCcAddress = from [key];
					break;

				case "MSG.BccAddress":
					msgBccAddress = from [key];
					break;

				case "MSG.ToName":
					msgToName = from [key];
					break;

				case "MSG.Subject":
					msgSubject = from [key];
					break;
				}
			}
		}

		/// <summary>
		/// Expects the lowercase form that Expand passes to its handlers: "msgsubject" gives
		/// "MSG.Subject", while "MsgSubject" gives null.
		/// </summary>
		public string EMailKeyFromMacroName (string macro) {
			return	macro == lw_Macro_MsgDeliveryTime	? "MSG.MessageDeliveryTime" :
					macro == lw_Macro_MsgFromAddress	? "MSG.FromAddress" :
					macro == lw_Macro_MsgFromName		? "MSG.FromName" :
					macro == lw_Macro_MsgToAddress		? "MSG.ToAddress" :
					macro == lw_Macro_MsgCcAddress		? "MSG.CcAddress" :
					macro == lw_Macro_MsgBccAddress		? "MSG.BccAddress" :
					macro == lw_Macro_MsgToName			? "MSG.ToName" :
					macro == lw_Macro_MsgSubject		? "MSG.Subject" :
					null;
		}

		// names of the macros that Expand knows
		public List<string> GetKnownMacros () {
			// Reflection picks public const string fields whose names start with "Macro_". It
			// returns their template names, not the lowercase copies. The Local*Placeholder
			// constants do not match the prefix.
			return typeof (MacrosWrapper).GetFields (BindingFlags.Public | BindingFlags.Static)
				.Where (f => f.IsLiteral && f.Name.StartsWith ("Macro_")).Select (f => (string)f.GetValue (null)).ToList();
		}

		// the known macros that expand to some text now: name -> text
		public Dictionary<string, string> GetNonEmptyMacros () {
			// Expands each "{Name}" on its own, without '*', so outside file-path mode. A value is
			// kept only when it is non-empty and differs from the macro text itself.
			var result = new Dictionary<string, string> ();
			foreach (string name in GetKnownMacros()) {
				string macro = "{" + name + "}";
				string value = Expand (macro);
				if (!value.IsNullOrEmpty() && value != macro)
					result [name] = value;
			}
			return result;
		}

		// the e-mail message macros and their values
		public Dictionary<string, string> GetEMailMsgMacros () {
			// Raw field values, nulls included. The delivery time stays in its binary-number text
			// form, not formatted.
			return new Dictionary<string, string> {
				[Macro_MsgDeliveryTime]	= msgDeliveryTime,
				[Macro_MsgFromAddress]	= msgFromAddress,
				[Macro_MsgFromName]		= msgFromName,
				[Macro_MsgToAddress]	= msgToAddress,
				[Macro_MsgCcAddress]	= msgCcAddress,
				[Macro_MsgBccAddress]	= msgBccAddress,
				[Macro_MsgToName]		= msgToName,
				[Macro_MsgSubject]		= msgSubject,
			};
		}

		// the e-mail attachments, by name
		public Dictionary<string, EMailAttachment> GetEMailAttMacros () {
			// Never returns null; without attachments, a new empty dictionary is returned.
			return eMailAttachments ?? new Dictionary<string, EMailAttachment> ();
		}

		/// <summary>
		/// Each entry pairs a label, localized through lngz, with either a macro string or a nested
		/// array that forms a submenu. The values start with '*', so inserted macros expand in
		/// file-path mode. usingTaskProc adds the Pages and EMail groups, and hasListItem adds the
		/// list counters to Pages. hasUdmMacros adds "*Udm", which has no case in Expand's switch,
		/// so only the handler callbacks can expand it.
		/// </summary>
		public static Tuple<string, object>[] Get_OutFilepathTemplate_MacroList (bool usingTaskProc, bool hasListItem, bool hasUdmMacros) {
			List<Tuple<string, object>> ls = new List<Tuple<string, object>> (4) {
				new Tuple<string, object> ("Regular expression of original file name".lngz(),
					new Tuple<string, object>[]{
						new Tuple<string, object> ("Take digits from the beginning".lngz(), "*SrcFileName(\"^(\\d+)\")"),
						new Tuple<string, object> ("Take digits from the end".lngz(), "*SrcFileName(\"(\\d+)$\")"),
						new Tuple<string, object> ("Take any first 10 symbols".lngz("Context: Any first 10 symbols"), "*SrcFileName(\"^(.{1,10})\")"),
						new Tuple<string, object> ("Take any symbols after dash".lngz("Context: Any symbols after dash"), "*SrcFileName(\"-(.*)\")"),
						new Tuple<string, object> ("Cut \"quick brown fox\" from filename".lngz("Context: Cut substring \"[custom text]\" https://en.wikipedia.org/wiki/The_quick_brown_fox_jumps_over_the_lazy_dog"), "*SrcFileName(\"(.*)quick brown fox(.*)\")"),
						new Tuple<string, object> ("Cut one character".lngz(), "*SrcFileName(\"^.{1}(.*?)$\")")
					}
				),

				new Tuple<string, object> ("Filename".lngz(), new Tuple<string, object>[] {
					new Tuple<string, object> ("Source file name".lngz(), "*SrcFileName"),
					new Tuple<string, object> ("Source file extension".lngz(), "*SrcFileExt"),
					new Tuple<string, object> ("Source file type".lngz(), "*SrcFileType"),
					null,
					new Tuple<string, object> ("Source file path, 1-st part".lngz(), "*SrcFileFullpath(1)"),
					new Tuple<string, object> ("Source file path, 2-nd part".lngz(), "*SrcFileFullpath(2)"),
					new Tuple<string, object> ("Source file path, 3-rd part".lngz(), "*SrcFileFullpath(3)"),
					null,
					new Tuple<string, object> ("Destination file extension".lngz(), "*DstFileExt"),
					new Tuple<string, object> ("Worksheet name".lngz(), "*WorksheetName"),
					new Tuple<string, object> ("Container name".lngz(), "*ContainerName")
				}),

				new Tuple<string, object> ("Date/Time".lngz(), new Tuple<string, object>[] {
					new Tuple<string, object> ("Date (Full format)".lngz(), "*Date*LocalDate*"),
					new Tuple<string, object> ("Year".lngz(), "*Date(yyyy)"),
					new Tuple<string, object> ("Month".lngz(), "*Date(MM)"),
					new Tuple<string, object> ("Day".lngz(), "*Date(dd)"),
					null,
					new Tuple<string, object> ("Time (Full format)".lngz(), "*Time*LocalTime*"),
					new Tuple<string, object> ("Hour".lngz(), "*Time(HH)"),
					new Tuple<string, object> ("Minute".lngz(), "*Time(mm)"),
					new Tuple<string, object> ("Second".lngz(), "*Time(ss)"),
					new Tuple<string, object> ("Millisecond".lngz(), "*Time(fff)"),
					null,
					new Tuple<string, object> ("Source file last write date".lngz(), "*SrcFileDate"),
					new Tuple<string, object> ("Source file last write time".lngz(), "*SrcFileTime"),
					new Tuple<string, object> ("Source file creation date".lngz(), "*SrcFileCreationDate"),
					new Tuple<string, object> ("Source file creation time".lngz(), "*SrcFileCreationTime")
				}),

				new Tuple<string, object> ("Miscellaneous".lngz(), hasUdmMacros
					? new Tuple<string, object>[] {
						new Tuple<string, object> ("Common Documents".lngz(), "*PubDocs"),
						new Tuple<string, object> ("My Documents".lngz(), "*MyDocs"),
						null,
						new Tuple<string, object> ("User name".lngz(), "*User"),
						new Tuple<string, object> ("Computer name".lngz(), "*Computer"),
						null,
						new Tuple<string, object> ("User defined macro".lngz(), "*Udm")
					}
					: new Tuple<string, object>[] {
						new Tuple<string, object> ("Common Documents".lngz(), "*PubDocs"),
						new Tuple<string, object> ("My Documents".lngz(), "*MyDocs"),
						null,
						new Tuple<string, object> ("User name".lngz(), "*User"),
						new Tuple<string, object> ("Computer name".lngz(), "*Computer")
					}
				)
			};

			if (usingTaskProc) {
				List<Tuple<string, object>> ls2 = new List<Tuple<string, object>> () {
					new Tuple<string, object> ("Source file pages".lngz(), "*SrcFilePages"),
					new Tuple<string, object> ("Source file page number".lngz(), "*SrcFileMPageNo"),
					new Tuple<string, object> ("Source file page number, 2 digit number / 01".lngz(), "*SrcFileMPageNo(_{0:D2})"),
					new Tuple<string, object> ("Source file page number, 3 digit number / 001".lngz(), "*SrcFileMPageNo(_{0:D3})"),
					new Tuple<string, object> ("Source file page number, 4 digit number / 0001".lngz(), "*SrcFileMPageNo(_{0:D4})"),
					new Tuple<string, object> ("Source file page number, 5 digit number / 00001".lngz(), "*SrcFileMPageNo(_{0:D5})"),
					new Tuple<string, object> ("Source file page number, 6 digit number / 000001".lngz(), "*SrcFileMPageNo(_{0:D6})")
				};

				if (hasListItem) {
					ls2.Add (null);
					ls2.Add (new Tuple<string, object> ("Item # in list".lngz(), Macro_ListItemNo));
					ls2.Add (new Tuple<string, object> ("Items in list".lngz(), Macro_ListItems));
				}

				ls.Add (new Tuple<string, object> ("Pages".lngz(), ls2.ToArray()));
				// Reuses the single EMail group built by Get_EMail_MacroList, so both menus show
				// the same entries.
				ls.Add (Get_EMail_MacroList()[0]);
			}

			return ls.ToArray();
		}

		/// <summary>
		/// One group of e-mail macros, in file-path form with '*', matching the Msg fields that
		/// Expand reads.
		/// </summary>
		public static Tuple<string, object>[] Get_EMail_MacroList () {
			// UI_IntegrityCheck=false
			List<Tuple<string, object>> ls = new List<Tuple<string, object>> (1) {
				new Tuple<string, object> ("EMail".lngz(), new Tuple<string, object>[] {
					new Tuple<string, object> ("Delivery time".lngz(), "*MsgDeliveryTime"),
					new Tuple<string, object> ("Sender address".lngz(), "*MsgFromAddress"),
					new Tuple<string, object> ("Sender name".lngz(), "*MsgFromName"),
					new Tuple<string, object> ("Recipient address".lngz(), "*MsgToAddress"),
					new Tuple<string, object> ("Recipient name".lngz(), "*MsgToName"),
					new Tuple<string, object> ("CC address".lngz(), "*MsgCcAddress"),
					new Tuple<string, object> ("BCC address".lngz(), "*MsgBccAddress"),
					new Tuple<string, object> ("Subject".lngz(), "*MsgSubject")
				})
			};

			return ls.ToArray();
		}

		/// <summary>
		/// "*FileListFileName" has no case in Expand's switch, so only a handler callback can give
		/// it a value. The date and time labels are the macro names themselves, passed through
		/// lngz.
		/// </summary>
		public static Tuple<string, object>[] Get_SinglePrintJobNameTemplate_MacroList () {
			// UI_IntegrityCheck=false
			List<Tuple<string, object>> ls = new List<Tuple<string, object>> (3) {
				new Tuple<string, object> ("Last loaded file-list file name".lngz(), "*FileListFileName"),

				new Tuple<string, object> ("Date/Time".lngz(), new Tuple<string, object>[] {
					new Tuple<string, object> (Macro_Date.lngz(), "*Date"),
					new Tuple<string, object> (Macro_Time.lngz(), "*Time"),
				}),

				new Tuple<string, object> ("Miscellaneous".lngz(), new Tuple<string, object>[] {
					new Tuple<string, object> ("User name".lngz(), "*User"),
					new Tuple<string, object> ("Computer name".lngz(), "*Computer")
				})
			};

			return ls.ToArray();
		}

		/// <summary>
		/// The values carry no '*', so cover-page macros expand outside file-path mode. Dates and
		/// times therefore default to '/' and ':' separators.
		/// </summary>
		public static Tuple<string, object>[] Get_CoverPage_MacroList () {
			// UI_IntegrityCheck=false
			List<Tuple<string, object>> ls = new List<Tuple<string, object>> (12) {
				new Tuple<string, object> ("Filename".lngz(), new Tuple<string, object>[] {
					new Tuple<string, object> ("Source file name".lngz(), Macro_SFName),
					new Tuple<string, object> ("Regular expression of source file name".lngz(), new Tuple<string, object>[]{
						new Tuple<string, object> ("Take digits from the beginning".lngz(), "SrcFileName(\"^(\\d+)\")"),
						new Tuple<string, object> ("Take digits from the end".lngz(), "SrcFileName(\"(\\d+)$\")"),
						new Tuple<string, object> ("Take any first 10 symbols".lngz("Context: Any first 10 symbols"), "SrcFileName(\"^(.{1,10})\")"),
						new Tuple<string, object> ("Take any symbols after dash".lngz("Context: Any symbols after dash"), "SrcFileName(\"-(.*)\")"),
						new Tuple<string, object> ("Cut \"quick brown fox\" from filename".lngz("Context: Cut substring \"[custom text]\" https://en.wikipedia.org/wiki/The_quick_brown_fox_jumps_over_the_lazy_dog"), "SrcFileName(\"(.*)quick brown fox(.*)\")"),
						new Tuple<string, object> ("Cut one character".lngz(), "SrcFileName(\"^.{1}(.*?)$\")")
					}),
					new Tuple<string, object> ("Source file extension".lngz(), Macro_SFExt),
					new Tuple<string, object> ("Source file folder".lngz(), Macro_SFFolder),
					new Tuple<string, object> ("Source file folder name".lngz(), Macro_SFFolderName),
					new Tuple<string, object> ("Source file path".lngz(), Macro_SFFullPath),
					new Tuple<string, object> ("Source file path, 1-st part".lngz(), "SrcFileFullpath(1)"),
					new Tuple<string, object> ("Source file path, 2-nd part".lngz(), "SrcFileFullpath(2)"),
					new Tuple<string, object> ("Source file path, 3-rd part".lngz(), "SrcFileFullpath(3)"),
					new Tuple<string, object> ("Source file type".lngz(), Macro_SFType),
					null,
					new Tuple<string, object> ("Container name".lngz(), Macro_ContainerName)
				}),

				new Tuple<string, object> ("File attributes".lngz(), new Tuple<string, object>[] {
					new Tuple<string, object> ("Source file date".lngz(), Macro_SFDate),
					new Tuple<string, object> ("Source file time".lngz(), Macro_SFTime),
					null,
					new Tuple<string, object> ("Source file author".lngz(), Macro_Author),
					new Tuple<string, object> ("Source file creator".lngz(), Macro_Creator),
					new Tuple<string, object> ("Source file custom text".lngz(), Macro_CustomText)
				}),

				null,
				new Tuple<string, object> ("Source file pages".lngz(), Macro_SFPages),
				new Tuple<string, object> ("Paper sheets number".lngz(), Macro_PaperSheetsNumber),
				null,

				new Tuple<string, object> ("User name".lngz(), Macro_UserName),
				new Tuple<string, object> ("Computer name".lngz(), Macro_ComputerName),
				null,

				new Tuple<string, object> ("Date/Time".lngz(), new Tuple<string, object>[] {
					new Tuple<string, object> ("Date (Full format)".lngz(), "Date*LocalDate*"),
					new Tuple<string, object> ("Year".lngz(), "Date(yyyy)"),
					new Tuple<string, object> ("Month".lngz(), "Date(MM)"),
					new Tuple<string, object> ("Day".lngz(), "Date(dd)"),
					null,
					new Tuple<string, object> ("Time (Full format)".lngz(), "Time*LocalTime*"),
					new Tuple<string, object> ("Hour".lngz(), "Time(HH)"),
					new Tuple<string, object> ("Minute".lngz(), "Time(mm)"),
					new Tuple<string, object> ("Second".lngz(), "Time(ss)"),
					new Tuple<string, object> ("Millisecond".lngz(), "Time(fff)")
				}),

				null, new Tuple<string, object> ("Copies".lngz(), Macro_Copies)
			};

			return ls.ToArray();
		}

		/// <summary>
		/// The values are page-range keywords, such as Every(N), Odd and last1, rather than macros.
		/// None of them matches a case in Expand. forPrinting adds the two bookmark entries after a
		/// null entry.
		/// </summary>
		public static Tuple<string, object>[] Get_PageRange_MacroList (bool forPrinting) {
			// UI_IntegrityCheck=false
			var ls = new List<Tuple<string, object>> (7) {
				new Tuple<string, object> ("Insert after every 'N' pages".lngz(), "Every(N)"),
				new Tuple<string, object> ("Odd pages".lngz(), "Odd"),
				new Tuple<string, object> ("Even pages".lngz(), "Even"),
				new Tuple<string, object> ("Last page".lngz(), "last"),
				new Tuple<string, object> ("Second page from the end".lngz(), "last1"),
				new Tuple<string, object> ("Third page from the end".lngz(), "last2"),
				new Tuple<string, object> ("Fourth page from the end".lngz(), "last3")
			};

			if (forPrinting) {
				ls.Add (null);
				ls.Add (new Tuple<string, object> ("Before Bookmarks".lngz(), "Bookmarks"));
				ls.Add (new Tuple<string, object> ("Before Bookmarks on a separate sheet".lngz(), "Bookmarks(duplex)"));
			}

			return ls.ToArray();
		}
	}
}
