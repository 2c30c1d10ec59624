/*
 * Turns enum values into display labels for the user interface. Most methods pass an English label
 * and a context note to _ from Localization.T. The methods with _NL_ in their names return fixed
 * English text without calling _. Every switch falls back to v.ToString(), so an unlisted or
 * out-of-range value still gets a label instead of an exception. NamesOf and NamesOf_T walk every
 * value of an enum through one of these mapping methods to build (label, value) pairs, and the
 * Position helpers sort those pairs by value for list controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Utils.Localization.T;

namespace Utils
{
    /// <summary>
    /// Stateless static holder. Each GetNameOf_ method depends only on its argument and on what _
    /// returns, so it can be called from anywhere at any time.
    /// </summary>
    public static class LocalizedEnums
    {
        #region MultipageType

        /// <summary>
        /// Maps each multipage handling mode to a label. All cases share one context note, so
        /// translators see the three labels as one group.
        /// </summary>
        public static string GetNameOf_MultipageType(MultipageType v)
        {
            switch (v)
            {
                case MultipageType.AsIs: return _("As in original file", "Context: Multipage type");
                case MultipageType.Split: return _("Split into separate files", "Context: Multipage type");
                case MultipageType.Append: return _("Merge into one file", "Context: Multipage type");
                // Any value not listed above, such as a number cast to the enum, is shown by its
                // enum identifier, or as its number if it has no name.
                default: return v.ToString();
            }
        }

        #endregion

        #region ScaleMode

        public static string GetNameOf_ScaleMode(ScaleMode v)
        {
            switch (v)
            {
                case ScaleMode.AsIs: return _("Original", "Context: Scale mode");
                case ScaleMode.Booklet: return _("Booklet", "Context: Scale mode");
                case ScaleMode.Fill: return _("Fill", "Context: Scale mode");
                case ScaleMode.Fit: return _("Fit", "Context: Scale mode");
                // Shrink carries a long explanatory context instead of the short "Context: Scale
                // mode" the other cases use. That explanation is what a translator receives for
                // this label; the UI shows only "Shrink".
                case ScaleMode.Shrink: return _("Shrink", "Context: Auto-fit option. Images smaller than paper sheet will be printed as is, and larger (oversized) images will be reduced to fit paper size.");
                case ScaleMode.ZoomLevel: return _("Zoom level", "Context: Scale mode");
                default: return v.ToString();
            }
        }

        #endregion

        #region FitMode

        public static string GetNameOf_FitMode(FitMode v)
        {
            switch (v)
            {
                // None_or_Stretch is shown just as "None"; the stretch part of the name does not
                // appear in the label.
                case FitMode.None_or_Stretch: return _("None", "Context: Fit mode");
                case FitMode.FitInSize: return _("Fit in size", "Context: Fit mode");
                case FitMode.FitWidth: return _("Fit width", "Context: Fit mode");
                case FitMode.FitHeight: return _("Fit height", "Context: Fit mode");
                case FitMode.FillInSize: return _("Fill in size", "Context: Fit mode");
                case FitMode.Thumbnail: return _("Thumbnail", "Context: Fit mode");
                default: return v.ToString();
            }
        }

        #endregion

        #region HtmlToPdfAutoFitMode


        /// <summary>
        /// Returns fixed English labels and never calls _, so the result stays the same whatever
        /// language is active. The other _NL_ methods below follow the same rule.
        /// </summary>
        public static string GetNameOf_NL_HtmlToPdfAutoFitMode(HtmlToPdfAutoFitMode v)
        {
            switch (v)
            {
                case HtmlToPdfAutoFitMode.None: return "None";
                case HtmlToPdfAutoFitMode.ScaleToFit: return "Scale to fit";
                case HtmlToPdfAutoFitMode.ShrinkToFit: return "Shrink to fit";
                default: return v.ToString();
            }
        }

        #endregion

        #region DuplexMode

        public static string GetNameOf_DuplexMode(DuplexMode v)
        {
            switch (v)
            {
                case DuplexMode.AsInPrinter: return _("As in printer", "Context: Duplex mode");
                case DuplexMode.Simplex: return _("One-sided (Simplex)", "Context: Duplex mode");
                // Vertical is labelled long-edge binding and Horizontal short-edge binding.
                // Changing these labels changes which duplex setting the user believes they are
                // choosing.
                case DuplexMode.Vertical: return _("Long-edge binding", "Context: Duplex mode");
                case DuplexMode.Horizontal: return _("Short-edge binding", "Context: Duplex mode");
                default: return v.ToString();
            }
        }

        #endregion

        #region PageOrientation

        public static string GetNameOf_PageOrientation(PageOrientation v)
        {
            switch (v)
            {
                case PageOrientation.Portrait: return _("Portrait", "Context: Page orientation");
                case PageOrientation.Landscape: return _("Landscape", "Context: Page orientation");
                case PageOrientation.AsInDocument: return _("As in document", "Context: Page orientation");
                case PageOrientation.AsInPrinter: return _("As in printer", "Context: Page orientation");
                default: return v.ToString();
            }
        }

        #endregion

        #region PaperSizeId

        /// <summary>
        /// Names only the two special paper size choices; any other PaperSizeId value falls through
        /// to its enum name. It returns fixed English, unlike GetNameOf_PaperSizeId below, which
        /// passes the same texts through _.
        /// </summary>
        public static string GetNameOf_NL_PaperSizeId(PaperSizeId v)
        {
            switch (v)
            {
                case PaperSizeId.PageSizeBased: return "Page size based";
                case PaperSizeId.AsInPrinter: return "As in printer";
                default: return v.ToString();
            }
        }

        public static string GetNameOf_PaperSizeId(PaperSizeId v)
        {
            switch (v)
            {
                case PaperSizeId.PageSizeBased: return _("Page size based", "Context: Paper size ID");
                case PaperSizeId.AsInPrinter: return _("As in printer", "Context: Paper size ID");
                default: return v.ToString();
            }
        }

        #endregion

        #region SourceTrayId

        /// <summary>
        /// AsInDocument is labelled "The same as for document" here and in GetNameOf_SourceTrayId,
        /// so the fixed and translated variants read alike.
        /// </summary>
        public static string GetNameOf_NL_SourceTrayId(SourceTrayId v)
        {
            switch (v)
            {
                case SourceTrayId.AsInPrinter: return "As in printer";
                case SourceTrayId.PageSizeBased: return "Page size based";
                case SourceTrayId.AsInDocument: return "The same as for document";
                default: return v.ToString();
            }
        }

        public static string GetNameOf_SourceTrayId(SourceTrayId v)
        {
            switch (v)
            {
                case SourceTrayId.AsInPrinter: return _("As in printer", "Context: Source tray ID");
                case SourceTrayId.PageSizeBased: return _("Page size based", "Context: Source tray ID");
                case SourceTrayId.AsInDocument: return _("The same as for document", "Context: Source tray ID");
                default: return v.ToString();
            }
        }

        #endregion

        #region Position

        /// <summary>
        /// Position is shared by both axes. On this axis sub means Top and super means Bottom;
        /// GetNameOf_HorizontalPosition maps the same members to Left and Right.
        /// </summary>
        public static string GetNameOf_VerticalPosition(Position v)
        {
            switch (v)
            {
                case Position.sub: return _("Top", "Context: Vertical position");
                case Position.center: return _("Center", "Context: Vertical position");
                case Position.super: return _("Bottom", "Context: Vertical position");
                default: return v.ToString();
            }
        }

        /// <summary>
        /// Builds a (label, int value) pair for every Position member using the vertical labels,
        /// then sorts by the int value. The list order therefore follows the numeric values, not
        /// the order in which the members are written.
        /// </summary>
        public static List<Tuple<string, int>> GetNamesOf_VerticalPosition() { return NamesOf<Position>(GetNameOf_VerticalPosition).OrderBy(x => x.Item2).ToList(); }
        /// <summary>
        /// Same list as above, but each pair keeps the Position value itself, so callers need no
        /// cast back. Sorting an enum compares its underlying numbers, giving the same order as the
        /// int version.
        /// </summary>
        public static List<Tuple<string, Position>> GetNamesOf_VerticalPosition_T() { return NamesOf_T<Position>(GetNameOf_VerticalPosition).OrderBy(x => x.Item2).ToList(); }

        /// <summary>
        /// Horizontal counterpart of GetNameOf_VerticalPosition: sub is Left, center is Center and
        /// super is Right.
        /// </summary>
        public static string GetNameOf_HorizontalPosition(Position v)
        {
            switch (v)
            {
                case Position.sub: return _("Left", "Context: Horizontal position");
                case Position.center: return _("Center", "Context: Horizontal position");
                case Position.super: return _("Right", "Context: Horizontal position");
                default: return v.ToString();
            }
        }

        #endregion

        #region Measurement

        public static string GetNameOf_MeasurementUnit(Measurement.Unit v)
        {
            switch (v)
            {
                case Measurement.Unit.Pixel: return _("Pixel", "Context: Measurement unit");
                case Measurement.Unit.Percent: return _("Percent", "Context: Measurement unit");
                case Measurement.Unit.Inch: return _("Inch", "Context: Measurement unit");
                case Measurement.Unit.Millimeter: return _("Millimeter", "Context: Measurement unit");
                case Measurement.Unit.Centimeter: return _("Centimeter", "Context: Measurement unit");
                // The two point units differ only in their fraction of an inch, 1/72 and 1/100,
                // and the labels spell that out so they can be told apart.
                case Measurement.Unit.Point_72i: return _("Point 1/72th of inch", "Context: Measurement unit");
                case Measurement.Unit.Point_100i: return _("Point 1/100th of inch", "Context: Measurement unit");
                case Measurement.Unit.Pica: return _("Pica", "Context: Measurement unit");
                default: return v.ToString();
            }
        }
        #endregion

        /// <summary>
        /// Horizontal versions of the two vertical list builders. They work the same way, using
        /// GetNameOf_HorizontalPosition for the labels.
        /// </summary>
        public static List<Tuple<string, int>> GetNamesOf_HorizontalPosition() { return NamesOf<Position>(GetNameOf_HorizontalPosition).OrderBy(x => x.Item2).ToList(); }
        public static List<Tuple<string, Position>> GetNamesOf_HorizontalPosition_T() { return NamesOf_T<Position>(GetNameOf_HorizontalPosition).OrderBy(x => x.Item2).ToList(); }

        public static string GetNameOf_PrinterColorMode(PrinterColorMode v)
        {
            switch (v)
            {
                case PrinterColorMode.Color: return _("Color", "Context: Printer color mode");
                case PrinterColorMode.Grayscale: return _("Grayscale", "Context: Printer color mode");
                case PrinterColorMode.AsInPrinter: return _("As in printer", "Context: Printer color mode");
                case PrinterColorMode.AsInDocument: return _("As in document", "Context: Printer color mode");
                default: return v.ToString();
            }
        }

        public static string GetNameOf_PrinterResolution(PrinterResolution v)
        {
            switch (v)
            {
                case PrinterResolution.AsInPrinter: return _("As in printer", "Context: Printer resolution");
                case PrinterResolution.Draft: return _("Draft", "Context: Printer resolution");
                case PrinterResolution.Low: return _("Low", "Context: Printer resolution");
                case PrinterResolution.Medium: return _("Medium", "Context: Printer resolution");
                case PrinterResolution.High: return _("High", "Context: Printer resolution");
                default: return v.ToString();
            }
        }

        public static string GetNameOf_CollationMode(CollationMode v)
        {
            switch (v)
            {
                // The two explicit collation choices use "Context: Page collation", while
                // AsInPrinter uses "Context: Collation mode". Translators therefore see
                // AsInPrinter under a separate context.
                case CollationMode.ByPages: return _("By pages", "Context: Page collation");
                case CollationMode.ByDocuments: return _("By documents", "Context: Page collation");
                case CollationMode.AsInPrinter: return _("As in printer", "Context: Collation mode");
                default: return v.ToString();
            }
        }

        public static string GetNameOf_ReversePrintOrderMode(ReversePrintOrderMode v)
        {
            switch (v)
            {
                case ReversePrintOrderMode.Direct: return _("Direct", "Context: Print page order mode");
                case ReversePrintOrderMode.Reverse: return _("Reverse", "Context: Print page order mode");
                // ReverseDuplexSpecial is given a readable label, but nothing here says what the
                // mode does; the label only words the member name.
                case ReversePrintOrderMode.ReverseDuplexSpecial: return _("Reverse duplex special", "Context: Print page order mode");
                default: return v.ToString();
            }
        }

        #region PrintAttachments
        public static string GetNameOf_PrintAttachments(PrintAttachments v)
        {
            switch (v)
            {
                // The context notes in this method, "Print attachments", have no "Context:"
                // prefix, unlike most others in this class.
                case PrintAttachments.Ignore: return _("Ignore", "Print attachments");
                case PrintAttachments.AfterMainDocument: return _("After main document", "Print attachments");
                case PrintAttachments.BeforeMainDocument: return _("Before main document", "Print attachments");
                case PrintAttachments.PrintOnlyAttachments: return _("Print only attachments", "Print attachments");
                default: return v.ToString();
            }
        }

        public static string GetNameOf_SortAttachments(SortAttachments v)
        {
            switch (v)
            {
                case SortAttachments.Unsorted: return _("Unsorted", "Context: Sorting Attachments");
                case SortAttachments.Name: return _("Name", "Context: Sorting Attachments");
                case SortAttachments.Type: return _("Type", "Context: Sorting Attachments");
                case SortAttachments.Size: return _("Size", "Context: Sorting Attachments");
                case SortAttachments.Date: return _("Date", "Context: Sorting Attachments");
                case SortAttachments.NameDescending: return _("Name descending", "Context: Sorting Attachments");
                case SortAttachments.TypeDescending: return _("Type descending", "Context: Sorting Attachments");
                case SortAttachments.SizeDescending: return _("Size descending", "Context: Sorting Attachments");
                case SortAttachments.DateDescending: return _("Date descending", "Context: Sorting Attachments");
                default: return v.ToString();
            }
        }

        #endregion

        public static string GetNameOf_CorruptFileAction(CorruptFileAction v)
        {
            switch (v)
            {
                // Both labels pass an empty context note, so translators get no hint beyond the
                // text itself.
                case CorruptFileAction.StopProcessing: return _("Stop processing", "");
                case CorruptFileAction.TryToProcess: return _("Try to process", "");
                default: return v.ToString();
            }
        }

        #region TreatAttachments

        public static string GetNameOf_TreatAttachments(TreatAttachments v)
        {
            switch (v)
            {
                // Labels begin with "Separate:", "Combine:" or "Convert:", so related options
                // start with the same word when they appear in a list. The label order here does
                // not have to match the numeric order of the members.
                case TreatAttachments.Ignore: return _("Separate: Document only (ignore attachments)", "Convert attachments");
                case TreatAttachments.Separate: return _("Separate: Document and attachments", "Convert attachments");
                case TreatAttachments.ConvertOnlyAttachments: return _("Separate: Attachments only (ignore document)", "Convert attachments");
                case TreatAttachments.Separate_DocumentAndAttachments_SaveAttachmentsAsIs: return _("Separate: Document and attachments (save attachments as is)", "Convert attachments");
                case TreatAttachments.Combine: return _("Combine: Attachments after document", "Convert attachments");
                case TreatAttachments.Combine_BeforeMainDocument: return _("Combine: Attachments before document", "Convert attachments");
                case TreatAttachments.Combine_OnlyAttachments: return _("Combine: Attachments only", "Convert attachments");
                // This entry passes an empty context, unlike the other entries in this method,
                // which use "Convert attachments".
                case TreatAttachments.Convert_DocumentWithOriginalAttachments: return _("Convert: Document with original attachments", "");
                default: return v.ToString();
            }
        }

        #endregion

        #region DOC, XLS, PPT

        /// <summary>
        /// Fixed English labels for the DOC markup modes. AsIs is shown as "As is"; the three
        /// revision modes keep their names in readable form.
        /// </summary>
        public static string GetNameOf_NL_DOCMarkupMode(DOCMarkupMode v)
        {
            switch (v)
            {
                case DOCMarkupMode.AsIs: return "As is";
                case DOCMarkupMode.BalloonRevisions: return "Balloon revisions";
                case DOCMarkupMode.InLineRevisions: return "Inline revisions";
                case DOCMarkupMode.MixedRevisions: return "Mixed revisions";
                default: return v.ToString();
            }
        }

        /// <summary>
        /// ExportCreateWordBookmarks is labelled "In-text bookmarks" instead of repeating the
        /// member name.
        /// </summary>
        public static string GetNameOf_NL_DOCExportCreateBookmarks(DOCExportCreateBookmarks v)
        {
            switch (v)
            {
                case DOCExportCreateBookmarks.ExportCreateNoBookmarks: return "Without bookmarks";
                case DOCExportCreateBookmarks.ExportCreateHeadingBookmarks: return "Heading bookmarks";
                case DOCExportCreateBookmarks.ExportCreateWordBookmarks: return "In-text bookmarks";
                default: return v.ToString();
            }
        }

        public static string GetNameOf_NL_XlsPrintCommentsLocation(XlsPrintCommentsLocation v)
        {
            switch (v)
            {
                // The three comment locations become plain phrases: no comments, at the end of the
                // sheet, or as shown on the sheet.
                case XlsPrintCommentsLocation.PrintNoComments: return "Without comments";
                case XlsPrintCommentsLocation.PrintSheetEnd: return "At the end of sheet";
                case XlsPrintCommentsLocation.PrintInPlace: return "As displayed on sheet";
                default: return v.ToString();
            }
        }

        /// <summary>
        /// The pp-prefixed member names are turned into readable phrases. Each handout option
        /// states its slide count as a digit: 1, 2, 3, 4, 6 or 9.
        /// </summary>
        public static string GetNameOf_NL_PptPrintOutputType(PptPrintOutputType v)
        {
            switch (v)
            {
                case PptPrintOutputType.ppPrintOutputSlides: return "Output slides";
                case PptPrintOutputType.ppPrintOutputTwoSlideHandouts: return "Output 2 slide handouts";
                case PptPrintOutputType.ppPrintOutputThreeSlideHandouts: return "Output 3 slide handouts";
                case PptPrintOutputType.ppPrintOutputSixSlideHandouts: return "Output 6 slide handouts";
                case PptPrintOutputType.ppPrintOutputNotesPages: return "Output notes pages";
                case PptPrintOutputType.ppPrintOutputOutline: return "Output outline";
                case PptPrintOutputType.ppPrintOutputFourSlideHandouts: return "Output 4 slide handouts";
                case PptPrintOutputType.ppPrintOutputNineSlideHandouts: return "Output 9 slide handouts";
                case PptPrintOutputType.ppPrintOutputOneSlideHandouts: return "Output 1 slide handouts";
                default: return v.ToString();
            }
        }

        #endregion

        #region CoverPageMode

        public static string GetNameOf_CoverPageMode(CoverPageMode v)
        {
            switch (v)
            {
                case CoverPageMode.OneCoverForAllCopies: return _("One cover page for all copies", "Context: Cover page mode");
                case CoverPageMode.CoverForEachCopy: return _("Cover page for each copy", "Context: Cover page mode");
                // A cover page is placed between print jobs only when 'Max copies per job' is set;
                // the label states that condition so the user sees it.
                case CoverPageMode.BetweenPrintJobIfMaxCopiesPerJobIsSet: return _("Between print job, if 'Max copies per job' is set", "Context: Cover page mode");
                default: return v.ToString();
            }
        }

        #endregion

        #region TaskProcessor

        /// <summary>
        /// Labels the actions on processed files from the nested TaskProcessor.Communicator enum.
        /// None is listed last, but that does not change its value.
        /// </summary>
        public static string GetNameOf_PostProcessFilesAction(TaskProcessor.Communicator.Tp_PostProcessFilesAction.Action v)
        {
            switch (v)
            {
                case TaskProcessor.Communicator.Tp_PostProcessFilesAction.Action.CopyToSpecifiedFolder: return _("Copy to folder", "Context: Post process files action");
                case TaskProcessor.Communicator.Tp_PostProcessFilesAction.Action.MoveToSpecifiedFolder: return _("Move to folder", "Context: Post process files action");
                case TaskProcessor.Communicator.Tp_PostProcessFilesAction.Action.Delete: return _("Delete files", "Context: Post process files action");
                case TaskProcessor.Communicator.Tp_PostProcessFilesAction.Action.None: return _("None", "Context: Post process files action");
                default: return v.ToString();
            }
        }

        /// <summary>
        /// The combined-file action enum has its own type. Only MoveToSpecifiedFolder and None are
        /// labelled here; they reuse the same texts and context as the files action.
        /// </summary>
        public static string GetNameOf_PostProcessCombinedFile(TaskProcessor.Communicator.Tp_PostProcessCombinedFile.Action v)
        {
            switch (v)
            {
                case TaskProcessor.Communicator.Tp_PostProcessCombinedFile.Action.MoveToSpecifiedFolder: return _("Move to folder", "Context: Post process files action");
                case TaskProcessor.Communicator.Tp_PostProcessCombinedFile.Action.None: return _("None", "Context: Post process files action");
                default: return v.ToString();
            }
        }

        #endregion

        public static string GetNameOf_ExistingFileMode(ExistingFileMode v)
        {
            switch (v)
            {
                case ExistingFileMode.CreateNewFile: return _("Create new file", "Context: Existing file mode");
                case ExistingFileMode.Overwrite: return _("Overwrite", "Context: Existing file mode");
                // Skip is one of three ways to handle an output file that already exists; the
                // other two are creating a new file and overwriting.
                case ExistingFileMode.Skip: return _("Skip", "Context: Existing file mode");
                default: return v.ToString();
            }
        }

        public static string GetNameOf_ColorProfileAction(Gfx.ColorProfileAction v)
        {
            switch (v)
            {
                case Gfx.ColorProfileAction.IgnoreProfile: return _("Ignore", "Context: Color profile action");
                case Gfx.ColorProfileAction.ApplyEmbeddedProfile: return _("Apply embedded profile", "Context: Color profile action");
                case Gfx.ColorProfileAction.ApplyExternalProfile: return _("Apply external profile", "Context: Color profile action");
                // This profile choice applies the embedded profile only when that profile is not
                // RGB, and the label states that condition.
                case Gfx.ColorProfileAction.ApplyEmbeddedProfileNonRGBOnly: return _("Apply embedded profile (if it is not RGB)", "Context: Color profile action");
                default: return v.ToString();
            }
        }

        /// <summary>
        /// Labels the levels of IXLogger.Verbosity, which has four named levels numbered 1 to 4. A
        /// value outside that range falls to the default case and shows as a number.
        /// </summary>
        public static string GetNameOf_LogVerbosity(IXLogger.Verbosity v)
        {
            switch (v)
            {
                case IXLogger.Verbosity.Laconic: return _("Laconic", "Context: Log verbosity");
                case IXLogger.Verbosity.Regular: return _("Regular", "Context: Log verbosity");
                case IXLogger.Verbosity.Verbose: return _("Verbose", "Context: Log verbosity");
                case IXLogger.Verbosity.Trace: return _("Trace", "Context: Log verbosity");
                default: return v.ToString();
            }
        }

        /// <summary>
        /// Calls GetName once for each value returned by Enum.GetValues and stores the value as an
        /// int. The (int)(object) cast unboxes the value, which requires T's underlying type to be
        /// int; any other underlying type throws InvalidCastException.
        /// </summary>
        public static List<Tuple<string, int>> NamesOf<T>(Func<T, string> GetName) where T : struct, Enum
        {
            var list = new List<Tuple<string, int>>();
            foreach (T v in Enum.GetValues(typeof(T)))
                list.Add(new Tuple<string, int>(GetName(v), (int)(object)v));
            return list;
        }
        /// <summary>
        /// Same walk as NamesOf, but each pair keeps the value as T, so it works for any underlying
        /// type and callers need no cast back.
        /// </summary>
        public static List<Tuple<string, T>> NamesOf_T<T>(Func<T, string> GetName) where T : struct, Enum
        {
            List<Tuple<string, T>> list = new List<Tuple<string, T>>();
            foreach (T v in Enum.GetValues(typeof(T)))
                list.Add(new Tuple<string, T>(GetName(v), v));
            return list;
        }

    }
}
