/*
 * Prints one job described by an IniFile request: the main document, optional cover and end pages,
 * attachments before or after it, and placeholder pages for failed files, then replaces the
 * request with a Result section listing every printed file. PrintFile loads the request into
 * fields and keeps a snapshot in originalIni, which PrintCoverPage, TryPrintAttachments, Tp_Print
 * and print_content read later, so PrintFile must run before them. Each printed item goes through
 * PrintFile1, which builds an ordered helper chain with GetHelperListForFormat and tries the
 * helpers in turn, converting to PDF or TIFF first when needed. GetPrintFormats and
 * GetResolvedPrintSettingsForFile answer capability queries from the same helper map.
 */
using static FCTaskProc.ITaskProc;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using Utils;
using static TaskLauncher.TaskProcessor.Communicator.Tp_Data_Extensions;

namespace TaskLauncher
{
    internal partial class PrintWrapper
    {
        /// <summary>
        /// Core singleton and its log, both taken once in the constructor; engine calls (tpImpl),
        /// file typing, the temp folder, console output and UI refresh all go through tlc.
        /// </summary>
        TLCore tlc;
        TPLog log;

        /// <summary>
        /// Lives as long as the object; PrintFile points it at the requested printer, and
        /// GetPrintHelpersForFormat compares its current Duplex and default paper source RawKind
        /// with the requested values to decide whether a helper needs the matching feature.
        /// </summary>
        readonly PrinterSettings printerSettings = new PrinterSettings();

        /// <summary>
        /// Snapshot of the request taken by PrintFile before it edits its working copy; cover
        /// pages, placeholders, macros, the session flag and copy splitting read their settings
        /// from here, so they see the caller's values and not per-attachment or per-copy edits.
        /// </summary>
        Utils.IniFile originalIni;
        /// <summary>
        /// Copies and cover mode as resolved by PrintFile; copies keeps the job total even while
        /// the working INI holds 1 for per-copy covers, and it feeds the copies macro.
        /// </summary>
        int copies;
        CoverPageMode cpm;
        /// <summary>
        /// Cover flags and their templates; a template is loaded only when its flag is set and
        /// stays null otherwise. A template that starts with '*' names a file instead of holding
        /// the content (see PrintCoverPage).
        /// </summary>
        bool printCoverPage;
        bool printEndCoverPage;
        bool printCoverPageBeforeAttachments;
        bool printPlaceholderInsteadOfFailedFile;
        string coverPageTemplate;
        string endCoverPageTemplate;
        string attachmentsCoverPagePageTemplate;
        /// <summary>
        /// Map from file type to the helpers that can print it. FormatsAndHelpers fills it on first
        /// use and later calls reuse it.
        /// </summary>
        Dictionary<FileType, List<HelperId>> formatsAndHelpers;

        internal PrintWrapper()
        {
            tlc = TLCore.Instance;
            log = tlc.log;
        }

        /// <summary>Print helpers able to print each file type (asked from the engine once)</summary>
        internal Dictionary<FileType, List<HelperId>> FormatsAndHelpers
        {
            // Queries the engine once per instance for each HelperId except Unknown, asking about
            // procPrintFile with installed apps checked, and skips helpers that fail or report no
            // source list. Each listed source type collects its helpers in enum order: two helpers
            // that both list Pdf end up as [first, second] under Pdf. An empty map is also kept,
            // so the engine is not asked again.
            get
            {
                if (formatsAndHelpers == null)
                {
                    formatsAndHelpers = new Dictionary<FileType, List<HelperId>>();
                    foreach (HelperId hid in Enum.GetValues(typeof(HelperId)))
                    {
                        var hi = new CHelperInfo { procedureID = EProcID.procPrintFile, checkInstalledApps = true };
                        if (hid == HelperId.Unknown || tlc.tpImpl.GetHelperInfo((EHelperID)hid, ref hi) != RC.Ok || hi.srcFilesList == null)
                            continue;
                        foreach (var ft in hi.srcFilesList)
                        {
                            if (!formatsAndHelpers.TryGetValue((FileType)ft, out var helpers))
                                formatsAndHelpers[(FileType)ft] = helpers = new List<HelperId>();
                            helpers.Add(hid);
                        }
                    }
                }
                return formatsAndHelpers;
            }
        }
        /// <summary>
        /// Null means the value has not yet been read for the current PrintFile call.
        /// </summary>
        bool? startNewPrintSession;
        //reset after each call
        bool GetStartNewPrintSession()
        {
            // The first call after PrintFile resets the field returns StartPrintSession from the
            // snapshot. The field is then forced to false, so each later PrintFile1 call in the
            // same job reuses the session. Example: StartPrintSession=true gives true, then false,
            // false.
            bool ret = startNewPrintSession ??= originalIni.GetBool("Query", "StartPrintSession");
            //always use one TP session
            startNewPrintSession = false;
            return ret;
        }

        /// <summary>
        /// Main entry point: reads the request, prints in the configured order and, on success,
        /// clears the request and writes a Result section, serialized into result. The passed ini
        /// is changed along the way, so callers can't reuse it as the request. The first failing
        /// step returns its code at once and leaves result untouched.
        /// </summary>
        internal RC PrintFile(IniFile ini, ref string result, ref string errorDetails)
        {
            // Resetting here means only the first engine print call of this job can ask for a new
            // print session.
            startNewPrintSession = null;//init

            // With print-to-file enabled, the output folder must exist or be creatable before
            // anything prints; otherwise the call returns CantCreateOutputFolder with nothing
            // printed.
            var ptp = global::TaskProcessor.Communicator.Tp_PrintToFile.FromIni(ini);
            if(ptp.enabled && !ptp.folder.FolderExists() && !ptp.folder.CreateFolder_Logged(log))
                return RC.CantCreateOutputFolder;

            // PrinterName is assigned only when it differs, so printerSettings stays as is between
            // jobs to the same printer; its Duplex and paper source are read later when helpers
            // are filtered.
            string sPrinterName = ini.GetString("Query", "PrinterName");
            if (printerSettings.PrinterName != sPrinterName)
                printerSettings.PrinterName = sPrinterName;

            printCoverPage = ini.GetBool("Query", "PrintCoverPage");
            // A missing blob leaves the template null, which PrintCoverPage treats as "no cover".
            coverPageTemplate = printCoverPage ? ini.GetBlobRef("Query", "CoverPageTemplate")?.ToUnicodeString() : null;

            printEndCoverPage = ini.GetBool("Query", "PrintEndCoverPage");
            endCoverPageTemplate = printEndCoverPage ? ini.GetBlobRef("Query", "EndCoverPageTemplate")?.ToUnicodeString() : null;

            printCoverPageBeforeAttachments = ini.GetBool("Query", "PrintCoverPageBeforeAttachments");
            attachmentsCoverPagePageTemplate = printCoverPageBeforeAttachments ? ini.GetBlobRef("Query", "AttachmentsCoverPagePageTemplate")?.ToUnicodeString() : null;

            printPlaceholderInsteadOfFailedFile = ini.GetBool("Query", "PrintPlaceholderInsteadOfFailedFile");

            // Defaults to 1 when the key is absent; TryPrintAttachments reads the same key again
            // from the working ini.
            PrintAttachments printAttachments = (PrintAttachments)ini.GetInt("Query", "PrintAttachments", 1);

            string initialSrcFilepath = ini.GetString("Query", "Filepath");
            FileType srcFileType = default;
            // Path shown by macros and placeholders; falls back to the actual file when
            // OriginalFilepath is absent.
            string originalFilepath = ini.GetString("Query", "OriginalFilepath", null) ?? initialSrcFilepath;

            // Service-pages-only mode. When it is limited to selected formats, it is switched off
            // for a file whose detected type is not selected, and that file prints normally. If
            // type detection fails, the mode stays on.
            var ppo = global::TaskProcessor.Communicator.Tp_PrintServicePagesOnly.FromIni(ini, "Query");
            if (ppo.enabled && !ppo.allFormats && !ppo.selectedFormats.IsNullOrEmpty())
            {
                if(tlc.fileInfo.GetFileType(initialSrcFilepath, out srcFileType, false) == RC.Ok && !ppo.selectedFormats.Contains(srcFileType))
                    ppo.enabled = false;
            }
            CoverPageType servcpt = CoverPageType.ServicePage;
            // In this mode only the cover page is produced. Attachments are ignored, and the cover
            // is forced on with its template re-read even if PrintCoverPage was false. The content
            // calls below are skipped because they test ppo.enabled, and the special cover type
            // makes PrintCoverPage use the template without checking the flag.
            if (ppo.enabled)
            {
                printAttachments = PrintAttachments.Ignore;

                printCoverPage = true;
                coverPageTemplate = ini.GetBlobRef("Query", "CoverPageTemplate")?.ToUnicodeString();

                servcpt = CoverPageType.ServicePage_PrintServicePagesOnly;
            }
            // Per-copy covers fall back to one cover for all copies in three cases: a single copy,
            // neither cover enabled, or both templates empty. Since && binds tighter than ||,
            // copies=3 with PrintCoverPage on and a template keeps CoverForEachCopy, while
            // copies=1 always falls back.
            copies = ini.GetInt("Query", "Copies", 1);
            cpm = (CoverPageMode)ini.GetInt("Query", "CoverPageMode", 0);
            if (cpm == CoverPageMode.CoverForEachCopy)
                if (copies == 1 || (!printCoverPage && !printEndCoverPage || StringExtensions.IsNullOrEmpty(coverPageTemplate) && StringExtensions.IsNullOrEmpty(endCoverPageTemplate)))
                    cpm = CoverPageMode.OneCoverForAllCopies;

            // Snapshot taken before OriginalFilepath is removed; print_content copies that entry
            // back only around the main document's print.
            originalIni = ini.Clone();

            ini.RemoveEntry("Query", "OriginalFilepath");

            //result stats
            List<Tuple<string, FileType, int>> stat = new List<Tuple<string, FileType, int>>();

            // -1 means attachments were not counted yet; TryPrintAttachments sets it to 0 or more.
            int attCount = -1;
            RC prrc = RC.UndefinedError;

            // TryPrintAttachments overwrites Filepath, Copies and tray entries in the ini it
            // receives, so the working copy is rebuilt from the snapshot before the main document
            // prints.
            if (printAttachments == PrintAttachments.BeforeMainDocument || printAttachments == PrintAttachments.PrintOnlyAttachments)
            {
                prrc = TryPrintAttachments(ini, stat, ref errorDetails, out attCount);
                if (prrc != RC.Ok)
                    return prrc;

                ini = originalIni.Clone();
            }

            // In attachments-only mode the main document never prints. Zero attachments, including
            // the case where the file type can't hold any, ends with NoErr_NothingToDo instead of
            // Ok.
            if (printAttachments == PrintAttachments.PrintOnlyAttachments)
            {
                if (attCount == 0)
                {
                    log.Warning("With the \"Print only attachments\" setting set, no attachments are found and there is nothing to print");
                    return RC.NoErr_NothingToDo;
                }
                return prrc;
            }

            if (printCoverPage || printEndCoverPage)
            {
                // Per-copy covers: the working Copies is forced to 1 and the cover, content,
                // end-cover sequence repeats copies times. Example: copies=3 prints cover,
                // document, end cover three times as single-copy jobs instead of one three-copy
                // job.
                if (cpm == CoverPageMode.CoverForEachCopy)
                {
                    //substitute for cover
                    ini.SetInt("Query", "Copies", 1 /*copies*/);
                    for (int i = 0; i < copies; i++)
                    {
                        if (printCoverPage)
                        {
                            prrc = PrintCoverPage(initialSrcFilepath, originalFilepath, servcpt, stat, ref errorDetails);
                            if (prrc != RC.Ok)
                                return prrc;
                        }

                        // Skipped in service-pages-only mode, where the cover alone stands in for
                        // the document.
                        if (!ppo.enabled)
                        {
                            prrc = print_content(ini, stat, ref errorDetails, originalFilepath);
                            if (prrc != RC.Ok)
                                return prrc;
                        }

                        if (printEndCoverPage)
                        {
                            prrc = PrintCoverPage(initialSrcFilepath, originalFilepath, CoverPageType.EndCoverPage, stat, ref errorDetails);
                            if (prrc != RC.Ok)
                                return prrc;
                        }
                    }
                    //restore copies
                    ini.SetInt("Query", "Copies", copies);
                }
                else
                {
                    //print cover once
                    if (printCoverPage)
                    {
                        prrc = PrintCoverPage(initialSrcFilepath, originalFilepath, servcpt, stat, ref errorDetails);
                        if (prrc != RC.Ok)
                            return prrc;
                    }

                    if (!ppo.enabled)
                    {
                        // Here the content goes out with the full Copies count, which Tp_Print may
                        // split into several jobs when MaxCopiesPerJob is set.
                        prrc = print_content(ini, stat, ref errorDetails, originalFilepath);
                        if (prrc != RC.Ok)
                            return prrc;
                    }

                    if (printEndCoverPage)
                    {
                        prrc = PrintCoverPage(initialSrcFilepath, originalFilepath, CoverPageType.EndCoverPage, stat, ref errorDetails);
                        if (prrc != RC.Ok)
                            return prrc;
                    }
                }
            }
            else
            {
                // No covers: only the content prints, and not even that in service-pages-only
                // mode.
                if (!ppo.enabled)
                {
                    prrc = print_content(ini, stat, ref errorDetails, originalFilepath);
                    if (prrc != RC.Ok)
                        return prrc;
                }
            }

            // Attachments after the document. They are counted here only for types that can hold
            // attachments. A counting exception returns ExtractEmbeddedFileListError after the
            // main document has already printed.
            if (printAttachments == PrintAttachments.AfterMainDocument)
            {
                if (attCount == -1)
                {
                    try
                    {
                        if (FilesInfo.CanHasAttachments(initialSrcFilepath))
                            attCount = tlc.Fiwr.GetAttachmentsCount(initialSrcFilepath, ini);
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.ToString());
                        return RC.ExtractEmbeddedFileListError;
                    }
                }

                if (attCount > 0)
                {
                    // The all-attachments cover is requested from the working ini's flag.
                    // PrintCoverPage still needs printCoverPageBeforeAttachments and its template,
                    // so it prints nothing when either is missing.
                    if (ini.GetBool("Query", "PrintCoverPageBeforeAttachments"))
                    {
                        prrc = PrintCoverPage(initialSrcFilepath, originalFilepath, CoverPageType.AllAttachmentsCover, stat, ref errorDetails);
                        if (prrc != RC.Ok)
                            return prrc;
                    }

                    // Counts and extracts again; attCount is overwritten with that result.
                    prrc = TryPrintAttachments(ini, stat, ref errorDetails, out attCount);
                    if (prrc != RC.Ok)
                        return prrc;
                }
            }

