/*
 * Copies the "LoadingSettings" section of an INI file into `tpImpl.LoadingSettings`, plus three
 * `TLCore` members: `enableCustomScripts`, `disabledHelpers` and `additionalExts`. Each value is
 * read with a typed getter and a fallback default, cast to its enum type where needed, and stored
 * under a string key that usually matches the INI key. Some INI keys hold a list, and separate
 * indices are read from that one key to build composite objects such as page margins and a log
 * font. `GetPageSize` is a small helper that turns a paper entry into an inch-based page size for
 * the two PDF page-size settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using Utils;
using Utils.Gfx;
using FCTaskProc;
using TaskProcessor.Communicator;

namespace TaskLauncher
{
    internal partial class TLCore
    {
        /// <summary>
        /// Every run of this method overwrites each store key it sets. The two collections are
        /// cleared before they are refilled, so calling it again after the INI changes replaces the
        /// old state rather than adding to it.
        /// </summary>
        private void SetLoadingSettings(IniFile ini)
        {
            // The third argument of each getter is the fallback default. For keys read without an
            // index, the same string serves as both the INI key and the store key.
            tpImpl.LoadingSettings.SetValue("DOC.UpdateFields", ini.GetBool("LoadingSettings", "DOC.UpdateFields", false));
            tpImpl.LoadingSettings.SetValue("DOC.MarkupMode", ini.GetInt("LoadingSettings", "DOC.MarkupMode", -1));
            tpImpl.LoadingSettings.SetValue("DOC.HideRevisions", ini.GetBool("LoadingSettings", "DOC.HideRevisions", false));
            tpImpl.LoadingSettings.SetValue("DOC.SkipComments", ini.GetBool("LoadingSettings", "DOC.SkipComments", false));
            tpImpl.LoadingSettings.SetValue("DOC.ExportCreateBookmarks", ini.GetInt("LoadingSettings", "DOC.ExportCreateBookmarks", 2));
            tpImpl.LoadingSettings.SetValue("DOC.EnableMacros", ini.GetBool("LoadingSettings", "DOC.EnableMacros", false));
            tpImpl.LoadingSettings.SetValue("DOC.DownscaleShapesToPageSize", ini.GetBool("LoadingSettings", "DOC.DownscaleShapesToPageSize", false));
            tpImpl.LoadingSettings.SetValue("DOC.MailMerge", ini.GetBool("LoadingSettings", "DOC.MailMerge", false));
            tpImpl.LoadingSettings.SetValue("DOC.MailMergeDataSource", ini.GetString("LoadingSettings", "DOC.MailMergeDataSource", ""));

            // Enum settings are kept in the INI as integers and cast back. C# does not check the
            // cast, so a number that matches no member is still stored as that enum type.
            tpImpl.LoadingSettings.SetValue("CAD.PrintModelView", (TaskInvoker.CadPrintModelView)ini.GetInt("LoadingSettings", "CAD.PrintModelView", (Int32)TaskInvoker.CadPrintModelView.Print));
            tpImpl.LoadingSettings.SetValue("CAD.FontsToBold", ini.GetBool("LoadingSettings", "CAD.FontsToBold", false));
            tpImpl.LoadingSettings.SetValue("CAD.WhiteColorBlack", ini.GetBool("LoadingSettings", "CAD.WhiteColorBlack", false));
            // The literal "*all*" is the default worksheet selection; `XLS.WorksheetNames` below
            // uses the same value as its only list entry.
            tpImpl.LoadingSettings.SetValue("CAD.WorksheetName", ini.GetString("LoadingSettings", "CAD.WorksheetName", "*all*"));
            tpImpl.LoadingSettings.SetValue("CAD.SplitWorksheets", ini.GetBool("LoadingSettings", "CAD.SplitWorksheets", false));
            tpImpl.LoadingSettings.SetValue("CAD.DefaultLineWeight", ini.GetInt("LoadingSettings", "CAD.DefaultLineWeight", -1));
            tpImpl.LoadingSettings.SetValue("CAD.DisplayLineWeight", (ITaskProc.EDisplayLineWeight)ini.GetInt("LoadingSettings", "CAD.DisplayLineWeight", (Int32)ITaskProc.EDisplayLineWeight.Default));
            tpImpl.LoadingSettings.SetValue("CAD.Preset", (TaskInvoker.CadPreset)ini.GetInt("LoadingSettings", "CAD.Preset", (Int32)TaskInvoker.CadPreset.AutoCad));
            tpImpl.LoadingSettings.SetValue("CAD.SkipLayersWithoutPlotEnabledFlag", ini.GetBool("LoadingSettings", "CAD.SkipLayersWithoutPlotEnabledFlag", false));

			// The paper entry falls back to "Default"; whatever dimensions `FromIni` returns are
			// used as they are.
			Paper.PD paper = Paper.PD.FromIni(ini, "LoadingSettings", "CAD.PaperSizeLimit", "Default");
			// The stored value pairs the paper descriptor with a
			// `System.Drawing.Printing.PaperSize`, whose width and height are in hundredths of an
			// inch. A new GUID is used as the size name, so each load creates a distinct
			// `PaperSize` name.
			tpImpl.LoadingSettings.SetValue("CAD.PaperSizeLimit", new Tuple<Paper.PD, PaperSize>(paper, new PaperSize(Guid.NewGuid().ToString(), InchToHundredthsOfInchI(paper.inchX), InchToHundredthsOfInchI(paper.inchY))));

            // `CAD.PageMargins` is one list-valued key. Indices 0 to 3 are left, top, right and
            // bottom, and each index has its own default (25, 20, 25, 20). The same layout and
            // defaults are reused below for TEXT, HTML and MSG.
            Decimal marginLeft = ini.GetFloat("LoadingSettings", "CAD.PageMargins", (decimal)25, 0);
            Decimal marginTop = ini.GetFloat("LoadingSettings", "CAD.PageMargins", (decimal)20, 1);
            Decimal marginRight = ini.GetFloat("LoadingSettings", "CAD.PageMargins", (decimal)25, 2);
            Decimal marginBottom = ini.GetFloat("LoadingSettings", "CAD.PageMargins", (decimal)20, 3);
            tpImpl.LoadingSettings.SetValue("CAD.PageMargins", new ITaskProc.CPageMargins(marginLeft, marginTop, marginRight, marginBottom));

            tpImpl.LoadingSettings.SetValue("CAD.LoadAsGrayscale", ini.GetBool("LoadingSettings", "CAD.LoadAsGrayscale", false));
            tpImpl.LoadingSettings.SetValue("CAD.CTBFilepath", ini.GetString("LoadingSettings", "CAD.CTBFilepath", null));

            // The eDrawings helper path is written only when app info exists with a non-empty
            // `fullname`. Otherwise this call does not set `CAD.eDrawingsHelperPath` at all.
            AppsInfo.AppItemInfo eDrawingsInfo = appInfo.GetAppInfo(AppId.EDrawings);
            if (eDrawingsInfo != null && !eDrawingsInfo.fullname.IsNullOrEmpty())
            {
                // The 64-bit helper sits in a subfolder named after the installed app's `fullname`
                // under "ed64". The 32-bit helper has one fixed path under "ed32". Both are
                // relative to the application base directory.
                String eDrawingsHelperPath = eDrawingsInfo.x64
                    ? LongPath.Combine(AppContext.BaseDirectory, "ed64\\" + eDrawingsInfo.fullname + "\\eDrawingsX64Helper.exe")
                    : LongPath.Combine(AppContext.BaseDirectory, "ed32\\eDrawingsX32Helper.exe");
                tpImpl.LoadingSettings.SetValue("CAD.eDrawingsHelperPath", eDrawingsHelperPath);
            }

            tpImpl.LoadingSettings.SetValue("PCL.LinesPerPage", ini.GetInt("LoadingSettings", "PCL.LinesPerPage", -1));
            tpImpl.LoadingSettings.SetValue("PCL.DetectPLTFileDimension", ini.GetBool("LoadingSettings", "PCL.DetectPLTFileDimension", true));

            tpImpl.LoadingSettings.SetValue("PDF.DrawAnnotations", ini.GetBool("LoadingSettings", "PDF.DrawAnnotations", true));
            tpImpl.LoadingSettings.SetValue("PDF.PortfolioFilesSorting", ini.GetString("LoadingSettings", "PDF.PortfolioFilesSorting", null));
            // HTML and mail page sizes share `GetPageSize`, so both store only inch dimensions.
            // They fall back to whatever "Default" resolves to.
            tpImpl.LoadingSettings.SetValue("PDF.FromHtmlPageSize", GetPageSize(ini, "PDF.FromHtmlPageSize"));
            tpImpl.LoadingSettings.SetValue("PDF.FromMailPageSize", GetPageSize(ini, "PDF.FromMailPageSize"));
            tpImpl.LoadingSettings.SetValue("PDF.UpdateCertificateIcon", ini.GetBool("LoadingSettings", "PDF.UpdateCertificateIcon", false));
            tpImpl.LoadingSettings.SetValue("PDF.ConsiderTransparencyDuringRendering", ini.GetBool("LoadingSettings", "PDF.ConsiderTransparencyDuringRendering", false));
            tpImpl.LoadingSettings.SetValue("PDF.TryRemoveFakeCoverFromPortfolio", ini.GetBool("LoadingSettings", "PDF.TryRemoveFakeCoverFromPortfolio", false));
            tpImpl.LoadingSettings.SetValue("PDF.LoadImageAsJPEG", ini.GetBool("LoadingSettings", "PDF.LoadImageAsJPEG", false));
            tpImpl.LoadingSettings.SetValue("PDF.LoadImageAsJPEGQuality", ini.GetInt("LoadingSettings", "PDF.LoadImageAsJPEGQuality", 75));

            tpImpl.LoadingSettings.SetValue("TEXT.CodePage", ini.GetInt("LoadingSettings", "TEXT.CodePage", -1));
            tpImpl.LoadingSettings.SetValue("TEXT.FontSize", (Double)ini.GetFloat("LoadingSettings", "TEXT.Font", (Decimal)11.0, 1));
			// The colour is read as an unsigned integer at index 5 and converted with
			// `Func.ToSystemDrawingColor` before storage.
			tpImpl.LoadingSettings.SetValue("TEXT.Color", Func.ToSystemDrawingColor(ini.GetUInt("LoadingSettings", "TEXT.Font", 0xff000000, 5)));
            tpImpl.LoadingSettings.SetValue("TEXT.LineSpacing", (Double)ini.GetFloat("LoadingSettings", "TEXT.LineSpacing", (Decimal)0.15));
            // The log font is built field by field from `TEXT.Font` and stored as a single object
            // under `TEXT.LogFont`. This is separate from the `TEXT.FontSize` and `TEXT.Color`
            // keys set above.
            CLogFont logFont=new CLogFont();
            logFont.sFaceName = ini.GetString("LoadingSettings", "TEXT.Font", "Consolas");
            logFont.nWeight = (CLogFont.FontWeight)ini.GetInt("LoadingSettings", "TEXT.Font", (Int32)CLogFont.FontWeight.Normal, 2);
            // Only italic is taken from the INI. Any other flag is left unset, and a false or
            // missing index 3 gives `FontFlags.None`.
            logFont.nFlags = ini.GetBool("LoadingSettings", "TEXT.Font", false, 3) ? CLogFont.FontFlags.Italic : CLogFont.FontFlags.None;
            // The integer is narrowed to `Byte` before the enum cast. In an unchecked context only
            // the low 8 bits survive; for example 256 becomes 0 and 0x1A2 becomes 0xA2.
            logFont.nCharSet = (CLogFont.FontCharSet)(Byte)ini.GetInt("LoadingSettings", "TEXT.Font", (Int32)CLogFont.FontCharSet.Default, 7);
            tpImpl.LoadingSettings.SetValue("TEXT.LogFont", logFont);

            // Unlike `CAD.PaperSizeLimit`, the text paper size defaults to "A4". Only its inch
            // width and height are stored, with no `PaperSize` object.
            Paper.PD pd = Paper.PD.FromIni(ini, "LoadingSettings", "TEXT.PaperSize", "A4");
            tpImpl.LoadingSettings.SetValue("TEXT.PaperSize", new ITaskProc.CPageSize() { width = pd.inchX, height = pd.inchY });

            marginLeft = ini.GetFloat("LoadingSettings", "TEXT.PageMargins", (decimal)25, 0);
            marginTop = ini.GetFloat("LoadingSettings", "TEXT.PageMargins", (decimal)20, 1);
            marginRight = ini.GetFloat("LoadingSettings", "TEXT.PageMargins", (decimal)25, 2);
            marginBottom = ini.GetFloat("LoadingSettings", "TEXT.PageMargins", (decimal)20, 3);
            tpImpl.LoadingSettings.SetValue("TEXT.PageMargins", new ITaskProc.CPageMargins(marginLeft, marginTop, marginRight, marginBottom));

            // The default is a one-element list containing "*all*". Unlike the CAD worksheet
            // setting, this holds several names.
            tpImpl.LoadingSettings.SetValue("XLS.WorksheetNames", ini.GetStringList("LoadingSettings", "XLS.WorksheetNames", new List<String>() { "*all*" }));
            tpImpl.LoadingSettings.SetValue("XLS.SplitWorksheets", ini.GetBool("LoadingSettings", "XLS.SplitWorksheets", false));
            tpImpl.LoadingSettings.SetValue("XLS.HideMainWnd", ini.GetBool("LoadingSettings", "XLS.HideMainWnd", true));
            tpImpl.LoadingSettings.SetValue("XLS.ExportScaleMode", (ScaleMode)ini.GetInt("LoadingSettings", "XLS.ExportScaleMode", (Int32)ScaleMode.Fit));
            tpImpl.LoadingSettings.SetValue("XLS.ExportZoomPercent", ini.GetInt("LoadingSettings", "XLS.ExportZoomPercent", 100));
            tpImpl.LoadingSettings.SetValue("XLS.PrintHeadings", ini.GetBool("LoadingSettings", "XLS.PrintHeadings", false));
            tpImpl.LoadingSettings.SetValue("XLS.PrintComments", (FCTaskProc.Constants.XlPrintLocation)ini.GetInt("LoadingSettings", "XLS.PrintComments", (Int32)FCTaskProc.Constants.XlPrintLocation.xlPrintSheetEnd));
            // The default orientation combines both flag values, Landscape | Portrait, in a single
            // stored enum value.
            tpImpl.LoadingSettings.SetValue("XLS.ExportPageOrientation", (ITaskProc.EPageOrientation)ini.GetInt("LoadingSettings", "XLS.ExportPageOrientation", (Int32)(ITaskProc.EPageOrientation.Landscape | ITaskProc.EPageOrientation.Portrait)));
            tpImpl.LoadingSettings.SetValue("XLS.Gridlines", ini.GetBool("LoadingSettings", "XLS.Gridlines", false));
            tpImpl.LoadingSettings.SetValue("XLS.AutoFitColumns", ini.GetBool("LoadingSettings", "XLS.AutoFitColumns", false));

            tpImpl.LoadingSettings.SetValue("EO.RenderHTMLAsForPrinting", ini.GetBool("LoadingSettings", "EO.RenderHTMLAsForPrinting", false));

            // The CSV separator is stored as a string, with ";" as the default.
            tpImpl.LoadingSettings.SetValue("CSV.Separator", ini.GetString("LoadingSettings", "CSV.Separator", ";"));
            tpImpl.LoadingSettings.SetValue("CSV.AutoFitColumns", ini.GetBool("LoadingSettings", "CSV.AutoFitColumns", true));

            tpImpl.LoadingSettings.SetValue("PPT.PrintOutputType", (FCTaskProc.Constants.XlPrintLocation)ini.GetInt("LoadingSettings", "PPT.PrintOutputType", 1));
            // ZPL values are read as plain numbers: `dpmm` defaults to 8, the request batch size
            // to 30 and the timeout to 1000. A proxy port of 0 and a null host are the defaults
            // when no proxy is configured.
            tpImpl.LoadingSettings.SetValue("ZPL.dpmm", ini.GetInt("LoadingSettings", "ZPL.dpmm", 8));
            tpImpl.LoadingSettings.SetValue("ZPL.AutoSize", ini.GetBool("LoadingSettings", "ZPL.AutoSize", false));
            // Label width and height are read in inches (defaults 4 and 6) and stored after
            // passing through `Inch2MM`.
            tpImpl.LoadingSettings.SetValue("ZPL.Width", Inch2MM(ini.GetFloat("LoadingSettings", "ZPL.Width", (decimal)4)));
            tpImpl.LoadingSettings.SetValue("ZPL.Height", Inch2MM(ini.GetFloat("LoadingSettings", "ZPL.Height", (decimal)6)));
            tpImpl.LoadingSettings.SetValue("ZPL.ProxyHost", ini.GetString("LoadingSettings", "ZPL.ProxyHost", null));
            tpImpl.LoadingSettings.SetValue("ZPL.ProxyPort", ini.GetInt("LoadingSettings", "ZPL.ProxyPort", 0));
            tpImpl.LoadingSettings.SetValue("ZPL.MaxLabelsPerRequest", ini.GetInt("LoadingSettings", "ZPL.MaxLabelsPerRequest", 30));
            tpImpl.LoadingSettings.SetValue("ZPL.NextRequestTimeout", ini.GetInt("LoadingSettings", "ZPL.NextRequestTimeout", 1000));

            tpImpl.LoadingSettings.SetValue("HTML.CodePage", ini.GetInt("LoadingSettings", "HTML.CodePage", -1));
            marginLeft = ini.GetFloat("LoadingSettings", "HTML.PageMargins", (decimal)25, 0);
            marginTop = ini.GetFloat("LoadingSettings", "HTML.PageMargins", (decimal)20, 1);
            marginRight = ini.GetFloat("LoadingSettings", "HTML.PageMargins", (decimal)25, 2);
            marginBottom = ini.GetFloat("LoadingSettings", "HTML.PageMargins", (decimal)20, 3);
            tpImpl.LoadingSettings.SetValue("HTML.PageMargins", new ITaskProc.CPageMargins(marginLeft, marginTop, marginRight, marginBottom));
            // The zoom level is read as a decimal and stored as a `Double`, with a default of 0.0.
            tpImpl.LoadingSettings.SetValue("HTML.ZoomLevel", (Double)ini.GetFloat("LoadingSettings", "HTML.ZoomLevel", 0.0m));
            // Horizontal auto-fit defaults to `Never` and vertical auto-fit to `IfLarger`, so by
            // default only the vertical direction can trigger fitting.
            tpImpl.LoadingSettings.SetValue("HTML.AutoFitX", (ITaskProc.EHtmlToPdfAutoFitMode)ini.GetInt("LoadingSettings", "HTML.AutoFitX", (Int32)ITaskProc.EHtmlToPdfAutoFitMode.Never));
            tpImpl.LoadingSettings.SetValue("HTML.AutoFitY", (ITaskProc.EHtmlToPdfAutoFitMode)ini.GetInt("LoadingSettings", "HTML.AutoFitY", (Int32)ITaskProc.EHtmlToPdfAutoFitMode.IfLarger));
            tpImpl.LoadingSettings.SetValue("HTML.AllowProprietaryMediaFormats", ini.GetBool("LoadingSettings", "HTML.AllowProprietaryMediaFormats", true));

            // A null default means no culture is stored unless the INI provides one.
            tpImpl.LoadingSettings.SetValue("MSG.DateCulture", ini.GetString("LoadingSettings", "MSG.DateCulture", null));
            tpImpl.LoadingSettings.SetValue("MSG.PageBreakAfterMessageHeader", ini.GetBool("LoadingSettings", "MSG.PageBreakAfterMessageHeader", false));
            tpImpl.LoadingSettings.SetValue("MSG.KeepHeader", ini.GetBool("LoadingSettings", "MSG.KeepHeader", true));
            marginLeft = ini.GetFloat("LoadingSettings", "MSG.PageMargins", (decimal)25, 0);
            marginTop = ini.GetFloat("LoadingSettings", "MSG.PageMargins", (decimal)20, 1);
            marginRight = ini.GetFloat("LoadingSettings", "MSG.PageMargins", (decimal)25, 2);
            marginBottom = ini.GetFloat("LoadingSettings", "MSG.PageMargins", (decimal)20, 3);
            tpImpl.LoadingSettings.SetValue("MSG.PageMargins", new ITaskProc.CPageMargins(marginLeft, marginTop, marginRight, marginBottom));
            tpImpl.LoadingSettings.SetValue("MSG.IgnoreIndents", ini.GetBool("LoadingSettings", "MSG.IgnoreIndents", false));
            tpImpl.LoadingSettings.SetValue("MSG.FixTextRowsWidth", ini.GetBool("LoadingSettings", "MSG.FixTextRowsWidth", false));
            tpImpl.LoadingSettings.SetValue("Visio.PauseAfterLoadingFile", ini.GetInt("LoadingSettings", "Visio.PauseAfterLoadingFile", 3));

            // eDrawings scaling defaults to the `None_` member of `EScaleMode`.
            tpImpl.LoadingSettings.SetValue("eDrawings.ScaleMode", (ITaskProc.EScaleMode)ini.GetInt("LoadingSettings", "eDrawings.ScaleMode", (Int32)ITaskProc.EScaleMode.None_));

            // `ImageRaster.ColorProfileAction` defaults to `IgnoreProfile`. The raster helper
            // selection defaults to `Pdfium`.
            tpImpl.LoadingSettings.SetValue("ImageRaster.ColorProfileAction", (ColorProfileAction)ini.GetInt("LoadingSettings", "ImageRaster.ColorProfileAction", (Int32)ColorProfileAction.IgnoreProfile));
            tpImpl.LoadingSettings.SetValue("RasterImageHelperId", (RasterImageHelperId)ini.GetInt("LoadingSettings", "RasterImageHelperId", (Int32)RasterImageHelperId.Pdfium));

            // From here the helper selections are read as integers and cast to `EHelperID`.
            // Several INI key names differ from their store keys: for example, INI
            // "PdfExtractAttachmentsHelperId" is stored as "PDF.ExtractAttachmentsHelperId".
            // Renaming either side needs care.
            tpImpl.LoadingSettings.SetValue("RebexMHT2PDFHelperId", (ITaskProc.EHelperID)ini.GetInt("LoadingSettings", "RebexMHT2PDFHelperId", (Int32)ITaskProc.EHelperID.PdfConv32));
            tpImpl.LoadingSettings.SetValue("PDF.ExtractAttachmentsHelperId", (ITaskProc.EHelperID)ini.GetInt("LoadingSettings", "PdfExtractAttachmentsHelperId", (Int32)ITaskProc.EHelperID.PdfSharp));
            // The default here is a raw integer cast to `EHelperID`, not a named member.
            tpImpl.LoadingSettings.SetValue("PDF.PdfPageResizeHelperId", (ITaskProc.EHelperID)ini.GetInt("LoadingSettings", "PdfPageResizeHelperId", 31));
            tpImpl.LoadingSettings.SetValue("PDF.PdfAInsidePDFiumHelperId", (ITaskProc.EHelperID)ini.GetInt("LoadingSettings", "PdfAInsidePDFiumHelperId", (Int32)ITaskProc.EHelperID.MuPdf));
            // The store key uses an underscore, "PDF_Pdf2PdfEditingHelperId", while the INI key is
            // "Pdf2PdfEditingHelperId".
            tpImpl.LoadingSettings.SetValue("PDF_Pdf2PdfEditingHelperId", (ITaskProc.EHelperID)ini.GetInt("LoadingSettings", "Pdf2PdfEditingHelperId", (Int32)ITaskProc.EHelperID.PdfSharp));

            tpImpl.LoadingSettings.SetValue("MsgExtractAttachmentsHelperId", (ITaskProc.EHelperID)ini.GetInt("LoadingSettings", "MsgExtractAttachmentsHelperId", (Int32)ITaskProc.EHelperID.ENThumbnailer));
            tpImpl.LoadingSettings.SetValue("FileList2IniHelperId", (ITaskProc.EHelperID)ini.GetInt("LoadingSettings", "FileList2IniHelperId", (Int32)ITaskProc.EHelperID.FileList2Ini));
            tpImpl.LoadingSettings.SetValue("OcrHelperId", (ITaskProc.EHelperID)ini.GetInt("LoadingSettings", "OcrHelperId", (Int32)ITaskProc.EHelperID.TesseractOcr));
            tpImpl.LoadingSettings.SetValue("PrintFileListHelperId", (ITaskProc.EHelperID)ini.GetInt("LoadingSettings", "PrintFileListHelperId", (Int32)ITaskProc.EHelperID.PrintFileList));

            tpImpl.LoadingSettings.SetValue("SkipRepeatedPages", ini.GetBool("LoadingSettings", "SkipRepeatedPages", false));
            // Corrupt-file handling defaults to `AsSuccessWithWarning`.
            tpImpl.LoadingSettings.SetValue("CorruptFileAction", (CorruptFileAction)ini.GetInt("LoadingSettings", "CorruptFileAction", (Int32)CorruptFileAction.AsSuccessWithWarning));
			// This flag is kept in a `TLCore` field rather than in the loading-settings store.
			enableCustomScripts = ini.GetBool("LoadingSettings", "EnableCustomScripts", true);
            disabledHelpers.Clear();
            // The null-conditional call means a missing or null list leaves `disabledHelpers`
            // empty after the `Clear` above. Duplicate entries are each passed to `Add`.
            ini.GetEnumList<ITaskProc.EHelperID>("LoadingSettings", "DisabledHelpers")?.ForEach(item => disabledHelpers.Add(item));

            // Every key starting with "AddExt_" maps extra extensions onto the extension named by
            // the rest of the key.
            additionalExts.Clear();
            IEnumerable<String> additionalExtsInfo = ini.EnumNames("LoadingSettings", "AddExt_");
            if (!additionalExtsInfo.IsNullOrEmpty())
            {
                foreach (String additionalExtInfo in additionalExtsInfo)
                {
                    List<String> additionalExtValues = ini.GetStringList("LoadingSettings", additionalExtInfo);
                    // "AddExt_" is 7 characters, so a length over 7 guarantees a non-empty target
                    // extension. A key with an empty value list is skipped.
                    if (!additionalExtValues.IsNullOrEmpty() && additionalExtInfo.Length > 7)
                    {
                        // The target is lowercased, so "AddExt_PDF" and "AddExt_pdf" both target
                        // "pdf".
                        String ext2Add = additionalExtInfo.Substring(7).ToLowerInvariant();
                        foreach (String value in additionalExtValues)
                        {
                            // Each listed value, lowercased, becomes a lookup key mapped to the
                            // target. For example, AddExt_pdf=ABC,xyz gives "abc" -> "pdf" and
                            // "xyz" -> "pdf". If two AddExt_ keys list the same value, the one
                            // enumerated later wins.
                            additionalExts[value.ToLowerInvariant()] = ext2Add;
                        }
                    }
                }
            }
        }

        /// <summary>Page size (inches) of a LoadingSettings paper entry; -1 x -1 when "Default"</summary>
        private ITaskProc.CPageSize GetPageSize(IniFile ini, String entryName)
        {
            // Only the inch width and height are kept from the paper descriptor, which is then
            // discarded.
            Paper.PD pd = Paper.PD.FromIni(ini, "LoadingSettings", entryName, "Default");
            return new ITaskProc.CPageSize() { width = pd.inchX, height = pd.inchY };
        }
    }
}
