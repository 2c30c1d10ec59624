/*
 * Builds one print job out of PDF files, described as numbered sections F_0, F_1, … in the INI
 * jobIni, and hands it to the Printer. AddFile converts a source file and its attachments to PDF,
 * then appends sections in print order for cover pages, the documents, placeholders that replace
 * attachments matched by a mask, and manually inserted copies. CreateCoverPage and
 * CreatePlaceholderThatReplacesAttachment each run their own conversion into the shared processing
 * folder. The counter fidx names every section, so it is shared by all these methods, and sections
 * appear in the order they are created. Print or PrintFileListAsCollage comes after the AddFile
 * calls and adds page numbering and repeated sets. Around each conversion or print call, Printer
 * fields such as EditOperSettings are swapped and then put back when the call returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using Utils;

namespace TaskProcessor.Communicator
{
    public class SinglePrintJob
    {
        /// <summary>
        /// Collects the F_n sections, plus the Query and Settings sections that Print reads.
        /// </summary>
        public IniFile jobIni;
        /// <summary>
        /// When set, Print appends clones of every section so that the whole list is printed
        /// printListTimes times.
        /// </summary>
        public bool fullNumberOfFilesInList;
        /// <summary>
        /// When false, enabled AddSignature, AddDigitalSignature and AddBarcode operations are left
        /// out of the main PDF conversion.
        /// </summary>
        public bool applyAllEditOpersWhenCnv2PDF;
        private readonly string processingFolder;
        /// <summary>
        /// Index of the next section to create, which is also the count of sections so far; Print
        /// loops over 0..fidx-1.
        /// </summary>
        private int fidx;
        private Printer tpp;
        private readonly XmlLogger log;


        public SinglePrintJob(Printer tpp, XmlLogger log) 
        {
            this.tpp = tpp;
            // Falls back to a fresh logger, so log is never null in this class.
            this.log = log ?? new XmlLogger();
            processingFolder = FSExtensions.GetUniqueFolder(tpp.TempFolderPath, "SPJ", true);
            jobIni = new IniFile();
            fidx = 0;
        }
        /// <summary>
        /// Deletes the folder that every conversion in this class writes into. The paths stored in
        /// jobIni point there, so call this only after printing.
        /// </summary>
        public void Cleanup()
        {
            FSExtensions.DeleteFolder(processingFolder);
        }

        /// <summary>
        /// Appends the sections for one source file to jobIni. On the first failing step it returns
        /// that code, and any sections already added stay in jobIni.
        /// </summary>
        public RC AddFile(FileSource fs, string htmlTemplate_coverPage, string htmlTemplate_endCoverPage, string htmlTemplate_AttachmentsCoverPage, IniFile separateSettings, IniFile macrosInfo)
        {
            log.Trace("SPJ.Add: \"" + fs.filepath + "\"");

            RC rc = RC.UndefinedError;
            // In service-pages-only mode, the file is printed as a single placeholder cover page
            // instead of its content. If only some formats are selected, a file whose type is
            // known and not among them is printed normally. If its type cannot be determined, the
            // placeholder is kept.
            var usePlaceholderForAllPages = tpp.PrintServicePagesOnly.enabled;
            if (usePlaceholderForAllPages && 
                !tpp.PrintServicePagesOnly.allFormats && 
                tpp.PrintServicePagesOnly.selectedFormats != null &&
                tpp.PrintServicePagesOnly.selectedFormats.Count > 0)
            {
                // get file type of main document:
                if (tpp.fileInfo.GetFileType(fs.filepath, out FileType srcFType, false) == RC.Ok)
                {
                    if (!tpp.PrintServicePagesOnly.selectedFormats.Contains(srcFType))
                        usePlaceholderForAllPages = false;
                }
            }
            if (usePlaceholderForAllPages)
            {
                // One Placeholder section is added, and the file itself is never converted.
                rc = CreateCoverPage(CoverPageType.Placeholder, fs.filepath, htmlTemplate_coverPage, separateSettings, out _);
                log.Trace("SPJ.ServicePagesOnly: " + rc.GetDescription());
                return rc;
            }

            var queryIni = new IniFile();
            queryIni.SetBool("Query", "GetDetailedInfo", true);

            // convertAttachments is overridden for this conversion only and put back right after
            // ConvertFile.
            var saved_convertAttachments = tpp.convertAttachments;

            if (tpp.ps.printAttachments == PrintAttachments.Ignore)
            {
                tpp.convertAttachments = TreatAttachments.Ignore;
            }
            else
            {
                tpp.convertAttachments = TreatAttachments.Separate;
                // Other non-Ignore modes, such as PrintOnlyAttachments, leave the list-order entry
                // unset.
                switch (tpp.ps.printAttachments)
                {
                    case PrintAttachments.AfterMainDocument:
                        queryIni.SetBool("Query", "PutMainDocFilenameBeforeItsAttachmentsInList", true);
                        break;
                    case PrintAttachments.BeforeMainDocument:
                        queryIni.SetBool("Query", "PutMainDocFilenameBeforeItsAttachmentsInList", false);
                        break;
                }
            }

            queryIni.SetBool("Query", "Grayscale", tpp.ps.colorMode == PrinterColorMode.Grayscale);

            // A per-file PageRange overrides the printer's pageRange, both for conversion and for
            // the empty-page search below.
            var pr = separateSettings?.GetString("Query", "PageRange") ?? null;
            if (pr != null)
                queryIni.SetString("Query", "PageRange", pr);

            if (tpp.DisablePrintingEmptyPages)
            {
                // Narrows the page range to the pages that are not empty. An empty result leaves
                // the previous PageRange in place.
                RC rc1 = tpp.GetNotEmptyPages(fs.filepath, fs.archive, pr ?? tpp.pageRange, out var npagerange, out var npages, tpp.srcPwd);
                if (rc1 != RC.Ok)
                {
                    log.Error("Get not empty pages failed: " + rc1.GetDescription());
                    return rc1;
                }
                if (!npagerange.IsNullOrEmpty())
                    queryIni.SetString("Query", "PageRange", npagerange);
            }
            // copy enabled edit operations from separateSettings, there will be applied with main document converting
            if (separateSettings != null)
                queryIni.Add(EditOperationsHelper.CloneEnabledOnlyEditOpers(separateSettings, "EditOper_"), true);
            // At converting to PDF need to run ALL requested edit operations, but at converting attachments, do not run all edit operations
            var saveEditOpersForApply = tpp.EditOperSettings;
            // During conversion the printer gets a filtered copy of its edit operations. For
            // example, with applyAllEditOpersWhenCnv2PDF false, an enabled AddBarcode operation is
            // dropped while other enabled ones are kept. Operations whose process id cannot be
            // determined are also dropped.
            tpp.EditOperSettings = new IniFile();
            if (saveEditOpersForApply != null)
            {
                var listenEnabled = EditOperationsHelper.EnumEnabledOnlyEditOpers(saveEditOpersForApply);
                if (!listenEnabled.IsNullOrEmpty())
                    foreach(var s in listenEnabled)
                        if (applyAllEditOpersWhenCnv2PDF)
                            tpp.EditOperSettings.Add(saveEditOpersForApply.Clone(s), true);
                        else if (EditOperationsHelper.TryGetProcId(s, out var procId) && 
                            procId != ProcId.AddSignature && 
                            procId != ProcId.AddDigitalSignature && 
                            procId != ProcId.AddBarcode)
                            tpp.EditOperSettings.Add(saveEditOpersForApply.Clone(s), true);
            }
            rc = tpp.ConvertFile(fs, processingFolder, FileType.Pdf, out var ini, queryIni);
            tpp.EditOperSettings = saveEditOpersForApply;
            tpp.convertAttachments = saved_convertAttachments;

            if (rc != RC.Ok)
                return rc;

            // At least one converted file is needed. ExtractedFiles counts the extracted
            // attachments and decides whether the "Attachments" page is added.
            var fl = IniFileHelper.GetConvertedFileList(ini, "Result");
            if (fl.IsNullOrEmpty())
                return RC.FileListIsEmpty;
            int extractedFiles = ini.GetInt("Result", "ExtractedFiles");
            int indexOfMainDocument = 0;
            // Moves the main document to the end. For example, [main, a1, a2] becomes [a1, a2,
            // main], and the main index becomes 2.
            if (tpp.ps.printAttachments == PrintAttachments.BeforeMainDocument && fl.Count > 1)
            {
                // change order: main document should always be after its attachments
                var first = fl[0];
                fl.RemoveAt(0);
                fl.Add(first);
                indexOfMainDocument = fl.Count - 1;
            }
            else if (tpp.ps.printAttachments == PrintAttachments.PrintOnlyAttachments)
            {
                fl.RemoveAt(0); // remove main file of converted container
                // With -1, no entry is treated as the main document, so every remaining file gets
                // the attachment cover types.
                indexOfMainDocument = -1;
            }
            // maintain placeholders:
            var main = (macrosInfo?.GetString("MacrosInfo", "OriginalFilepath") ?? fs.filepath);
            var attachmentMask = tpp.ps.printPlaceholderInsteadOfAttachmentMask;
            for (int fli = 0; fli < fl.Count; fli++)
            {
                bool thisIsMainDocument = (indexOfMainDocument == fli);
                if (fl[fli].srcFileName.IsNullOrEmpty())
                    fl[fli].srcFileName = LongPath.GetFileName(fl[fli].dstFilePath);
                var thisFileSourcePath = thisIsMainDocument ? main : LongPath.Combine(main, fl[fli].srcFileName);

                // The single "Attachments" page goes just before the second entry, and only when
                // the main document is first and attachments were extracted.
                if (fli == 1 && indexOfMainDocument == 0 &&  // create empty page "Attachments" before the first attachment
                    tpp.PrintCoverPageBeforeAttachments && extractedFiles > 0)
                {
                    rc = CreateCoverPage(CoverPageType.AllAttachments, thisFileSourcePath, htmlTemplate_AttachmentsCoverPage, separateSettings, out _);
                    if (rc != RC.Ok)
                        return rc;
                }
                bool replacedByPlaceholder = false;
                string beginCoverSect = null; // not null, only when tpp.PrintCoverPage == true
                string endCoverSect   = null; // not null, only when tpp.PrintEndCoverPage == true
                // Switched off below when a placeholder takes over this file's cover page, so no
                // copies of that cover are inserted.
                var thisDocumentHasCoverPage = tpp.PrintCoverPage;
                if (thisDocumentHasCoverPage)
                {
                    rc = CreateCoverPage(thisIsMainDocument ? CoverPageType.Cover : CoverPageType.AttachmentCover, thisFileSourcePath, htmlTemplate_coverPage, separateSettings, out beginCoverSect);
                    if (rc != RC.Ok)
                        return rc;
                }
                // Created after the begin cover section, so the document follows its cover in
                // print order.
                string currentSect = CreateNewSection();
                jobIni.SetString(currentSect, "Path", fl[fli].dstFilePath);
                if (indexOfMainDocument == fli)
                {
                    jobIni.SetString(currentSect, "SrcFilepath", fs.filepath);
                    jobIni.SetString(currentSect, "SrcFilename", LongPath.GetFileName(fs.filepath));
                }
                else
                {
                    jobIni.SetString(currentSect, "SrcFilepath", thisFileSourcePath);
                    jobIni.SetString(currentSect, "SrcFilename", fl[fli].srcFileName);

                    // An attachment whose name matches any wildcard mask is replaced by a
                    // placeholder. Only the first matching mask is used.
                    if (!attachmentMask.IsNullOrEmpty())
                    {
                        foreach (var mask in attachmentMask)
                        {
                            if (FSExtensions.IsMatchFilenameWithWildCards(fl[fli].srcFileName, mask))
                            {
                                // With cover pages on, the cover created above serves as the
                                // placeholder. The file's own section is removed and its index
                                // reclaimed, and the entries below then edit the cover section.
                                // Reclaiming is correct only because currentSect was the last
                                // section created.
                                if (thisDocumentHasCoverPage) 
                                {
                                    // if the file is the placeholder - no cover page for this file
                                    jobIni.RemoveSection(currentSect);
                                    currentSect = beginCoverSect;
                                    UndoNewSection();
                                    thisDocumentHasCoverPage = false;
                                }
                                else
                                {
                                    // A value starting with '*' is taken as a file path. Otherwise
                                    // it is a name, and "X" resolves to
                                    // AttachmentPlaceholders\X.placeholder under the application
                                    // base directory.
                                    string templatePlaceholder = tpp.placeholderPath;
                                    if (!templatePlaceholder.IsNullOrEmpty())
                                    {
                                        if (templatePlaceholder.StartsWith("*"))
                                        {
                                            templatePlaceholder = templatePlaceholder.Substring(1);
                                        }
                                        else
                                        {
                                            templatePlaceholder = LongPath.Combine(AppContext.BaseDirectory, @"AttachmentPlaceholders\" + templatePlaceholder + ".placeholder");
                                        }
                                    }
                                    rc = CreatePlaceholderThatReplacesAttachment(thisFileSourcePath, templatePlaceholder, out var ph, out var errDetails);
                                    if (rc == RC.Ok)
                                    {
                                        jobIni.SetString(currentSect, "Path", ph);
                                        log.Warning("\"" + thisFileSourcePath.ShortenPathUsingMacros() + "\" attachment file will be replaced with placeholder");
                                    }
                                    else
                                    {
                                        log.Error("Create placeholder for file \"" + thisFileSourcePath.ShortenPathUsingMacros() + "\" failed: " + rc.GetDescription() + "\n" + errDetails + "\n" + "Placeholder file: \"" + templatePlaceholder + "\"");
                                        return rc;
                                    }
                                }
                                jobIni.SetString(currentSect, "SrcFilename", fl[fli].srcFileName); // must be the name of the attachment, not the name of the placeholder
                                // Removing the cover markers lets Print count the placeholder in
                                // page numbering. Copies come back only from separateSettings;
                                // otherwise the copy count below falls back to the printer
                                // default.
                                jobIni.RemoveEntry(currentSect, "ThisIsAdditionalPage");
                                jobIni.RemoveEntry(currentSect, "CoverPageType");
                                jobIni.RemoveEntry(currentSect, "Copies");
                                jobIni.SetBool(currentSect, "ThisIsPlaceholder", true); // placeholder should always be printed (to determine the last page of a non-empty document)
                                if (separateSettings != null && separateSettings.EntryExists("Query", "Copies"))
                                    jobIni.CopyEntryFrom(separateSettings, "Query", "Copies", currentSect, "Copies");
                                replacedByPlaceholder = true;
                                break;
                            }
                        }
                    }
                }
                // apply separate settings to all files
                if (!replacedByPlaceholder && separateSettings != null)
                {
                    var sepIni = separateSettings.Clone("Query");
                    sepIni.RemoveEntry("Query", "PageRange");
                    sepIni.RenameSection("Query", currentSect);
                    jobIni.Add(sepIni, currentSect, true);
                    int additionalWatermarksMode = separateSettings.GetInt("AdditionalWatermarks", "additionalWatermarksMode", 0);
                    if (additionalWatermarksMode != 0)
                    {
                        var wlist = separateSettings.EnumSections("AdditionalWatermarks.EditOper_");
                        // Stores two numbers: the mode and the count of watermark sections that
                        // were found.
                        jobIni.SetInts(currentSect, "additionalWatermarksMode", new[] { additionalWatermarksMode, wlist?.Count ?? 0});
                        if (wlist != null)
                        {
                            jobIni.SetString(currentSect, "additionalWatermarksPrefix", currentSect);
                            foreach (var wearr in wlist)
                            {
                                jobIni.Add(separateSettings.Clone(wearr), true);
                                // The section-name prefix ties each copied watermark section to
                                // this file, for example "F_3." followed by the original name.
                                jobIni.RenameSection(wearr, currentSect + "." + wearr);
                            } 
                        }
                    }
                    if (separateSettings.SectionExists("PagesCollage"))
                     {
                         jobIni.Add(separateSettings.Clone("PagesCollage"), true);
                         jobIni.RenameSection("PagesCollage", currentSect + ".PagesCollage");
                     }
                }
                // apply macros information to rasterize overlapping macros at add specific last page number
                if (!replacedByPlaceholder && macrosInfo != null)
                {
                    var macrosIni = macrosInfo.Clone();
                    macrosIni.RenameSection("MacrosInfo", currentSect);
                    jobIni.Add(macrosIni, true);
                    if (jobIni.GetBool("Settings", "M_ConsecutivePageNo") ||
                        jobIni.GetBool("Settings", "M_TotalPages"))
                    {
                        rc = tpp.GetPagesCount(fl[fli].dstFilePath, null, out var pgcnt, false);
                        if (rc != RC.Ok)
                        {
                            log.Error("Get pages count failed: " + rc.GetDescription());
                            return rc;
                        }
                        jobIni.SetInt(currentSect, "PagesCount", pgcnt, 0);
                    }
                }
                // Created after the document's section, so it prints after the document.
                if (tpp.PrintEndCoverPage)
                {
                    rc = CreateCoverPage(thisIsMainDocument ? CoverPageType.EndCover : CoverPageType.AttachmentEndCover, thisFileSourcePath, htmlTemplate_endCoverPage, separateSettings, out endCoverSect);
                    if (rc != RC.Ok)
                        return rc;
                }
                // let spooler copy document:
                int copyCount = tpp.ps.copiesAsInPrinter ? tpp.ps.CopiesFromDevmode :
                    jobIni.GetInt(currentSect, "Copies", tpp.ps.copies); // value from separateSettings should override
                if (tpp.ps.copiesAsInPrinter)
                    log.Info(string.Format(CultureInfo.InvariantCulture, "Set copies from DEVMODE: {0}", copyCount));
                // With page collation, the spooler makes the copies. The section keeps the full
                // count with Copy -1, and continue skips manual insertion for this file.
                switch (tpp.ps.collate)
                {
                    case CollationMode.ByPages:
                        jobIni.SetInt(currentSect, "Copies", copyCount);
                        jobIni.SetInt(currentSect, "OriginalCopies", copyCount);
                        jobIni.SetInt(currentSect, "Copy", -1);
                        continue;
                }

                // manually insert copies
                jobIni.SetInt(currentSect, "Copies", 1);
                jobIni.SetInt(currentSect, "OriginalCopies", copyCount);
                jobIni.SetInt(currentSect, "Copy", 1);

                if (copyCount > 1)
                {
                    var copyBeginCover = thisDocumentHasCoverPage;
                    var copyEndCover = tpp.PrintEndCoverPage;
                    if (tpp.ps.coverPageMode == CoverPageMode.OneCoverForAllCopies)
                    {
                        copyBeginCover = false;
                        copyEndCover = false;
                    }
                    for (int copy = 1; copy < copyCount; copy++)
                    {
                        // insert copy of begin cover page (if exists)
                        if (copyBeginCover)
                        {
                            var tmpini = jobIni.Clone(beginCoverSect);
                            var newsect = CreateNewSection();
                            tmpini.RenameSection(beginCoverSect, newsect);
                            jobIni.Add(tmpini, true);
                        }
                        // insert copy of main document
                        {
                            var tmpini = jobIni.Clone(currentSect);
                            // Set before the rename, while the clone still has the original
                            // section name.
                            tmpini.SetInt(currentSect, "Copy", copy + 1);
                            tmpini.RenameSection(currentSect, CreateNewSection());
                            jobIni.Add(tmpini, true);
                        }
                        // insert copy of end cover page (if exists)
                        if (copyEndCover)
                        {
                            var tmpini = jobIni.Clone(endCoverSect);
                            var newsect = CreateNewSection();
                            tmpini.RenameSection(endCoverSect, newsect);
                            jobIni.Add(tmpini, true);
                        }
                    }
                }
            }
            // Every failing step returns early, so reaching this line means all steps returned Ok.
            return rc;
        }

        /// <summary>
        /// Accepts three template forms. "*path" names a file; a .cover settings file is applied to
        /// a blank page, and any other file is converted as it is. Text starting with "[" (after a
        /// BOM) is read as cover settings. Anything else is HTML with macros, written to a
        /// temporary UTF-8 .html file. The result is converted to PDF and added as a section marked
        /// ThisIsAdditionalPage. coverPageSection stays null on failure.
        /// </summary>
        RC CreateCoverPage(CoverPageType coverPageType, string srcFilepath, string coverPageTemplate, IniFile separateSettings, out string coverPageSection)
        {
            coverPageSection = null;
            string coverfilepath = null;
            var deleteTempFile = false;

            void WriteBlankPDF() // local function, modifies coverfilepath and deleteTempFile
            {
                // The page size is additionalPaperSize, or the region's default when that is
                // Unknown or Default. A4 uses the stored blank PDF; other sizes are generated from
                // their inch dimensions.
                coverfilepath = LongPath.Combine(tpp.TempFolderPath, Printer.MakeCoverFilename(LongPath.GetFileNameWithoutExtension(srcFilepath), coverPageType, "pdf"));
                var ppPDF = tpp.ps.additionalPaperSize;
                if (ppPDF.format == Paper.Format.Unknown || ppPDF.format == Paper.Format.Default)
                {
                    // do not write default paper for enabled placeholders, it causes paper colision with main document
                    ppPDF = Paper.GetDefaultPaperForRegion().Clone();
                }
                if (ppPDF.format != Paper.Format.A4)
                    LongFile.WriteAllBytes(coverfilepath, Const.GetBlankPDF(ppPDF.inchX, ppPDF.inchY));
                else
                    LongFile.WriteAllBytes(coverfilepath, Const.BlankA4_PDF);
                deleteTempFile = true;
            }

            RC rc = RC.UndefinedError;
            try
            {
                var queryIni = new IniFile();
                var mrs = new MacrosWrapper { srcFilepath = srcFilepath };
                if (separateSettings != null)
                {
                    mrs.customText = separateSettings.GetString("Query", "CustomText", "");
                    mrs.customTexts = IniFileHelper.CustomTextsFromIni(separateSettings, "Query");
                    // Copies defaults to 1 when separate settings lack the entry.
                    mrs.copies = separateSettings.GetInt("Query", "Copies", 1);
                }

                if (coverPageTemplate.StartsWith("*"))
                {
                    coverfilepath = coverPageTemplate.TrimStart('*');
                    if (FSExtensions.GetExtLower(coverfilepath) == "cover")
                    {
                        var coversettings = IniFile.FromFile(coverfilepath);
                        if (coversettings == null)
                            return FSExtensions.FileExists(coverfilepath) ? RC.UnknownFileFormat : RC.FileNotFound;
                        if (!coversettings.GetBool("General", "CoverPage"))
                            return RC.UnknownFileFormat;

                        var listEnabled = coversettings.EnumSections("EditOper_");
                        // Only AddTextWatermark sections get their Template text macro-expanded
                        // for this source file.
                        if (listEnabled != null)
                            foreach (var item in listEnabled.Where(x => x.EndsWith(nameof(ProcId.AddTextWatermark))))
                                coversettings.SetString(item, "Template", mrs.Expand(coversettings.GetString(item, "Template", "")));                            

                        WriteBlankPDF();
                        queryIni.Add(coversettings);
                    }
                }
                else if (coverPageTemplate.TrimStart('\uFEFF').StartsWith("[", StringComparison.Ordinal))
                {
                    // finally it is not a template-string, it should be cover-settings (ini file content)
                    var coversettings = IniFile.FromString(coverPageTemplate);
                    if (coversettings == null)
                        return RC.UnknownFileFormat;
                    if (!coversettings.GetBool("General", "CoverPage"))
                        return RC.UnknownFileFormat;

                    var listEnabled = coversettings.EnumSections("EditOper_");
                    if (listEnabled != null)
                        foreach (var item in listEnabled.Where(x => x.EndsWith(nameof(ProcId.AddTextWatermark))))
                            coversettings.SetString(item, "Template", mrs.Expand(coversettings.GetString(item, "Template", "")));

                    WriteBlankPDF();
                    queryIni.Add(coversettings);
                }
                else
                {
                    coverfilepath = LongPath.Combine(tpp.TempFolderPath, Printer.MakeCoverFilename(LongPath.GetFileNameWithoutExtension(srcFilepath), coverPageType, "html"));

                    string expanded = mrs.Expand(coverPageTemplate);
                    LongFile.WriteAllText(coverfilepath, expanded, Encoding.UTF8); // always temporarily create the file in UTF8 encoding
                    deleteTempFile = true;
                }

                {
                    // add pdf_savesettings for the cover page always
                    var ps = new Pdf_SaveSettings
                    {
                        PageCreationWidth = tpp.ps.additionalPaperSize.inchX,
                        PageCreationHeight = tpp.ps.additionalPaperSize.inchY
                    };
                    // The page size here comes from additionalPaperSize directly, without the
                    // regional fallback used in WriteBlankPDF.
                    ps.Set(queryIni, ps.SectionName);
                }
                // Always the full range, independent of the main document's PageRange.
                queryIni.SetString("Query", "PageRange", "all");

                var saveEditOpers = tpp.EditOperSettings;
                // Clears the printer's own edit operations, so the cover gets only its own
                // settings. They are restored after the call.
                tpp.EditOperSettings = null;
                // run Cnv2PDF operation
                rc = tpp.ConvertFile(new FileSource(coverfilepath), processingFolder, FileType.Pdf, out var retini, queryIni);
                tpp.EditOperSettings = saveEditOpers;

                if (rc != RC.Ok)
                    return rc;
                coverPageSection = CreateNewSection();
                // The Result entry F_0 holds the path of the converted cover PDF.
                jobIni.SetString(coverPageSection, "Path", retini.GetString("Result", "F_0"));
                jobIni.SetString(coverPageSection, "SrcFilename", LongPath.GetFileName(coverfilepath));
                jobIni.SetInt(coverPageSection, "Copies", 1);
                jobIni.SetBool(coverPageSection, "ThisIsAdditionalPage", true);
                jobIni.SetInt(coverPageSection, "CoverPageType", (int)coverPageType);
                if (coverPageType == CoverPageType.Placeholder)
                    jobIni.SetInt(coverPageSection, "SourceTrayID", (int)tpp.ps.paperSourceForPlaceholders);
            }
            catch (Exception exc)
            {
                log.Error(exc.ToString());
                rc = RC.FileConvertingFailed;
            }
            finally
            {
                // Only files written here are deleted. A "*" path to a file that is not .cover is
                // left untouched.
                if (deleteTempFile)
                    FSExtensions.DeleteFile(coverfilepath);
            }
            return rc;
        }

        /// <summary>
        /// Loads a placeholder settings file, which needs General.CoverPage or General.Placeholder
        /// set. It expands macros in its text watermarks for the attachment path, and applies its
        /// edit operations to a blank A4 PDF named after the attachment. The first converted file
        /// becomes the placeholder. errorDetails is filled only for load and format errors.
        /// </summary>
        private RC CreatePlaceholderThatReplacesAttachment(string attachmentFilepath, string placeholderTemplateFilepath, out string placeholderPdfFilepath, out string errorDetails)
        {
            placeholderPdfFilepath = null;
            errorDetails = null;
            string tempPlaceholderFilePath = null;
            RC rc = RC.UndefinedError;
            try
            {
                var placeholder = IniFile.FromFile(placeholderTemplateFilepath);
                if (placeholder == null)
                {
                    if (!FSExtensions.FileExists(placeholderTemplateFilepath))
                    {
                        errorDetails += "Placeholder file not found";
                        return RC.FileNotFound;
                    }
                    errorDetails += "Placeholder file is not in the correct format";
                    return RC.UnknownFileFormat;
                }
                if (!placeholder.GetBool("General", "CoverPage", false) &&
                    !placeholder.GetBool("General", "Placeholder", false)) // now used "CoverPage", could be used "Placeholder"
                {
                    errorDetails += "Placeholder file is not in the correct format";
                    return RC.UnknownFileFormat;
                }
                var mrs = new MacrosWrapper { srcFilepath = attachmentFilepath };
                // replace macros information in watermarks
                EditOperationsHelper.EnumAllEditOperations(placeholder, (pid, sect, idx, baseWmrk) =>
                {
                    if (pid == ProcId.AddTextWatermark)
                    {
                        placeholder.SetBool(sect, "ForPrinting", false); // replace standard macros
                        placeholder.SetString(sect, "Template", mrs.Expand(placeholder.GetString(sect, "Template", "")));
                        // Note. consecutive page number macros is not supported.
                    }
                    return true;
                });

                var queryIni = new IniFile();
                queryIni.Add(placeholder);

                tempPlaceholderFilePath = LongPath.Combine(tpp.TempFolderPath, LongPath.GetFileNameWithoutExtension(attachmentFilepath) + ".pdf");
                // Made unique, so attachments sharing a base name do not overwrite each other's
                // blank page.
                tempPlaceholderFilePath = tempPlaceholderFilePath.MakeFilenameUnique();

                LongFile.WriteAllBytes(tempPlaceholderFilePath, Const.BlankA4_PDF);

                log.Info("Placeholder-Cnv2PDF \"" + attachmentFilepath.ShortenPathUsingMacros() + "\", out folder: \"" + processingFolder.ShortenPathUsingMacros() + "\"");

                {
                    // add pdf_savesettings for the cover page always
                    var ps = new Pdf_SaveSettings
                    {
                        PageCreationWidth = tpp.ps.additionalPaperSize.inchX,
                        PageCreationHeight = tpp.ps.additionalPaperSize.inchY
                    };
                    ps.Set(queryIni, ps.SectionName);
                }
                queryIni.SetString("Query", "PageRange", "all");

                var saveEditOpers = tpp.EditOperSettings;
                tpp.EditOperSettings = null;
                // run Cnv2PDF operation
                rc = tpp.ConvertFile(new FileSource(tempPlaceholderFilePath), processingFolder, FileType.Pdf, out var retini, queryIni);
                tpp.EditOperSettings = saveEditOpers;

                if (rc == RC.Ok)
                {
                    var fl = IniFileHelper.GetConvertedFileList(retini, "Result");
                    if (fl.IsNullOrEmpty())
                        rc = RC.FileListIsEmpty;
                    else
                        placeholderPdfFilepath = fl[0].dstFilePath;
                }
            }
            catch (Exception exc)
            {
                log.Error(exc.ToString());
                rc = RC.FileConvertingFailed;
            }
            finally
            {
                // The temporary blank page is removed on success and on failure; only the
                // converted result is kept.
                FSExtensions.DeleteFile(tempPlaceholderFilePath);
            }
            return rc;
        }

        /// <summary>
        /// Post-increment: with fidx 4 it returns "F_4" and fidx becomes 5.
        /// </summary>
        string CreateNewSection()
        {
            return string.Format(CultureInfo.InvariantCulture, "F_{0}", fidx++);
        }
        /// <summary>
        /// Valid only right after removing the most recently created section; otherwise a gap would
        /// appear in the F_n sequence.
        /// </summary>
        void UndoNewSection()
        {
            fidx--;
        }

        /// <summary>
        /// Page numbering skips additional pages, and a section without PagesCount counts as one
        /// page. For example, with F_0 as a cover, F_1 with 5 pages and F_2 with 3: totalPages is
        /// 8, F_1 starts at 1 and F_2 starts at 6. totalPages stays -1 when only consecutive
        /// numbers are requested.
        /// </summary>
        public RC Print(List<StatisticPrnItem> printedFiles, List<StatisticPrnItem> failedFiles, ref bool startPrintSession)
        {
            if (jobIni.GetBool("Settings", "M_ConsecutivePageNo") ||
                        jobIni.GetBool("Settings", "M_TotalPages"))
            {
                // generate new settings for consecutive page number
                int totalPages = -1;//unknown
                if (jobIni.GetBool("Settings", "M_TotalPages"))
                {
                    totalPages = 0;
                    for (int n = 0; n < fidx; n++)
                    {
                        var sect = string.Format(CultureInfo.InvariantCulture, "F_{0}", n);
                        if (!jobIni.GetBool(sect, "ThisIsAdditionalPage", false))
                            totalPages += jobIni.GetInt(sect, "PagesCount", 1);
                    }
                }
                int startNumber = 1;
                for (int n = 0; n < fidx; n++)
                {
                    var sect = string.Format(CultureInfo.InvariantCulture, "F_{0}", n);
                    if (!jobIni.GetBool(sect, "ThisIsAdditionalPage", false)) //page numbering should not incement for additional pages
                    {
                        var pns = Tp_PrintPageNumbering.FromIni(jobIni, sect);
                        pns.startNumber = startNumber;
                        pns.totalPages = totalPages;
                        pns.Set(jobIni, sect, "");
                        startNumber += jobIni.GetInt(sect, "PagesCount", 1);
                    }
                }
            }
            jobIni.SetInt("Query", "FileListItems", fidx);
            jobIni.SetInt("Query", "Copies", 1);// manually inserted copies require SetNumber in each section
            // Only the first job of a session requests a new print session; clearing the ref flag
            // stops later jobs from doing so.
            if (startPrintSession)
            {
                jobIni.SetBool("Query", "StartPrintSession", true);
                startPrintSession = false;
            }
            // cnt holds the original count, so only the original sections are cloned. For example,
            // with 2 sections and printListTimes 3, the clones are F_2 and F_3 with SetNo 2 and
            // F_4 and F_5 with SetNo 3. The originals get SetNumber but no SetNo.
            if (fullNumberOfFilesInList)
            {
                int cnt = fidx;
                for (int repeat = 1; repeat < tpp.ps.printListTimes; repeat++)
                {
                    for (int n = 0; n < cnt; n++)
                    {
                        var sect = string.Format(CultureInfo.InvariantCulture, "F_{0}", n);
                        var sect_new = CreateNewSection();
                        var new_ini = jobIni.Clone(sect);
                        new_ini.RenameSection(sect, sect_new);
                        new_ini.SetInt(sect_new, "SetNo", repeat + 1);
                        new_ini.SetInt(sect_new, "SetNumber", tpp.ps.printListTimes);
                        jobIni.SetInt(sect, "SetNumber", tpp.ps.printListTimes);
                        jobIni.Add(new_ini, sect_new, true);
                    }
                }
                jobIni.SetInt("Query", "FileListItems", fidx);
                // Set to 1 because the repetition is now written out explicitly in the list.
                jobIni.SetInt("Query", "PrintListTimes", 1);
            }

            var saveEditOpers = tpp.EditOperSettings;
            // Only enabled edit operations reach printing; the full settings are restored
            // afterwards.
            tpp.EditOperSettings = EditOperationsHelper.CloneEnabledOnlyEditOpers(saveEditOpers, "EditOper_");
            var rc = tpp.PrintFileList(jobIni, printedFiles, failedFiles);
            tpp.EditOperSettings = saveEditOpers;

            return rc;
        }
        /// <summary>
        /// Collage variant: it sets only the item count, the copies and the session flag, with no
        /// page numbering or list repetition.
        /// </summary>
        public RC PrintFileListAsCollage(List<StatisticPrnItem> printedFiles, List<StatisticPrnItem> failedFiles, ref bool startPrintSession)
        {
            jobIni.SetInt("Query", "FileListItems", fidx);
            jobIni.SetInt("Query", "Copies", 1);// manually inserted copies require SetNumber in each section
            if (startPrintSession)
            {
                jobIni.SetBool("Query", "StartPrintSession", true);
                startPrintSession = false;
            }

            var rc = tpp.PrintFileListAsCollage(jobIni, printedFiles, failedFiles);
            return rc;
        }
    }
}