            // The request is replaced by the result. Retcode holds the last step's code,
            // PrintedFiles the number of stat entries, and each entry goes under F_0, F_1 and so
            // on.
            ini.Clear();
            ini.SetInt("Result", "Retcode", (int)prrc);
            ini.SetInt("Result", "PrintedFiles", stat.Count);
            int i_ = 0;
            foreach (var t in stat)
            {
                string key = $"F_{i_++}";
                // The main file keeps its own path. Any other printed file (temp cover, extracted
                // attachment, converted output) is reported as its file name placed in the source
                // file's folder: source C:\in\a.msg with printed temp\b.pdf gives C:\in\b.pdf.
                if (initialSrcFilepath == t.Item1)
                    ini.SetString(key, "Path", t.Item1);
                else
                    ini.SetString(key, "Path", LongPath.Combine(LongPath.GetDirectoryName(initialSrcFilepath), LongPath.GetFileName(t.Item1)));
                ini.SetInt(key, "Type", (int)t.Item2);
                ini.SetInt(key, "Pages", t.Item3);
            }

            // Reaching this point means every step returned Ok, so Ok is returned along with the
            // serialized result.
            result = ini.ToString();
            return RC.Ok;
        }

        /// <summary>
        /// Prints one cover, end or attachments cover page for filepath, or nothing when its flag
        /// or template is missing. A template starting with '*' names a file: a .cover file is an
        /// INI cover, a file of a known non-INI type prints as is, and any other file's text
        /// becomes the template. Text starting with '[' is an INI cover. Anything else is expanded
        /// as HTML with macros into a temp file and printed as a one-page added page.
        /// </summary>
        RC PrintCoverPage(string filepath, string originalFilepath, CoverPageType coverPageType, List<Tuple<string, FileType, int>> stat, ref string errorDetails)
        {
            string body;
            switch (coverPageType)
            {
                // Normal and attachment covers need both the flag and a non-empty template.
                case CoverPageType.ServicePage:
                case CoverPageType.AttachmentPage:
                    if (!printCoverPage || coverPageTemplate.IsNullOrEmpty())
                        return RC.Ok;
                    body = coverPageTemplate;
                    break;
                // Service-pages-only covers skip the flag check because PrintFile forces the cover
                // on in that mode.
                case CoverPageType.ServicePage_PrintServicePagesOnly:
                    body = coverPageTemplate;
                    break;
                case CoverPageType.EndCoverPage:
                case CoverPageType.AttachmentEndPage:
                    if (!printEndCoverPage || endCoverPageTemplate.IsNullOrEmpty())
                        return RC.Ok;
                    body = endCoverPageTemplate;
                    break;
                case CoverPageType.AllAttachmentsCover:
                    if (!printCoverPageBeforeAttachments || attachmentsCoverPagePageTemplate.IsNullOrEmpty())
                        return RC.Ok;
                    body = attachmentsCoverPagePageTemplate;
                    break;
                // Types with no template here, such as FailedFilePlaceholder, are rejected as
                // InternalError.
                default:
                    return RC.InternalError;
            }

            // Macro values come from the snapshot, so covers show the request's custom texts,
            // copies and list position; the path shown prefers originalFilepath.
            var mrs = new MacrosWrapper
            {
                srcFilepath = originalFilepath ?? filepath,
                customText = originalIni.GetString("Query", "CustomText"),
                customTexts = global::TaskProcessor.Communicator.IniFileHelper.CustomTextsFromIni(originalIni, "Query"),
                copies = copies,
                listItemNo = originalIni.GetInt("MacrosInfo", "ListItemNo", -1),
                listItems = originalIni.GetInt("MacrosInfo", "ListItems", -1),
                printPageNumbering = global::TaskProcessor.Communicator.Tp_PrintPageNumbering.FromIni(originalIni, "MacrosInfo")
            };

            // Returned only when an exception is caught, since every successful path returns from
            // inside the try.
            RC rc = RC.ExtractEmbeddedFileListError;
            // Shared with the local functions, which set it to the temp file they create; finally
            // deletes it whichever path ran.
            string tmpFile = default;
            
            try
            {
                string coverfilepath = null;
                // A leading '*' (repeated ones are trimmed too) turns the template into a path,
                // and the lower-cased extension decides how the file is used.
                if (body.StartsWith("*"))
                {
                    coverfilepath = body.TrimStart('*');
                    string ext = coverfilepath.GetExtLower();
                    if (ext == "cover")
                    {
                        return HandleIniBasedCoverFile(coverfilepath, ref errorDetails, null);
                    }
                    else
                    {
                        FileType ft = default;
                        // Any type the file info service recognizes by extension, except Ini,
                        // prints directly as an attached page. Unrecognized extensions and .ini
                        // fall through and the file is read as template text.
                        if (tlc.fileInfo.GetFileType(ext, out ft) == RC.Ok && ft != FileType.Ini)
                        {
                            //print attachment
                            return HandleRegularAttachedFile(coverfilepath, ref errorDetails);
                        }
                        else
                        {
                            body = LongFile.ReadAllText(coverfilepath);
                        }
                    }
                }

                // A leading byte order mark character is ignored before testing for '[', so INI
                // text saved with a BOM still counts as an INI cover. coverfilepath is null when
                // the template came inline, and HandleIniBasedCoverFile then parses iniBody
                // instead of loading a file.
                if (body.TrimStart('\uFEFF').StartsWith("[", StringComparison.Ordinal))//ini file
                    return HandleIniBasedCoverFile(coverfilepath, ref errorDetails, body);

                // HTML cover: macros are expanded and the result is written as UTF-8 to an .html
                // file in the temp folder, named after the source file and cover type.
                string mbody = mrs.Expand(body);

                coverfilepath = LongPath.Combine(tlc.tempFolderPath, global::TaskProcessor.Communicator.Printer.MakeCoverFilename(Utils.LongPath.GetFileNameWithoutExtension(filepath), coverPageType, "html"));
                LongFile.WriteAllText(coverfilepath, mbody, Encoding.UTF8);
                tmpFile = coverfilepath;

                //copy settings that are importent for printing
                IniFile nope = new IniFile();
                nope.SetString("Query", "Filepath", coverfilepath);
                nope.SetBool("Query", "ThisIsAdditionalPage", true);
                nope.SetString("Query", "PageRange", "1");
                nope.CopyEntryFrom(originalIni, "Query", "PrinterName");
                nope.CopyEntryFrom(originalIni, "Query", "PrinterRawDevmode");
                SetCoverTrayByCoverType(coverPageType, nope);
                nope.CopyEntryFrom(originalIni, "Query", "AdditionalPaperSize");
                return PrintFile1(nope, stat, ref errorDetails);
            }
            catch (Exception ex)
            {
                errorDetails += $"{ex.ToString()}\n";
            }
            finally
            {
                tmpFile.DeleteFile();
            }
            return rc;

            // Builds an INI-based cover. The INI comes either from a file, which must set
            // CoverPage or Placeholder in General, or from inline text, which is not checked. A
            // blank one-page PDF of the requested paper is written to temp, and the cover INI
            // itself becomes the print request, so its edit-operation sections draw the cover onto
            // that blank page.
            RC HandleIniBasedCoverFile(string coverPath, ref string errorDetails1, string iniBody)
            {
                IniFile cover = null;
                if (iniBody == null)
                {
                    cover = IniFile.FromFile(coverPath);
                    // A null parse result is reported as FileNotFound when the file is missing,
                    // otherwise as BadOrMissingSettingsFile.
                    if (cover == null)
                    {
                        if (!FSExtensions.FileExists(coverPath))
                        {
                            errorDetails1 += "Cover page file not found";
                            return RC.FileNotFound;
                        }
                        errorDetails1 += "The cover page file is not in the correct format";
                        return RC.BadOrMissingSettingsFile;
                    }
                    if (!cover.GetBool("General", "CoverPage") && !cover.GetBool("General", "Placeholder"))
                    {
                        errorDetails1 += "The cover page file is not in the correct format";
                        return RC.BadOrMissingSettingsFile;
                    }
                }
                else
                {
                    cover = IniFile.FromString(iniBody);
                }

                coverPath = LongPath.Combine(tlc.tempFolderPath, global::TaskProcessor.Communicator.Printer.MakeCoverFilename(LongPath.GetFileNameWithoutExtension(filepath), coverPageType, "pdf"));
                // Paper comes from AdditionalPaperSize; Unknown or Default falls back to the
                // region's default paper. A4 uses the stored blank A4 PDF, and any other size gets
                // a blank PDF generated from its inch dimensions.
                Paper.PD paper = Paper.PD.FromIni(originalIni, "Query", "AdditionalPaperSize", "Default");
                if (paper.format == Paper.Format.Unknown || paper.format == Paper.Format.Default)
                    paper = Paper.GetDefaultPaperForRegion().Clone();
                if (paper.format != Paper.Format.A4)
                    LongFile.WriteAllBytes(coverPath, Utils.Const.GetBlankPDF(paper.inchX, paper.inchY));
                else
                    LongFile.WriteAllBytes(coverPath, Utils.Const.BlankA4_PDF);
                // Recorded so the outer finally deletes the blank PDF after printing.
                tmpFile = coverPath;

                // Same minimal print settings as the HTML cover, written into the cover INI so its
                // own sections stay in place.
                cover.SetString("Query", "Filepath", coverPath);
                cover.SetBool("Query", "ThisIsAdditionalPage", true);
                cover.SetString("Query", "PageRange", "1");
                cover.CopyEntryFrom(originalIni, "Query", "PrinterName");
                cover.CopyEntryFrom(originalIni, "Query", "PrinterRawDevmode");
                SetCoverTrayByCoverType(coverPageType, cover);
                cover.CopyEntryFrom(originalIni, "Query", "AdditionalPaperSize");

                // Supplies the printedpagerange macro: the source's page count and the request's
                // PageRange give a compact range text, with " (All)" appended when the range is
                // "all". If the page count can't be read (-1), or any other macro is asked for, it
                // returns null.
                mrs.OnCustomProcessMacro += (macro, parameters) =>
                {
                    if (macro == "printedpagerange")
                    {
                        int pagesCount = tlc.Fiwr.FastGetPagesCount(originalFilepath ?? filepath);
                        if (pagesCount != -1)
                        {
                            string pageRange = originalIni.GetString("Query", "PageRange", "all");
                            Utils.PageRangeWrapper.ToCompactForm(pageRange, pagesCount, out string compact);
                            if (pageRange == "all")
                                compact += " (All)";
                            return compact;
                        }
                    }
                    return null;
                };

                // Each text watermark, image watermark and barcode section is marked ForPrinting,
                // the flag GetPrintSettingsFromIni and HasNotInPrintOperation test on these
                // operations. Text templates also get their macros expanded now. Other operations
                // are left as they are, and returning true keeps the enumeration going.
                global::TaskProcessor.Communicator.EditOperationsHelper.EnumAllEditOperations(cover, (pid, sect, idx, baseWmrk) =>
                {
                    switch (pid)
                    {
                        case ProcId.AddTextWatermark:
                            cover.SetBool(sect, "ForPrinting", true);
                            cover.SetString(sect, "Template", mrs.Expand(cover.GetString(sect, "Template")));
                            break;
                        case ProcId.AddImageWatermark:
                        case ProcId.AddBarcode:
                            cover.SetBool(sect, "ForPrinting", true);
                            break;
                    }
                    return true;
                }, false, "EditOper_");

                return PrintFile1(cover, stat, ref errorDetails1);
            }

            // Copies the referenced file to temp under a cover-style name that keeps its
            // extension, then prints its first page with the cover tray and paper settings. A
            // failed copy returns ExtractEmbeddedFileListError.
            RC HandleRegularAttachedFile(string coverPath, ref string errorDetails1)
            {
                tmpFile = LongPath.Combine(tlc.tempFolderPath, global::TaskProcessor.Communicator.Printer.MakeCoverFilename(LongPath.GetFileNameWithoutExtension(coverPath), coverPageType, LongPath.GetExtension(coverPath)));
                if (!FSExtensions.CopyFile(coverPath, tmpFile, FSExtensions.CopyFileMode.Overwrite))
                    return RC.ExtractEmbeddedFileListError;

                IniFile attached = new IniFile();
                attached.SetString("Query", "Filepath", tmpFile);
                attached.SetBool("Query", "ThisIsAdditionalPage", true);
                attached.SetString("Query", "PageRange", "1");
                attached.CopyEntryFrom(originalIni, "Query", "PrinterName");
                attached.CopyEntryFrom(originalIni, "Query", "PrinterRawDevmode");
                SetCoverTrayByCoverType(coverPageType, attached);
                attached.CopyEntryFrom(originalIni, "Query", "AdditionalPaperSize");
                return PrintFile1(attached, stat, ref errorDetails1);
            }
        }

