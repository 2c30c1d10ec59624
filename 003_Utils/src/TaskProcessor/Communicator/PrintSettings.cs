/*
 * Holds one printer's job options as public fields and persists them to INI sections through Load
 * and SaveTo. The Set_*_PIL methods build the matching editable items for a property list, each
 * bound to the same INI keys that Load and SaveTo use. The shared state is the selected
 * System.Drawing.Printing.PrinterSettings: the paper source and paper size caches and the raw
 * DEVMODE bytes are filled lazily from it. ClearCachedSettings drops those caches whenever the
 * printer name changes, and the PrinterName setter then resets tray and paper size choices that
 * were tied to the old printer. Clone copies every collection and calls Clone on nested option
 * objects, so a copy can be edited on its own.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using Utils;

using Microsoft.Win32;
using System.ServiceProcess;
using System.Text;
using System.Windows;

namespace TaskProcessor.Communicator
{
    /// <summary>
    /// Mutable bag of print options for one job or file list. The constructor is internal, so
    /// instances come from code in the same assembly and always carry an owning Printer. Most
    /// fields are public and read or written directly by callers; only the printer name, the
    /// DEVMODE and the paper caches go through properties with side effects.
    /// </summary>
    public class PrintSettings
    {
        /// <summary>
        /// Optional logger. Every use below goes through the null-conditional operator, so leaving
        /// it null turns logging off. Clone does not copy it, so a clone starts with no logger
        /// until a caller assigns one.
        /// </summary>
        public Utils.XmlLogger log;

        /// <summary>
        /// Stored as its integer value under the INI key "PrintDocumentOnFrontSideInDuplex" and
        /// offered as three list box choices in Set_SinglePrintJob_PIL. Disabled (0) is both the
        /// field default and the fallback when the key is missing.
        /// </summary>
        public enum PrintDocumentOnFrontSideInDuplex
        {
            Disabled          = 0,
            ForFirstCopyOnly  = 1,
            ForEachCopy       = 2,
        }
        public        Utils.PrintAttachments                                               printAttachments = Utils.PrintAttachments.AfterMainDocument;
        /// <summary>
        /// List of file masks read from the "Attachments" section rather than the section passed to
        /// Load. It may be null. Clone keeps null as null and otherwise copies the list, so the two
        /// instances never share it.
        /// </summary>
        internal      List<string>                                                         printPlaceholderInsteadOfAttachmentMask;
        public        bool                                                                 attachmentsInTheSamePrintJob = false;
        public        Utils.PrinterColorMode                                               colorMode = Utils.PrinterColorMode.AsInPrinter;
        /// <summary>
        /// Copy count used when copiesAsInPrinter is false. It shares the INI key "Copies" with
        /// copiesAsInPrinter: the count is entry 0 and the flag is entry 1 of that key.
        /// </summary>
        public        int                                                                  copies = 1;
        /// <summary>
        /// When true, CopiesConsiderAsInPrinter ignores copies and returns dmCopies from the
        /// printer's DEVMODE instead.
        /// </summary>
        public        bool                                                                 copiesAsInPrinter;
        /// <summary>
        /// The value -1 is the shared default: the field initializer, Load's fallback and the
        /// picker in Set_PrintSection_PIL all use it.
        /// </summary>
        public        int                                                                  maxCopiesPerJob = -1;
        public        int                                                                  printListTimes = 1;
        public        Utils.AutoRotation                                                   autoRotate = Utils.AutoRotation.Clockwise;
        public        bool                                                                 overprint;
        public        bool                                                                 printAsImage;
        public        bool                                                                 vectorizeText;
        public        bool                                                                 printCutMarks;
        public        int                                                                  cutMarksOffset;
        public        Utils.PageRangeSelection                                             pageRangeSelection;
        public        bool                                                                 allowCustomPaperSizeCreation;
        public        Utils.ReversePrintOrderMode                                          reversePrintOrderMode;
        public        Utils.CollationMode                                                  collate = Utils.CollationMode.ByDocuments;
        public        Utils.DuplexMode                                                     duplexMode = Utils.DuplexMode.AsInPrinter;
        /// <summary>
        /// Default tray for documents. This public field, not a constant, supplies the fallback in
        /// Load and the reset value in the UI. The PrinterName setter also restores
        /// paperSourceForDocument to it. Clone does not copy it, so a clone always starts with
        /// PageSizeBased here.
        /// </summary>
        public        Utils.SourceTrayId                                                   Def_PaperSourceForDocument = Utils.SourceTrayId.PageSizeBased;
        /// <summary>
        /// The paper source fields below hold either a special value or a printer tray RawKind
        /// taken from PaperSources. The PrinterName setter treats any value above zero as tied to
        /// the old printer and resets it, while zero and negative values survive a printer change.
        /// </summary>
        public        Utils.SourceTrayId                                                   paperSourceForDocument = Utils.SourceTrayId.PageSizeBased;
        public        Utils.SourceTrayId                                                   paperSourceForCovers = Utils.SourceTrayId.AsInDocument;
        public        Utils.SourceTrayId                                                   paperSourceForAllAttachmentCover = Utils.SourceTrayId.AsInDocument;
        public        Utils.SourceTrayId                                                   paperSourceForAttachmentCover = Utils.SourceTrayId.AsInDocument;
        public        Utils.SourceTrayId                                                   paperSourceForFolderCover = Utils.SourceTrayId.AsInDocument;
        public        Utils.SourceTrayId                                                   paperSourceForReport = Utils.SourceTrayId.AsInDocument;
        public        Utils.SourceTrayId                                                   paperSourceForPlaceholders = Utils.SourceTrayId.AsInDocument;
        public        Utils.PageOrientation                                                pageOrientation = Utils.PageOrientation.AsInDocument;
        /// <summary>
        /// The PrinterName setter keeps a positive value only if the new printer's PaperSizes still
        /// contains that key; otherwise it falls back to AsInPrinter.
        /// </summary>
        public        Utils.PaperSizeId                                                    paperSizeID = Utils.PaperSizeId.AsInPrinter;
        public        Utils.PrinterResolution                                              printerResolution = Utils.PrinterResolution.AsInPrinter;
        public        Utils.ScaleMode                                                      scaleMode;
        public        int                                                                  zoomPercent = 100;
        public        Utils.Position                                                       horAlign;
        public        Utils.Position                                                       verAlign;
        public        int                                                                  horOffset;
        public        int                                                                  verOffset;
        /// <summary>
        /// Persisted in its own "PageAlignment" section, not in the section passed to Load and
        /// SaveTo, and edited through the table built by GetPageAlignmentData.
        /// </summary>
        public        Tp_PageAlignment                                                     pageAlignment = new Tp_PageAlignment();
        public        bool                                                                 ignoreHardMargins;
        /// <summary>
        /// Paper size for service pages. Load reads it with the fallback name "Default", and the UI
        /// picker in Set_ServicePages_PIL uses the same key and fallback.
        /// </summary>
        public        Utils.Paper.PD                                                       additionalPaperSize = new Utils.Paper.PD();
        /// <summary>
        /// Job name template whose brace-enclosed macros are expanded elsewhere. Load and the UI
        /// fall back to this exact text when "FilePrintJobName" is missing.
        /// </summary>
        public        const string                                                         Def_FilePrintJobName = "{SrcFileName}{sppgroup(\" - part {0} of {1}\")}.{SrcFileExt}";
        public        string                                                               filePrintJobName = Def_FilePrintJobName;
        /// <summary>
        /// Persisted in its own "PrintToFile" section by Load and SaveTo.
        /// </summary>
        public        Tp_PrintToFile                                                       printToFile = new Tp_PrintToFile();
        public        int                                                                  printEveryNPagesAsNewPrintJob;
        public        bool                                                                 singlePrintJob;
        public        bool                                                                 printExtraEmptyEvenPageInDuplex = true;
        public        bool                                                                 printServicePageOnFrontSide;
        public        bool                                                                 sendEachCopySeparatelyToThePrinter;
        /// <summary>
        /// Fallback for printJobName in Load. Set_Print_PIL also uses it when the caller passes no
        /// name of its own.
        /// </summary>
        public const  string                                                               Def_SinglePrintJobName = "Single print job";
        public        string                                                               printJobName = Def_SinglePrintJobName;
        public        PrintDocumentOnFrontSideInDuplex                                     printDocumentOnFrontSideInDuplex = PrintDocumentOnFrontSideInDuplex.Disabled;
        /// <summary>
        /// Maps page range text to a tray id. Load fills it from "TrayIdForPages" and SaveTo writes
        /// it back. The PrinterName setter clears it on a printer change because the ids are tray
        /// numbers of the old printer. Keyed by range text, it holds each range text at most once.
        /// </summary>
        public        Dictionary<string, int>                                              trayIdForPages = new Dictionary<string, int>();
        /// <summary>
        /// Maps page range text to a PrinterColorMode value. Unlike trayIdForPages, the PrinterName
        /// setter does not clear it.
        /// </summary>
        public        Dictionary<string, int>                                              colorModeForPages = new Dictionary<string, int>();
        /// <summary>
        /// Per file type, the chosen helper and a flag stored as entry 1 of the same key. Load
        /// keeps mainly entries that differ from the first available helper or have the flag off.
        /// SaveTo writes each entry as "SetHelper_&lt;type&gt;".
        /// </summary>
        public        Dictionary<Utils.FileType, Tuple<Utils.HelperId/*choice*/, bool/*set*/>> helperPreferences = new Dictionary<Utils.FileType, Tuple<Utils.HelperId, bool>>();
        public        Utils.CoverPageMode                                                  coverPageMode = Utils.CoverPageMode.OneCoverForAllCopies;
        /// <summary>
        /// Persisted in its own "PagesCollage" section with an empty key prefix.
        /// </summary>
        public        Tp_PagesCollage                                                      pagesCollage = new Tp_PagesCollage();
        /// <summary>
        /// This field and the next three are stored in the "MSG", "EXCEL" and "Acrobat" sections,
        /// not in the section passed to Load and SaveTo.
        /// </summary>
        public        bool                                                                 msg_pageBreakAfterMessageHeader;
        public        Utils.ScaleMode                                                      excel_scaleMode = Utils.ScaleMode.AsIs;
        public        int                                                                  excel_zoomPercent = 100;
        public        string                                                               acrobat_PrintingColorProfile;

        /// <summary>
        /// Cache mapping a paper source key to its display name. Keys -1, -2 and -3 hold the names
        /// of AsInPrinter, PageSizeBased and AsInDocument. Every other key is a RawKind reported by
        /// the selected printer. FillOutAllSettingsCollections fills it lazily, and
        /// ClearCachedSettings empties it.
        /// </summary>
        readonly Dictionary<int, string> _paperSources = new Dictionary<int, string>();
        /// <summary>
        /// Same scheme for paper sizes, with only the special keys -1 and -2 before the printer's
        /// RawKind entries.
        /// </summary>
        readonly Dictionary<int, string> _paperSizes = new Dictionary<int, string>();
        /// <summary>
        /// Raw DEVMODE bytes and their parsed structure. Setting the Devmode property clears the
        /// parsed copy, so the two cannot drift apart.
        /// </summary>
        byte[] _devmode = null; System.Nullable<Utils.NativeMethods.DEVMODE> _Win32_Devmode = null;
        /// <summary>
        /// Live printer settings object. Its PrinterName is the selected printer, and a freshly
        /// constructed PrinterSettings starts out on the system default printer. Paper source and
        /// size caches, CanDuplex and DEVMODE lookups all read from it.
        /// </summary>
        PrinterSettings selectedPrinterSettings = new PrinterSettings();
        /// <summary>
        /// Owning printer object. It supplies the general and convert section UI, the cover page
        /// lists, AvailablePrintFormats, NeedInstallApps and file type lookups.
        /// </summary>
        readonly Printer tpp;
        /// <summary>
        /// Only stores the owner; every option starts from its field initializer until Load or a
        /// caller sets it.
        /// </summary>
        internal PrintSettings(Printer tpp) { this.tpp = tpp; }

        /// <summary>
        /// Adds one property item per requested entry name, in the order given, so the caller's
        /// list also sets the on-screen order. Each item reads its current value from `from` and
        /// carries a reset default. Most items are bound to the "Print" section. Names that match
        /// no case are skipped silently because the switch has no default branch. The same entry
        /// names are reused by several grouping methods below.
        /// </summary>
        public void Set_PrintSection_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from, string group, params string[] entries)
        {
            foreach (string entry in entries)
            {
                switch (entry)
                {
                    case "PageRangeSelection":
                        // The stored integer is cast straight to the enum; a missing key reads as
                        // 0, and All is passed as the reset value.
                        lst.AddEnum(group, "Print", "PageRangeSelection", Utils.Localization.T._("Page range selection"), (Utils.PageRangeSelection)from.GetInt("Print", "PageRangeSelection", 0), Utils.PageRangeSelection.All
                            ).HelpTooltip = Utils.Localization.T._("Print all or odd or even pages only");
                        break;
                    case "Copies":
                        // Accepts 1 through int.MaxValue in steps of 1, so the UI cannot produce
                        // zero or negative copies.
                        lst.AddLongUpDown(group, "Print", "Copies", Utils.Localization.T._("Copies"), from.GetInt("Print", "Copies", 1), 1, 1, int.MaxValue, 1
                            ).HelpTooltip = Utils.Localization.T._("Set the number of copies for all items in the List of Documents");
                        // Reads the flag from entry 1 of "Copies", the same slot Load and SaveTo
                        // use for copiesAsInPrinter.
                        var cbl = lst.AddBool(group, "Print", "Copies", Utils.Localization.T._("Copies as in printer"), from.GetBool("Print", "Copies", false, 1), false
                            );
                        cbl.HelpTooltip = Utils.Localization.T._("Get the number of copies from selected printer");
                        cbl.SaveIndex = 1; // this entry is saved as second entry of the "Copies" parameter
                        break;
                    case "MaxCopiesPerJob":
                        // The picker receives -1 as its default, which matches the field
                        // initializer and Load's fallback for maxCopiesPerJob.
                        lst.AddCustomDialogPicker(group, "Print", "MaxCopiesPerJob", Utils.Localization.T._("Max copies per job"),
                            new Utils.Controls.CustomDialogData<Utils.Controls.MaxCopiesPerJob_PickerControl>(from, -1)
                            ).HelpTooltip = Utils.Localization.T._("Split large print jobs containing docs with multiple copies into smaller parts. It may help reduce the spool file size and make printing faster");
                        break;
                    case "Collate":
                        // The list stores the integer value of the chosen CollationMode name; 1
                        // serves both as the read fallback and as the reset value.
                        lst.AddListBox(group, "Print", "Collate", Utils.Localization.T._("Collate"), from.GetInt("Print", "Collate", 1), 1, Utils.LocalizedEnums.NamesOf<CollationMode>(Utils.LocalizedEnums.GetNameOf_CollationMode)
                            ).HelpTooltip = Utils.Localization.T._("Set the sorting of pages to page-by-page or document-by-document");
                        break;
                    case "DuplexMode":
                        // -1 is both the fallback when the key is missing and the reset value for
                        // the duplex list.
                        lst.AddListBox(group, "Print", "DuplexMode", Utils.Localization.T._("Duplex mode"), from.GetInt("Print", "DuplexMode", -1), -1, Utils.LocalizedEnums.NamesOf<DuplexMode>(Utils.LocalizedEnums.GetNameOf_DuplexMode)
                            ).HelpTooltip = Utils.Localization.T._("Enable duplex mode, i.e., printing on both sides of the paper. Long-edge or short-edge binding can be selected");
                        break;
                    case "ReverseOrder":
                        lst.AddListBox(group, "Print", "ReverseOrder", Utils.Localization.T._("Page print order"), from.GetInt("Print", "ReverseOrder", 0), 0, Utils.LocalizedEnums.NamesOf<ReversePrintOrderMode>(Utils.LocalizedEnums.GetNameOf_ReversePrintOrderMode)
                            ).HelpTooltip = Utils.Localization.T._("Set the print order of pages to direct or reverse. Selecting reverse order will print each multi-page document from the end to the beginning");
                        break;
                    case "FilePrintJobName":
                        // Falls back to Def_FilePrintJobName on both read and reset, so clearing
                        // the setting restores the macro template.
                        lst.AddString(group, "Print", "FilePrintJobName", Utils.Localization.T._("Print job name"), from.GetString("Print", "FilePrintJobName", Def_FilePrintJobName), Def_FilePrintJobName
                            ).HelpTooltip = Utils.Localization.T._("Set a name for the print job to help you see what's being printed on the printer display. By default, it is set to source file name – dot – source file extension");
                        break;
                    case "PrintEveryNPagesAsNewPrintJob":
                        lst.AddCustomDialogPicker(group, "Print", "PrintEveryNPagesAsNewPrintJob", Utils.Localization.T._("Print every N page(s) as a new print job"),
                            new Utils.Controls.CustomDialogData<Utils.Controls.PrintEveryNPagesAsNewPrintJob_PickerControl>(from)
                            ).HelpTooltip = Utils.Localization.T._("Create a separate print job containing the number of pages (N) as specified. Sometimes it is necessary to split documents into parts using a certain number of pages (for example, to staple them after printing). As a result, the print job will contain a user-specified number of pages.");
                        break;
                    case "PrintListTimes":
                        lst.AddLongUpDown(group, "Print", "PrintListTimes", Utils.Localization.T._("Print the file list"), from.GetInt("Print", "PrintListTimes", 1), 1, 1, int.MaxValue, 1, "{0} time(s)"
                            ).HelpTooltip = Utils.Localization.T._("How many times to print the List of Documents entirely");
                        break;
                    case "PaperSizeID":
                        // Reading PaperSizes here fills both printer caches on first use. If the
                        // printer query fails, the list holds the special entries plus an error
                        // text at key 0.
                        var ps = Utils.Controls.Tp_DataStructExtender.Dict2IniUIList(PaperSizes, null); // tuple(name, id)
                        lst.AddListBox(group, "Print", "PaperSizeID", Utils.Localization.T._("Paper size"), from.GetInt("Print", "PaperSizeID", -1), -1, ps
                            ).HelpTooltip = Utils.Localization.T._("Set a specific paper size for your documents. By default, it is set to \"As in printer\" – your selected printer controls the page format and size dimensions");
                        break;
                    case "AllowCustomPaperSizeCreation":
                        lst.AddBool(group, "Print", "AllowCustomPaperSizeCreation", Utils.Localization.T._("Allow custom page dimensions"), from.GetBool("Print", "AllowCustomPaperSizeCreation", false), false
                            ).HelpTooltip = Utils.Localization.T._("Bypasses standard printer formats and prints the document using its original page dimensions. Unlike using only the \"Page size based: Yes\" setting, this option prevents Print Conductor from forcing the document into a standard paper format (such as A4 or Letter) or selecting the \"closest match\", which can sometimes introduce slight scaling, shrinking, or unwanted margins. Instead, the software attempts to preserve a true 1:1 print scale.\r\nNote: This feature requires the \"Page size based\" setting to be enabled. Your printer or plotter must also support custom paper size definitions through its driver.\r\nExample:\r\nWhen printing to a plotter or roll printer, the width of the paper roll is fixed, while the length of each drawing may vary. Enabling this setting allows Print Conductor to automatically define the exact custom paper length required for every drawing in the batch. For example, if the roll width is 33 inches, individual drawings may require lengths ranging from 61 to 69 inches. Instead of scaling the drawings to fit a predefined paper size, the original size is preserved without scaling.");
                        break;
                    case "PageOrientation":
                        // Orientation uses 3 both as the read fallback and as the reset value.
                        lst.AddListBox(group, "Print", "PageOrientation", Utils.Localization.T._("Page orientation"), from.GetInt("Print", "PageOrientation", 3), 3, Utils.LocalizedEnums.NamesOf<PageOrientation>(Utils.LocalizedEnums.GetNameOf_PageOrientation)
                            ).HelpTooltip = Utils.Localization.T._("Set orientation of pages to \"Portrait\" (vertical orientation), \"Landscape\" (horizontal orientation). Or, keep it the same as in the source document or as in the printer properties");
                        break;
                    case "AutoRotate":
                        // The stored integer is cast to AutoRotation; 1 is the fallback read and
                        // Clockwise the reset value, matching the field initializer.
                        lst.AddEnum(group, "Print", "AutoRotate", Utils.Localization.T._("Auto rotate"), (Utils.AutoRotation)from.GetInt("Print", "AutoRotate", 1), Utils.AutoRotation.Clockwise
                            ).HelpTooltip = Utils.Localization.T._("Auto-rotate pages automatically – clockwise or counterclockwise. The program will automatically detect the best page orientation for each document and rotate it to landscape or portrait");
                        break;
                    case "ColorMode":
                        lst.AddListBox(group, "Print", "ColorMode", Utils.Localization.T._("Color mode"), from.GetInt("Print", "ColorMode", -1), -1, Utils.LocalizedEnums.NamesOf<PrinterColorMode>(Utils.LocalizedEnums.GetNameOf_PrinterColorMode)
                            ).HelpTooltip = Utils.Localization.T._("Set color or grayscale (black & white) printing. By default, it is set to \"As in printer\"");
                        break;
                    case "ColorModeForPages":
                        // The table editor gets null defaults, so its title turns bold as soon as
                        // any row exists; see the TitleFontWeight lambda in
                        // GetColorModeForPagesData.
                        lst.AddCustomDialogPicker(group, "Print", "ColorModeForPages", Utils.Localization.T._("Color mode for selected pages"),
                            new Utils.Controls.CustomDialogData<Utils.Controls.CustomTable_PickerControl>(null,
                                GetColorModeForPagesData(from, null, "Print", "ColorModeForPages")
                            )
                            ).HelpTooltip = Utils.Localization.T._("To set up printing from different color mode, you can select different color modes for different page ranges");
                        break;
                    case "ResolutionID":
                        // -999 serves as both the read fallback and the reset value for the
                        // resolution list.
                        lst.AddListBox(group, "Print", "ResolutionID", Utils.Localization.T._("Printer resolution"), from.GetInt("Print", "ResolutionID", -999), -999, Utils.LocalizedEnums.NamesOf<Utils.PrinterResolution>(Utils.LocalizedEnums.GetNameOf_PrinterResolution)
                            ).HelpTooltip = Utils.Localization.T._("Change the print quality by selecting \"High\", \"Medium\", \"Low\", and \"Draft\" resolution modes supported by most printer models. By default, it is set to \"As in printer\"");
                        break;
                    case "ScaleMode":
                        // The picker data names the INI keys "ScaleMode" and "ZoomLevel", the same
                        // keys Load reads into scaleMode and zoomPercent. Shrink is passed as the
                        // picker's value.
                        lst.AddCustomDialogPicker(group, "Print", Utils.Localization.T._("Scale mode"),
                            new Utils.Controls.CustomDialogData<Utils.Controls.ScaleMode_PickerControl>(from,
                                new Utils.Controls.ScaleMode_PickerControl.Data() { en_scale = "ScaleMode", en_zoom = "ZoomLevel", value = Utils.ScaleMode.Shrink }
                            )
                            ).HelpTooltip = Utils.Localization.T._("Control the size of your printouts by changing the scaling");
                        break;
                    case "PrintAsImage":
                        lst.AddBool(group, "Print", "PrintAsImage", Utils.Localization.T._("Print as image"), from.GetBool("Print", "PrintAsImage", false), false
                            ).HelpTooltip = Utils.Localization.T._("Converts documents into a raster graphic (bitmap) image before printing. This may take more time but can significantly improve the print quality");
                        break;
                    case "PrintCutMarks":
                        lst.AddBool(group, "Print", "PrintCutMarks", Utils.Localization.T._("Print crop marks"), from.GetBool("Print", "PrintCutMarks", false), false
                            ).HelpTooltip = Utils.Localization.T._("Automatically add crop marks – thin lines printed in the corners of your document sheets of paper to show where to trim the paper");
                        break;
                    case "CutMarksOffset":
                        // Plain integer item; the tooltip text gives the unit as points of 1/100
                        // inch.
                        lst.AddInt(group, "Print", "CutMarksOffset", Utils.Localization.T._("Crop marks offset"), from.GetInt("Print", "CutMarksOffset", 0), 0
                            ).HelpTooltip = Utils.Localization.T._("Use with \"Print crop marks\" setting enabled. You can adjust the “Crop marks offset” values to move the crop marks relative to their starting point. Values can be entered in points (pt), with 1 point equal to 1/100 inch. By default, the starting point of crop marks aligns with the page format (e.g., A4)");
                        break;
                    case "VectorizeText":
                        lst.AddBool(group, "Print", "VectorizeText", Utils.Localization.T._("Vectorize text"), from.GetBool("Print", "VectorizeText", false), false
                            ).HelpTooltip = Utils.Localization.T._("Turn text characters into outlines (curves) before printing. When printing to a virtual printer, this will help you get a document with vectorized characters, and the text will be non-searchable");
                        break;
                    case "HorAlign":
                        lst.AddListBox(group, "Print", "HorAlign", Utils.Localization.T._("Horizontal alignment"), from.GetInt("Print", "HorAlign", 0), 0, Utils.LocalizedEnums.GetNamesOf_HorizontalPosition()
                            ).HelpTooltip = Utils.Localization.T._("Change the position of a printed page or image horizontally with the \"Horizontal alignment\" setting. Use \"Left\", \"Center\", \"Right\" options to adjust printouts' alignment on the sheet of paper");
                        break;
                    case "VerAlign":
                        lst.AddListBox(group, "Print", "VerAlign", Utils.Localization.T._("Vertical alignment"), from.GetInt("Print", "VerAlign", 0), 0, Utils.LocalizedEnums.GetNamesOf_VerticalPosition()
                            ).HelpTooltip = Utils.Localization.T._("Change the position of a printed page or image vertically with the \"Vertical alignment\" setting. Use \"Top\", \"Center\", \"Bottom\" options to adjust printouts' alignment on the sheet of paper");
                        break;
                    case "HorOffset":
                        // Offsets accept any long and are shown with a "{0} points" format. Load
                        // reads the stored value into horOffset and verOffset.
                        lst.AddLongUpDown(group, "Print", "HorOffset", Utils.Localization.T._("Horizontal offset"), from.GetInt("Print", "HorOffset", 0), 0L, long.MinValue, long.MaxValue, 1, "{0} points"
                            ).HelpTooltip = Utils.Localization.T._("Use \"Horizontal offset\" and \"Vertical offset\" to shift the position of a printed page or image in relation to the starting point.\nThe starting point is in the top left corner of a page or image. Points equal to 0.01 inch; you can use any value. E.g., Horizontal offset: 150 / Vertical offset: -50");
                        break;
                    case "VerOffset":
                        lst.AddLongUpDown(group, "Print", "VerOffset", Utils.Localization.T._("Vertical offset"), from.GetInt("Print", "VerOffset", 0), 0L, long.MinValue, long.MaxValue, 1, "{0} points"
                            ).HelpTooltip = Utils.Localization.T._("Use \"Horizontal offset\" and \"Vertical offset\" to shift the position of a printed page or image in relation to the starting point.\nThe starting point is in the top left corner of a page or image. Points equal to 0.01 inch; you can use any value. E.g., Horizontal offset: 150 / Vertical offset: -50");
                        break;
                    case "PageAlignment":
                        // Bound to the "PageAlignment" section with an empty key, because the
                        // table's SetToIni rewrites that whole section rather than a single entry.
                        lst.AddCustomDialogPicker(group, "PageAlignment", "", Utils.Localization.T._("Page alignment for selected pages"),
                            new Utils.Controls.CustomDialogData<Utils.Controls.CustomTable_PickerControl>(null,
                                GetPageAlignmentData(from, null, "PageAlignment")
                            )
                            ).HelpTooltip = Utils.Localization.T._("Specifies custom page alignment for selected pages or page ranges. Add one or more rules by adding rows and choose the target pages using page numbers, ranges, or macros such as \"Odd pages\", \"Last page\", or \"Even pages\". For each rule, set horizontal and vertical alignment options independently");
                        break;
                    case "IgnoreHardMargins":
                        lst.AddBool(group, "Print", "IgnoreHardMargins", Utils.Localization.T._("Ignore printable area of the page"), from.GetBool("Print", "IgnoreHardMargins", false), false
                            ).HelpTooltip = Utils.Localization.T._("Enable this option to ignore printable area defined by the printer in order to reduce page margins");
                        break;
                    case "PrintingColorProfile":
                        // Bound to the "Acrobat" section, the same place Load reads
                        // acrobat_PrintingColorProfile from.
                        lst.AddString(group, "Acrobat", "PrintingColorProfile", Utils.Localization.T._("Printing color profile"), from.GetString("Acrobat", "PrintingColorProfile", ""), ""
                            ).HelpTooltip = Utils.Localization.T._("Printing color profile for Acrobat helper");
                        break;
                    case "DisablePrintingEmptyPages":
                        // Bound to the "Interface" section; PrintSettings itself has no field for
                        // this value.
                        lst.AddBool(group, "Interface", "DisablePrintingEmptyPages", Utils.Localization.T._("Disable printing empty pages"), from.GetBool("Interface", "DisablePrintingEmptyPages", false), false
                             ).HelpTooltip = Utils.Localization.T._("Disable printing empty pages");
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the table editor for per-page color modes: a page range column with macros and a
        /// color mode combo box. It then attaches four callbacks: the default cell value, writing
        /// back to the INI, a summary title, and a bold or normal title weight. defaultValues is
        /// only used for the weight comparison.
        /// </summary>
        Utils.Controls.CustomTable_PickerControl.Data GetColorModeForPagesData(Utils.IniFile from, List<Tuple<string, int>> defaultValues, string section, string name)
        {
            // The minimum width of 450 and the resize flag are layout settings shared by all three
            // table builders in this class.
            var data = new Utils.Controls.CustomTable_PickerControl.Data()
            {
                minWidth = 450,
                canDialogResize = true
            };
            data.AddColumn(Utils.Controls.CustomTable_PickerControl.Data.ColumnType.TextBoxWithMacros, Utils.Localization.T._("Page range"), 32, Utils.MacrosWrapper.Get_PageRange_MacroList(false));
            data.AddColumn(Utils.Controls.CustomTable_PickerControl.Data.ColumnType.ComboBox, Utils.Localization.T._("Color mode"), -1, null, Utils.LocalizedEnums.NamesOf<PrinterColorMode>(Utils.LocalizedEnums.GetNameOf_PrinterColorMode));

            // Pairs of (range text, integer) read from the key `name`; this captured list also
            // serves as the baseline in TitleFontWeight.
            var rows = Utils.IniFile_Extender.Get_StringIntPairsList(from, section, name);
            foreach (var r in rows) data.AddRow(new List<string>(2) { r.Item1, r.Item2.ToString() });
            // Column 1 of a new row starts at AsInPrinter; any other column, i.e. the range,
            // starts empty.
            data.GetDefaultColumnValue = (int columnIdx) => {
                switch (columnIdx)
                {
                    case 1: return ((int)Utils.PrinterColorMode.AsInPrinter).ToString();
                    default: return "";
                }
            };
            // Removes every entry of the key first, so deleted rows do not survive, then writes
            // each row as two indexed entries. Example: rows ("1-3", 2) and ("5", 0) become index
            // 0 "1-3", 1 2, 2 "5", 3 0. A cell that does not parse as an integer is stored as
            // AsInPrinter. An empty table leaves the key removed.
            data.SetToIni = (Utils.Controls.CustomTable_PickerControl.Data data, Utils.IniFile ini, string g) => {
                ini.RemoveEntry(g, name);
                if (!data.Rows.IsNullOrEmpty())
                {
                    int cnt = 0; foreach (var r in data.Rows)
                    {
                        ini.SetString(g, name, r.Value[0], cnt++);
                        ini.SetInt(g, name, int.TryParse(r.Value[1], out var v) ? v : (int)Utils.PrinterColorMode.AsInPrinter, cnt++);
                    }
                }
            };
            // Lists rows as quoted range text followed by the localized color mode name, separated
            // by commas. At the fourth row (i == 3) " ..." is appended and the loop stops before
            // the last-row check. With five rows the title shows four rows and " ...", and with
            // exactly four rows it also ends in " ...". Unparsable modes display as AsInPrinter.
            data.Title = (Utils.Controls.CustomTable_PickerControl.Data data) => {
                string title = "";
                if (!data.Rows.IsNullOrEmpty())
                    for (int i = 0; i < data.Rows.Count; ++i)
                    {
                        title += $"\"{data.Rows[i].Value[0]}\" {Utils.LocalizedEnums.GetNameOf_PrinterColorMode((Utils.PrinterColorMode)(int.TryParse(data.Rows[i].Value[1], out var v) ? v : (int)Utils.PrinterColorMode.AsInPrinter))}";
                        if (i >= 3) { title += " ..."; break; }
                        if (i >= data.Rows.Count - 1) break;
                        title += ", ";
                    }
                return title;
            };
            // With defaults given, the title is bold when the rows read at build time differ from
            // defaultValues in count, range text or value; the order of rows counts. Without
            // defaults, any current row makes it bold.
            data.TitleFontWeight = (Utils.Controls.CustomTable_PickerControl.Data data) => {
                if (defaultValues != null)
                {
                    if (defaultValues.Count != rows.Count) return FontWeights.Bold;
                    for (int n = 0; n < rows.Count; ++n)
                        if (rows[n].Item1 != defaultValues[n].Item1 || rows[n].Item2 != defaultValues[n].Item2)
                            return FontWeights.Bold;
                    return FontWeights.Normal;
                }
                else
                {
                    if (!data.Rows.IsNullOrEmpty()) return FontWeights.Bold;
                    return FontWeights.Normal;
                }
            };
            return data;
        }

        /// <summary>
        /// Builds the table editor for per-page alignment: a page range column plus horizontal and
        /// vertical position combo boxes. Rows come from Tp_PageAlignment.FromIni on the given
        /// section. SetToIni rebuilds a Tp_PageAlignment from the edited rows and writes it through
        /// its own Set method.
        /// </summary>
        Utils.Controls.CustomTable_PickerControl.Data GetPageAlignmentData(Utils.IniFile from, Tp_PageAlignment defaultValue, string section)
        {
            var data = new Utils.Controls.CustomTable_PickerControl.Data()
            {
                minWidth = 450,
                canDialogResize = true
            };
            data.AddColumn(Utils.Controls.CustomTable_PickerControl.Data.ColumnType.TextBoxWithMacros, Utils.Localization.T._("Page range"), 25, Utils.MacrosWrapper.Get_PageRange_MacroList(false));
            data.AddColumn(Utils.Controls.CustomTable_PickerControl.Data.ColumnType.ComboBox, Utils.Localization.T._("Horizontal"), 32, null, Utils.LocalizedEnums.GetNamesOf_HorizontalPosition());
            data.AddColumn(Utils.Controls.CustomTable_PickerControl.Data.ColumnType.ComboBox, Utils.Localization.T._("Vertical"), -1, null, Utils.LocalizedEnums.GetNamesOf_VerticalPosition());

            // This local shadows the pageAlignment field. It holds the INI state at build time and
            // is captured by TitleFontWeight for the default comparison.
            Tp_PageAlignment pageAlignment = Tp_PageAlignment.FromIni(from, section);
            foreach (var r in pageAlignment.alignments)
                data.AddRow(new List<string>(3) { r.pageRange, ((int)r.horPos).ToString(), ((int)r.verPos).ToString() });
            data.GetDefaultColumnValue = (int columnIdx) => {
                switch (columnIdx)
                {
                    case 1: return ((int)Utils.Position.center).ToString(); // default Hor position
                    case 2: return ((int)Utils.Position.center).ToString(); // default Ver position
                    default: return "";
                }
            };
            data.SetToIni = (Utils.Controls.CustomTable_PickerControl.Data data, Utils.IniFile ini, string g) => {
                // The whole section is removed before writing, so rules deleted in the dialog
                // vanish from the INI.
                ini.RemoveSection(g);
                int count = 0;
                Tp_PageAlignment pa = new Tp_PageAlignment();
                foreach (Utils.Controls.CustomTable_PickerControl.TableRow r in data.Rows)
                {
                    // Rows without exactly three cells are dropped as well. Unparsable position
                    // cells fall back to center, as in the new-row defaults.
                    if (r.Value.Count == 3 && !r.Value[0].IsNullOrEmpty()) // skip empty page range
                    {
                        pa.alignments.Add(new Tp_PageAlignment.Alignment
                        {
                            pageRange = r.Value[0],
                            horPos = (Utils.Position)(int.TryParse(r.Value[1], out var val) ? val : (int)Utils.Position.center),
                            verPos = (Utils.Position)(int.TryParse(r.Value[2], out var val1) ? val1 : (int)Utils.Position.center),
                        });
                        ++count;
                    }
                }
                // When every row was dropped, the section stays removed rather than being written
                // empty.
                if (count > 0)
                    pa.Set(ini, g); // store only if it's not empty
            };
            // Shows only the first row, with positions turned into localized names by jm; " ..."
            // marks that more rows exist.
            data.Title = (Utils.Controls.CustomTable_PickerControl.Data data) => {
                string title = "";
                if (!data.Rows.IsNullOrEmpty())
                {
                    title = $"{string.Format(Utils.Localization.T._("Alignment for page range \"{0}\": {1} {2}"), data.Rows[0].Value[0], jm(data.Rows[0].Value[1], true), jm(data.Rows[0].Value[2], false))}";
                    if (data.Rows.Count > 1)
                        title += " ...";
                }
                return title;
            };
            // With a default object, the comparison goes through Tp_PageAlignment.Equals against
            // the rules read at build time. Without one, any current row makes the title bold.
            data.TitleFontWeight = (Utils.Controls.CustomTable_PickerControl.Data data) => {
                if (defaultValue != null)
                    return pageAlignment.Equals(defaultValue) ? FontWeights.Normal : FontWeights.Bold;
                else
                    return !data.Rows.IsNullOrEmpty() ? FontWeights.Bold : FontWeights.Normal;
            };
            return data;
        }

        /// <summary>
        /// Builds the full print page in a fixed group order: document settings, List of Documents,
        /// page layout, single print job, attachments, paper sources. A null job name falls back to
        /// Def_SinglePrintJobName.
        /// </summary>
        public void Set_Print_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from, string defSinglePrintJobName)
        {
            Set_DocumentPrintingSettings_PIL(lst, from);

            var gr_listOfDocuments = Utils.Localization.T._("List of Documents settings");
            Set_PrintSection_PIL(lst, from, gr_listOfDocuments,
                    "PrintListTimes"
                );

            Set_PageLayout_PIL(lst, from);
            Set_SinglePrintJob_PIL(lst, from, defSinglePrintJobName ?? Def_SinglePrintJobName);
            Set_PrintAttachments_PIL(lst, from);
            Set_PaperSources_PIL(lst, from);
        }
        public void Set_DocumentPrintingSettings_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from)
        {
            var gr_DDPS = Utils.Localization.T._("Document printing settings");
            // The page range and repeated-page options live on the owning printer object, so they
            // come from its general section builder. They are placed ahead of this class's own
            // items in the same group.
            tpp.Set_GeneralSection_PIL(lst, from, gr_DDPS,
                    "PageRange", "SkipRepeatedPages"
                );
            Set_PrintSection_PIL(lst, from, gr_DDPS,
                    "PageRangeSelection", "Copies", "MaxCopiesPerJob", "Collate",
                    "DuplexMode", "ReverseOrder", "FilePrintJobName", "DisablePrintingEmptyPages", "PrintingColorProfile"
                );
        }
        public void Set_PageLayout_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from)
        {
            var gr_PageLayout = Utils.Localization.T._("Page layout");
            Set_PrintSection_PIL(lst, from, gr_PageLayout,
                    "PaperSizeID", "AllowCustomPaperSizeCreation", "PageOrientation", "AutoRotate", 
                    "ColorMode", "ColorModeForPages", "ResolutionID", "ScaleMode", "PrintAsImage"
                );
            // Rasterization resolution also comes from the owner. It sits between the two
            // Set_PrintSection_PIL calls so that it appears right after "PrintAsImage" in the
            // group.
            tpp.Set_GeneralSection_PIL(lst, from, gr_PageLayout,
                    new string[] { "RasterizationResolution" }
                );
            Set_PrintSection_PIL(lst, from, gr_PageLayout,
                    "PrintCutMarks", "CutMarksOffset", "VectorizeText", "HorAlign", "VerAlign",
                    "HorOffset", "VerOffset", "PageAlignment", "IgnoreHardMargins"
                );
        }
        /// <summary>
        /// Builds the single print job group around the "Enabled" switch and registers each later
        /// item as its dependency. If CustomSPJNameEdit is given and returns an item for the group
        /// name, that item replaces the default job name text box. Either way the name item gets
        /// the same tooltip and dependency.
        /// </summary>
        public void Set_SinglePrintJob_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from, string jobName, Func<string/*group*/, Utils.Controls.ItemBase> CustomSPJNameEdit = null)
        {
            var gr_SinglePrintJobMode = Utils.Localization.T._("Single print job mode");
            var singlePrintJob = lst.AddBool(gr_SinglePrintJobMode, "Print", "SinglePrintJob", Utils.Localization.T._("Enabled"), from.GetBool("Print", "SinglePrintJob", false), false
                );
            singlePrintJob.HelpTooltip = Utils.Localization.T._("Enable \"Single print job\" mode. This mode guarantees that your list of files will be printed in the exact same order as you've sorted the files (and not get mixed by Windows spooler service)");
            // Default true here matches both the field initializer and Load's fallback for
            // printExtraEmptyEvenPageInDuplex.
            Utils.Controls.ItemBase printExtraEmptyEvenPageInDuplex = lst.AddBool(gr_SinglePrintJobMode, "Print", "PrintExtraEmptyEvenPageInDuplex", Utils.Localization.T._("Print extra blank even page in duplex mode"), from.GetBool("Print", "PrintExtraEmptyEvenPageInDuplex", true), true
                );
            printExtraEmptyEvenPageInDuplex.HelpTooltip = Utils.Localization.T._("When printing in \"Single print job\" mode & duplex mode simultaneously, an extra blank page is added at the end of each document with an odd number of pages.\nDisable this setting if you want to get the whole set of docs without blank pages in the middle");
            // Registers the blank-page option as dependent on the Enabled switch.
            singlePrintJob.AddDependencyItem(printExtraEmptyEvenPageInDuplex);
            // The pairs are the shown label and the stored integer of each
            // PrintDocumentOnFrontSideInDuplex value.
            var choices = new List<Tuple<string, int>> {
                    new Tuple<string,int>("None",                   (int)PrintDocumentOnFrontSideInDuplex.Disabled),
                    new Tuple<string,int>("For first copy only",    (int)PrintDocumentOnFrontSideInDuplex.ForFirstCopyOnly),
                    new Tuple<string,int>("For each copy",          (int)PrintDocumentOnFrontSideInDuplex.ForEachCopy),
                };
            // The variable now refers to the front-side list box; the bool item above keeps the
            // dependency registered at the earlier call, and this list box gets no dependency call
            // of its own.
            printExtraEmptyEvenPageInDuplex = lst.AddListBox(gr_SinglePrintJobMode, "Print", "PrintDocumentOnFrontSideInDuplex", Utils.Localization.T._("Print document on front side of paper in duplex mode"), from.GetInt("Print", "PrintDocumentOnFrontSideInDuplex", (int)PrintDocumentOnFrontSideInDuplex.Disabled), (int)PrintDocumentOnFrontSideInDuplex.Disabled, choices
                );
            printExtraEmptyEvenPageInDuplex.HelpTooltip = Utils.Localization.T._("Start document printing on front side of paper in duplex mode");
            var printServicePageOnFrontSide = lst.AddBool(gr_SinglePrintJobMode, "Print", "PrintServicePageOnFrontSide", Utils.Localization.T._("Print cover page on front side of paper"), from.GetBool("Print", "PrintServicePageOnFrontSide", false), false
                );
            printServicePageOnFrontSide.HelpTooltip = Utils.Localization.T._("When printing in \"Single print job\" mode & duplex mode simultaneously, the cover page will always be printed on the front side of paper");
            singlePrintJob.AddDependencyItem(printServicePageOnFrontSide);
            var sendEachCopySeparatelyToThePrinter = lst.AddBool(gr_SinglePrintJobMode, "Print", "SendEachCopySeparatelyToThePrinter", Utils.Localization.T._("Send each copy separately to the printer"), from.GetBool("Print", "SendEachCopySeparatelyToThePrinter", false), false
                );
            sendEachCopySeparatelyToThePrinter.HelpTooltip = Utils.Localization.T._("Faster mode:\nWhen disabled (set to No, default), the program sends the List of Documents as one print job with multiple copies defined at the job level. This is faster, but some watermark macros may not be applied correctly.\n\nSlower mode:\nWhen enabled (set to Yes), and if multiple copies are specified, the program repeats the entire List of Documents N times inside a single print job. This is slower, but ensures that watermark macros (e.g., {SetNo}, {SetNumber}) run correctly for every copy");
            singlePrintJob.AddDependencyItem(sendEachCopySeparatelyToThePrinter);
            // The factory is called only when supplied; a null result falls through to the default
            // text box.
            var pj = CustomSPJNameEdit != null ? CustomSPJNameEdit(gr_SinglePrintJobMode) : null;
            Utils.Controls.ItemBase printJobNameItem;
            if (pj != null)
                printJobNameItem = pj;
            else
                printJobNameItem = lst.AddString(gr_SinglePrintJobMode, "Print", "PrintJobName", Utils.Localization.T._("Single print job name"), from.GetString("Print", "PrintJobName", jobName), jobName
                    );
            printJobNameItem.HelpTooltip = Utils.Localization.T._("Set a name for the print job in \"Single print job\" mode.\nIt may be convenient to see what's being printed on the printer display. Or, if you're printing to a virtual printer, the output files' name usually matches the single print job's name");
            singlePrintJob.AddDependencyItem(printJobNameItem);
        }
        public void Set_PrintAttachments_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from)
        {
            var gr_att = Utils.Localization.T._("Attachments");
            // PrintAttachments uses AfterMainDocument as both fallback and reset value, matching
            // Load and the field initializer.
            lst.AddListBox(gr_att, "Print", "PrintAttachments", Utils.Localization.T._("Print attachments"), from.GetInt("Print", "PrintAttachments", (int)Utils.PrintAttachments.AfterMainDocument), (int)Utils.PrintAttachments.AfterMainDocument, Utils.LocalizedEnums.NamesOf<PrintAttachments>(Utils.LocalizedEnums.GetNameOf_PrintAttachments)
                ).HelpTooltip = Utils.Localization.T._("Define how file attachments should be printed: after or before the main document, without the document, or ignored");
            lst.AddBool(gr_att, "Print", "AttachmentsInTheSamePrintJob", Utils.Localization.T._("In the same print job with document"), from.GetBool("Print", "AttachmentsInTheSamePrintJob", false), false
                ).HelpTooltip = Utils.Localization.T._("Enable this setting if you want the attachments to be included in the same print job with the document. Otherwise, docs and attachments will be processed as separate print jobs");
            // The remaining attachment options come from the owner's general section builder,
            // including the placeholder mask that Load reads from the "Attachments" section.
            tpp.Set_GeneralSection_PIL(lst, from, gr_att,
                    "SortAttachments", "UnknownAttachmentAction", "PlaceholderPath", "PrintPlaceholderInsteadOfAttachmentMask","ExtractIncludeMask","ExtractExcludeMask"
                );
        }
        /// <summary>
        /// Builds the paper source group. Both choice lists come from PaperSources, so the first
        /// access may query the printer. The document tray list is built with -3, the key holding
        /// the AsInDocument name. Every other tray list, including the per-page table, uses the
        /// list built with null.
        /// </summary>
        public void Set_PaperSources_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from)
        {
            var gr_ps = Utils.Localization.T._("Paper sources");
            var choicesPaperSourceInDocument = Utils.Controls.Tp_DataStructExtender.Dict2IniUIList(PaperSources, null); // tuple(name, id)
            var choicesPaperSourceInPrinter = Utils.Controls.Tp_DataStructExtender.Dict2IniUIList(PaperSources, -3); // tuple(name, id)
            // Def_PaperSourceForDocument serves as both the read fallback and the reset value, the
            // same default that Load and the PrinterName setter use.
            lst.AddListBox(gr_ps, "Print", "SourceTrayID", Utils.Localization.T._("Paper source for documents"), from.GetInt("Print", "SourceTrayID", (int)Def_PaperSourceForDocument), (int)Def_PaperSourceForDocument, choicesPaperSourceInPrinter
                ).HelpTooltip = Utils.Localization.T._("Set the printer tray that will be used as a source for paper for all items in the List of Documents. For automatic selection based on paper format, select the \"Page size based\" option");
            // Passes `from` with a null trayList and null defaults, so rows come from the INI and
            // the title turns bold whenever a rule exists.
            lst.AddCustomDialogPicker(gr_ps, "Print", "TrayIdForPages", Utils.Localization.T._("Paper source for selected pages"),
                new Utils.Controls.CustomDialogData<Utils.Controls.CustomTable_PickerControl>(null,
                    GetTrayIdForPagesData(from, null, null, choicesPaperSourceInDocument, "Print", "TrayIdForPages")
                )
                ).HelpTooltip = Utils.Localization.T._("To set up printing from different printer trays, you can select different paper sources for different page ranges");
            lst.AddListBox(gr_ps, "Print", "CoversTrayID", Utils.Localization.T._("Paper source for cover pages"), from.GetInt("Print", "CoversTrayID", (int)Utils.SourceTrayId.AsInDocument), (int)Utils.SourceTrayId.AsInDocument, choicesPaperSourceInDocument
                ).HelpTooltip = Utils.Localization.T._("Select input printer tray (paper source) for cover pages. A cover page is an extra sheet of paper that is used to separate different documents or copies");
            lst.AddListBox(gr_ps, "Print", "AllAttachmentCoverTrayID", Utils.Localization.T._("Paper source for cover page before all attachments"), from.GetInt("Print", "AllAttachmentCoverTrayID", (int)Utils.SourceTrayId.AsInDocument), (int)Utils.SourceTrayId.AsInDocument, choicesPaperSourceInDocument
                ).HelpTooltip = Utils.Localization.T._("Select input printer tray (paper source) for cover page before all attachments. A cover page is an extra sheet of paper that is used to separate different documents or copies");
            lst.AddListBox(gr_ps, "Print", "AttachmentCoverTrayID", Utils.Localization.T._("Paper source for cover page before each attachment"), from.GetInt("Print", "AttachmentCoverTrayID", (int)Utils.SourceTrayId.AsInDocument), (int)Utils.SourceTrayId.AsInDocument, choicesPaperSourceInDocument
                ).HelpTooltip = Utils.Localization.T._("Select input printer tray (paper source) for cover page for attachments. A cover page is an extra sheet of paper that is used to separate different documents or copies");
            lst.AddListBox(gr_ps, "Print", "PlaceholdersTrayID", Utils.Localization.T._("Paper source for placeholders"), from.GetInt("Print", "PlaceholdersTrayID", (int)Utils.SourceTrayId.AsInDocument), (int)Utils.SourceTrayId.AsInDocument, choicesPaperSourceInDocument
                ).HelpTooltip = Utils.Localization.T._("Select input printer tray (paper source) for placeholders. Placeholder is a custom sheet of paper that can replace selected filetypes. Use this setting together with 'Print placeholder instead of attachment by file mask' enabled and 'Attachments placeholder template'");
            lst.AddListBox(gr_ps, "Print", "FolderCoverTrayID", Utils.Localization.T._("Paper source for folder cover pages"), from.GetInt("Print", "FolderCoverTrayID", (int)Utils.SourceTrayId.AsInDocument), (int)Utils.SourceTrayId.AsInDocument, choicesPaperSourceInDocument
                ).HelpTooltip = Utils.Localization.T._("Select input printer tray (paper source) for the folder cover page. A folder cover page is a cover page separating printed documents that are located in different folders");
            lst.AddListBox(gr_ps, "Print", "ReportTrayID", Utils.Localization.T._("Paper source for report page"), from.GetInt("Print", "ReportTrayID", (int)Utils.SourceTrayId.AsInDocument), (int)Utils.SourceTrayId.AsInDocument, choicesPaperSourceInDocument
                ).HelpTooltip = Utils.Localization.T._("Select input printer tray (paper source) for the report page. The report page is an extra page with a summary of the total number of docs printed via Print Conductor in the current session and since the program's installation");
        }
        /// <summary>
        /// Same table scheme as GetColorModeForPagesData, but for tray ids. Rows come from the INI
        /// when `from` is set, otherwise from trayList, so at least one of the two must be non-null
        /// or the row loop has nothing to enumerate. choices supplies both the combo box items and
        /// the names used in the title.
        /// </summary>
        public Utils.Controls.CustomTable_PickerControl.Data GetTrayIdForPagesData(Utils.IniFile from, List<Tuple<string, int>> trayList, List<Tuple<string, int>> defaultTrayList, List<Tuple<string, int>> choices, string section, string name)
        {
            var data = new Utils.Controls.CustomTable_PickerControl.Data()
            {
                minWidth = 450,
                canDialogResize = true
            };
            data.AddColumn(Utils.Controls.CustomTable_PickerControl.Data.ColumnType.TextBoxWithMacros, Utils.Localization.T._("Page range"), 32, Utils.MacrosWrapper.Get_PageRange_MacroList(false));
            data.AddColumn(Utils.Controls.CustomTable_PickerControl.Data.ColumnType.ComboBox, Utils.Localization.T._("Paper source"), -1, null, choices);

            // This list also serves as the baseline in TitleFontWeight.
            var rows = from != null ? Utils.IniFile_Extender.Get_StringIntPairsList(from, section, name) : trayList;
            foreach (var r in rows) data.AddRow(new List<string>(2) { r.Item1, r.Item2.ToString() });
            data.GetDefaultColumnValue = (int columnIdx) => {
                switch (columnIdx)
                {
                    // New rows start at AsInPrinter in the tray column.
                    case 1: return ((int)Utils.SourceTrayId.AsInPrinter).ToString();
                    default: return "";
                }
            };
            // Writes rows as alternating indexed entries, range at even index and tray id at odd
            // index, after removing the old key. An unparsable id is stored as AsInPrinter.
            data.SetToIni = (Utils.Controls.CustomTable_PickerControl.Data data, Utils.IniFile ini, string g) => {
                ini.RemoveEntry(g, name);
                if (!data.Rows.IsNullOrEmpty())
                {
                    int cnt = 0; foreach (var r in data.Rows)
                    {
                        ini.SetString(g, name, r.Value[0], cnt++);
                        ini.SetInt(g, name, int.TryParse(r.Value[1], out var v) ? v : (int)Utils.SourceTrayId.AsInPrinter, cnt++);
                    }
                }
            };
            // Lists up to four rows as quoted range text and tray name, adding " ..." after the
            // fourth row and stopping there.
            data.Title = (Utils.Controls.CustomTable_PickerControl.Data data) => {
                string title = "";
                if (!data.Rows.IsNullOrEmpty())
                    for (int i = 0; i < data.Rows.Count; ++i)
                    {
                        title += $"\"{data.Rows[i].Value[0]}\" {valname(data.Rows[i].Value[1])}";
                        if (i >= 3) { title += " ..."; break; }
                        if (i >= data.Rows.Count - 1) break;
                        title += ", ";
                    }
                return title;
                // Looks up the numeric id among the choices and returns its label. A non-numeric
                // value or an id not in the list yields the enum name of AsInPrinter, not a
                // localized label.
                string valname(string sval)
                {
                    if (int.TryParse(sval, out var val))
                        foreach (var x in choices)
                            if (val == x.Item2) return x.Item1;
                    return Utils.SourceTrayId.AsInPrinter.ToString();
                }
            };
            // With a default list, the title is bold unless the rows read at build time match it
            // pair by pair in the same order. Without one, any current row makes it bold.
            data.TitleFontWeight = (Utils.Controls.CustomTable_PickerControl.Data data) => {
                if (defaultTrayList != null)
                {
                    if (defaultTrayList.Count != rows.Count) return FontWeights.Bold;
                    for (int n = 0; n < rows.Count; ++n)
                        if (rows[n].Item1 != defaultTrayList[n].Item1 || rows[n].Item2 != defaultTrayList[n].Item2)
                            return FontWeights.Bold;
                    return FontWeights.Normal;
                }
                else
                {
                    if(!data.Rows.IsNullOrEmpty()) return FontWeights.Bold;
                    return FontWeights.Normal;
                }
            };
            return data;
        }

        /// <summary>
        /// The downloads folder picker is added only when a default path is given;
        /// ExpandDownloadsFolder is handed to the picker unchanged. Subfolder recursion and the
        /// source password, source copy and temp folder items come from the owner's builders.
        /// </summary>
        public void Set_PrintingFilesAndFolders_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from, string downloadsFolderDef, Func<string, string> ExpandDownloadsFolder, string default_excludeFilesByMask)
        {
            var gr_f = Utils.Localization.T._("Files and folders");
            tpp.Set_ConvertSection_PIL(lst, from, gr_f, "RecurseSubfolders");
            if (downloadsFolderDef != null)
                lst.AddFolderPicker(gr_f, "Interface", "DownloadsFolder", Utils.Localization.T._("Downloads folder"), from.GetString("Interface", "DownloadsFolder", downloadsFolderDef), downloadsFolderDef, ExpandDownloadsFolder
                    ).HelpTooltip = Utils.Localization.T._("The program can process files that are on the Internet or a network folder. For this it needs the \"Downloads\" folder. Besides, files from the last session can be saved in this folder to restore them");

            // Reads the current masks as a string list, and the default is passed as one string.
            lst.AddTextEditorPicker(gr_f, "Interface", "SkipFilesMask", Utils.Localization.T._("Exclude files by mask"), from.GetStringList("Interface", "SkipFilesMask"),
                    default_excludeFilesByMask, true
                ).HelpTooltip = Utils.Localization.T._("Exclude certain types of files that are not wanted in the List of Files. To rule out files with a specific file extension, add them in the dropdown list, each on a separate line (after ~$*.*, *.db, and desktop.ini). File extensions should be added this way: *.[file extension]");

            tpp.Set_GeneralSection_PIL(lst, from, gr_f, "SrcPwd", "UseCopyOfTheSourceFile", "TempFolderPath");
        }
        /// <summary>
        /// Adds two pickers on the same "PostProcessing" section with an empty key. The
        /// succeedFiles flag in each picker's data tells the successful-file action apart from the
        /// failed-file one.
        /// </summary>
        public void Set_PrintingPostProcessing_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from)
        {
            var gr_pp = Utils.Localization.T._("Post processing");
            lst.AddCustomDialogPicker(gr_pp, "PostProcessing", "", Utils.Localization.T._("Successfully printed files"),
                new Utils.Controls.CustomDialogData<Utils.Controls.PostActionOfProcessedFiles>(from,
                    new Utils.Controls.PostActionOfProcessedFiles.Data { succeedFiles = true }
                )
                ).HelpTooltip = Utils.Localization.T._("Select a post-processing action to be performed with successfully printed files immediately after printing: do nothing, copy/move to another folder, or delete");
            lst.AddCustomDialogPicker(gr_pp, "PostProcessing", "", Utils.Localization.T._("Files that failed to print"),
                new Utils.Controls.CustomDialogData<Utils.Controls.PostActionOfProcessedFiles>(from,
                    new Utils.Controls.PostActionOfProcessedFiles.Data { succeedFiles = false }
                )
                ).HelpTooltip = Utils.Localization.T._("Select a post-processing action to be performed with files that failed to print for some reason: do nothing (none), copy/move to another folder, or delete");
        }
        /// <summary>
        /// Builds the service page group. It covers cover, ending, attachments and folder cover
        /// pages, failed file placeholders, the report page, the service-pages-only mode and the
        /// service page paper size. The report page switch is returned through printReportPage so
        /// the caller can wire it further; there is no branch before its assignment, so it is
        /// always set. Template pickers list the owner's cover page files.
        /// </summary>
        public void Set_ServicePages_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from, out Utils.Controls.BoolItem printReportPage, string defaultCoverPageTemplate, string defaultFolderCoverPageTemplate, string defaultAttachmentsCoverPageTemplate, string defaultFailedFilePlaceholderTemplate, System.Windows.Window dialogParentWindow, bool coverPageDesigner_BlueTheme = false)
        {
            var gr_sp = Utils.Localization.T._("Service pages");
            var printCoverPage = lst.AddBool(gr_sp, "Interface", "PrintCoverPage", Utils.Localization.T._("Print cover page"), from.GetBool("Interface", "PrintCoverPage", false), false
                );
            printCoverPage.HelpTooltip = Utils.Localization.T._("Enable printing a cover page between each document/copy. A cover page is usually a blank sheet of paper that is used to separate documents after they are printed");
            var coverInTheSamePrintJob = lst.AddBool(gr_sp, "Interface", "CoverInTheSamePrintJob", Utils.Localization.T._("In the same print job with document"), from.GetBool("Interface", "CoverInTheSamePrintJob", false), false
                );
            coverInTheSamePrintJob.HelpTooltip = Utils.Localization.T._("Print service pages in the same print job as the document. Otherwise, service pages will be processed as separate print jobs");
            lst.AddListBox(gr_sp, "Print", "CoverPageMode", Utils.Localization.T._("Cover page mode"), from.GetInt("Print", "CoverPageMode", (int)Utils.CoverPageMode.OneCoverForAllCopies), (int)Utils.CoverPageMode.OneCoverForAllCopies, Utils.LocalizedEnums.NamesOf<CoverPageMode>(Utils.LocalizedEnums.GetNameOf_CoverPageMode)
                ).HelpTooltip = Utils.Localization.T._("Insert cover pages either between each document plus all its copies or between each copy");
            // The null-conditional call passes null instead of a list when EnumCoverPages returns
            // null.
            Utils.Controls.Tp_DataStructExtender.AddCoverPageTemplate(lst, gr_sp, "Interface", "CoverPageTemplate", Utils.Localization.T._("Cover page template"), from.GetString("Interface", "CoverPageTemplate", defaultCoverPageTemplate), defaultCoverPageTemplate, tpp.EnumCoverPages()?.ToList(), dialogParentWindow, coverPageDesignerBlueTheme: coverPageDesigner_BlueTheme
                ).HelpTooltip = Utils.Localization.T._("Set a cover page template with various page layouts, or select your file to be used as a cover page");
            lst.AddSeparator(gr_sp);

            var printEndCoverPage = lst.AddBool(gr_sp, "Interface", "PrintEndCoverPage", Utils.Localization.T._("Print ending cover page"), from.GetBool("Interface", "PrintEndCoverPage", false), false
                );
            printEndCoverPage.HelpTooltip = Utils.Localization.T._("Enable printing an ending cover page between each document/copy. An ending cover page is usually a blank sheet of paper that is used to separate documents after they are printed");
            Utils.Controls.Tp_DataStructExtender.AddCoverPageTemplate(lst, gr_sp, "Interface", "EndCoverPageTemplate", Utils.Localization.T._("Ending cover page template"), from.GetString("Interface", "EndCoverPageTemplate", defaultCoverPageTemplate), defaultCoverPageTemplate, tpp.EnumCoverPages()?.ToList(), dialogParentWindow, coverPageDesignerBlueTheme: coverPageDesigner_BlueTheme
                ).HelpTooltip = Utils.Localization.T._("Set an ending cover page template with various page layouts, or select your file to be used as an ending cover page");
            lst.AddSeparator(gr_sp);

            var printCoverMarkBeforeAttachments = lst.AddBool(gr_sp, "Interface", "PrintCoverPageBeforeAttachments", Utils.Localization.T._("Print cover page before all attachments"), from.GetBool("Interface", "PrintCoverPageBeforeAttachments", false), false
                );
            printCoverMarkBeforeAttachments.HelpTooltip = Utils.Localization.T._("Insert a cover page after the document and before all its attachments (if there are any). A cover page is usually a blank sheet of paper that is used to separate printed documents");
            Utils.Controls.Tp_DataStructExtender.AddCoverPageTemplate(lst, gr_sp, "Interface", "AttachmentsCoverPagePageTemplate", Utils.Localization.T._("Cover page before all attachments template"), from.GetString("Interface", "AttachmentsCoverPagePageTemplate", defaultAttachmentsCoverPageTemplate), defaultAttachmentsCoverPageTemplate, tpp.EnumCoverPages()?.ToList(), dialogParentWindow, coverPageDesignerBlueTheme: coverPageDesigner_BlueTheme
                ).HelpTooltip = Utils.Localization.T._("Set a cover page before all attachments template with various page layouts, or select your file to be used as a cover page");
            lst.AddSeparator(gr_sp);

            var printFolderCoverPage = lst.AddBool(gr_sp, "Interface", "PrintFolderCoverPage", Utils.Localization.T._("Print folder cover page"), from.GetBool("Interface", "PrintFolderCoverPage", false), false
                );
            printFolderCoverPage.HelpTooltip = Utils.Localization.T._("Enable a folder cover page separating printed files located in different folders");
            var printFolderCoverForEmptyFolders = lst.AddBool(gr_sp, "Interface", "PrintFolderCoverForEmptyFolders", Utils.Localization.T._("Print folder cover page also for empty folders"), from.GetBool("Interface", "PrintFolderCoverForEmptyFolders", false), false
                );
            Utils.Controls.Tp_DataStructExtender.AddCoverPageTemplate(lst, gr_sp, "Interface", "FolderCoverPageTemplate", Utils.Localization.T._("Folder cover page template"), from.GetString("Interface", "FolderCoverPageTemplate", defaultFolderCoverPageTemplate), defaultFolderCoverPageTemplate, tpp.EnumCoverPages().ToList(), dialogParentWindow, coverPageDesignerBlueTheme: coverPageDesigner_BlueTheme
                ).HelpTooltip = Utils.Localization.T._("Set a folder cover page template with various page layouts, or select your file to be used as a cover page");
            lst.AddSeparator(gr_sp);


            // The placeholder template below lists the owner's failed-file placeholder files
            // instead of cover pages.
            var printPlaceholderInsteadOfFailedFile = lst.AddBool(gr_sp, "Interface", "PrintPlaceholderInsteadOfFailedFile", Utils.Localization.T._("Print placeholder instead of failed file"), from.GetBool("Interface", "PrintPlaceholderInsteadOfFailedFile", false), false
                );
            Utils.Controls.Tp_DataStructExtender.AddCoverPageTemplate(lst, gr_sp, "Interface", "FailedFilePlaceholderPath", Utils.Localization.T._("Failed file placeholder template"), from.GetString("Interface", "FailedFilePlaceholderPath", defaultFailedFilePlaceholderTemplate), defaultFailedFilePlaceholderTemplate, tpp.EnumFailedFilePlaceholderFiles().ToList(), dialogParentWindow, coverPageDesignerBlueTheme: coverPageDesigner_BlueTheme
                ).HelpTooltip = Utils.Localization.T._("Set a failed file placeholder");

            lst.AddSeparator(gr_sp);
            printReportPage = lst.AddBool(gr_sp, "Interface", "PrintReportPage", Utils.Localization.T._("Print report page"), from.GetBool("Interface", "PrintReportPage", false), false
                );
            printReportPage.HelpTooltip = Utils.Localization.T._("Print an extra page with a summary statistics report after all documents from the List of Documents are printed");
            lst.AddSeparator(gr_sp);
            lst.AddCustomDialogPicker(gr_sp, "Interface", "PrintServicePagesOnly", Utils.Localization.T._("Print service pages only"),
                new Utils.Controls.CustomDialogData<Utils.Controls.PrintServicePagesOnly_PickerControl>(from)
                ).HelpTooltip = Utils.Localization.T._("Print only cover pages and/or report pages without the documents");
            // Reads the current size with the key "AdditionalPaperSize" and fallback name
            // "Default", as Load does. A new object is the reset value and inches are the display
            // unit.
            lst.AddPaperSizePicker(gr_sp, "Print", "AdditionalPaperSize", Utils.Localization.T._("Service pages paper size"), Utils.Paper.PD.FromIni(from, "Print", "AdditionalPaperSize", "Default"), new Utils.Paper.PD(), Utils.Measurement.Unit.Inch, true
                ).HelpTooltip = Utils.Localization.T._("Change the paper size for service pages (cover and/or report pages)");
            lst.AddSeparator(gr_sp);
        }

        /// <summary>
        /// Builds a nested property list with one engine choice per printable file type. It is
        /// stored as the grid item "SetHelpers" in the "Print" section, and Load later decodes that
        /// blob as Unicode INI text with "F_&lt;type&gt;" names under "Formats". With
        /// addPrinterName, the printer name and a disabled raw DEVMODE marker are added first. The
        /// group title is the localized section name.
        /// </summary>
        public void Set_PrinterAndEnginesSubGrid_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from, string section = "Printer", bool addPrinterName = true)
        {
            // Summarizes the nested grid as "TYPE=helper" pairs. Example: names F_pdf and F_doc
            // give "PDF=<helper>, DOC=<helper>". A missing value reads as -1 before the cast. Once
            // the text passes 300 characters, "..." is appended and the loop stops.
            string GetTitle(Utils.IniFile iniData)
            {
                string title = "";
                var ent = iniData.EnumNames("Formats", "F_");
                if (ent != null) foreach (var n in ent)
                    {
                        var v = (Utils.HelperId)iniData.GetInt("Formats", n, -1);
                        title += $"{n.Substring(2).ToUpperInvariant()}={v}";
                        // The separator goes after every name except the one equal to the last
                        // name in the list.
                        if (n != ent.Last()) title += ", ";
                        if (title.Length > 300) { title += "..."; break; }
                    }
                return title;
            }
            var gr = Utils.Localization.T._(section);
            if (addPrinterName)
            {
                lst.AddString(gr, "Print", "PrinterName", Utils.Localization.T._("Printer name"), from.GetString("Print", "PrinterName", ""));
                // The DEVMODE blob is never editable here; the item only shows that the INI holds
                // one and is disabled.
                if (from.EntryExists("Print", "PrinterRawDevmode", -1))
                {
                    lst.AddString(gr, "Print", "PrinterRawDevmode", Utils.Localization.T._("Printer raw DEVMODE"), "Non editable item");
                    lst.Last().Enabled = false;
                }
            }
            Utils.Controls.PropertyItemList pil = new Utils.Controls.PropertyItemList();
            // Each format maps to its list of helpers, whose first element is the default.
            foreach (var opt in tpp.AvailablePrintFormats)
            {
                List<Utils.HelperId> avalMethods = opt.Value;
                if (helperPreferences.ContainsKey(opt.Key))
                {
                    // Example: available [A, B, C] with preference C gives index 2, so the clone
                    // becomes [C, B, A] and C shows as current. The clone keeps the owner's list
                    // unchanged.
                    int prefDefIndex = avalMethods.IndexOf(helperPreferences[opt.Key].Item1); // move the first element (default) in accordance with helpertypepreferences
                    if (prefDefIndex != -1 && prefDefIndex != 0)
                    {
                        avalMethods = avalMethods.ToList(); // clone
                        avalMethods.Swap(0, prefDefIndex);
                    }
                }
                // Each available helper becomes an enabled choice labelled with its enum name.
                var choices = new List<Tuple<string, int, bool/*Enabled*/>>();
                avalMethods.ForEach((Utils.HelperId x) => choices.Add(new Tuple<string, int, bool>(x.ToString(), (int)x, true)));
                // Helpers that cannot run are appended as disabled choices with value 0: first
                // those not installed, then those with an unsupported version. cntNoSupport counts
                // every status other than NotInstalled, while the second loop adds only
                // WrongVersion entries.
                if (tpp.NeedInstallApps.ContainsKey(opt.Key))
                {
                    // Distinct drops repeated (app, status) tuples, since Tuple compares by value.
                    var na = tpp.NeedInstallApps[opt.Key].Distinct();
                    int cntNotInst = 0, cntNoSupport = 0; foreach(var x in na) {
                        if (x.Item2 == Utils.AppStatus.NotInstalled)
                            ++cntNotInst;
                        else
                            ++cntNoSupport;
                    }
                    if (cntNotInst > 0)
                        foreach (var x in na)
                            if (x.Item2 == Utils.AppStatus.NotInstalled)
                                choices.Add(new Tuple<string, int, bool>($"{x.Item1} not installed", 0, false));
                    if (cntNoSupport > 0)
                        foreach (var x in na)
                            if (x.Item2 == Utils.AppStatus.WrongVersion)
                                choices.Add(new Tuple<string, int, bool>($"{x.Item1} unsupported version", 0, false));
                }
                // The current value is the preferred helper and the reset value is the owner's
                // original first helper. The checkbox reads entry 1 of "Print/SetHelper_<type>",
                // defaulting to true. Each format needs at least one available helper, because
                // both lists are indexed at 0.
                pil.AddListBoxWithCheckBox(null, "Formats", string.Concat("F_", opt.Key.ToString()), opt.Key.ToString().ToUpperInvariant(), (int)avalMethods[0], (int)opt.Value[0], choices, Utils.Localization.T._("Auto-select most suitable engine"), from.GetBool("Print", "SetHelper_" + opt.Key.ToString(), true, 1)
                    );
            }
            lst.AddPropertyGrid(gr, "Print", "SetHelpers", Utils.Localization.T._("Print engine"), pil, GetTitle);
        }

        /// <summary>
        /// Lazily fills both caches on first access. If the printer query fails, an error text is
        /// stored at key 0, which makes the cache non-empty. No retry happens until
        /// ClearCachedSettings empties it, for example after a printer change.
        /// </summary>
        public Dictionary<int, string> PaperSources
        {
            get
            {
                if (_paperSources.IsEmpty() && !FillOutAllSettingsCollections())
                    _paperSources[0] = Utils.Localization.T._("Error during getting printer settings");

                return _paperSources;
            }
        }
        /// <summary>
        /// Mirrors PaperSources; either property fills both caches through the same call.
        /// </summary>
        public Dictionary<int, string> PaperSizes
        {
            get
            {
                if (_paperSizes.IsEmpty() && !FillOutAllSettingsCollections())
                    _paperSizes[0] = Utils.Localization.T._("Error during getting printer settings");

                return _paperSizes;
            }
        }
        /// <summary>
        /// Fills whichever cache is empty: special keys first, then one entry per RawKind from the
        /// selected printer. A RawKind equal to a special key overwrites its name. Any exception
        /// from the printer query returns false; entries added before the failure, such as the
        /// special keys, stay in place.
        /// </summary>
        public bool FillOutAllSettingsCollections()
        {
            try
            {
                if (_paperSources.IsEmpty())
                {
                    _paperSources[-1] = Utils.LocalizedEnums.GetNameOf_SourceTrayId(Utils.SourceTrayId.AsInPrinter);
                    _paperSources[-2] = Utils.LocalizedEnums.GetNameOf_SourceTrayId(Utils.SourceTrayId.PageSizeBased);
                    _paperSources[-3] = Utils.LocalizedEnums.GetNameOf_SourceTrayId(Utils.SourceTrayId.AsInDocument);
                    foreach (PaperSource ps in selectedPrinterSettings.PaperSources)
                        _paperSources[ps.RawKind] = ps.SourceName;
                }
                if (_paperSizes.IsEmpty())
                {
                    _paperSizes[-1] = Utils.LocalizedEnums.GetNameOf_PaperSizeId(Utils.PaperSizeId.AsInPrinter);
                    _paperSizes[-2] = Utils.LocalizedEnums.GetNameOf_PaperSizeId(Utils.PaperSizeId.PageSizeBased);
                    foreach (PaperSize ps in selectedPrinterSettings.PaperSizes)
                        _paperSizes[ps.RawKind] = ps.PaperName;
                }
                return true;
            }
            catch
            {
            }
            return false;
        }
        /// <summary>
        /// Returns the live object, so changes made through it, including PrinterName, bypass the
        /// cache resets done by the PrinterName setter.
        /// </summary>
        public PrinterSettings SelectedPrinterSettings
        {
            get { return selectedPrinterSettings; }
        }
        /// <summary>
        /// Reads and writes the selected printer's name. Setting a different name clears the
        /// DEVMODE and paper caches and then moves printer-specific choices back to defaults.
        /// Setting the same name only logs.
        /// </summary>
        public string PrinterName
        {
            get
            {
                return selectedPrinterSettings.PrinterName;
            }
            set
            {
                log?.Debug($"Set prn: prev=\"{selectedPrinterSettings.PrinterName}\", new=\"{value}\"");
                bool chg = selectedPrinterSettings.PrinterName != value;
                selectedPrinterSettings.PrinterName = value;
                if (chg) {
                    // Clearing must come first: the PaperSizes lookup below then refills the cache
                    // from the new printer instead of checking the old printer's sizes.
                    ClearCachedSettings();
                    // Set all options to defaults => most likely that the value is valid and supported in any printer
                    if (!selectedPrinterSettings.CanDuplex) duplexMode = Utils.DuplexMode.AsInPrinter;
                    // Example: a cover tray of 7, a RawKind of the old printer, becomes
                    // AsInDocument, while a special value of zero or below is left alone.
                    if ((int)paperSourceForDocument > 0) paperSourceForDocument = Def_PaperSourceForDocument;
                    if ((int)paperSourceForCovers > 0) paperSourceForCovers = Utils.SourceTrayId.AsInDocument;
                    if ((int)paperSourceForAllAttachmentCover > 0) paperSourceForAllAttachmentCover = Utils.SourceTrayId.AsInDocument;
                    if ((int)paperSourceForAttachmentCover > 0) paperSourceForAttachmentCover = Utils.SourceTrayId.AsInDocument;
                    if ((int)paperSourceForFolderCover > 0) paperSourceForFolderCover = Utils.SourceTrayId.AsInDocument;
                    if ((int)paperSourceForReport > 0) paperSourceForReport = Utils.SourceTrayId.AsInDocument;
                    if ((int)paperSourceForPlaceholders > 0) paperSourceForPlaceholders = Utils.SourceTrayId.AsInDocument;
                    if ((int)paperSizeID > 0)
                        if (!PaperSizes.ContainsKey((int)paperSizeID))
                            paperSizeID = Utils.PaperSizeId.AsInPrinter; // new printer doesn't support selected paper size => reset to "As in printer"
                    // Per-page tray rules store old tray ids, so the whole map is dropped;
                    // colorModeForPages is kept.
                    trayIdForPages.Clear();
                }
            }
        }

        /// <summary>
        /// Setting the bytes, null included, discards the parsed structure so Win32_Devmode
        /// re-parses on next access.
        /// </summary>
        public byte[] Devmode
        {
            get { return _devmode; }
            set { _devmode = value; _Win32_Devmode = null; }
        }
        /// <summary>
        /// Returns the parsed structure, caching it. It parses the stored bytes first. If they are
        /// missing or fail to parse, it fetches the printer's current DEVMODE by name, replaces the
        /// stored bytes with it and parses again. It returns null only when neither source yields a
        /// structure.
        /// </summary>
        public Utils.NativeMethods.DEVMODE? Win32_Devmode
        {
            get
            {
                if (_Win32_Devmode != null) return _Win32_Devmode;
                if (!Devmode.IsNullOrEmpty())
                {
                    var xs = Utils.Func.BytesToStructPtr<Utils.NativeMethods.DEVMODE>(Devmode);
                    if (xs != null) return (_Win32_Devmode = xs.Value);
                }
                Devmode = Utils.PrinterWrapper.GetDevmode(PrinterName);
                if (!Devmode.IsNullOrEmpty())
                {
                    var xs = Utils.Func.BytesToStructPtr<Utils.NativeMethods.DEVMODE>(Devmode);
                    if (xs != null) return (_Win32_Devmode = xs.Value);
                }
                return null;
            }
        }
        /// <summary>
        /// Returns 0 when no DEVMODE can be obtained, so callers see zero rather than an exception.
        /// </summary>
        public int CopiesFromDevmode
        {
            get
            {
                if (Win32_Devmode == null) return 0;
                return Win32_Devmode.Value.dmCopies;
            }
        }
        /// <summary>
        /// Example: copies 3 with the flag off gives 3. With the flag on and dmCopies 2, it gives
        /// 2. With the flag on and no DEVMODE, it gives 0.
        /// </summary>
        public int CopiesConsiderAsInPrinter
        {
            get
            {
                if (!copiesAsInPrinter) return copies;
                return CopiesFromDevmode;
            }
        }
        /// <summary>
        /// Setting Devmode to null through the property also drops the parsed structure, so every
        /// printer-derived cache is empty afterwards.
        /// </summary>
        void ClearCachedSettings()
        {
            Devmode = null;
            _paperSources.Clear(); _paperSizes.Clear();
        }
        /// <summary>
        /// Field-by-field copy. Lists and dictionaries are rebuilt, nested option objects and
        /// PrinterSettings are cloned through their Clone methods, and the helper tuples are shared
        /// because Tuple is immutable. log and Def_PaperSourceForDocument are not copied and keep
        /// their initializer values in the clone.
        /// </summary>
        public PrintSettings Clone()
        {
            PrintSettings ps = new PrintSettings(tpp)
            {
                printAttachments = this.printAttachments,
                printPlaceholderInsteadOfAttachmentMask = this.printPlaceholderInsteadOfAttachmentMask == null ? null : new List<string>(this.printPlaceholderInsteadOfAttachmentMask),
                attachmentsInTheSamePrintJob = this.attachmentsInTheSamePrintJob,
                colorMode = this.colorMode,
                copies = this.copies,
                copiesAsInPrinter = this.copiesAsInPrinter,
                maxCopiesPerJob = this.maxCopiesPerJob,
                printListTimes = this.printListTimes,
                autoRotate = this.autoRotate,
                overprint = this.overprint,
                printAsImage = this.printAsImage,
                vectorizeText = this.vectorizeText,
                printCutMarks = this.printCutMarks,
                cutMarksOffset = this.cutMarksOffset,
                collate = this.collate,
                duplexMode = this.duplexMode,
                paperSourceForDocument = this.paperSourceForDocument,
                paperSourceForCovers = this.paperSourceForCovers,
                paperSourceForAllAttachmentCover = this.paperSourceForAllAttachmentCover,
                paperSourceForAttachmentCover = this.paperSourceForAttachmentCover,
                paperSourceForFolderCover = this.paperSourceForFolderCover,
                paperSourceForReport = this.paperSourceForReport,
                paperSourceForPlaceholders = this.paperSourceForPlaceholders,
                pageRangeSelection = this.pageRangeSelection,
                pageOrientation = this.pageOrientation,
                paperSizeID = this.paperSizeID,
                allowCustomPaperSizeCreation = this.allowCustomPaperSizeCreation,
                reversePrintOrderMode = this.reversePrintOrderMode,
                printerResolution = this.printerResolution,
                scaleMode = this.scaleMode,
                zoomPercent = this.zoomPercent,
                horAlign = this.horAlign,
                verAlign = this.verAlign,
                horOffset = this.horOffset,
                verOffset = this.verOffset,
                pageAlignment = this.pageAlignment.Clone(),
                printToFile = this.printToFile.Clone(),
                ignoreHardMargins = this.ignoreHardMargins,
                additionalPaperSize = this.additionalPaperSize.Clone(),
                filePrintJobName = this.filePrintJobName,
                printEveryNPagesAsNewPrintJob = this.printEveryNPagesAsNewPrintJob,
                singlePrintJob = this.singlePrintJob,
                printExtraEmptyEvenPageInDuplex = this.printExtraEmptyEvenPageInDuplex,
                printServicePageOnFrontSide = this.printServicePageOnFrontSide,
                sendEachCopySeparatelyToThePrinter = this.sendEachCopySeparatelyToThePrinter,
                printJobName = this.printJobName,
                printDocumentOnFrontSideInDuplex = this.printDocumentOnFrontSideInDuplex,
                coverPageMode = this.coverPageMode,
                trayIdForPages = new Dictionary<string, int>(this.trayIdForPages),
                colorModeForPages = new Dictionary<string, int>(this.colorModeForPages),
                helperPreferences = new Dictionary<Utils.FileType, Tuple<Utils.HelperId, bool>>(this.helperPreferences),
                pagesCollage = this.pagesCollage.Clone(),
                excel_scaleMode = this.excel_scaleMode,
                excel_zoomPercent = this.excel_zoomPercent,
                msg_pageBreakAfterMessageHeader = this.msg_pageBreakAfterMessageHeader,
                acrobat_PrintingColorProfile = this.acrobat_PrintingColorProfile,
                selectedPrinterSettings = this.selectedPrinterSettings.Clone() as System.Drawing.Printing.PrinterSettings
            };
            // ToArray gives the clone its own byte array; assigning through the property leaves
            // the clone's parsed structure empty until first use.
            ps.Devmode = Devmode == null ? null : Devmode.ToArray();
            // Seeds the clone's caches from this instance, so the clone can list sources and sizes
            // without querying the printer again.
            ps._paperSources.AddRange(_paperSources);
            ps._paperSizes.AddRange(_paperSizes);
            log?.Debug($"PrintSettings.Clone()");
            return ps;
        }
        /// <summary>
        /// Reads every option from `section`. Some options come from fixed sections: PageAlignment,
        /// PrintToFile, Attachments, PagesCollage, EXCEL, MSG, Acrobat and the General flag.
        /// Printer name and DEVMODE are applied after the indexed options. Helper preferences are
        /// rebuilt from "SetHelper_" entries; a "SetHelpers" blob, when present, replaces them
        /// entirely.
        /// </summary>
        internal void Load(Utils.IniFile ini, string section)
        {
            #region Indexed settings
            autoRotate = (Utils.AutoRotation)ini.GetInt(section, "AutoRotate", (int)Utils.AutoRotation.Clockwise);
            collate = (Utils.CollationMode)ini.GetInt(section, "Collate", (int)Utils.CollationMode.ByDocuments);
            printAttachments = (Utils.PrintAttachments)ini.GetInt(section, "PrintAttachments", (int)Utils.PrintAttachments.AfterMainDocument);
            attachmentsInTheSamePrintJob = ini.GetBool(section, "AttachmentsInTheSamePrintJob", false);
            copies = ini.GetInt(section, "Copies", 1);
            // Entry 1 of the same "Copies" key, written by SaveTo and the UI's second Copies item.
            copiesAsInPrinter = ini.GetBool(section, "Copies", false, 1);
            maxCopiesPerJob = ini.GetInt(section, "MaxCopiesPerJob", -1);
            printListTimes = ini.GetInt(section, "PrintListTimes", 1);
            duplexMode = (Utils.DuplexMode)ini.GetInt(section, "DuplexMode", (int)Utils.DuplexMode.AsInPrinter);
            colorMode = (Utils.PrinterColorMode)ini.GetInt(section, "ColorMode", (int)Utils.PrinterColorMode.AsInPrinter);
            overprint = ini.GetBool(section, "Overprint", false);
            // No default is passed for this key, nor for ReverseOrder, ScaleMode, CoverPageMode
            // and PrintEveryNPagesAsNewPrintJob below; a missing key yields whatever GetInt
            // returns without a fallback.
            pageRangeSelection = (Utils.PageRangeSelection)ini.GetInt(section, "PageRangeSelection");
            pageOrientation = (Utils.PageOrientation)ini.GetInt(section, "PageOrientation", (int)Utils.PageOrientation.AsInDocument);
            paperSizeID = (Utils.PaperSizeId)ini.GetInt(section, "PaperSizeID", (int)Utils.PaperSizeId.AsInPrinter);
            allowCustomPaperSizeCreation = ini.GetBool(section, "AllowCustomPaperSizeCreation", false);
            printAsImage = ini.GetBool(section, "PrintAsImage", false);
            printCutMarks = ini.GetBool(section, "PrintCutMarks", false);
            cutMarksOffset = ini.GetInt(section, "CutMarksOffset", 0);
            reversePrintOrderMode = (Utils.ReversePrintOrderMode)ini.GetInt(section, "ReverseOrder");
            printerResolution = (Utils.PrinterResolution)ini.GetInt(section, "ResolutionID", (int)Utils.PrinterResolution.AsInPrinter);
            scaleMode = (Utils.ScaleMode)ini.GetInt(section, "ScaleMode");
            zoomPercent = ini.GetInt(section, "ZoomLevel", 100);
            coverPageMode = (Utils.CoverPageMode)ini.GetInt(section, "CoverPageMode");
            paperSourceForDocument = (Utils.SourceTrayId)ini.GetInt(section, "SourceTrayID", (int)Def_PaperSourceForDocument);
            paperSourceForCovers = (Utils.SourceTrayId)ini.GetInt(section, "CoversTrayID", (int)Utils.SourceTrayId.AsInDocument);
            paperSourceForAllAttachmentCover = (Utils.SourceTrayId)ini.GetInt(section, "AllAttachmentCoverTrayID", (int)Utils.SourceTrayId.AsInDocument);
            paperSourceForAttachmentCover = (Utils.SourceTrayId)ini.GetInt(section, "AttachmentCoverTrayID", (int)Utils.SourceTrayId.AsInDocument);
            paperSourceForFolderCover = (Utils.SourceTrayId)ini.GetInt(section, "FolderCoverTrayID", (int)Utils.SourceTrayId.AsInDocument);
            paperSourceForReport = (Utils.SourceTrayId)ini.GetInt(section, "ReportTrayID", (int)Utils.SourceTrayId.AsInDocument);
            paperSourceForPlaceholders = (Utils.SourceTrayId)ini.GetInt(section, "PlaceholdersTrayID", (int)Utils.SourceTrayId.AsInDocument);
            vectorizeText = ini.GetBool(section, "VectorizeText", false);
            horAlign = (Utils.Position)ini.GetInt(section, "HorAlign", 0);
            verAlign = (Utils.Position)ini.GetInt(section, "VerAlign", 0);
            horOffset = ini.GetInt(section, "HorOffset", 0);
            verOffset = ini.GetInt(section, "VerOffset", 0);
            // Uses the fixed "PageAlignment" section, the one the UI table rewrites, regardless of
            // the section argument.
            pageAlignment.Get(ini, "PageAlignment");
            printToFile.Get(ini, "PrintToFile");
            ignoreHardMargins = ini.GetBool(section, "IgnoreHardMargins", false);
            additionalPaperSize.GetFromIni(ini, section, "AdditionalPaperSize", "Default");
            filePrintJobName = ini.GetString(section, "FilePrintJobName", Def_FilePrintJobName);
            printEveryNPagesAsNewPrintJob = ini.GetInt(section, "PrintEveryNPagesAsNewPrintJob");
            singlePrintJob = ini.GetBool(section, "SinglePrintJob", false);
            printExtraEmptyEvenPageInDuplex = ini.GetBool(section, "PrintExtraEmptyEvenPageInDuplex", true);
            printServicePageOnFrontSide = ini.GetBool(section, "PrintServicePageOnFrontSide", false);
            sendEachCopySeparatelyToThePrinter = ini.GetBool(section, "SendEachCopySeparatelyToThePrinter", false);
            printJobName = ini.GetString(section, "PrintJobName", Def_SinglePrintJobName);
            printDocumentOnFrontSideInDuplex = (PrintDocumentOnFrontSideInDuplex)ini.GetInt(section, "PrintDocumentOnFrontSideInDuplex", (int)PrintDocumentOnFrontSideInDuplex.Disabled);
            // Reads into the existing dictionary instances instead of replacing them.
            ini.Get_StringIntPairsDict(section, "TrayIdForPages", trayIdForPages);
            ini.Get_StringIntPairsDict(section, "ColorModeForPages", colorModeForPages);
            #endregion
            #region not indexed settings
            // Registry values about the default printer are traced only at verbosity 4 or above.
            // Without a logger the level counts as Regular. The values are logged and nothing
            // else.
            if ((int)(log?.VerbosityLevel ?? Utils.IXLogger.Verbosity.Regular) >= 4)
            {
                var wkey = @"Software\Microsoft\Windows NT\CurrentVersion\Windows";
                if (Utils.Win32.RegKeyExists(Microsoft.Win32.RegistryHive.CurrentUser, wkey))
                {
                    var ret1 = Utils.Win32.RegGetValue_32_64(Microsoft.Win32.RegistryHive.CurrentUser, wkey, "LegacyDefaultPrinterMode", -1);
                    if (ret1 is int vv1)
                        log?.Trace($@"HKCU\Software\Microsoft\Windows NT\CurrentVersion\WindowsLegacyDefaultPrinterMode: ""{vv1}""");
                    var ret2 = Utils.Win32.RegGetValue_32_64(Microsoft.Win32.RegistryHive.CurrentUser, wkey, @"Device", 0) as string;
                    if (ret2 != null)
                        log?.Trace($@"HKCU\Software\Microsoft\Windows NT\CurrentVersion\Device: ""{ret2}""");
                }
            }
            // A missing name reads as empty text. When it differs from the current printer, the
            // caches are cleared, but the reset logic of the PrinterName setter is skipped.
            var pq_PrinterName = ini.GetString(section, "PrinterName", "");
            if (selectedPrinterSettings.PrinterName != pq_PrinterName)
            {
                log?.Trace($"ps.Load() set prn: \"{pq_PrinterName}\"");
                selectedPrinterSettings.PrinterName = pq_PrinterName;
                ClearCachedSettings(); // Printer settings(dm) are saved to INI per file and dm has dmDeviceName which is not the same as printer name for DWG helpers
            }
            // This comes after ClearCachedSettings, which sets Devmode to null, so the stored blob
            // is not wiped. An empty printer name leaves Devmode null, and Win32_Devmode then
            // fetches it from the printer.
            Devmode = pq_PrinterName.IsNullOrEmpty() ? null : ini.GetBlobRef(section, "PrinterRawDevmode");
            helperPreferences.Clear();
            // With CanUseTaskLauncher false, every "SetHelper_" entry whose suffix maps to a known
            // file type is kept as is.
            if (!ini.GetBool("General", "CanUseTaskLauncher", true))
            {
                ini.EnumNames(section, /*startswith*/"SetHelper_")?.ForEach((string name) => {
                    // "SetHelper_" is 10 characters, so at least 12 means a suffix of two or more
                    // characters. Example: "SetHelper_pdf" looks up "pdf".
                    if (name.Length >= 12 && tpp.fileInfo.GetFileType(name.Substring(10), out Utils.FileType t) == Utils.RC.Ok)
                    {
                        var choice = ini.GetEnum<Utils.HelperId>(section, name);
                        bool set = ini.GetBool(section, name, true, 1);
                        helperPreferences[t] = new Tuple<Utils.HelperId, bool>(choice, set);
                    }
                });
            }
            else
            {
                // With CanUseTaskLauncher true, only types present in AvailablePrintFormats count,
                // and entries matching the default are filtered out.
                ini.EnumNames(section, /*startswith*/"SetHelper_")?.ForEach((string name) => {
                    if (name.Length >= 12 && tpp.fileInfo.GetFileType(name.Substring(10), out Utils.FileType t) == Utils.RC.Ok && tpp.AvailablePrintFormats.ContainsKey(t))
                    {
                        var choice = ini.GetEnum<Utils.HelperId>(section, name);
                        bool set = ini.GetBool(section, name, true, 1);
                        // Traced cases: a false flag keeps the entry; a true flag with Unknown
                        // drops it; a true flag with the first available helper drops it; a true
                        // flag with another helper keeps it. An empty helper list drops the entry
                        // in every case.
                        if (!set || choice != Utils.HelperId.Unknown)
                        {
                            var x = tpp.AvailablePrintFormats[t];
                            if (!x.IsNullOrEmpty())
                            {
                                if (choice != x[0] || !set)
                                    helperPreferences[t] = new Tuple<Utils.HelperId, bool>(choice, set);
                            }
                        }
                    }
                });
            }
            // The blob holds the nested grid from Set_PrinterAndEnginesSubGrid_PIL. When present,
            // it discards the preferences read above and rebuilds them from the "Formats" names.
            byte[] dv = ini.GetBlobRef(section, "SetHelpers");
            if (dv != null)
            {
                helperPreferences.Clear();
                // Encoding.Unicode decodes the bytes as UTF-16 little-endian text before it is
                // parsed as an INI.
                var iniData = Utils.IniFile.FromString(Encoding.Unicode.GetString(dv));
                if(iniData!=null) iniData.EnumNames("Formats", "F_")?.ForEach((string name) => {
                    // Names need more than the "F_" prefix, and the type is parsed
                    // case-insensitively from the rest. Example: "F_pdf" parses "pdf".
                    if (name.Length > 2 && Enum.TryParse(name.Substring(2), true, out Utils.FileType t) && tpp.AvailablePrintFormats.ContainsKey(t))
                    {
                        var choice = (Utils.HelperId)iniData.GetInt("Formats", name, -1);
                        bool set = iniData.GetBool("Formats", name, true, 1);
                        var x = tpp.AvailablePrintFormats[t];
                        // Kept when the flag is off, or when the choice differs from the first
                        // available helper; with an empty helper list, only an off flag keeps it.
                        if (!set || (!x.IsNullOrEmpty() && choice != x[0])) // filter defaults out
                            helperPreferences[t] = new Tuple<Utils.HelperId, bool>(choice, set);
                    }
                });
            }
            // Read from the fixed "Attachments" section; the result may be null, as Clone allows.
            printPlaceholderInsteadOfAttachmentMask = ini.GetStringList("Attachments", "PrintPlaceholderInsteadOfAttachmentMask");
            pagesCollage.Get(ini, "PagesCollage", "");
            excel_scaleMode = (Utils.ScaleMode)ini.GetInt("EXCEL", "ScaleMode", 2);
            excel_zoomPercent = ini.GetInt("EXCEL", "ZoomLevel", 100);
            msg_pageBreakAfterMessageHeader = ini.GetBool("MSG", "PageBreakAfterMessageHeader", false);
            acrobat_PrintingColorProfile = ini.GetString("Acrobat", "PrintingColorProfile", "");
            #endregion
        }
        /// <summary>
        /// Writes the options back under the same keys Load reads. The printer name is always
        /// written. The DEVMODE blob is written only when rememberPrinterNameAndSettings is set,
        /// after fetching it from the printer if none is held yet. Helper preferences are written
        /// as "SetHelper_" entries, one of the two forms Load accepts.
        /// </summary>
        internal void SaveTo(Utils.IniFile ini, string section, bool rememberPrinterNameAndSettings)
        {
            #region Indexed settings
            ini.SetString(section, "PrinterName", PrinterName);
            if (rememberPrinterNameAndSettings)
            {
                // Fetching through the Devmode property also drops the parsed structure. If the
                // printer returns nothing, no blob is written.
                if (Devmode == null) Devmode = Utils.PrinterWrapper.GetDevmode(PrinterName);
                if (Devmode != null) ini.SetBlob(section, "PrinterRawDevmode", Devmode);
            }
            ini.SetInt(section, "AutoRotate", (int)autoRotate);
            ini.SetInt(section, "PrintAttachments", (int)printAttachments);
            ini.SetBool(section, "AttachmentsInTheSamePrintJob", attachmentsInTheSamePrintJob);
            ini.SetInt(section, "Collate", (int)collate);
            ini.SetInt(section, "Copies", copies);
            // Stores copiesAsInPrinter as entry 1 of "Copies", beside the count at entry 0.
            ini.SetBool(section, "Copies", copiesAsInPrinter, 1);
            ini.SetInt(section, "MaxCopiesPerJob", maxCopiesPerJob);
            ini.SetInt(section, "PrintListTimes", printListTimes);
            ini.SetInt(section, "DuplexMode", (int)duplexMode);
            ini.SetInt(section, "ColorMode", (int)colorMode);
            ini.SetInt(section, "PageRangeSelection", (int)pageRangeSelection);
            ini.SetInt(section, "PageOrientation", (int)pageOrientation);
            ini.SetInt(section, "ReverseOrder", (int)reversePrintOrderMode);
            ini.SetInt(section, "ResolutionID", (int)printerResolution);
            ini.SetInt(section, "ScaleMode", (int)scaleMode);
            ini.SetInt(section, "ZoomLevel", zoomPercent);
            ini.SetInt(section, "CoverPageMode", (int)coverPageMode);
            ini.SetInt(section, "HorAlign", (int)horAlign);
            ini.SetInt(section, "VerAlign", (int)verAlign);
            ini.SetInt(section, "SourceTrayID", (int)paperSourceForDocument);
            ini.SetInt(section, "CoversTrayID", (int)paperSourceForCovers);
            ini.SetInt(section, "AllAttachmentCoverTrayID", (int)paperSourceForAllAttachmentCover);
            ini.SetInt(section, "AttachmentCoverTrayID", (int)paperSourceForAttachmentCover);
            ini.SetInt(section, "FolderCoverTrayID", (int)paperSourceForFolderCover);
            ini.SetInt(section, "ReportTrayID", (int)paperSourceForReport);
            ini.SetInt(section, "PlaceholdersTrayID", (int)paperSourceForPlaceholders);
            ini.SetInt(section, "PaperSizeID", (int)paperSizeID);
            ini.SetBool(section, "AllowCustomPaperSizeCreation", allowCustomPaperSizeCreation);
            additionalPaperSize.SetToIni(ini, section, "AdditionalPaperSize");
            ini.SetString(section, "FilePrintJobName", filePrintJobName);
            ini.SetInt(section, "PrintEveryNPagesAsNewPrintJob", printEveryNPagesAsNewPrintJob);
            ini.SetBool(section, "Overprint", overprint);
            ini.SetBool(section, "PrintAsImage", printAsImage);
            ini.SetBool(section, "PrintCutMarks", printCutMarks);
            ini.SetInt(section, "CutMarksOffset", cutMarksOffset);
            ini.SetBool(section, "VectorizeText", vectorizeText);
            ini.SetInt(section, "HorOffset", horOffset);
            ini.SetInt(section, "VerOffset", verOffset);
            // The page alignment, print-to-file and pages collage objects write their own fixed
            // sections, matching where Load reads them.
            pageAlignment.Set(ini, "PageAlignment");
            printToFile.Set(ini, "PrintToFile");
            ini.SetBool(section, "IgnoreHardMargins", ignoreHardMargins);
            ini.SetBool(section, "SinglePrintJob", singlePrintJob);
            ini.SetBool(section, "PrintExtraEmptyEvenPageInDuplex", printExtraEmptyEvenPageInDuplex);
            ini.SetBool(section, "PrintServicePageOnFrontSide", printServicePageOnFrontSide);
            ini.SetBool(section, "SendEachCopySeparatelyToThePrinter", sendEachCopySeparatelyToThePrinter);
            ini.SetString(section, "PrintJobName", printJobName);
            ini.SetInt(section, "PrintDocumentOnFrontSideInDuplex", (int)printDocumentOnFrontSideInDuplex);
            ini.Set_StringIntPairsDict(section, "TrayIdForPages", trayIdForPages);
            ini.Set_StringIntPairsDict(section, "ColorModeForPages", colorModeForPages);
            // Each preference becomes the helper's enum name at entry 0 and the flag at entry 1.
            // Load reads them back with GetEnum and with GetBool at index 1.
            foreach (var hp in helperPreferences)
            {
                ini.SetString(section, $"SetHelper_{hp.Key}", hp.Value.Item1.ToString());
                ini.SetBool(section, $"SetHelper_{hp.Key}", hp.Value.Item2, 1);
            }
            // Written to the fixed "Attachments" section, where Load reads the mask list from.
            ini.SetStringList("Attachments", "PrintPlaceholderInsteadOfAttachmentMask", printPlaceholderInsteadOfAttachmentMask);
            pagesCollage.Set(ini, "PagesCollage", "");
            ini.SetInt("EXCEL", "ScaleMode", (int)excel_scaleMode);
            ini.SetInt("EXCEL", "ZoomLevel", excel_zoomPercent);
            ini.SetBool("MSG", "PageBreakAfterMessageHeader", msg_pageBreakAfterMessageHeader);
            ini.SetString("Acrobat", "PrintingColorProfile", acrobat_PrintingColorProfile);
            #endregion
        }

        /// <summary>
        /// Turns a stored position cell into a localized name for the page alignment title. Text
        /// that does not parse becomes 1 before the cast. Example: "abc" maps to position 1. hor
        /// picks the horizontal name list, otherwise the vertical one.
        /// </summary>
        internal static string jm(string iname, bool hor)
        {
            Utils.Position lvp;
            lvp = (Utils.Position)(int.TryParse(iname, out var x) ? x : 1);

            if (!hor)
            {
                return Utils.LocalizedEnums.GetNameOf_VerticalPosition(lvp);
            }
            return Utils.LocalizedEnums.GetNameOf_HorizontalPosition(lvp);
        }
    }
}
