/*
 * Builds print requests as IniFile sections, sends them through SendCommand, and reads the
 * "Result" section of the same IniFile back to report pages and per-file outcomes. PrintFile
 * handles one file. Before building its request, it hands the file to TryPrintWithSinglePrintJob
 * whenever cover pages or attachments must share one job. PrintFileList and PrintFileListAsCollage
 * send a prepared list and sort each returned file into printed or failed lists. The
 * supported-format tables are fetched from the server once and kept until Cleanup clears them. The
 * SetSettingsFor... helpers swap in page-specific printer settings and return a snapshot that must
 * later be passed to RestoreSettings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils;

namespace TaskProcessor.Communicator
{

public class Printer : TaskInvoker
{
    /// <summary>
    /// Carries extra request entries into PrintFile and collects what was printed back out to the
    /// caller.
    /// </summary>
    public class PrintFileParam
    {
        /// <summary>
        /// Merged into the request after every built-in entry. Its Query/ThisIsAdditionalPage flag
        /// marks a preview request, which skips the single-job path and the service-page and
        /// edit-operation entries. The single-job path also reads cover templates from it and moves
        /// CloseAfterJob out of it.
        /// </summary>
        public IniFile additionalIni;
        /// <summary>
        /// Tuples of path, file type and page count. Stays null until a successful print returns at
        /// least one file. Results are appended, never replaced, so reusing one instance across
        /// calls accumulates entries.
        /// </summary>
        public List<Tuple<string, FileType, int>> printedFiles;
    }

    /// <summary>
    /// Appended after srcPwd into the same Query/SrcPwd list, so both sets of passwords are sent.
    /// </summary>
    public List<string> additionalSrcPwd;
    public PrintSettings ps;

    public bool DisablePrintingEmptyPages { get; set; }

    /// <summary>
    /// Written to the Query section only for non-preview prints, and persisted through the
    /// Interface section.
    /// </summary>
    public Tp_PrintServicePagesOnly PrintServicePagesOnly { get; protected set; } = new Tp_PrintServicePagesOnly();

    /// <summary>
    /// Passed to ps.SaveTo by PrintFile, both list-print methods and SavePrintSetting.
    /// GetResolvedPrintSettingsForFile passes false instead.
    /// </summary>
    public bool RememberPrinterNameAndSettings { get; set; } = true;
    public bool RestorePrinterPropertiesOnExit { get; set; } = true;

    // Manages templates
    public string Def_CoverPageTemplate = "Filename with Print Conductor logo";
    /// <summary>
    /// Defaults that LoadAdditionalSettings uses when the Interface key is missing.
    /// Def_CoverPageTemplate serves as the default for both the cover and the end-cover template.
    /// </summary>
    public string Def_AttachmentsCoverPagePageTemplate = "Blank";
    public string Def_FailedFilePlaceholderTemplate = "Failed file placeholder";

    // engine that renders the HTML report page
    public HelperId printReportHelperId = HelperId.EOPdf;

    /// <summary>
    /// Template names persisted in the Interface section. FolderCoverPageTemplate takes its default
    /// from a literal in LoadAdditionalSettings, not from a Def_ field.
    /// </summary>
    public string CoverPageTemplate { get; set; } = "";
    public string EndCoverPageTemplate { get; set; } = "";
    public string FolderCoverPageTemplate { get; set; } = "";
    public string AttachmentsCoverPagePageTemplate { get; set; } = "";

    public Printer() : base()
    {
        // The settings object is created once per Printer and is given this instance.
        ps = new PrintSettings(this);
    }

    /// <summary>
    /// Cache filled by FillPrintFormatsList, which treats an empty dictionary as "not loaded yet".
    /// After a failed query it holds a single Unknown entry, so it is non-empty and no further
    /// query is made until Cleanup clears it.
    /// </summary>
    private readonly Dictionary<FileType, List<HelperId>> _availablePrintFormats = new Dictionary<FileType, List<HelperId>>();
    /// <summary>
    /// File types whose printing depends on an application whose status is not CanUsed, each mapped
    /// to those applications and their status.
    /// </summary>
    private readonly Dictionary<FileType, List<Tuple<AppId, AppStatus>>> _needInstallApps = new Dictionary<FileType, List<Tuple<AppId, AppStatus>>>();
    private List<AppId> _allPossibleApps = new List<AppId>();

    /// <summary>
    /// Clearing the three caches makes the next read of AvailablePrintFormats, NeedInstallApps or
    /// AllPossibleApps query the server again.
    /// </summary>
    public override void Cleanup()
    {
        base.Cleanup();

        _availablePrintFormats.Clear();
        _needInstallApps.Clear();
        _allPossibleApps.Clear();
    }

    /// <summary>
    /// Returns ProcessBusy while the executor is working. Otherwise it either delegates to the
    /// single-job path or sends one PrintFile request and returns the server's code. When pfp is
    /// given and the print succeeds, each printed file is appended to pfp.printedFiles.
    /// </summary>
    public virtual RC PrintFile(FileSource fs, PrintFileParam pfp = null)
    {
        if (executorDoing) return RC.ProcessBusy;

        // A null pfp, a null additionalIni or a missing key all yield false, meaning a normal
        // (non-preview) print.
        bool sessionPreview = pfp?.additionalIni?.GetBool("Query", "ThisIsAdditionalPage", false) ?? false;
        // When the single-job path applies, its code is returned directly and none of the request
        // building below runs.
        if (!sessionPreview && TryPrintWithSinglePrintJob(fs, pfp, out RC singlePrintJobrc)) return singlePrintJobrc;

        DateTime start = DateTime.Now;
        long fileLength = fs.filepath.GetFileLength();
        // The size is left out of the title when the length is 0. For example, a 0-byte file gets
        // a title with only its path and the printer name.
        string title = fileLength == 0 ? $"Print \"{fs.filepath.ShortenPathUsingMacros()}\" to \"{ps.PrinterName}\"" :
            $"Print {fileLength.ByteSize2ShortString()} \"{fs.filepath.ShortenPathUsingMacros()}\" to \"{ps.PrinterName}\"";
        RC rc = RC.UndefinedError;
        // Redirects log output into a new record. The finally block closes that record even if
        // building or sending the request throws.
        var logtl = log?.RedirectOutputTo(log?.NewRec(title, "?"));

        try
        {
            IniFile ini = new IniFile
            {
                { "Query", "Verb", "PrintFile"},
                { "Query", "Filepath", fs.filepath},
            };

            // The archive name and its duplicate index are stored as two values of the same
            // Archive key, at positions 0 and 1.
            if (!fs.archive.IsNullOrEmpty())
            {
                ini.SetString("Query", "Archive", fs.archive, 0);
                ini.SetInt("Query", "Archive", fs.archiveDuplicateIndex, 1);
            }

            ini.SetString("Query", "OriginalFilepath", fs.filepath);
            ini.SetBool("Query", "ProcessFilesLocallyOnly", processFilesLocallyOnly);
            ini.SetInt("Query", "RasterizationResolution", rasterizationResolution);
            // An empty or whitespace-only range is sent as "all".
            ini.SetString("Query", "PageRange", string.IsNullOrWhiteSpace(pageRange) ? "all" : pageRange);

            ini.SetBool("Query", "PrintCoverPage", PrintCoverPage);
            ini.SetBool("Query", "PrintEndCoverPage", PrintEndCoverPage);
            ini.SetBool("Query", "CoverInTheSamePrintJob", CoverInTheSamePrintJob);

            ini.SetBool("Query", "PrintCoverPageBeforeAttachments", PrintCoverPageBeforeAttachments);

            ini.SetBool("Query", "PrintPlaceholderInsteadOfFailedFile", PrintPlaceholderInsteadOfFailedFile);
            ini.SetString("Query", "FailedFilePlaceholderPath", failedFilePlaceholderPath);

            // Runs before the Copies override below, so the copy count from CopiesFromDevmode
            // replaces any Copies value written here.
            ps.SaveTo(ini, "Query", RememberPrinterNameAndSettings);
            // A CopiesFromDevmode of 0 leaves the copy count as ps.SaveTo wrote it.
            if (ps.copiesAsInPrinter && ps.CopiesFromDevmode != 0)
            {
                ini.SetInt("Query", "Copies", ps.CopiesFromDevmode);
                log.Info($"Set copies from DEVMODE: {ps.CopiesFromDevmode}");
            }
            ini.SetStringList("Query", "SrcPwd", srcPwd);
            ini.AddStringList("Query", "SrcPwd", additionalSrcPwd);
            ini.SetStringList("Query", "ExtractIncludeMask", extractIncludeMask);
            ini.SetStringList("Query", "ExtractExcludeMask", extractExcludeMask);
            ini.SetInt("Query", "SortAttachments", (int)sortAttachments);
            ini.SetInt("Query", "UnknownAttachmentAction", (int)unknownAttachmentAction);
            ini.SetString("Query", "PlaceholderPath", placeholderPath);

            ini.SetBool("Query", "DisablePrintingEmptyPages", DisablePrintingEmptyPages);

            ini.SetBool("Query", "UseInternalEnginesWheneverPossible", useInternalEnginesWheneverPossible);
            ini.SetString("Query", "PrintingColorProfile", ps.acrobat_PrintingColorProfile);
            ini.SetBool("Query", "UseAntialiasing", useAntialiasing);

            // This mask goes to the Attachments section, not Query.
            ini.SetStringList("Attachments", "PrintPlaceholderInsteadOfAttachmentMask", ps.printPlaceholderInsteadOfAttachmentMask);
            SaveFileInfoSetting(ini, "FileInfo");

            if (pfp != null && pfp.additionalIni != null)
                ini.Add(pfp.additionalIni, true);

            // Only enabled edit operations, cloned under the "EditOper_" prefix, are added.
            if (!sessionPreview)
            {
                PrintServicePagesOnly.Set(ini, "Query", "");
                ini.Add(EditOperationsHelper.CloneEnabledOnlyEditOpers(EditOperSettings, "EditOper_"), true);
            }

            // The same IniFile serves as request and response: the Result and F_i sections read
            // below are filled in by this call.
            rc = SendCommand(ini);
            AttachLogFromTL(logtl, rc, start);
            if (rc == RC.Ok)
            {
                if (pfp != null)
                {
                    // Result/PrintedFiles gives the count n, and each file has its own section F_0
                    // through F_{n-1} with Path, Type and Pages. For example, n=2 with pages 3 and
                    // 5 gives pp=8 and logs "Printed 2 file(s), 8 total page(s)".
                    int n = ini.GetInt("Result", "PrintedFiles", 0);
                    int pp = 0;
                    for (int i = 0; i < n; i++)
                    {
                        string sect = $"F_{i}";
                        string fp = ini.GetString(sect, "Path", "");
                        FileType tp = (FileType)ini.GetInt(sect, "Type", (int)FileType.Unknown);
                        int pg = ini.GetInt(sect, "Pages", 0);

                        // With n=0 the list is never created and stays null.
                        if (pfp.printedFiles == null)
                            pfp.printedFiles = new List<Tuple<string, FileType, int>>();

                        pfp.printedFiles.Add(Tuple.Create(fp, tp, pg));

                        pp += pg;
                    }

                    log?.Ok($"Printed {n} file(s), {pp} total page(s)");
                }
                else
                    log?.Ok("Print Ok");
            }
        }
        finally
        {
            CloseLogRecord(logtl, rc);
        }

        return rc;
    }

    /// <summary>
    /// Sends flist merged with the printer settings as one PrintFileList request. Results come back
    /// as multi-value keys Result/F_i holding path, type, pages, per-file code and source-list
    /// index at positions 0 through 4. Each file goes to printedFiles if its own code is Ok and to
    /// failedFiles otherwise. Either list may be null, in which case those items are dropped.
    /// </summary>
    public virtual RC PrintFileList(IniFile flist, List<StatisticPrnItem> printedFiles, List<StatisticPrnItem> failedFiles)
    {
        if (executorDoing) return RC.ProcessBusy;

        RC rc = RC.UndefinedError;
        var logtl = log?.RedirectOutputTo(log?.NewRec($"Single-print-job: Print file list to \"{ps.PrinterName}\"", "?"));
        try
        {
            IniFile ini = new IniFile
            {
                {  "Query", "Verb", "PrintFileList" },
            };

            ini.SetInt("Query", "RasterizationResolution", rasterizationResolution);
            ini.SetString("Query", "PrintJobName", ps.printJobName);

            ps.SaveTo(ini, "Query", RememberPrinterNameAndSettings);

            // flist is merged after the printer settings.
            ini.Add(flist, true);

            // All EditOper_ sections are cloned when at least one exists; PrintFile, by contrast,
            // clones only the enabled ones.
            var emo = EditOperSettings?.EnumSections("EditOper_");
            if (!emo.IsNullOrEmpty())
                ini.Add(EditOperSettings.Clone("EditOper_"), true);

            DateTime start = DateTime.Now;
            rc = SendCommand(ini);
            AttachLogFromTL(logtl, rc, start);
            if (rc == RC.Ok)
            {
                int n = ini.GetInt("Result", "Files", 0);

                for (int i = 0; i < n; i++)
                {
                    string sect = $"F_{i}";
                    // Result index i is matched to the F_i section of flist below, so both use the
                    // same section names.
                    string filepath = ini.GetString("Result", sect, "");
                    FileType srcf = (FileType)ini.GetInt("Result", sect, (int)FileType.Unknown, 1);
                    int printedPages = ini.GetInt("Result", sect, 0, 2);
                    // The stored integer is read as unsigned before the cast to RC.
                    RC src_rc = (RC)(uint)ini.GetInt("Result", sect, (int)RC.UndefinedError, 3);
                    int srcListIdx = ini.GetInt("Result", sect, 0, 4);

                    // The source path comes from flist's F_i/SrcFilepath and falls back to the
                    // returned path. pdfFilepath always holds the path the server returned.
                    var item = new StatisticPrnItem
                    {
                        srcFilepath = flist.GetString(sect, "SrcFilepath", filepath),
                        filepath = flist.GetString(sect, "SrcFilepath", filepath),
                        pdfFilepath = filepath,
                        srcf = srcf,
                        printedPages = printedPages,
                        rc = src_rc,
                        srcListIdx = srcListIdx,
                    };

                    if (src_rc == RC.Ok)
                        printedFiles?.Add(item);
                    else
                        failedFiles?.Add(item);
                }

                // Any failure turns the summary into a warning and marks the log record with
                // attribute "w". The method's own return code stays as the request's code.
                if (failedFiles?.Count > 0)
                {
                    log?.Warning($"{printedFiles?.Count ?? 0} file(s) printed sucessfully, {failedFiles.Count} failed");
                    logtl.attr = "w";
                }
                else
                    log?.Ok("Ok");
            }
            else
            {
                log?.Error("Print file list error: " + rc.GetDescription());
            }
        }
        finally
        {
            CloseLogRecord(logtl, rc);
        }

        return rc;
    }

    /// <summary>
    /// Same request and result handling as PrintFileList, but with the PrintFileListAsCollage verb.
    /// When flist lacks SrcFilepath, the path falls back to "" rather than the returned path.
    /// Logging reads the raw XML from logTL_Filepath directly, deletes that file, and the finally
    /// block only restores log output.
    /// </summary>
    public virtual RC PrintFileListAsCollage(IniFile flist, List<StatisticPrnItem> printedFiles, List<StatisticPrnItem> failedFiles)
    {
        if (executorDoing) return RC.ProcessBusy;

        RC rc = RC.UndefinedError;
        var logtl = log?.RedirectOutputTo(log?.NewRec($"Single-print-job: Print file list as collage to \"{ps.PrinterName}\"", "?"));
        try
        {
            IniFile ini = new IniFile
            {
                { "Query", "Verb", "PrintFileListAsCollage"},
            };

            ini.SetInt("Query", "RasterizationResolution", rasterizationResolution);
            ini.SetString("Query", "PrintJobName", ps.printJobName);

            ps.SaveTo(ini, "Query", RememberPrinterNameAndSettings);

            ini.Add(flist, true);

            var emo = EditOperSettings?.EnumSections("EditOper_");
            if (!emo.IsNullOrEmpty())
                ini.Add(EditOperSettings.Clone("EditOper_"), true);

            rc = SendCommand(ini);
            // The raw log is attached and the code is set before the file at logTL_Filepath is
            // deleted.
            logtl?.AddRawXml(logTL_Filepath);
            logtl?.Set(rc);
            logTL_Filepath.DeleteFile();
            if (rc == RC.Ok)
            {
                int n = ini.GetInt("Result", "Files", 0);

                for (int i = 0; i < n; i++)
                {
                    string sect = $"F_{i}";
                    string filepath = ini.GetString("Result", sect, "");
                    FileType srcf = (FileType)ini.GetInt("Result", sect, (int)FileType.Unknown, 1);
                    int printedPages = ini.GetInt("Result", sect, 0, 2);
                    RC src_rc = (RC)(uint)ini.GetInt("Result", sect, (int)RC.UndefinedError, 3);
                    int srcListIdx = ini.GetInt("Result", sect, 0, 4);

                    var item = new StatisticPrnItem
                    {
                        srcFilepath = flist.GetString(sect, "SrcFilepath", ""),
                        filepath = flist.GetString(sect, "SrcFilepath", ""),
                        pdfFilepath = filepath,
                        srcf = srcf,
                        printedPages = printedPages,
                        rc = src_rc,
                        srcListIdx = srcListIdx,
                    };

                    if (src_rc == RC.Ok)
                        printedFiles?.Add(item);
                    else
                        failedFiles?.Add(item);
                }

                if (failedFiles?.Count > 0)
                {
                    log?.Warning($"{printedFiles?.Count ?? 0} file(s) printed sucessfully, {failedFiles.Count} failed");
                    logtl.attr = "w";
                }
                else
                    log?.Ok("Ok");
            }
            else
            {
                log?.Error("Print file list as collage error: " + rc.GetDescription());
            }
        }
        finally
        {
            log?.RestoreOutput(logtl);
        }

        return rc;
    }

    /// <summary>
    /// Asks the server which helper it would pick for filepath and whether it would auto-select the
    /// engine. Both outputs are set to Unknown and true before the Busy check, so callers get those
    /// defaults even on ProcessBusy or failure.
    /// </summary>
    public virtual RC GetResolvedPrintSettingsForFile(string filepath, out HelperId hid, out bool autoSelectMostSuitableEngine)
    {
        hid = HelperId.Unknown;
        autoSelectMostSuitableEngine = true;

        if (Busy) return RC.ProcessBusy;

        RC rc = RC.UndefinedError;
        var logtl = CreateLogRecord("Get resolved print settings for file");
        try
        {
            IniFile ini = new IniFile
            {
                { "Query", "Filepath", filepath},
                { "Query", "Verb", "GetResolvedPrintSettingsForFile" },
            };

            // Printer settings are saved with false instead of RememberPrinterNameAndSettings.
            ps.SaveTo(ini, "Query", false);

            DateTime start = DateTime.Now;
            rc = SendCommand(ini);
            AttachLogFromTL(logtl, rc, start);

            if (rc == RC.Ok)
            {
                // Result/HelperId holds the helper id at position 0 and the auto-select flag at
                // position 1.
                hid = (HelperId)ini.GetInt("Result", "HelperId", (int)HelperId.Unknown);
                autoSelectMostSuitableEngine = ini.GetBool("Result", "HelperId", true, 1);
            }
            else
                log?.Error($"File: \"{filepath}\"");
        }
        finally
        {
            CloseLogRecord(logtl, rc);
        }

        return rc;
    }

    /// <summary>
    /// Returns false without printing unless covers or attachments must go into the same job. Once
    /// it runs a SinglePrintJob it always returns true, and the outcome is carried in rc instead.
    /// </summary>
    private bool TryPrintWithSinglePrintJob(FileSource fs, PrintFileParam pfp, out RC rc)
    {
        rc = RC.UndefinedError;

        // Covers count only when at least one cover kind is on and they are set to share the job.
        bool cover = (PrintCoverPage || PrintEndCoverPage) && this.CoverInTheSamePrintJob;

        bool printAttachments = false;
        // Attachments count only when not ignored, set to share the job, and the file's type can
        // carry attachments. The status returned by GetFileType is not checked; only srcFileType
        // is used.
        if (ps.printAttachments != PrintAttachments.Ignore && ps.attachmentsInTheSamePrintJob)
        {
            fileInfo.GetFileType(fs.filepath, out FileType srcFileType, false);
            if (FilesInfo.CanHasAttachments(srcFileType))
                printAttachments = true;
        }

        if (!cover && !printAttachments)
            return false;

        SinglePrintJob spj = null;
        var logtl = log?.RedirectOutputTo(log?.NewRec($"Print \"{fs.filepath.ShortenPathUsingMacros()}\" to \"{ps.PrinterName}\"", "?"));
        try
        {
            log?.Warning($"Print as single print job due to: cover={cover}, attachments={printAttachments}");

            spj = new SinglePrintJob(this, log);

            string attTempl = "";
            string endTempl = "";
            string attSlipSheetTempl = "";
            IniFile attIni = null;
            IniFile macrosIni = null;
            if (pfp != null && pfp.additionalIni != null)
            {
                spj.jobIni.MoveEntryFrom(pfp.additionalIni, "Query", "CloseAfterJob");

                // Templates are stored as blobs and decoded to strings. A missing blob gives "".
                attTempl = pfp.additionalIni.GetBlobRef("Query", "CoverPageTemplate")?.ToUnicodeString("") ?? "";
                endTempl = pfp.additionalIni.GetBlobRef("Query", "EndCoverPageTemplate")?.ToUnicodeString("") ?? "";
                attSlipSheetTempl = pfp.additionalIni.GetBlobRef("Query", "AttachmentsCoverPagePageTemplate")?.ToUnicodeString("") ?? "";

                // attIni is a copy of the Query section. macrosIni is a copy of MacrosInfo with
                // Query/OriginalFilepath copied in as well.
                attIni = pfp.additionalIni.Clone("Query");
                macrosIni = pfp.additionalIni.Clone("MacrosInfo");
                macrosIni.CopyEntryFrom(pfp.additionalIni, "Query", "MacrosInfo", "OriginalFilepath");
            }

            if ((rc = spj.AddFile(fs, attTempl, endTempl, attSlipSheetTempl, attIni, macrosIni)) == RC.Ok)
            {
                bool cancel = true;
                var pp = new List<StatisticPrnItem>();
                var pff = new List<StatisticPrnItem>();
                // The job name and print-list count are swapped temporarily, so this job is named
                // after the file and printed once, then the saved values are put back.
                string _RPJN = ps.printJobName;
                {
                    ps.printJobName = LongPath.GetFileName(fs.filepath);
                    int _RPLT = ps.printListTimes;
                    {
                        ps.printListTimes = 1;
                        rc = spj.Print(pp, pff, ref cancel);
                    }
                    ps.printListTimes = _RPLT;
                }
                ps.printJobName = _RPJN;

                // Only successfully printed items are reported, using their source path rather
                // than the converted one.
                if (rc == RC.Ok && pfp != null)
                {
                    foreach (var pr in pp)
                    {
                        if (pfp.printedFiles == null)
                            pfp.printedFiles = new List<Tuple<string, FileType, int>>();

                        pfp.printedFiles.Add(Tuple.Create(pr.srcFilepath, pr.srcf, pr.printedPages));
                    }
                }
            }
        }
        finally
        {
            // The job code is recorded in the log record before output is restored. The job's
            // resources are released in the finally block on every path.
            log?.RestoreOutput(logtl?.SetJobRc(rc));
            spj?.Cleanup();
        }

        return true;
    }

    public bool PrintReportPage { get; set; }
    public bool PrintCoverPage { get; set; }
    public bool PrintEndCoverPage { get; set; }
    public bool PrintFolderCoverPage { get; set; }
    public bool PrintFolderCoverForEmptyFolders { get; set; }

    public bool PrintCoverPageBeforeAttachments { get; set; }
    public bool PrintPlaceholderInsteadOfFailedFile { get; set; }
    public bool CoverInTheSamePrintJob { get; set; }

    /// <summary>
    /// Defaults to the template name Def_FailedFilePlaceholderTemplate and is sent as
    /// Query/FailedFilePlaceholderPath.
    /// </summary>
    public string failedFilePlaceholderPath;

    /// <summary>
    /// Only the first helper listed for the type decides. Cnv2Pdf checks local-only processing for
    /// conversion to PDF, and Cnv2Tiff for conversion to TIFF. Any other helper, or a type missing
    /// from the table, returns true. Reading AvailablePrintFormats may trigger the server query.
    /// </summary>
    public bool IsFilePrintingLocallyOnly(FileType src)
    {
        if (AvailablePrintFormats.TryGetValue(src, out var prf))
        {
            if (prf[0] == HelperId.Cnv2Pdf)
                return IsFileProcessLocallyOnly(src, FileType.Pdf);
            else if (prf[0] == HelperId.Cnv2Tiff)
                return IsFileProcessLocallyOnly(src, FileType.Tiff);
        }

        return true;
    }

    #region Communicator settings

    /// <summary>
    /// Only forwards to the base implementation.
    /// </summary>
    public override void LoadCommunicatorSetting(IniFile ini, string section, bool iniFileReadenOk)
    {
        base.LoadCommunicatorSetting(ini, section, iniFileReadenOk);
    }

    public void LoadPrintSetting(IniFile ini, string section)
    {
        ps.Load(ini, section);
    }

    public void SavePrintSetting(IniFile ini, string section)
    {
        ps.SaveTo(ini, section, RememberPrinterNameAndSettings);
    }

    protected override void OnFillLoadingSettings(IniFile ini)
    {
        base.OnFillLoadingSettings(ini);

        // Adds the page-break-after-message-header flag to the settings sent for loading.
        ini.SetBool("LoadingSettings", "MSG.PageBreakAfterMessageHeader", ps.msg_pageBreakAfterMessageHeader);
    }

    /// <summary>
    /// Reads the Interface section, using false for every flag except the two printer-memory flags,
    /// which default to true. Templates fall back to the Def_ fields or, for the folder cover, a
    /// literal name.
    /// </summary>
    public override void LoadAdditionalSettings(IniFile ini)
    {
        base.LoadAdditionalSettings(ini);

        this.RememberPrinterNameAndSettings = ini.GetBool("Interface", "RememberPrinterNameAndSettings", true);
        this.RestorePrinterPropertiesOnExit = ini.GetBool("Interface", "RestorePrinterPropertiesOnExit", true);

        this.DisablePrintingEmptyPages = ini.GetBool("Interface", "DisablePrintingEmptyPages", false);

        this.PrintCoverPage = ini.GetBool("Interface", "PrintCoverPage", false);
        this.CoverInTheSamePrintJob = ini.GetBool("Interface", "CoverInTheSamePrintJob", false);
        this.CoverPageTemplate = ini.GetString("Interface", "CoverPageTemplate", Def_CoverPageTemplate);
        this.PrintEndCoverPage = ini.GetBool("Interface", "PrintEndCoverPage", false);
        this.EndCoverPageTemplate = ini.GetString("Interface", "EndCoverPageTemplate", Def_CoverPageTemplate);

        this.PrintCoverPageBeforeAttachments = ini.GetBool("Interface", "PrintCoverPageBeforeAttachments", false);
        this.AttachmentsCoverPagePageTemplate = ini.GetString("Interface", "AttachmentsCoverPagePageTemplate", Def_AttachmentsCoverPagePageTemplate);

        this.PrintPlaceholderInsteadOfFailedFile = ini.GetBool("Interface", "PrintPlaceholderInsteadOfFailedFile", false);
        failedFilePlaceholderPath = ini.GetString("Interface", "FailedFilePlaceholderPath", Def_FailedFilePlaceholderTemplate);

        this.PrintFolderCoverPage = ini.GetBool("Interface", "PrintFolderCoverPage", false);
        this.PrintFolderCoverForEmptyFolders = ini.GetBool("Interface", "PrintFolderCoverForEmptyFolders", false);
        this.FolderCoverPageTemplate = ini.GetString("Interface", "FolderCoverPageTemplate", "Cover - folder name");

        this.PrintReportPage = ini.GetBool("Interface", "PrintReportPage", false);

        // Reads the service-pages-only setting from the same Interface section.
        PrintServicePagesOnly.Get(ini, "Interface", "");
    }

    /// <summary>
    /// Writes the same Interface keys that LoadAdditionalSettings reads, so a save followed by a
    /// load round-trips them.
    /// </summary>
    public override void SaveAdditionalSettings(IniFile ini)
    {
        base.SaveAdditionalSettings(ini);

        ini.SetBool("Interface", "RememberPrinterNameAndSettings", this.RememberPrinterNameAndSettings);
        ini.SetBool("Interface", "RestorePrinterPropertiesOnExit", this.RestorePrinterPropertiesOnExit);

        ini.SetBool("Interface", "DisablePrintingEmptyPages", this.DisablePrintingEmptyPages);

        ini.SetBool("Interface", "PrintCoverPage", this.PrintCoverPage);
        ini.SetBool("Interface", "PrintEndCoverPage", this.PrintEndCoverPage);
        ini.SetBool("Interface", "CoverInTheSamePrintJob", this.CoverInTheSamePrintJob);

        ini.SetBool("Interface", "PrintCoverPageBeforeAttachments", this.PrintCoverPageBeforeAttachments);
        ini.SetBool("Interface", "PrintPlaceholderInsteadOfFailedFile", this.PrintPlaceholderInsteadOfFailedFile);
        ini.SetBool("Interface", "PrintFolderCoverPage", this.PrintFolderCoverPage);
        ini.SetBool("Interface", "PrintFolderCoverForEmptyFolders", this.PrintFolderCoverForEmptyFolders);

        ini.SetString("Interface", "CoverPageTemplate", this.CoverPageTemplate);
        ini.SetString("Interface", "EndCoverPageTemplate", this.EndCoverPageTemplate);
        ini.SetString("Interface", "AttachmentsCoverPagePageTemplate", this.AttachmentsCoverPagePageTemplate);
        ini.SetString("Interface", "FolderCoverPageTemplate", FolderCoverPageTemplate);
        ini.SetString("Interface", "FailedFilePlaceholderPath", failedFilePlaceholderPath);

        ini.SetBool("Interface", "PrintReportPage", PrintReportPage);

        PrintServicePagesOnly.Set(ini, "Interface", "");
    }

    protected override void OnFillGlobalSettings(IniFile ini)
    {
        base.OnFillGlobalSettings(ini);

        // Adds the CAD SHX font flag and folder list to the global settings.
        ini.SetBool("Settings", "TryUseSHXFonts", cad_tryUseSHXFonts);
        ini.SetStringList("Settings", "SHXFontFolders", cad_SHXFontFolders);
    }

    #endregion

    #region Get settings from print server

    /// <summary>
    /// Every read calls FillPrintFormatsList. Only the first successful call queries the server,
    /// and callers receive the live cached dictionary.
    /// </summary>
    public Dictionary<FileType, List<HelperId>> AvailablePrintFormats
    {
        get
        {
            FillPrintFormatsList();
            return _availablePrintFormats;
        }
    }

    public Dictionary<FileType, List<Tuple<AppId, AppStatus>>> NeedInstallApps
    {
        get
        {
            FillPrintFormatsList();
            return _needInstallApps;
        }
    }

    public List<AppId> AllPossibleApps
    {
        get
        {
            FillPrintFormatsList();
            return _allPossibleApps;
        }
    }

    /// <summary>
    /// Queries the server once per cache lifetime. Result keys are named "F_" plus a FileType name
    /// parsed case-insensitively, and each key's value is that type's list of helpers. For example,
    /// "F_Pdf" fills the Pdf entry. Keys that do not parse are skipped. An already-filled cache
    /// returns Ok at once, without rebuilding _needInstallApps.
    /// </summary>
    public RC FillPrintFormatsList()
    {
        if (!_availablePrintFormats.IsNullOrEmpty())
            return RC.Ok;

        IniFile ini = new IniFile
        {
            {"Query", "Verb", "GetPrintFormats"},
        };

        RC rc = SendCommand(ini);
        if (rc != RC.Ok)
        {
            log?.Error($"FillPrintFormatsList(): rc={rc.GetDescription()}\n\n");

            // A failed query stores the Unknown marker, so the cache is non-empty from then on.
            _availablePrintFormats[FileType.Unknown] = new List<HelperId>(1) { HelperId.Unknown };

            return rc;
        }

        var keys = ini.EnumNames("Result", "F_");
        if (keys.IsNullOrEmpty())
        {
            // A reply with no "F_" keys is treated as an internal error and also stores the
            // marker.
            _availablePrintFormats[FileType.Unknown] = new List<HelperId>(1) { HelperId.Unknown };

            return RC.InternalError;
        }

        foreach (var key in keys)
        {
            // The length check ensures there is text after the "F_" prefix.
            if (key.Length > 2 && Enum.TryParse(key.Substring(2), true, out FileType ft))
                _availablePrintFormats[ft] = ini.GetEnumList<HelperId>("Result", key);
        }

        // A missing AllPossibleApps list becomes an empty list.
        _allPossibleApps = ini.GetEnumList<AppId>("Result", "AllPossibleApps")?.ToList() ?? new List<AppId>();
        if (_allPossibleApps != null)
        {
            foreach (var appItem in _allPossibleApps)
            {
                var ii = appInfo.GetAppInfo(appItem);
                if (ii != null)
                {
                    if (ii.status != AppStatus.CanUsed)
                    {
                        // Extensions are ';'-separated; for example, "a;b" is looked up as two
                        // entries. An app whose extensions map to the same type is added to that
                        // type's list once per extension.
                        foreach (var ext in ii.exts.Split(';'))
                        {
                            if (fileInfo.GetFileType(ext, out FileType fleType) == RC.Ok)
                            {
                                if (!_needInstallApps.ContainsKey(fleType))
                                    _needInstallApps.Add(fleType, new List<Tuple<AppId, AppStatus>>());

                                _needInstallApps[fleType].Add(new Tuple<AppId, AppStatus>(appItem, ii.status));
                            }
                        }
                    }
                }
            }

        }

        return RC.Ok;
    }

    /// <summary>
    /// Returns true only when the detected type is in AvailablePrintFormats. Otherwise the first
    /// NeedInstallApps entry for the type sets needApp and rc: WrongVersion gives
    /// UnsupportedAppVersion, and any other status gives ApplicationIsNotInstalled. Undetectable
    /// types and types in neither table keep UnknownFileFormat.
    /// </summary>
    public bool CanPrintFile(string filepath, out FileType fileType, out AppId needApp, out RC rc)
    {
        needApp = AppId.Unknown;
        rc = RC.UnknownFileFormat;

        if (GetFileType(filepath, fileInfo, out fileType) == RC.Ok)
        {
            if (AvailablePrintFormats.ContainsKey(fileType))
            {
                rc = RC.Ok;
                return true;
            }

            if (NeedInstallApps.ContainsKey(fileType))
            {
                // Only the first app listed is reported; the loop exits after one item.
                foreach (var item in NeedInstallApps[fileType])
                {
                    needApp = item.Item1;
                    rc = item.Item2 == AppStatus.WrongVersion ? RC.UnsupportedAppVersion : RC.ApplicationIsNotInstalled;
                    break;
                }
            }
        }

        return false;
    }

    public bool CanPrintViaDirectPrintHelper(string filepath, out FileType srcf)
    {
        // srcf is set from detection even when the result is false.
        return fileInfo.GetFileType(filepath, out srcf, false) == RC.Ok && CanPrintViaDirectPrintHelper(srcf);
    }

    /// <summary>
    /// Six types (Pdf, Text, Ps, Pcl, Prn, Zpl) return true; every other type returns false.
    /// </summary>
    public static bool CanPrintViaDirectPrintHelper(FileType ftype)
    {
        switch (ftype)
        {
            case FileType.Pdf:
            case FileType.Text:
            case FileType.Ps:
            case FileType.Pcl:
            case FileType.Prn:
            case FileType.Zpl:
                return true;
        }

        return false;
    }

    #endregion

    #region Helpers for Cover page, Folder cover page, End-cover page and Report

    /// <summary>
    /// Snapshots the current communicator and print settings into sections C_Save and P_Save. It
    /// then loads a new set holding only the printer name, raw devmode, additional paper size,
    /// tray, vertical duplex, the HTML helper and print-to-file. It returns the snapshot, which
    /// must be passed to RestoreSettings once the report page is done.
    /// </summary>
    public IniFile SetSettingsForReportPage()
    {
        IniFile ini_old = new IniFile();
        SaveCommunicatorSetting(ini_old, "C_Save");
        SavePrintSetting(ini_old, "P_Save");

        IniFile newset = new IniFile();
        newset.CopyEntryFrom(ini_old, "P_Save", "PrinterName");
        newset.CopyEntryFrom(ini_old, "P_Save", "PrinterRawDevmode");
        newset.CopyEntryFrom(ini_old, "P_Save", "AdditionalPaperSize");
        // AsInDocument means the report uses the document's tray instead of its own.
        if (ps.paperSourceForReport == SourceTrayId.AsInDocument)
            newset.SetInt("P_Save", "SourceTrayID", (int)ps.paperSourceForDocument);
        else
            newset.SetInt("P_Save", "SourceTrayID", (int)ps.paperSourceForReport);
        newset.SetInt("P_Save", "DuplexMode", (int)DuplexMode.Vertical);

        {
            // SetHelper_Html holds the helper name at position 0. Position 1 is true only when the
            // helper is EOPdf.
            newset.SetString("P_Save", "SetHelper_Html", printReportHelperId.ToString());
            if (printReportHelperId == HelperId.EOPdf)
                newset.SetBool("P_Save", "SetHelper_Html", true, 1);
            else
                newset.SetBool("P_Save", "SetHelper_Html", false, 1);
        }

        // Print-to-file settings are written to a PrintToFile section of the new set.
        ps.printToFile.Set(newset, "PrintToFile");
        LoadCommunicatorSetting(newset, "C_Save", true);
        LoadPrintSetting(newset, "P_Save");

        return ini_old;
    }

    /// <summary>
    /// Same snapshot-and-swap as the report page, but with the covers tray and without the duplex,
    /// helper and print-to-file entries.
    /// </summary>
    public IniFile SetSettingsForCoverPage()
    {
        IniFile ini_old = new IniFile();
        SaveCommunicatorSetting(ini_old, "C_Save");
        SavePrintSetting(ini_old, "P_Save");

        IniFile newset = new IniFile();
        newset.CopyEntryFrom(ini_old, "P_Save", "PrinterName");
        newset.CopyEntryFrom(ini_old, "P_Save", "PrinterRawDevmode");
        newset.CopyEntryFrom(ini_old, "P_Save", "AdditionalPaperSize");

        if (ps.paperSourceForCovers == SourceTrayId.AsInDocument)
            newset.SetInt("P_Save", "SourceTrayID", (int)ps.paperSourceForDocument);
        else
            newset.SetInt("P_Save", "SourceTrayID", (int)ps.paperSourceForCovers);

        LoadCommunicatorSetting(newset, "C_Save", true);
        LoadPrintSetting(newset, "P_Save");

        return ini_old;
    }

    /// <summary>
    /// Same as the cover page version, using the folder-cover tray.
    /// </summary>
    public IniFile SetSettingsForFolderCoverPage()
    {
        IniFile ini_old = new IniFile();
        SaveCommunicatorSetting(ini_old, "C_Save");
        SavePrintSetting(ini_old, "P_Save");

        IniFile newset = new IniFile();
        newset.CopyEntryFrom(ini_old, "P_Save", "PrinterName");
        newset.CopyEntryFrom(ini_old, "P_Save", "PrinterRawDevmode");
        newset.CopyEntryFrom(ini_old, "P_Save", "AdditionalPaperSize");

        if (ps.paperSourceForFolderCover == SourceTrayId.AsInDocument)
            newset.SetInt("P_Save", "SourceTrayID", (int)ps.paperSourceForDocument);
        else
            newset.SetInt("P_Save", "SourceTrayID", (int)ps.paperSourceForFolderCover);

        LoadCommunicatorSetting(newset, "C_Save", true);
        LoadPrintSetting(newset, "P_Save");

        return ini_old;
    }

    /// <summary>
    /// Expects the IniFile returned by one of the SetSettingsFor... methods, whose C_Save and
    /// P_Save sections restore the earlier settings.
    /// </summary>
    public void RestoreSettings(IniFile from)
    {
        LoadCommunicatorSetting(from, "C_Save", true);
        LoadPrintSetting(from, "P_Save");
    }

    /// <summary>
    /// Lists template names from the "coverpages" folder under the application base directory:
    /// "*.cover" files first, then "*.htm*" files. One extension is stripped and the first letter
    /// capitalized, so "blank.cover" becomes "Blank". Any exception returns null.
    /// </summary>
    public string[] EnumCoverPages()
    {
        try
        {
            var fps = LongDirectory.GetFiles(LongPath.Combine(AppContext.BaseDirectory, "coverpages"), "*.cover", SearchOption.TopDirectoryOnly);
            for (int i = 0; i < fps.Length; i++)
                fps[i] = LongPath.GetFileNameWithoutExtension(fps[i]).CapitalizeFirstLetter();

            var fps2 = LongDirectory.GetFiles(LongPath.Combine(AppContext.BaseDirectory, "coverpages"), "*.htm*", SearchOption.TopDirectoryOnly);
            for (int i = 0; i < fps2.Length; i++)
                fps2[i] = LongPath.GetFileNameWithoutExtension(fps2[i]).CapitalizeFirstLetter();

            return ArrayExtensions.Concat(fps, fps2);
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Leading dots are trimmed, so "htm" and ".htm" give the same result. For example, name
    /// "Blank" with ext ".htm" gives "Blank.cover.htm" for Cover, "Blank.end-cover.htm" for
    /// EndCover and "folder.Blank.cover.htm" for FolderCover. AllAttachments ignores name and gives
    /// "attachments-slip-sheet.htm".
    /// </summary>
    public static string MakeCoverFilename(string name, CoverPageType type, string ext)
    {
        ext = ext.TrimStart('.');
        switch (type)
        {
            case CoverPageType.Cover:
            case CoverPageType.AttachmentCover:
                return name + ".cover" + "." + ext;
            case CoverPageType.EndCover:
            case CoverPageType.AttachmentEndCover:
                return name + ".end-cover" + "." + ext;
            case CoverPageType.AllAttachments:
                return "attachments-slip-sheet" + "." + ext;
            case CoverPageType.FolderCover:
                return "folder." + name + ".cover" + "." + ext;
        }
        return name + ".unknown" + "." + ext;
    }

    #endregion

}

}