        /// <summary>
        /// Chooses the tray for an added page by cover type, reading from the snapshot with each
        /// key defaulting to -3; types not listed keep AsInDocument. When the result is
        /// AsInDocument, the document's own SourceTrayID (default -2) is copied, so the page comes
        /// from the same tray as the content.
        /// </summary>
        void SetCoverTrayByCoverType(CoverPageType coverPageType, IniFile to)
        {
            var srcTrayId = SourceTrayId.AsInDocument;
            switch (coverPageType)
            {
                case CoverPageType.ServicePage:
                case CoverPageType.EndCoverPage:
                    srcTrayId = (SourceTrayId)originalIni.GetInt("Query", "CoversTrayID", -3);
                    break;
                case CoverPageType.AllAttachmentsCover:
                    srcTrayId = (SourceTrayId)originalIni.GetInt("Query", "AllAttachmentCoverTrayID", -3);
                    break;
                case CoverPageType.ServicePage_PrintServicePagesOnly:
                case CoverPageType.FailedFilePlaceholder:
                    srcTrayId = (SourceTrayId)originalIni.GetInt("Query", "PlaceholdersTrayID", -3);
            	    break;
                case CoverPageType.AttachmentPage:
                case CoverPageType.AttachmentEndPage:
            	    srcTrayId = (SourceTrayId)originalIni.GetInt("Query", "AttachmentCoverTrayID", -3);
            	    break;
            }
            if (srcTrayId == SourceTrayId.AsInDocument)
                to.SetInt("Query", "SourceTrayID", originalIni.GetInt("Query", "SourceTrayID", -2));
            else
                to.SetInt("Query", "SourceTrayID", (int)srcTrayId);
        }

        /// <summary>
        /// Extracts the attachments of the working ini's Filepath to a temp folder and prints each
        /// one, with covers laid out like the main document's, adding entries to stat. attCount
        /// stays 0 when attachments are ignored or the file type can't hold any. The extraction
        /// folder is deleted in finally; an exception is logged and reported as
        /// ExtractEmbeddedFileListError.
        /// </summary>
        RC TryPrintAttachments(IniFile ini, List<Tuple<string, FileType, int>> stat, ref string errorDetails, out int attCount)
        {
            attCount = 0;

            // Read from the working ini rather than the snapshot; PrintFile's local value can
            // differ, since service-pages-only mode changes only that local.
            PrintAttachments printAttachments = (PrintAttachments)ini.GetInt("Query", "PrintAttachments", 1);
            if (printAttachments == PrintAttachments.Ignore)
                return RC.Ok;

            string exdir = null;

            RC rc = RC.Ok;
            try
            {
                string filepath = ini.GetString("Query", "Filepath");

                if (FilesInfo.CanHasAttachments(filepath))
                {
                    attCount = tlc.Fiwr.GetAttachmentsCount(filepath, ini);
                    if (attCount > 0)
                    {
                        List<Utils.Archive.Entry> tmpFileLst;
                        // Passwords, include/exclude masks and sort order come from the request;
                        // the last argument is true for every mode except BeforeMainDocument.
                        rc = tlc.ExtractContentToTempFolder(
                              filepath
                            , ini.GetStringList("Query", "SrcPwd")
                            , out exdir
                            , out tmpFileLst
                            , ini.GetStringList("Query", "ExtractIncludeMask")
                            , ini.GetStringList("Query", "ExtractExcludeMask")
                            , (SortAttachments)ini.GetInt("Query", "SortAttachments", 1)
                            , printAttachments != PrintAttachments.BeforeMainDocument
                        );
                        // A failed extraction returns its code; an empty list returns Ok with
                        // nothing printed.
                        if (rc != RC.Ok || tmpFileLst.IsNullOrEmpty())
                            return rc;

                        // Unless unknown attachments should be tried anyway, each one is checked
                        // with CanPrintFile. Unprintable ones are dropped with a warning.
                        // Printable ones with a wrong extension get the detected type appended, so
                        // scan detected as Pdf becomes scan.Pdf. A failed rename returns
                        // FileIOError, and if nothing is left the method returns Ok having printed
                        // nothing.
                        if (ini.GetInt("Query", "UnknownAttachmentAction", 0) != (int)UnknownAttachmentAction.TryToProcess) {
                            List<Utils.Archive.Entry> newTmpFileLst = new List<Utils.Archive.Entry>();
                            foreach (var f in tmpFileLst) {
                                string correctExtension;
                                if (CanPrintFile(f.path, out correctExtension)) {
                                    if (!correctExtension.IsNullOrEmpty()) {
                                        var newPath = $"{f.path}.{correctExtension}";
                                        if (!Utils.FSExtensions.RenameFile_Logged(f.path, newPath, ExistingFileMode.ClearExistingFile_AND_IfFailed_TryCreateUniqueFilename, log)) {
                                            return RC.FileIOError;
                                        }
                                        f.path = newPath;
                                    }
                                    newTmpFileLst.Add(f);
                                }
                                else {
                                    log.Warning($"\"{FSExtensions.ShortenPathUsingMacros(f.path)}\" was ignored as unknown file format");
                                }
                            }
                            if (newTmpFileLst.IsEmpty()) {
                                return rc;
                            }
                            tmpFileLst = newTmpFileLst;
                        }

                        //dest filepath
                        string destFilepath = originalIni.GetString("Query", "OriginalFilepath", null) ?? filepath;

                        // Attachments whose file name matches any wildcard mask are replaced by a
                        // placeholder page. A PlaceholderPath starting with '*' is used as a
                        // literal path; otherwise it names a .placeholder file in the
                        // AttachmentPlaceholders folder beside the application.
                        List<string> PrintPlaceholderInsteadOfAttachmentMask = ini.GetStringList("Attachments", "PrintPlaceholderInsteadOfAttachmentMask");
                        if(!PrintPlaceholderInsteadOfAttachmentMask.IsNullOrEmpty())
                        {
                            string placeholderpath = ini.GetString("Query", "PlaceholderPath");
                            if (!placeholderpath.IsNullOrEmpty())
                            {
                                if(placeholderpath.StartsWith("*"))
                                    placeholderpath = placeholderpath.Substring(1);
                                else
                                    placeholderpath = LongPath.Combine(AppContext.BaseDirectory, $"AttachmentPlaceholders\\{placeholderpath}.placeholder");
                            }
                            // The first matching mask decides. On success the entry's path points
                            // at the generated placeholder, and the entry is flagged
                            // ThisIsPlaceholder so print_attachment switches trays. A failure to
                            // create a placeholder stops printing of all attachments.
                            for (int i = 0; i < tmpFileLst.Count; i++)
                            {
                                string fpan = tmpFileLst[i].path;
                                foreach (var msk in PrintPlaceholderInsteadOfAttachmentMask)
                                    if (Utils.FSExtensions.IsMatchFilenameWithWildCards(Utils.LongPath.GetFileName(fpan), msk, checkExistens:false))
                                    {
                                        string placeholder;
                                        rc = tlc.CreatePlaceholderThatReplacesAttachment(fpan, placeholderpath, null, out placeholder, ref errorDetails);
                                        if (rc == RC.Ok)
                                        {
                                            tmpFileLst[i].path = placeholder;
                                            tmpFileLst[i].data ??= new Dictionary<string, object>();
                                            tmpFileLst[i].data["ThisIsPlaceholder"] = true;

                                            log.Warning($"\"{FSExtensions.ShortenPathUsingMacros(fpan)}\" attachment file will be replaced with placeholder");
                                            break;
                                        }
                                        else
                                        {
                                            log.Error($"Create placeholder for file \"{FSExtensions.ShortenPathUsingMacros(fpan)}\" failed: {rc.GetDescription()}");
                                            return rc;
                                        }
                                    }
                            }
                        }

                        // The per-attachment layout mirrors PrintFile. Per-copy covers repeat
                        // cover, attachment, end cover with Copies forced to 1; otherwise each
                        // attachment gets one cover around a print of all copies. The
                        // AttachmentPage and AttachmentEndPage types select the attachment trays.
                        foreach (var file in tmpFileLst)
                        {
                            // Path shown on the attachment's covers; the file actually printed is
                            // still file.path.
                            string pth = LongPath.Combine(destFilepath, LongPath.GetFileName(file.path));

                            if (printCoverPage || printEndCoverPage)
                            {
                                if (cpm == CoverPageMode.CoverForEachCopy)
                                {
                                    //substitute for cover
                                    ini.SetInt("Query", "Copies", 1 /*copies*/);
                                    for (int i = 0; i < copies; i++)
                                    {
                                        if (printCoverPage)
                                        {
                                            rc = PrintCoverPage(file.path, pth, CoverPageType.AttachmentPage, stat, ref errorDetails);
                                            if (rc != RC.Ok)
                                                return rc;
                                        }
                                        rc = print_attachment(ref errorDetails, ini, stat, file);
                                        if (rc != RC.Ok)
                                            return rc;
                                        if(printEndCoverPage)
                                        {
                                            rc = PrintCoverPage(file.path, pth, CoverPageType.AttachmentEndPage, stat, ref errorDetails);
                                            if (rc != RC.Ok)
                                                return rc;
                                        }
                                    }
                                    //restore copies
                                    ini.SetInt("Query", "Copies", copies);
                                }
                                else
                                {
                                    //print cover once
                                    if (printCoverPage)
                                    {
                                        rc = PrintCoverPage(file.path, pth, CoverPageType.AttachmentPage, stat, ref errorDetails);
                                        if (rc != RC.Ok)
                                            return rc;
                                    }
                                    rc = print_attachment(ref errorDetails, ini, stat, file);
                                    if (rc != RC.Ok)
                                        return rc;
                                    if (printEndCoverPage)
                                    {
                                        rc = PrintCoverPage(file.path, pth, CoverPageType.AttachmentEndPage, stat, ref errorDetails);
                                        if (rc != RC.Ok)
                                            return rc;
                                    }
                                }
                            }
                            else //print single
                            {
                                if (printCoverPage)
                                {
                                    rc = PrintCoverPage(file.path, pth, CoverPageType.AttachmentPage, stat, ref errorDetails);
                                    if (rc != RC.Ok)
                                        return rc;
                                }
                                rc = print_attachment(ref errorDetails, ini, stat, file);
                                if (rc != RC.Ok)
                                    return rc;
                                if (printEndCoverPage)
                                {
                                    rc = PrintCoverPage(file.path, pth, CoverPageType.AttachmentEndPage, stat, ref errorDetails);
                                    if (rc != RC.Ok)
                                        return rc;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                rc = RC.ExtractEmbeddedFileListError;
            }
            finally
            {
                // Removes the extraction folder on every exit, including the early returns inside
                // the loop.
                FSExtensions.DeleteFolder(exdir);
            }

            return rc;
        }

        /// <summary>
        /// Tells whether the edit operations need work the print path can't do. Any operation other
        /// than text watermark, barcode or image watermark returns true at once, and so does one of
        /// those three when it is not marked for printing. A name whose part after the underscore
        /// located by IndexOfNth doesn't parse as ProcId returns false at once; a null or empty
        /// list gives false.
        /// </summary>
        bool HasNotInPrintOperation(List<string> editOpers, IniFile ini)
        {
            if (!editOpers.IsNullOrEmpty())
            {
                foreach (string oper in editOpers)
                {
                    ProcId pi;
                    if (!Enum.TryParse(oper.Substring(oper.IndexOfNth("_", 2) + 1), out pi))
                        return false;
                    switch (pi)
                    {
                        case ProcId.AddTextWatermark:
                        case ProcId.AddBarcode:
                        case ProcId.AddImageWatermark:
                            var wmrk = new global::TaskProcessor.Communicator.Tp_WatermarkBase();
                            wmrk.Get(ini, oper);
                            if (wmrk.forPrinting)
                                continue;
                            return true;
                        default: //no redactions with print as now
                            return true;
                    }
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Tells whether every edit operation can be carried by the PDF conversion helper's output:
        /// right-angle rotations plus the listed operations. Any other operation, an unparsable
        /// name, an exception or an empty list gives false.
        /// </summary>
        bool ApplicableForSaveToPDF(List<string> editOpers, IniFile ini)
        {
            // Normalizes into 0..359 first, so -90 becomes 270 and 450 becomes 90, both accepted,
            // while 45 is rejected.
            bool IsRightAngle(int angle)
            {
                while (angle < 0) angle += 360;
                while (angle >= 360) angle -= 360;
                bool ret = false;
                switch (angle)
                {
                    case 0:
                    case 90:
                    case 180:
                    case 270:
                        ret = (angle - Math.Abs(angle)) == 0;
                        break;
                }
                return ret;
            }
            try
            {
                if (!editOpers.IsNullOrEmpty())
                {
                    foreach (string oper in editOpers)
                    {
                        ProcId pi;
                        if (!Enum.TryParse(oper.Substring(oper.IndexOfNth("_", 2) + 1), out pi))
                            return false;
                        switch (pi)
                        {
                            case ProcId.PageRotate:
                                global::TaskProcessor.Communicator.Tp_RotatePages rp = global::TaskProcessor.Communicator.Tp_RotatePages.FromIni(ini, oper);
                                if (rp != null && !IsRightAngle(rp.angle))
                                    return false;
                                break;
                            //following editing output is valid for Cnv2PDF
                            case ProcId.MergePDF:
                            case ProcId.CheckPagesCount:
                            case ProcId.ReDoOCR:
                            case ProcId.PageGrayscale:
                            case ProcId.Posterize:
                            case ProcId.Flattern:
                            case ProcId.FlatternNoCleanup:
                            case ProcId.RemoveUnusedResources:
                            case ProcId.RedactPages:
                            case ProcId.PageCropMargins:
                            case ProcId.AddTextWatermark:
                            case ProcId.AdvRedaction:
                            case ProcId.AddImageWatermark:
                                break;
                            default:
                                return false;
                        }
                    }
                    return true;
                }
            }
            catch {
            }
            return false;
        }

        /// <summary>
        /// True as soon as an AdvRedaction operation is found; an unparsable name before it, an
        /// exception or an empty list gives false.
        /// </summary>
        bool NotSupportedInGpHelper(List<string> editOpers, IniFile ini)
        {
            try
            {
                if (!editOpers.IsNullOrEmpty())
                {
                    foreach (string oper in editOpers)
                    {
                        ProcId pi;
                        if (!Enum.TryParse(oper.Substring(oper.IndexOfNth("_", 2) + 1), out pi))
                            return false;
                        switch (pi)
                        {
                            case ProcId.AdvRedaction:
                                return true;
                            default:
                                break;
                        }
                    }
                }
            }
            catch {
            }
            return false;
        }

        /// <summary>
        /// Prints one file described by a job INI: main document, cover, attachment or placeholder.
        /// It detects the type, builds the helper chain and CPrintSettings, optionally trims empty
        /// pages and fills macro values. It then tries the helpers in order until one succeeds and
        /// adds a stat entry. Temp folders from conversions are deleted in finally, and the result
        /// is echoed to the console before the UI refresh.
        /// </summary>
        RC PrintFile1(IniFile ini, List<Tuple<string, FileType, int>> stat, ref string errorDetails)
        {
            FileType srcFileType = default;

            var tiStart = DateTime.Now;

            RC rc = RC.UndefinedError;
            List<string> tempFolders = new List<string>();
            try
            {
                string filepath = ini.GetString("Query", "Filepath");
                if (filepath.IsNullOrEmpty())
                    return RC.InternalError;

                // The return code is ignored; on failure the type stays default and the helper
                // lookup then decides whether the format is supported.
                tlc.fileInfo.GetFileType(filepath, out srcFileType, false);

                List<HelperId> hlpList;
                bool autoSelectMostSuitableEngine;
                rc = GetHelperListForFormat(ini, srcFileType, out hlpList, out autoSelectMostSuitableEngine, "");
                if (rc != RC.Ok)
                {
                    log.Warning($"TL.\"{LongPath.GetFileName(filepath)}\" can't detect print engine");
                    return rc;
                }
                if(hlpList.IsNullOrEmpty())
                    return RC.FileFormatNotSupported;

                log.Info($"TL.Print \"{FSExtensions.ShortenPathUsingMacros(filepath)}\" on \"{ini.GetString("Query", "PrinterName", "?")}\", Helper={hlpList[0]}");

                CPrintSettings ps = GetPrintSettingsFromIni(ini);
                // bStartNewPrintSession is consumed here, so only the first PrintFile1 call of a
                // job can ask for a new session.
                Print_DataExchange pde = new Print_DataExchange
                {
                    processFilesLocallyOnly = ini.GetBool("Query", "ProcessFilesLocallyOnly"),
                    sFile = filepath,
                    jobIniFile = ini,
                    bStartNewPrintSession = GetStartNewPrintSession(),

                    PrintSettings = ps,
                };

                List<string> srcPwds = ini.GetStringList("Query", "SrcPwd");

                bool optimizePrintContent;
                optimizePrintContent = ini.GetBool("Query", "DisablePrintingEmptyPages");

                // Empty-page skipping applies only to real documents, not to added pages.
                // Thresholds are percentages, defaulting to 0.5 for pixels and 4 for channels. A
                // non-empty new range replaces the page range, and a detection failure stops the
                // print.
                if (optimizePrintContent && !ini.GetBool("Query", "ThisIsAdditionalPage"))
                {
                    decimal pixelThreshold_PERCENT = ini.GetFloat("FileInfo", "EmptyPage_PixelThreshold", 0.5M);
                    decimal channelThreshold_PERCENT = ini.GetFloat("FileInfo", "EmptyPage_ChannelThreshold", 4M);
                    rc = tlc.Fiwr.GetNotEmptyPages(
                        ini
                        , filepath
                        , ps.sPageRange
                        , channelThreshold_PERCENT
                        , pixelThreshold_PERCENT
                        , srcPwds
                        , out string newPageRange
                        , out int notEmptyPagesCount
                        , out string outputFile
                    );
                    if (rc != RC.Ok)
                    {
                        log.Error($"Get not empty pages failed: {rc.GetDescription()}");
                        return rc;
                    }
                    if (!newPageRange.IsNullOrEmpty())
                        ps.sPageRange = newPageRange;
                }

                pde.saPassword.UnionWithCheckNull(srcPwds);

                //InitMacroses
                string archive = ini.GetString("Query", "Archive");
                // Macro path: when Archive is set, the file is shown by name inside that archive
                // path.
                pde.mw.srcFilepath = archive.IsNullOrEmpty() ? filepath : LongPath.Combine(archive, LongPath.GetFileName(filepath));
                pde.mw.customText = ini.GetString("Query", "CustomText");
                pde.mw.customTexts = global::TaskProcessor.Communicator.IniFileHelper.CustomTextsFromIni(ini, "Query");
                // copies is the job-level count, not the working Copies that per-copy covers set
                // to 1.
                pde.mw.copies = copies;
                pde.mw.listItemNo = originalIni.GetInt("MacrosInfo", "ListItemNo", -1);
                pde.mw.listItems = originalIni.GetInt("MacrosInfo", "ListItems", -1);
                pde.mw.printPageNumbering = global::TaskProcessor.Communicator.Tp_PrintPageNumbering.FromIni(originalIni, "MacrosInfo");
                pde.mw.setNo = originalIni.GetInt("MacrosInfo", "SetNo", 1);
                pde.mw.containerName = LongPath.GetFileNameWithoutExtension(originalIni.GetString("Query", "Filepath"));
                pde.mw.langId = originalIni.GetString("Localization", "Language", "en");

                // Per-page tray and color-mode maps override the single settings only when
                // present.
                Dictionary<string, int> TrayIdForPages = ini.Get_StringIntPairsDict("Query", "TrayIdForPages");
                if(!TrayIdForPages.IsNullOrEmpty())
                    ps.TrayIDForPages = TrayIdForPages;

                Dictionary<string, int> ColorModeForPages = ini.Get_StringIntPairsDict("Query", "ColorModeForPages");
                if (!ColorModeForPages.IsNullOrEmpty())
                    foreach (var pair in ColorModeForPages)
                        ps.ColorModeForPages[pair.Key] = (EPrinterColorMode)pair.Value;

                if(ps.sPrinterName.IsNullOrEmpty())
                    return RC.InvalidPrinterName;

                // Edit operations can require rendering by a conversion helper first. That happens
                // when some operation can't be done while printing, or when the first helper lacks
                // the AdvRedaction feature for this type. Raster files then go to AdvRedactorPDF,
                // and others to CanvasImaging if ApplicableForSaveToPDF holds. Any AdvRedaction
                // operation forces CanvasImaging, and the chosen helper is moved or inserted to
                // the front.
                var opers = ini.EnumSections("EditOper_");
                if(!opers.IsNullOrEmpty())
                {
                    if (HasNotInPrintOperation(opers, ini) || !HasFeatureForFormat(hlpList[0], EProcID.AdvRedaction, srcFileType))
                    {
                        HelperId hid_ = FilesInfo.IsRaster(srcFileType) ? HelperId.AdvRedactorPDF : ApplicableForSaveToPDF(opers, ini) ? HelperId.CanvasImaging : HelperId.AdvRedactorPDF;
                        if(NotSupportedInGpHelper(opers, ini))
                            hid_ = HelperId.CanvasImaging;
                        if (hlpList.Contains(hid_))
                        {
                            OrderByUserSelectedPriority(hlpList, hid_);
                        }
                        else
                            hlpList.Insert(0, hid_);
                    }
                }

                //convert to PDF first if every N pages go as a new print job
                if (ps.m_nPagesPerPrintJob > 0)
                    Set_Cnv2PDF_AsFirst();
                //convert to PDF first if PrintToFile
                if (global::TaskProcessor.Communicator.Tp_PrintToFile.FromIni(ini).enabled)
                    Set_Cnv2PDF_AsFirst();

                void Set_Cnv2PDF_AsFirst()
                {
                    if(hlpList[0] != HelperId.CanvasImaging)
                    {
                        hlpList.Remove(HelperId.CanvasImaging);
                        hlpList.Insert(0, HelperId.CanvasImaging);
                    }
                }

                int helperCount = 0;
                foreach (HelperId hid in hlpList)
                {
                    helperCount++;
                    // special helpers which can't print and serve for converting files to PDF or TIFF
                    if (hid == HelperId.CanvasImaging || hid == HelperId.AdvRedactorPDF)
                    {
                        log.Info($"({helperCount})Try print using {hid}\n");
                        // Conversion helpers don't print themselves: the file is converted and the
                        // output is printed with the converted format's own chain. A failure moves
                        // on to the next helper.
                        rc = PrintByConvertingToAnotherFormat(filepath, pde, srcFileType, hid);
                        if (rc == RC.Ok)
                            break;
                        continue;
                    }

                    pde.helperID = (EHelperID)hid;
                    // Excel and Can2 take scale mode and zoom from the EXCEL section, with scale
                    // defaulting to 2. Other helpers use Query, with scale defaulting to 0; zoom
                    // defaults to 100 in both.
                    if (pde.helperID == EHelperID.Excel || pde.helperID == EHelperID.Can2)
                    {
                        pde.PrintSettings.nScaleMode = (EScaleMode)ini.GetInt("EXCEL", "ScaleMode", 2);
                        pde.PrintSettings.nZoomPercent = ini.GetInt("EXCEL", "ZoomLevel", 100);
                    }
                    else
                    {
                        pde.PrintSettings.nScaleMode = (EScaleMode)ini.GetInt("Query", "ScaleMode", 0);
                        pde.PrintSettings.nZoomPercent = ini.GetInt("Query", "ZoomLevel", 100);
                    }
                    log.Info($"({helperCount})Try print with {hid}\n");
                    // The helper log is cleared before each attempt, so only this attempt's lines
                    // are appended to the task log.
                    log.ClearTPHelperLog();
                    rc = Tp_Print(pde, stat);
                    log.TryAppendFromTPHelperLog(rc, true);
                    if (rc == RC.Ok)
                    {
                        stat.Add(new Tuple<string, FileType, int>(filepath, srcFileType, pde.nPrintedPages));
                        break;
                    }
                    else
                    {
                        // The chain stops on the two no-resize-to-fit codes, when the helper
                        // reports that no other helper may try, or after the last helper; the last
                        // failure code is returned.
                        if (rc == RC.DigitalTachoPrintNoResizeToFit || rc == RC.ELogbookPrintNoResizeToFit || !pde.bCanTryAnotherHelper)
                            break;

                        if (hid == hlpList.Last())
                            break;

                        log.Warning($"TL.Error: {rc.GetDescription()}\nTry another helper\n");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception ends the print as InternalError with its message appended; the
                // console output below is skipped.
                errorDetails += $"\n{ex.Message}";
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");
                return RC.InternalError;
            }
            finally
            {
                tempFolders.ForEach(x => FSExtensions.DeleteFolder(x));
            }

            if (rc == RC.Ok)
            {
                tlc.con.Ok(" Ok \n");
                log.Info($"TL.Time spent: {DateTime.Now - tiStart:hh\\:mm\\:ss\\.fff}\n");
            }
            else
            {
                tlc.con.Error($"TL.Error: {errorDetails}\n{rc.GetDescription()}\n");
            }

            tlc.tlapp.ForceRefreshUI();
            return rc;

            // CanvasImaging converts to PDF, and AdvRedactorPDF converts to TIFF. Watermark and
            // barcode sections are taken out of ini during conversion so they aren't burned into
            // the output, and are put back once conversion succeeds so they apply while printing.
            // Each converted file prints with the chain for the new format, and the first file no
            // helper could print ends the loop. sFile is reset to the source, and stat records the
            // converted path with the source type.
            RC PrintByConvertingToAnotherFormat(string sourcePath, Print_DataExchange printData, FileType sourceType, HelperId cnvHelper)
            {
                FileType dstFormat = cnvHelper == HelperId.CanvasImaging ? FileType.Pdf : FileType.Tiff;

                //watermarks are applied while printing the converted file
                IniFile sav = new IniFile();
                global::TaskProcessor.Communicator.EditOperationsHelper.EnumAllEditOperations(ini, (pid, sect, idx, baseWmrk) =>
                {
                    if (pid == ProcId.AddTextWatermark || pid == ProcId.AddImageWatermark || pid == ProcId.AddBarcode)
                    {
                        sav.Add(ini, sect, true);
                        ini.RemoveSection(sect);
                    }
                    return true;
                }, false, "EditOper_");

                // A failed conversion returns its code at once.
                RC convRc = ConvertForPrinting(printData.sFile, dstFormat, out List<global::TaskProcessor.Communicator.Tp_ConvertedFile> convertedFiles);
                if (convRc != RC.Ok)
                    return convRc;

                ini.Add(sav, true);

                // Suffix 2 marks this second chain in the log lines.
                convRc = GetHelperListForFormat(ini, dstFormat, out List<HelperId> convHelpers, out bool convAutoSelect, "2");
                if (convRc != RC.Ok)
                {
                    log.Warning($"TL.\"{LongPath.GetFileName(sourcePath)}\" can't detect print engine-PDF-TIFF\n");
                    return convRc;
                }

                foreach (var convertedFile in convertedFiles)
                {
                    foreach (HelperId convHelper in convHelpers)
                    {
                        printData.helperID = (EHelperID)convHelper;
                        printData.sFile = convertedFile.dstFilePath;
                        log.ClearTPHelperLog();
                        convRc = Tp_Print(printData, stat);
                        log.TryAppendFromTPHelperLog(rc, false);
                        if (convRc == RC.Ok)
                        {
                            stat.Add(new Tuple<string, FileType, int>(printData.sFile, sourceType, printData.nPrintedPages));
                            break;
                        }
                        if (convHelper == convHelpers.Last())
                            break;
                        log.Warning($"TL.Error: {convRc.GetDescription()}\nTry another helper\n");
                    }
                    if (convRc != RC.Ok)
                        break;
                }
                printData.sFile = sourcePath;
                return convRc;
            }

            // Runs a ConvertFile request into a unique temp folder, which PrintFile1 deletes
            // later. It passes on passwords, extract masks, sort order, resolution and locality,
            // turns off attachment conversion, converts in grayscale when ColorMode asks for it,
            // and copies all EditOper_ sections. The conversion code is stored in PrintFile1's own
            // rc, and an empty output list gives FileListIsEmpty.
            RC ConvertForPrinting(string sourcePath, FileType dstf, out List<global::TaskProcessor.Communicator.Tp_ConvertedFile> outFiles)
            {
                outFiles = null;
                string outFolder = FSExtensions.GetUniqueFolder(tlc.tempFolderPath, "prn", true);
                tempFolders.Add(outFolder);
                string convErrorDetails = "";

                IniFile cnv = new IniFile();
                cnv.SetString("Query", "Verb", "ConvertFile");
                cnv.SetString("Query", "OutFolder", outFolder);
                Utils.Func.SetFileType(cnv, "Query", "OutFormat", tlc.fileInfo, dstf);
                cnv.SetInt("Query", "ExistingFileActions", 0);
                cnv.CopyEntryFrom(ini, "Query", "ProcessFilesLocallyOnly");
                cnv.CopyEntryFrom(ini, "Query", "RasterizationResolution");
                cnv.CopyEntryFrom(ini, "Query", "SrcPwd");
                cnv.CopyEntryFrom(ini, "Query", "ExtractIncludeMask");
                cnv.CopyEntryFrom(ini, "Query", "ExtractExcludeMask");
                cnv.CopyEntryFrom(ini, "Query", "SortAttachments");
                cnv.SetInt("Query", "ConvertAttachments", 0);
                cnv.SetString("Query", "Filepath", sourcePath);
                cnv.SetBool("Query", "Grayscale", ini.GetInt("Query", "ColorMode", -1) == (int)EPrinterColorMode.Grayscale);

                // Added pages are created at AdditionalPaperSize, or at the regional default when
                // that is Unknown or Default, through the PDF save settings.
                if (ini.GetBool("Query", "ThisIsAdditionalPage"))
                {
                    Paper.PD paper = Paper.PD.FromIni(ini, "Query", "AdditionalPaperSize", "Default");
                    if (paper.format == Paper.Format.Unknown || paper.format == Paper.Format.Default)
                        paper = Paper.GetDefaultPaperForRegion().Clone();
                    var pdfSettings = new global::TaskProcessor.Communicator.Pdf_SaveSettings { PageCreationWidth = paper.inchX, PageCreationHeight = paper.inchY };
                    pdfSettings.Set(cnv, pdfSettings.SectionName);
                }
                cnv.Add(ini.Clone("EditOper_"), true);

                var convertedFiles = new List<global::TaskProcessor.Communicator.Tp_ConvertedFile>();
                log.Info($"Print-Convert2{dstf} \"{FSExtensions.ShortenPathUsingMacros(sourcePath)}\", out folder: \"{FSExtensions.ShortenPathUsingMacros(outFolder)}\"");
                rc = tlc.ConvertFile(cnv, convertedFiles, ref convErrorDetails, out List<Utils.Archive.Entry> convertedEntries);
                if (rc != RC.Ok)
                    return rc;
                if (convertedFiles.IsNullOrEmpty())
                    return RC.FileListIsEmpty;

                outFiles = convertedFiles;
                return RC.Ok;
            }
        }

        /// <summary>
        /// Looks for a per-format override key SetHelper_&lt;type&gt;, matched without regard to
        /// case, e.g. SetHelper_Pdf for Pdf. Its value names the preferred helper. The auto-select
        /// flag is read from the same entry with the extra argument 1 and defaults to true. Without
        /// a match, auto-select is on and no helper is preferred.
        /// </summary>
        RC GetHelperListForFormat(IniFile ini, FileType srcf, out List<HelperId> hlpList, out bool autoSelectMostSuitableEngine, string suffix)
        {
            hlpList = null;
            autoSelectMostSuitableEngine = true;
            HelperId userSelectedPrintHelperId = HelperId.Unknown;
            List<string> helpers = ini.EnumNames("Query", "SetHelper_");
            if (helpers != null)
            {
                foreach (var s in helpers)
                {
                    if (srcf.ToString().Equals(s.Substring("SetHelper_".Length), StringComparison.InvariantCultureIgnoreCase))
                    {
                        userSelectedPrintHelperId = ini.GetEnum<HelperId>("Query", s, HelperId.Unknown);
                        autoSelectMostSuitableEngine = ini.GetBool("Query", s, true, 1);
                        break;
                    }
                }
            }

            return GetPrintHelpersForFormat(ini, srcf, out hlpList, suffix, autoSelectMostSuitableEngine, userSelectedPrintHelperId);
        }
        /// <summary>
        /// Builds the helper order for a type, returning FileFormatNotSupported with a null list
        /// when no helper prints it. With auto-select, CanvasImaging is accepted as is. Each other
        /// helper is deferred to the end, keeping relative order, at the first requested feature it
        /// lacks. Example: Pdf helpers [A, B, CanvasImaging] with grayscale asked and A lacking
        /// PrintInGrayscale give [B, CanvasImaging, A]. The preferred helper, if present, then
        /// moves to the front.
        /// </summary>
        RC GetPrintHelpersForFormat(IniFile ini, FileType fileType, out List<HelperId> result, string suffix
            , bool autoSelectMostSuitableEngine, HelperId userSelect)
        {
            result = null;
            if (!FormatsAndHelpers.ContainsKey(fileType))
            {
                return RC.FileFormatNotSupported;
            }
            result = new List<HelperId>();
            
            if(autoSelectMostSuitableEngine)
            {
                var defered = new List<HelperId>();
                foreach (var hid in FormatsAndHelpers[fileType])
                {
                    if (hid == HelperId.CanvasImaging)
                    {
                        log.Info($"PrintHelper{suffix} \"{hid}\" accepted\n");
                        result.Add(hid);
                        continue;
                    }
                    // Duplex needs the feature only when a non-default mode differs from the
                    // printer's current one.
                    var duplex = (EDuplexMode)ini.GetInt("Query", "DuplexMode", -1);
                    if (duplex != EDuplexMode.Default && (int)printerSettings.Duplex != (int)duplex && !HasFeatureForFormat(hid, EProcID.DuplexMode, fileType)) {
                        defered.Add(hid);
                        log.Warning($"PrintHelper{suffix} \"{hid}\" postponed due to: Duplex\n");
                        continue;
                    }
                    if (ini.GetBool("Query", "PrintAsImage") && !HasFeatureForFormat(hid, EProcID.PrintAsImage, fileType))
                    {
                        defered.Add(hid);
                        log.Warning($"PrintHelper{suffix} \"{hid}\" postponed due to: PrintAsImage\n");
                        continue;
                    }
                    // Page-size-based and as-in-printer paper need no feature.
                    var pgsz = (PaperSizeId)ini.GetInt("Query", "PaperSizeID", -2);
                    if (pgsz != PaperSizeId.PageSizeBased && pgsz != PaperSizeId.AsInPrinter && !HasFeatureForFormat(hid, EProcID.PaperSizeID, fileType))
                    {
                        defered.Add(hid);
                        log.Warning($"PrintHelper{suffix} \"{hid}\" postponed due to: PaperSizeID\n");
                        continue;
                    }
                    // Page-size-based tray selection needs its own feature. Any other explicit
                    // tray needs SelectSrcTray unless it is AsInPrinter or equals the printer's
                    // default paper source.
                    var srctr = ini.GetInt("Query", "SourceTrayID", -2);
                    if (srctr == (int)SourceTrayId.PageSizeBased)
                    {
                        if (!HasFeatureForFormat(hid, EProcID.SelectSrcTrayByPaperSize, fileType)) {
                            defered.Add(hid);
                            log.Warning($"PrintHelper{suffix} \"{hid}\" postponed due to: SelectSrcTrayByPaperSize\n");
                            continue;
                        }
                    }
                    else
                    {
                        if (srctr != (int)SourceTrayId.AsInPrinter && srctr != printerSettings.DefaultPageSettings.PaperSource.RawKind && !HasFeatureForFormat(hid, EProcID.SelectSrcTray, fileType))
                        {
                            defered.Add(hid);
                            log.Warning($"PrintHelper{suffix} \"{hid}\" postponed due to: SelectSrcTray\n");
                            continue;
                        }
                    }
                    // Per-page trays need their feature whenever the key exists, whatever its
                    // value.
                    if (ini.EntryExists("Query", "TrayIdForPages") && !HasFeatureForFormat(hid, EProcID.PrintOnSeveralSrcTrays, fileType))
                    {
                        defered.Add(hid);
                        log.Warning($"PrintHelper{suffix} \"{hid}\" postponed due to: PrintOnSeveralSrcTrays\n");
                        continue;
                    }
                    else
                    {
                        // Grayscale and color each need their own feature; other color modes need
                        // none.
                        var clrm = (EPrinterColorMode)ini.GetInt("Query", "ColorMode", -1);
                        if (clrm == EPrinterColorMode.Grayscale)
                        {
                            if (!HasFeatureForFormat(hid, EProcID.PrintInGrayscale, fileType))
                            {
                                defered.Add(hid);
                                log.Warning($"PrintHelper{suffix} \"{hid}\" postponed due to: PrintInGrayscale\n");
                                continue;
                            }
                        }
                        else if (clrm == EPrinterColorMode.Color && !HasFeatureForFormat(hid, EProcID.PrintInColor, fileType))
                        {
                            defered.Add(hid);
                            log.Warning($"PrintHelper{suffix} \"{hid}\" postponed due to: PrintInColor\n");
                            continue;
                        }

                    }
                    if (ini.EntryExists("Query", "ColorModeForPages") && !HasFeatureForFormat(hid, EProcID.PrintDifferentPagesInDifferentColorMode, fileType))
                    {
                        defered.Add(hid);
                        log.Warning($"PrintHelper{suffix} \"{hid}\" postponed due to: PrintDifferentPagesInDifferentColorMode\n");
                        continue;
                    }
                    // Page collage and Zoom10To500Percent scaling each defer helpers lacking the
                    // matching feature.
                    if (global::TaskProcessor.Communicator.Tp_PagesCollage.FromIni(ini).enabled && !HasFeatureForFormat(hid, EProcID.CollagePages, fileType))
                    {
                        defered.Add(hid);
                        log.Warning($"PrintHelper{suffix} \"{hid}\" postponed due to: PagesCollage\n");
                        continue;
                    }
                    if (ini.GetInt("Query", "ScaleMode", 0) == (int)EScaleMode.Zoom10To500Percent && !HasFeatureForFormat(hid, EProcID.PrintZoomLevel, fileType))
                    {
                        defered.Add(hid);
                        log.Warning($"PrintHelper{suffix} \"{hid}\" postponed due to: PrintZoomLevel\n");
                        continue;
                    }
                    result.Add(hid);
                    log.Info($"PrintHelper{suffix} \"{hid}\" accepted\n");
                }
            
                result.AddRange(defered);
            }
            else
            {
                // Copied so callers that reorder the chain don't change the cached map.
                result = new List<HelperId>(FormatsAndHelpers[fileType]);
                log.Info("Auto select helpers is disabled");
            }

            if (result.Contains(userSelect))
            {
                OrderByUserSelectedPriority(result, userSelect);
            }

            string str = $"Helpers{suffix} chain: ";
            foreach (var hid in result)
                str += $"\"{hid}\" ";
            log.Info(str);
            return RC.Ok;
        }

        /// <summary>
        /// Asks the engine, on every call, for the helper's info on that procedure with installed
        /// apps checked; true only if the returned source types include ft.
        /// </summary>
        bool HasFeatureForFormat(HelperId hid, EProcID pid, FileType ft)
        {
            var req = new CHelperInfo { procedureID = pid, checkInstalledApps = true };
            if (tlc.tpImpl.GetHelperInfo((EHelperID)hid, ref req) == RC.Ok)
            {
                return req.srcFilesList?.Contains((EFileType)ft) ?? false;
            }
            return false;
        }

        /// <summary>
        /// Moves the helper to the front if present; otherwise the list is unchanged.
        /// </summary>
        void OrderByUserSelectedPriority(List<HelperId> hids, HelperId userSelectedHelper)
        {
            if (hids.Contains(userSelectedHelper))
            {
                hids.Remove(userSelectedHelper);
                hids.Insert(0, userSelectedHelper);
            }
        }
        /// <summary>
        /// Moves the helpers named in order that are present to the front, in that order: hids [A,
        /// B, C] with order (C, A) become [C, A, B]. With UseInternalEnginesWheneverPossible set in
        /// the snapshot and a non-Ini type, the first MSOffice or Can2 found after index 0 is then
        /// moved to the front.
        /// </summary>
        void OrderByPriority(FileType from, List<HelperId> hids, params HelperId[] order)
        {
            var ord = new List<HelperId>();
            foreach (HelperId hid in order)
            {
                if (hids.Contains(hid))
                {
                    ord.Add(hid);
                    hids.Remove(hid);
                }
            }
            hids.InsertRange(0, ord);
            if ((originalIni?.GetBool("Query", "UseInternalEnginesWheneverPossible") ?? false) && from != FileType.Ini)
            {
                for (int i = 1; i < hids.Count; i++) //preserve the first helper in hids
                {
                    HelperId hid = hids[i];
                    if (hid != HelperId.MSOffice && hid != HelperId.Can2)
                        continue;
                    var ht = hids[i]; hids.RemoveAt(i); hids.Insert(0, ht);
                    break;
                }
            }
        }

        /// <summary>
        /// Reports which helpers print each format and which external applications may be involved.
        /// Apps are gathered from every helper's print info. Helpers answering UnsupportedFeature
        /// count only if their document-info procedure produces PDF or XPS, and a helper that
        /// throws is logged and skipped. The request is replaced by Retcode, one F_&lt;type&gt;
        /// list per format and AllPossibleApps; an empty helper map gives InternalError and no
        /// result.
        /// </summary>
        internal RC GetPrintFormats(IniFile ini, ref string result, ref string errorDetails)
        {
            RC rc;
            HashSet<AppId> appIds = new HashSet<AppId>();
            var r = new CHelperInfo { procedureID = EProcID.procPrintFile, checkInstalledApps = false };

            foreach (EHelperID hid in Enum.GetValues(typeof(EHelperID)))
            {
                if(hid == EHelperID.Invalid)
                {
                    continue;
                }
                try
                {
                    rc = tlc.tpImpl.GetHelperInfo(hid, ref r);
                    if (rc == RC.Ok)
                    {
                        if (r.externalAppsIDs != null)
                            foreach (var appId in r.externalAppsIDs)
                                appIds.Add(appId);
                    }
                    else if (rc == RC.UnsupportedFeature)
                    {
                        var rp = new CHelperInfo { procedureID = EProcID.procGetDocInfo, checkInstalledApps = false };
                        rc = tlc.tpImpl.GetHelperInfo(hid, ref rp);
                        if (rc == RC.Ok)
                        {
                            if (rp.dstFilesList.Contains(EFileType.PDF) || rp.dstFilesList.Contains(EFileType.XPS))
                            {
                                if (rp.externalAppsIDs != null)
                                    foreach (var appId in rp.externalAppsIDs)
                                        appIds.Add(appId);
                            }
                        }
                    }
                }catch(Exception ex) { log?.Error(ex.ToString()); }
            }
            rc = FormatsAndHelpers.Count > 0 ? RC.Ok : RC.InternalError;
            if (rc == RC.Ok)
            {
                tlc.con.Ok(" Ok \n");
                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                foreach (var pair in FormatsAndHelpers)
                {
                    ini.SetEnumList("Result", $"F_{pair.Key}", pair.Value);
                }
                if (!appIds.IsNullOrEmpty())
                    ini.SetEnumList("Result", "AllPossibleApps", appIds.ToList());
                result = ini.ToString();
            }
            else
            {
                tlc.con.Error($"GetPrintFormats: \"{rc.GetDescription()}\"\n");
            }

            tlc.tlapp.ForceRefreshUI();
            return rc;
        }

        /// <summary>
        /// Resolves which helper would print the file. The first of the chain is written to
        /// HelperId, with the auto-select flag in the same entry via the extra argument 1, matching
        /// how GetHelperListForFormat reads SetHelper_ keys. A failed type detection returns its
        /// code without a result.
        /// </summary>
        internal RC GetResolvedPrintSettingsForFile(IniFile ini, ref string result, ref string errorDetails)
        {
            RC rc;
            string filepath = ini.GetString("Query", "Filepath");
            if (filepath.IsNullOrEmpty())
                return RC.InternalError;

            bool defaultExtNotValid, autoSelectMostSuitableEngine;
            
            rc = tlc.GetFileType(filepath, out FileType srcf, out defaultExtNotValid);
            if (rc == RC.Ok)
            {
                List<HelperId> hlpList;
                rc = GetHelperListForFormat(ini, srcf, out hlpList, out autoSelectMostSuitableEngine, "");
                if (rc != RC.Ok)
                    return rc;
                if(hlpList.IsNullOrEmpty())
                    return RC.FileFormatNotSupported;
                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                ini.SetInt("Result", "HelperId", (int)hlpList[0]);
                ini.SetBool("Result", "HelperId", autoSelectMostSuitableEngine, 1);
                result = ini.ToString();
            }
            return rc;
        }

        /// <summary>
        /// True when the type is detected and some helper prints it, except WebP when
        /// OSVersionInfo.VersionNumber is below 19. When detection flags the extension,
        /// correctExtension is the type's enum name, e.g. Pdf.
        /// </summary>
        public bool CanPrintFile(string filepath, out string correctExtension)
        {            
            correctExtension = null;
            FileType fileType;
            bool result;
            if (tlc.GetFileType(filepath, out fileType, out result) == RC.Ok && FormatsAndHelpers.ContainsKey(fileType))
            {
                if(fileType == FileType.WebP && (int)OSVersionInfo.VersionNumber < 19)
                    return false;

                if (result)
                    correctExtension = $"{fileType}";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps Query keys, plus color thresholds from FileInfo, to CPrintSettings with their
        /// defaults, then adds page alignment, collage and print-to-file output. Text, image and
        /// barcode operations marked for printing become per-page print watermarks;
        /// printInWatermarks stays unset when there are none.
        /// </summary>
        internal static CPrintSettings GetPrintSettingsFromIni(IniFile ini)
        {
            CPrintSettings ps =  new CPrintSettings(null)
            {
                sPrinterName = ini.GetString("Query", "PrinterName"),
                nColorMode = (EPrinterColorMode)ini.GetInt("Query", "ColorMode", -1),
                bUseAntialiasing = ini.GetBool("Query", "UseAntialiasing", true),
                bPrintAsImage = ini.GetBool("Query", "PrintAsImage"),
                rasterizationResolution = ini.GetInt("Query", "RasterizationResolution", 300),
                bVectorizeText = ini.GetBool("Query", "VectorizeText"),
                sPageRange = ini.GetString("Query", "PageRange", "all"),
                nPageRangeSelection = (EPageRangeSelection)ini.GetInt("Query", "PageRangeSelection", 0),
                nReverseOrder = (EPrintOrder)ini.GetInt("Query", "ReverseOrder"),
                nCollate = (ECollationMode)ini.GetInt("Query", "Collate", 1),
                nCopies = ini.GetInt("Query", "Copies", 1),
                nPageOrientation = (EPageOrientation)ini.GetInt("Query", "PageOrientation", 3),
                nDuplexMode = (EDuplexMode)ini.GetInt("Query", "DuplexMode", -1),
                nPaperSizeID = ini.GetInt("Query", "PaperSizeID", -2),
                bAllowCustomPaperSizeCreation = ini.GetBool("Query", "AllowCustomPaperSizeCreation"),
                nSourceTrayID = ini.GetInt("Query", "SourceTrayID", -2),
                nResolutionID = ini.GetInt("Query", "ResolutionID", -999),
                nAutoRotate = (EAutoRotation)ini.GetInt("Query", "AutoRotate", 1),
                nHorAlign = (EHAlign)ini.GetInt("Query", "HorAlign", 0),
                nVerAlign = (EVAlign)ini.GetInt("Query", "VerAlign", 0),
                nHorOffset = ini.GetInt("Query", "HorOffset", 0),
                nVerOffset = ini.GetInt("Query", "VerOffset", 0),
                nScaleMode = (EScaleMode)ini.GetInt("Query", "ScaleMode", 0),
                nZoomPercent = ini.GetInt("Query", "ZoomLevel", 100),
                bIgnoreHardMargins = ini.GetBool("Query", "IgnoreHardMargins"),
                bPrintCutMarks = ini.GetBool("Query", "PrintCutMarks"),
                nCutMarksOffset = ini.GetInt("Query", "CutMarksOffset"),
                bOverprint = ini.GetBool("Query", "Overprint"),
                sPrintingColorProfile = ini.GetString("Query", "PrintingColorProfile"),
                m_nPagesPerPrintJob = ini.GetInt("Query", "PrintEveryNPagesAsNewPrintJob"),
                minColorPixelsQtyPercentThreshold = ini.GetFloat("FileInfo", "ColorPage_PixelThreshold", 0.3M),
                minColorChannelsDifferencePercentThreshold = ini.GetFloat("FileInfo", "ColorPage_ChannelThreshold", 6)
            };

            global::TaskProcessor.Communicator.Tp_PageAlignment.FromIni(ini).To_AlignForPages(ps);

            var tpc = global::TaskProcessor.Communicator.Tp_PagesCollage.FromIni(ini);
            if(tpc.enabled)
                tpc.To_CPagesCollage(ps);

            // Print-to-file output is the folder plus the source name plus the extension the
            // printer's output format implies, then made unique. Example: report.docx into D:\out
            // gives D:\out\report.<ext>, or a unique variant if that name is taken.
            global::TaskProcessor.Communicator.Tp_PrintToFile ptp = global::TaskProcessor.Communicator.Tp_PrintToFile.FromIni(ini);
            if (ptp.enabled)
            {
                ps.bPrintToFile = true;
                ps.sPrintoutFilePath = Utils.LongPath.Combine(ptp.folder
                    , $"{Utils.LongPath.GetFileNameWithoutExtension(ini.GetString("Query", "Filepath", "file"))}.{PrinterWrapper.DetectOutputFileFormat(ps.sPrinterName, true)}");
                ps.sPrintoutFilePath = FSExtensions.MakeFilenameUnique(ps.sPrintoutFilePath);
            }

            var perPageWatermarks = new List<CPerPageWatermark>();

            global::TaskProcessor.Communicator.EditOperationsHelper.EnumAllEditOperations(ini, (pid, sect, idx, tpObj) =>
            {
                switch (pid)
                {
                    case ProcId.AddTextWatermark:
                        if (tpObj is global::TaskProcessor.Communicator.Tp_TextWatermark twm && twm.forPrinting)
                        {
                            CTextOnPageWatermark cpwm = new CTextOnPageWatermark(null);
                            twm.To_CTextOnPageWatermark(cpwm);
                            perPageWatermarks.Add(cpwm);
                        }
                        break;
                    case ProcId.AddImageWatermark:
                        if (tpObj is global::TaskProcessor.Communicator.Tp_ImageWatermark iwm && iwm.forPrinting)
                        {
                            CImageFileOnPageWatermark cpwm = new CImageFileOnPageWatermark(null);
                            iwm.To_CImageFileOnPageWatermark(cpwm, (wmr, pr) => TLCore.Instance.PrepareImageWatermark(wmr, pr));
                            perPageWatermarks.Add(cpwm);
                        }
                        break;
                    case ProcId.AddBarcode:
                        if (tpObj is global::TaskProcessor.Communicator.Tp_BarcodeWatermark bwm && bwm.forPrinting)
                        {
                            CBarcodeOnPageWatermark cpwm = new CBarcodeOnPageWatermark(null);
                            bwm.To_CBarcodeOnPageWatermark(cpwm);
                            perPageWatermarks.Add(cpwm);
                        }
                        break;
                    default:
                        break;
                }
                return true;
            });
            if (!perPageWatermarks.IsEmpty())
                ps.printInWatermarks = perPageWatermarks;

            return ps;
        }

        /// <summary>
        /// Splits a print into jobs of at most MaxCopiesPerJob copies. Example: 7 copies with a
        /// maximum of 3 give count 2 and remainder 1, so three jobs of 3, 3 and 1. In
        /// BetweenPrintJob cover mode a cover comes before every job but the first and an end cover
        /// after every job but the last. Total copies are restored and page counts summed for the
        /// caller; an engine failure stops the loop with its code.
        /// </summary>
        RC Tp_Print(Print_DataExchange pde, List<Tuple<string, FileType, int>> stat)
        {
            int maxCopiesPerJob = originalIni.GetInt("Query", "MaxCopiesPerJob", -1);
            int totalCopies = pde.PrintSettings.nCopies;
            if (maxCopiesPerJob >= 1 && totalCopies > 1 && totalCopies > maxCopiesPerJob)
            {
                int count = totalCopies / maxCopiesPerJob;
                int lastPartCopies = totalCopies % maxCopiesPerJob;
                if (lastPartCopies != 0)
                    ++count;
                string filepath = originalIni.GetString("Query", "Filepath");
                string originalFilepath = originalIni.GetString("Query", "OriginalFilepath", null) ?? filepath;
                string dummy = "";
                int printedPages = 0;
                RC rc = RC.UndefinedError;
                for (int i = 0; i < count; ++i)
                {
                    if (lastPartCopies != 0 && i == count - 1)
                        pde.PrintSettings.nCopies = lastPartCopies;
                    else
                        pde.PrintSettings.nCopies = maxCopiesPerJob;
                    // Reset for each job so only this job's pages are added to the sum.
                    pde.nPrintedPages = 0;
                    if (i > 0 && printCoverPage && cpm == CoverPageMode.BetweenPrintJobIfMaxCopiesPerJobIsSet)//substitute for cover
                    {
                        rc = PrintCoverPage(filepath, originalFilepath, CoverPageType.ServicePage, stat, ref dummy);
                        if (rc != RC.Ok)
                            return rc;
                    }
                    rc = tlc.tpImpl.PrintFile(ref pde);
                    if (rc != RC.Ok)
                        break;
                    if (i < (count - 1) && printEndCoverPage && cpm == CoverPageMode.BetweenPrintJobIfMaxCopiesPerJobIsSet)//substitute for cover
                    {
                        rc = PrintCoverPage(filepath, originalFilepath, CoverPageType.EndCoverPage, stat, ref dummy);
                        if (rc != RC.Ok)
                            return rc;
                    }
                    printedPages += pde.nPrintedPages;
                }
                //restore total for external usage
                pde.PrintSettings.nCopies = totalCopies;
                //correct total for external usage
                pde.nPrintedPages = printedPages;
                return rc;
            }

            return tlc.tpImpl.PrintFile(ref pde);
        }

        /// <summary>
        /// Prints the main document. A Word-style page range is first turned into a real range by
        /// the MSOffice helper, for Doc and DocX only; other types or a failed conversion return
        /// InvalidPageRange. If printing fails and placeholders for failed files are enabled, a
        /// placeholder page is printed, but the original failure code is still returned.
        /// </summary>
        private RC print_content(IniFile ini2, List<Tuple<string, FileType, int>> stat2, ref string errorDetails2, string originalFilepath)
        {
            string pagerange = ini2.GetString("Query", "PageRange", "all");
            if (Utils.PageRangeWrapper.IsWordStylePageRange(pagerange))
            {
                //get real pagerange value
                string filepath = originalIni.GetString("Query", "Filepath");
                if (filepath.IsNullOrEmpty())
                    return RC.InternalError;
                FileType srcf = default;
                tlc.fileInfo.GetFileType(filepath, out srcf, false);
                if (srcf == FileType.Doc || srcf == FileType.DocX)
                {
                    GetInfo_DataExchange gi = new GetInfo_DataExchange(null)
                    {
                        processFilesLocallyOnly = originalIni.GetBool("Query", "ProcessFilesLocallyOnly"),

                        sFile = filepath,
                        nMode = EGetInfoMode.EImpReturn_AsPageRange,
                        sPageRange = pagerange,
                        helperID = EHelperID.MSOffice
                    };
                    gi.saPassword.UnionWithCheckNull(originalIni.GetStringList("Query", "SrcPwd"));
                    try
                    {
                        log.Info($"Try to transform Page Range: \"{pagerange}\"");
                        RC giRc = tlc.tpImpl.GetDocInfo(ref gi);
                        if (giRc == RC.Ok)
                        {
                            log.Info($"Page Range transformed: \"{pagerange}\" -> \"{gi.sPageRange}\"");
                            ini2.SetString("Query", "PageRange", gi.sPageRange);
                        }
                        else
                        {
                            log.Error($"Invalid Page Range \"{pagerange}\": \"{giRc.GetDescription()}\"");
                            return RC.InvalidPageRange;
                        }

                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.ToString());
                        log.Error($"Invalid Page Range: \"{pagerange}\"");
                        return RC.InvalidPageRange;
                    }
                }
                else
                {
                    log.Error($"MsWord style Page Range applicable for .DOC and .DOCX files only! \"{LongPath.GetFileName(filepath)}\"");
                    return RC.InvalidPageRange;
                }
            }

            //copy settings that are importent for printing
            ini2.CopyEntryFrom(originalIni, "Query", "OriginalFilepath");//need for macros "name" expantion
            RC rc = PrintFile1(ini2, stat2, ref errorDetails2);
            ini2.RemoveEntry("Query", "OriginalFilepath");
            if (rc != RC.Ok && printPlaceholderInsteadOfFailedFile)
            {
                HandleFailedFile(out string placeholderErrorDetails);
                errorDetails2 += placeholderErrorDetails;
            }
            return rc;

            // An empty FailedFilePlaceholderPath means no placeholder and returns Ok. A leading
            // '*' marks a literal path; otherwise it names a .placeholder file in
            // FailedFilePlaceholders beside the application. The service page is built in a temp
            // folder, with a retcode macro that gives the failed code's description, then printed
            // as a one-page added page from the placeholders tray. The folder is removed in
            // finally, and exceptions are logged.
            RC HandleFailedFile(out string placeholderErrorDetails)
            {
                placeholderErrorDetails = null;
                RC prc = RC.UndefinedError;
                string placeholderFolder = "";
                try
                {
                    string placeholderPath = ini2.GetString("Query", "FailedFilePlaceholderPath");
                    if (placeholderPath.IsNullOrEmpty())
                        return RC.Ok;
                    if (placeholderPath.StartsWith("*"))
                        placeholderPath = placeholderPath.Substring(1);
                    else
                        placeholderPath = LongPath.Combine(AppContext.BaseDirectory, $"FailedFilePlaceholders\\{placeholderPath}.placeholder");

                    placeholderFolder = FSExtensions.GetUniqueFolder(tlc.tempFolderPath, "ffp", true);
                    prc = tlc.CreateServicePage(originalFilepath, placeholderPath, placeholderFolder
                        , mrs => mrs.AdditionalMacroshandler = (macro, parameters) => macro == "retcode" ? rc.GetDescription() : null
                        , out string placeholder, out placeholderErrorDetails);
                    if (prc == RC.Ok)
                    {
                        log.Warning($"\"{FSExtensions.ShortenPathUsingMacros(originalFilepath)}\" will be replaced with placeholder");
                    }
                    else
                    {
                        log.Error($"Create placeholder for file \"{FSExtensions.ShortenPathUsingMacros(originalFilepath)}\" failed: {prc.GetDescription()}");
                        return prc;
                    }

                    IniFile nope = new IniFile();
                    nope.SetString("Query", "Filepath", placeholder);
                    nope.SetBool("Query", "ThisIsAdditionalPage", true);
                    nope.SetString("Query", "PageRange", "1");
                    nope.CopyEntryFrom(originalIni, "Query", "PrinterName");
                    nope.CopyEntryFrom(originalIni, "Query", "PrinterRawDevmode");
                    SetCoverTrayByCoverType(CoverPageType.FailedFilePlaceholder, nope);
                    nope.CopyEntryFrom(originalIni, "Query", "AdditionalPaperSize");
                    prc = PrintFile1(nope, stat2, ref placeholderErrorDetails);
                }
                catch (Exception ex)
                {
                    log.Error(ex.ToString());
                }
                finally
                {
                    FSExtensions.DeleteFolder(placeholderFolder);
                }
                return prc;
            }
        }

        /// <summary>
        /// Prints one extracted attachment by reusing the working ini, so Filepath is overwritten
        /// each time. For a placeholder entry, SourceTrayID is saved under SourceTrayID-1 and
        /// replaced by PlaceholdersTrayID. After printing it is restored and the backup removed, so
        /// the next attachment uses the normal tray.
        /// </summary>
        private RC print_attachment(ref string errorDetails, IniFile ini2, List<Tuple<string, FileType, int>> stat1, Utils.Archive.Entry tmpFile)
        {
            ini2.SetString("Query", "Filepath", tmpFile.path);
            bool tmfpl = false;
            if (tmpFile.data != null && tmpFile.data.ContainsKey("ThisIsPlaceholder") && tmpFile.data["ThisIsPlaceholder"] is bool tmp)
                tmfpl = tmp;
            if (tmfpl)
                {
                    ini2.SetInt("Query", "SourceTrayID-1", ini2.GetInt("Query", "SourceTrayID", -3));
                    ini2.SetInt("Query", "SourceTrayID", ini2.GetInt("Query", "PlaceholdersTrayID", -3));
                }
            RC rc = PrintFile1(ini2, stat1, ref errorDetails);
            if (ini2.EntryExists("Query", "SourceTrayID-1"))
                {
                    ini2.SetInt("Query", "SourceTrayID", ini2.GetInt("Query", "SourceTrayID-1", -3));
                    ini2.RemoveEntry("Query", "SourceTrayID-1");
                }
            return rc;
        }

    }

}
