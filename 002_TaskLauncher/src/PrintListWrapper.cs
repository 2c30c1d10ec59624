/*
 * Builds a print job from an INI request and sends it to the task processor, then writes the
 * outcome back into the same INI object as a "Result" section. The request has common settings
 * under "Query" plus one section per file, "F_0" to "F_n-1". PrintFileList and
 * PrintFileListAsCollage each read every section into a CListItemData and call
 * tlc.tpImpl.PrintFiles once with the whole list. They differ in the exchange type, the helper ID
 * they pick, and the per-item rules they apply. Both use AddItemPrintSettingsFromIni to lay
 * section keys over the common settings. All input is read before ini.Clear, because the result
 * overwrites the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utils;
using FCTaskProc;
using TaskLauncher.TaskProcessor.Communicator;
using TaskProcessor.Communicator;
using static FCTaskProc.ITaskProc;
using TaskLauncher.TaskProcessor.Communicator;

namespace TaskLauncher
{
    /// <summary>
    /// Holds no per-call state; every method works only on the IniFile it is given, plus the shared
    /// TLCore singleton for logging, console output, file typing and UI refresh.
    /// </summary>
    internal class PrintListWrapper
    {
        #region member variables
        private TPLog log;
        /// <summary>
        /// Bound to the singleton when the instance is created; the constructor copies its log
        /// reference once, so a later reassignment of tlc.log is not seen by this wrapper.
        /// </summary>
        private TLCore tlc = TLCore.Instance;
        #endregion

        #region constructor
        internal PrintListWrapper()
        {
            log = tlc.log;
        }
        #endregion

        #region PrintFileList
        //
        // Prints a file list
        //
        internal RC PrintFileList(IniFile ini, ref String result, ref String errorDetails)
        {
            // fileType is only filled in the result loop, by GetFileType for each printed item;
            // its initial value is never reported.
            FileType fileType = FileType.Unknown;

            // Used only for the "Time spent" log line on success, which formats the elapsed
            // TimeSpan as hours:minutes:seconds.milliseconds.
            var startTime = DateTime.Now;
            // A count of 0, or a missing key, stops here before any printer or folder check. A
            // negative count is not rejected; the loop below then adds no items.
            int nFilesInList = ini.GetInt("Query", "FileListItems", 0);
            if (nFilesInList == 0)
            { // The list is empty
                // No files in the list
                return RC.FileListIsEmpty;
            }

            // The "Print to file" section is common for all sections
            var printToFile = Tp_PrintToFile.FromIni(ini, "PrintToFile");
            // The output folder is checked only when printing to file is enabled. If it is
            // missing, it is created with logging, and a failed creation ends the call before any
            // print settings are read.
            if (printToFile.enabled && (!printToFile.folder.FolderExists()) && (!printToFile.folder.CreateFolder_Logged(log)))
            { // Error creating the print to file folder
                return RC.CantCreateOutputFolder;
            }

            // Stays Error unless PrintFiles runs. The early returns inside the try send back their
            // own codes instead.
            RC iRet = RC.Error;
            try
            {
                // The helper ID comes from the loaded settings only if that value is an EHelperID.
                // A missing value or one of another type falls back to PrintListOnePagePerJob.
                var pl = new ITaskProc.PrintList_DataExchange()
                {
                    CommonPrintSettings = PrintWrapper.GetPrintSettingsFromIni(ini),
                    helperID = tlc.tpImpl.LoadingSettings.GetValue("PrintFileListHelperId") is ITaskProc.EHelperID loadedHelperId
                        ? loadedHelperId
                        : ITaskProc.EHelperID.HelperID_PrintListOnePagePerJob,
                    bPrintExtraEmptyEvenPageInDuplex = ini.GetBool("Query", "PrintExtraEmptyEvenPageInDuplex", true),
                    bStartNewPrintSession = ini.GetBool("Query", "StartPrintSession", false),
                    itemsList = new List<ITaskProc.CListItemData>()
                };

                // Checked after the common settings are read; returning here skips the UI refresh
                // at the end of the method.
                if (pl.CommonPrintSettings.sPrinterName.IsNullOrEmpty())
                {
                    return RC.InvalidPrinterName;
                }

                // The job name is passed through MakeSafeFilename. When the key is absent or
                // empty, sPrintJobName keeps whatever the exchange object starts with.
                String jobName = ini.GetString("Query", "PrintJobName");
                if (!jobName.IsNullOrEmpty())
                {
                    pl.sPrintJobName = jobName.MakeSafeFilename();
                }

                for (int i = 0; i < nFilesInList; i++)
                {
                    // Sections are addressed purely by index, so F_0 to F_(n-1) must all exist. A
                    // missing Path in any of them aborts the whole list below, and nothing is
                    // printed.
                    String section = "F_" + i.ToString();
                    String iniFilePath = ini.GetString(section, "Path");
                    if (iniFilePath != null)
                    {
                        // ListItemNo is 1-based in the INI while nSrcListItemIndex is 0-based. For
                        // example, ListItemNo=3 gives 2, and a missing key gives -1-1 = -2. This
                        // index is reported back unchanged in the result.
                        var item = new ITaskProc.CListItemData()
                        {
                            sFilePath = iniFilePath,
                            fileMacros = new Dictionary<string, string>(),
                            PrintSettings = AddItemPrintSettingsFromIni(ini, section),
                            nSrcListItemIndex = ini.GetInt(section, "ListItemNo", -1) - 1
                        };
                        // Additional pages are forced to one page across and one page down per
                        // sheet. Any per-page tray and color maps from Query are applied only to
                        // regular items.
                        bool isAdditionalPage = ini.GetBool(section, "ThisIsAdditionalPage", false);
                        if (isAdditionalPage)
                        {
                            item.PrintSettings.PagesCollage.nHorPagesOnTheSheet = 1;
                            item.PrintSettings.PagesCollage.nVerPagesOnTheSheet = 1;
                        }
                        else
                        {
                            // TrayIDForPages is replaced as a whole when Query supplies a
                            // non-empty map. ColorModeForPages is merged key by key instead, so
                            // keys in the Query map overwrite the same keys and leave the others
                            // in place.
                            var stii = ini.Get_StringIntPairsDict("Query", "TrayIdForPages");
                            if (!stii.IsNullOrEmpty()) item.PrintSettings.TrayIDForPages = stii;
                            var stcm = ini.Get_StringIntPairsDict("Query", "ColorModeForPages");
                            if (!stcm.IsNullOrEmpty())
                            {
                                foreach (var kv in stcm)
                                    item.PrintSettings.ColorModeForPages[kv.Key] = (ITaskProc.EPrinterColorMode)kv.Value;
                            }
                        }

                        if (ini.GetBool(section, "ThisIsPlaceholder", false))
                        { // We need to print placeholder on other trays
                            // This tray from Query overrides any SourceTrayID the section set in
                            // AddItemPrintSettingsFromIni. When the key is absent,
                            // SourceTray_EmptyTrayForJob is used.
                            item.PrintSettings.nSourceTrayID = ini.GetInt("Query", "PlaceholdersTrayID", (int)ITaskProc.ESourceTrayId.SourceTray_EmptyTrayForJob);
                        }

                        // The non-short-circuit & evaluates both operands, but the result is the
                        // same as with &&. The flag is only ever set to true in this method, never
                        // cleared.
                        if (ini.GetBool("Query", "PrintServicePageOnFrontSide", false) & isAdditionalPage)
                        { // All service pages should be printed on the odd page
                            item.bStartPrintingOnFrontSide = true;
                        }
                        // Disabled (0, also the default) does nothing. ForEachCopy marks every
                        // item. ForFirstCopyOnly marks only sections whose Copy is 1, and a
                        // missing Copy reads as -1, so it never matches. These rules are ORed with
                        // the service-page rule above.
                        var printDocumentOnFrontSideInDuplex = (PrintSettings.PrintDocumentOnFrontSideInDuplex)ini.GetInt(
                            "Query", "PrintDocumentOnFrontSideInDuplex", 0);
                        if (printDocumentOnFrontSideInDuplex != PrintSettings.PrintDocumentOnFrontSideInDuplex.Disabled)
                        { // Apply the settings
                            if (printDocumentOnFrontSideInDuplex == PrintSettings.PrintDocumentOnFrontSideInDuplex.ForEachCopy)
                            { // Apply
                                item.bStartPrintingOnFrontSide = true;
                            }
                            else if ((printDocumentOnFrontSideInDuplex == PrintSettings.PrintDocumentOnFrontSideInDuplex.ForFirstCopyOnly) &&
                                (ini.GetInt(section, "Copy", -1) == 1))
                            {
                                item.bStartPrintingOnFrontSide = true;
                            }
                        }

                        // SrcFileName is always stored, as an empty string when absent, because
                        // the result loop reads it with the indexer and would throw on a missing
                        // key. SrcFilepath is stored only when the section has it.
                        item.fileMacros["SrcFileName"] = ini.GetString(section, "SrcFilename", "");
                        String sSrcFilepath = ini.GetString(section, "SrcFilepath");
                        if (sSrcFilepath != null)
                        {
                            item.fileMacros["SrcFilepath"] = sSrcFilepath;
                        }
                        item.fileMacros["CustomText"] = ini.GetString(section, "CustomText", "");
                        // Each custom text is exposed as its own macro named "CustomText_" plus
                        // its key, alongside the plain CustomText value.
                        var kvd = IniFileHelper.CustomTextsFromIni(ini, section);
                        if (kvd != null)
                        {
                            foreach (var s in kvd.Keys)
                            {
                                item.fileMacros["CustomText_" + s] = kvd[s];
                            }
                        }
                        // The Copies macro comes from the section key OriginalCopies, not from the
                        // Copies key that AddItemPrintSettingsFromIni maps into nCopies.
                        item.fileMacros["Copies"] = ini.GetInt(section, "OriginalCopies", 1).ToString();
                        item.fileMacros["Copy"] = ini.GetInt(section, "Copy", 1).ToString();
                        // Unlike nSrcListItemIndex, this macro keeps the raw 1-based value, or -1
                        // when the key is missing.
                        item.fileMacros["ListItemNo"] = ini.GetInt(section, "ListItemNo", -1).ToString();
                        item.fileMacros["SetNo"] = ini.GetInt(section, "SetNo", 1).ToString();
                        item.fileMacros["SetNumber"] = ini.GetInt(section, "SetNumber", 1).ToString();

                        // Page-number macros exist only when the section has a PrintPageNumbering
                        // entry, so templates that use them get nothing for other items.
                        if (ini.EntryExists(section, "PrintPageNumbering"))
                        {
                            var prPageNumbering = Tp_PrintPageNumbering.FromIni(ini, section);
                            item.fileMacros["ConsecutivePageNo"] = prPageNumbering.startNumber.ToString();
                            item.fileMacros["TotalPages"] = prPageNumbering.totalPages.ToString();
                        }
                         
                        // The mode decides what happens to the inherited watermarks. 1 replaces
                        // them with the section's list, 2 appends the section's list, 3 removes
                        // them all, and 0 or any other value keeps them. Clear is null-conditional
                        // because AddItemPrintSettingsFromIni sets the list to null for cover
                        // pages.
                        switch (ini.GetInt(section, "additionalWatermarksMode", 0))
                        {
                            case 1:
                                item.PrintSettings.printInWatermarks?.Clear();
                                AddCustomPageWatermarks(ref section, ref item);
                                break;

                            case 2:
                                AddCustomPageWatermarks(ref section, ref item);
                                break;

                            case 3:
                                item.PrintSettings.printInWatermarks?.Clear();
                                break;

                            case 0:
                            default:
                                break;
                        }

                        pl.itemsList.Add(item);

                        // A local function that captures ini and tlc. Its ref parameters shadow
                        // the loop's section and item, and it is reached only from modes 1 and 2
                        // above.
                        void AddCustomPageWatermarks(ref string section, ref ITaskProc.CListItemData item)
                        {
                            string addWatermarkPrefix = ini.GetString(section, "additionalWatermarksPrefix", "");
                            // Rereads the mode through the four-argument GetInt overload. If that
                            // result is not positive, nothing is added.
                            int customPageWatermarksMode = ini.GetInt(section, "additionalWatermarksMode", 0, 1);
                            if (customPageWatermarksMode <= 0)
                                return;

                            Tp_WatermarkList addWatermarkData = new Tp_WatermarkList();
                            // Watermark definitions are read from the section named by the prefix
                            // followed by ".AdditionalWatermarks". An empty prefix yields
                            // ".AdditionalWatermarks" itself.
                            addWatermarkData.Get(ini, addWatermarkPrefix + ".AdditionalWatermarks");

                            // The list is created here when it is null, for example after a cover
                            // page had its watermarks removed, so that modes 1 and 2 can still add
                            // to it.
                            if (item.PrintSettings.printInWatermarks == null)
                                item.PrintSettings.printInWatermarks =
                                    new List<ITaskProc.CPerPageWatermark>();

                            foreach (var w in addWatermarkData.list)
                            {
                                // Each watermark is converted to the per-page form, and the
                                // conversion is given tlc.PrepareImageWatermark as a callback for
                                // its image part.
                                item.PrintSettings.printInWatermarks.Add(w.To_CPerPageWatermark((w, pr) => tlc.PrepareImageWatermark(w, pr)));
                            }
                        }
                    }
                    else
                    {
                        // A section without Path counts as a malformed request: the items read so
                        // far are discarded and no print happens.
                        log.Error("TL.Internal data exchange error");
                        return RC.BadOrMissingSettingsFile;
                    }
                }

                // PrintListTimes repeats the whole list, and collation is forced on. For example,
                // a value of 2 prints items 1..n and then 1..n again. These overwrite the common
                // copy and collation values after all items are built.
                pl.CommonPrintSettings.nCopies = ini.GetInt("Query", "PrintListTimes", 1);
                pl.CommonPrintSettings.nCollate = ITaskProc.ECollationMode.CollationMode_On;
                // The helper log is cleared first, so the append after PrintFiles picks up only
                // this call's helper output.
                log.ClearTPHelperLog();

                // The list is passed by ref. The result loop below reads nPrintedPages and
                // printRetcode from its items after this call.
                iRet = tlc.tpImpl.PrintFiles(ref pl);
                log.TryAppendFromTPHelperLog(iRet, true);
                pl.bStartNewPrintSession = false;

                if (iRet == RC.Ok)
                {
                    tlc.con.Ok(" Ok \n");
                    log.Info($"TL.Time spent: {DateTime.Now - startTime:hh\\:mm\\:ss\\.fff}");

                    // Clearing wipes the request, so nothing from Query or F_ sections can be read
                    // after this point. The same IniFile object then carries the response.
                    ini.Clear();
                    ini.SetInt("Result", "Retcode", (int)iRet);
                    ini.SetInt("Result", "Files", pl.itemsList.Count);

                    int nCnt = 0;
                    foreach (var item in pl.itemsList)
                    {
                        // The type is taken from the source file name, not from the printed file
                        // path.
                        tlc.fileInfo.GetFileType(item.fileMacros["SrcFileName"], out fileType, false);
                        String t = $"F_{nCnt++}";
                        // Each F_i key holds several values at indexes 0 to 4. Index 0 joins the
                        // printed file's folder with the source name, so "out\a.pdf" and
                        // "doc.docx" give "out\doc.docx". Indexes 1 to 4 hold the type, printed
                        // pages, item retcode and original list index.
                        ini.SetString("Result", t, LongPath.Combine(LongPath.GetDirectoryName(item.sFilePath), item.fileMacros["SrcFileName"]));
                        ini.SetInt("Result", t, (int)fileType, 1);
                        ini.SetInt("Result", t, item.nPrintedPages, 2);    // pages
                        ini.SetInt("Result", t, (int)item.printRetcode, 3); // retcode
                        ini.SetInt("Result", t, item.nSrcListItemIndex, 4);  // Original ListItem index
                    }

                    // result is assigned only on success. On failure or exception the caller's
                    // value is left as it was.
                    result = ini.ToString();
                }
                else
                {
                    // On failure, the caller's errorDetails is shown unchanged together with the
                    // description of the return code. The request INI is not cleared on this path.
                    tlc.con.Error($"TL.Error: {errorDetails}\n{iRet.GetDescription()}\n");
                }
            }
            catch (Exception e)
            {
                // The exception message is appended to errorDetails, and helper output is added to
                // the log under a "TP exception log:" header. Returning here skips the UI refresh.
                errorDetails += "\n" + e.Message;
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");
                return RC.InternalError;
            }

            // Refresh the UI of TL2
            tlc.tlapp.ForceRefreshUI();

            // The UI refresh just above runs only when PrintFiles was actually called and
            // returned, whether it succeeded or failed.
            return iRet;
        }

        /// <summary>
        /// Mirrors PrintFileList for the combine-and-print exchange. It has no print-to-file folder
        /// check, no one-page-per-sheet override for additional pages, no placeholder tray, no
        /// duplex front-side modes and no watermark modes. The per-item settings, macros and the
        /// result format are the same.
        /// </summary>
        internal RC PrintFileListAsCollage(IniFile ini, ref String result, ref String errorDetails)
        {
            FileType fileType = FileType.Unknown;
            var startTime = DateTime.Now;
            // As in PrintFileList, 0 or a missing key returns at once, and a negative count
            // reaches PrintFiles with an empty list.
            int nFilesInList = ini.GetInt("Query", "FileListItems", 0);
            if (nFilesInList == 0)
            { // The list is empty
                // No files in the list
                return RC.FileListIsEmpty;
            }

            RC iRet = RC.Error;
            try
            {
                var pl = new ITaskProc.CombineAndPrintList_DataExchange()
                {
                    PrintSettings = PrintWrapper.GetPrintSettingsFromIni(ini),
                    helperID = (tlc.tpImpl.LoadingSettings.GetValue("PrintFileListHelperId") is ITaskProc.EHelperID loadedHelperId &&
                                loadedHelperId == ITaskProc.EHelperID.HelperID_PrintListOnePagePerJob) ?
                                                        ITaskProc.EHelperID.HelperID_PrintCollagesOnePagePerJob : ITaskProc.EHelperID.HelperID_TestFragmentOnePagePerJob,
                    bStartNewPrintSession = ini.GetBool("Query", "StartPrintSession", false),
                    itemsList = new List<ITaskProc.CListItemData>()
                };

                // The printer is taken from the single PrintSettings object of this exchange,
                // which is built from the common Query settings.
                if (pl.PrintSettings.sPrinterName.IsNullOrEmpty())
                {
                    return RC.InvalidPrinterName;
                }

                String jobName = ini.GetString("Query", "PrintJobName");
                if (!jobName.IsNullOrEmpty())
                {
                    pl.sPrintJobName = jobName.MakeSafeFilename();
                }

                for (int i = 0; i < nFilesInList; i++)
                {
                    String section = "F_" + i.ToString();
                    String iniFilePath = ini.GetString(section, "Path");
                    if (iniFilePath != null)
                    {
                        // Built exactly as in PrintFileList, so nSrcListItemIndex is again
                        // ListItemNo minus 1.
                        var item = new ITaskProc.CListItemData()
                        {
                            sFilePath = iniFilePath,
                            fileMacros = new Dictionary<string, string>(),
                            PrintSettings = AddItemPrintSettingsFromIni(ini, section),
                            nSrcListItemIndex = ini.GetInt(section, "ListItemNo", -1) - 1
                        };

                        // Here additional pages keep the collage settings
                        // AddItemPrintSettingsFromIni gave them. Only the per-page tray and color
                        // maps are skipped for them.
                        bool isAdditionalPage = ini.GetBool(section, "ThisIsAdditionalPage", false);
                        if (!isAdditionalPage)
                        {
                            var stii = ini.Get_StringIntPairsDict("Query", "TrayIdForPages");
                            if (!stii.IsNullOrEmpty()) item.PrintSettings.TrayIDForPages = stii;
                            var stcm = ini.Get_StringIntPairsDict("Query", "ColorModeForPages");
                            if (!stcm.IsNullOrEmpty())
                            {
                                foreach (var kv in stcm)
                                    item.PrintSettings.ColorModeForPages[kv.Key] = (ITaskProc.EPrinterColorMode)kv.Value;
                            }
                        }
                        // The only front-side rule in this method. Items that are not additional
                        // pages keep the default for bStartPrintingOnFrontSide.
                        if (ini.GetBool("Query", "PrintServicePageOnFrontSide", false) & isAdditionalPage)
                        { // All service pages should be printed on the odd page
                            item.bStartPrintingOnFrontSide = true;
                        }

                        // SrcFileName must be present for the result loop's indexer, so it
                        // defaults to an empty string.
                        item.fileMacros["SrcFileName"] = ini.GetString(section, "SrcFilename", "");
                        String sSrcFilepath = ini.GetString(section, "SrcFilepath");
                        if (sSrcFilepath != null)
                        {
                            item.fileMacros["SrcFilepath"] = sSrcFilepath;
                        }
                        item.fileMacros["CustomText"] = ini.GetString(section, "CustomText", "");
                        var kvd = IniFileHelper.CustomTextsFromIni(ini, section);
                        if (kvd != null)
                        {
                            foreach (var s in kvd.Keys)
                            {
                                item.fileMacros["CustomText_" + s] = kvd[s];
                            }
                        }
                        item.fileMacros["Copies"] = ini.GetInt(section, "OriginalCopies", 1).ToString();
                        item.fileMacros["Copy"] = ini.GetInt(section, "Copy", 1).ToString();
                        item.fileMacros["ListItemNo"] = ini.GetInt(section, "ListItemNo", -1).ToString();
                        item.fileMacros["SetNo"] = ini.GetInt(section, "SetNo", 1).ToString();
                        item.fileMacros["SetNumber"] = ini.GetInt(section, "SetNumber", 1).ToString();

                        // Page-number macros come from Tp_PrintPageNumbering and are set only when
                        // the section has a PrintPageNumbering entry.
                        if (ini.EntryExists(section, "PrintPageNumbering"))
                        {
                            var prPageNumbering = Tp_PrintPageNumbering.FromIni(ini, section);
                            item.fileMacros["ConsecutivePageNo"] = prPageNumbering.startNumber.ToString();
                            item.fileMacros["TotalPages"] = prPageNumbering.totalPages.ToString();
                        }

                        pl.itemsList.Add(item);
                    }
                    else
                    {
                        // As in PrintFileList, one missing Path fails the whole request with no
                        // partial printing.
                        log.Error("TL.Internal data exchange error");
                        return RC.BadOrMissingSettingsFile;
                    }
                }
                // The list is repeated PrintListTimes times with collation forced on, set after
                // all items are read.
                pl.PrintSettings.nCopies = ini.GetInt("Query", "PrintListTimes", 1);
                pl.PrintSettings.nCollate = ITaskProc.ECollationMode.CollationMode_On;
                log.ClearTPHelperLog();
                // Same PrintFiles call as before but with the combine-and-print exchange. The
                // helper log is cleared just before it so that only this call's output is
                // appended.
                iRet = tlc.tpImpl.PrintFiles(ref pl);
                log.TryAppendFromTPHelperLog(iRet, true);
                pl.bStartNewPrintSession = false;
                if (iRet == RC.Ok)
                {
                    tlc.con.Ok(" Ok \n");
                    log.Info($"TL.Time spent: {DateTime.Now - startTime:hh\\:mm\\:ss\\.fff}");

                    // The request is replaced by the same Result layout as PrintFileList: Retcode,
                    // Files, and F_i entries with five indexed values each.
                    ini.Clear();
                    ini.SetInt("Result", "Retcode", (int)iRet);
                    ini.SetInt("Result", "Files", pl.itemsList.Count);

                    int nCnt = 0;
                    foreach (var item in pl.itemsList)
                    {
                        tlc.fileInfo.GetFileType(item.fileMacros["SrcFileName"], out fileType, false);
                        String t = $"F_{nCnt++}";
                        ini.SetString("Result", t, LongPath.Combine(LongPath.GetDirectoryName(item.sFilePath), item.fileMacros["SrcFileName"]));
                        ini.SetInt("Result", t, (int)fileType, 1);
                        ini.SetInt("Result", t, item.nPrintedPages, 2);    // pages
                        ini.SetInt("Result", t, (int)item.printRetcode, 3); // retcode
                        ini.SetInt("Result", t, item.nSrcListItemIndex, 4);  // Original ListItem index
                    }

                    result = ini.ToString();
                }
                else
                {
                    tlc.con.Error($"TL.Error: {errorDetails}\n{iRet.GetDescription()}\n");
                }
            }
            catch (Exception e)
            {
                // Same exception path as PrintFileList; the UI refresh is skipped.
                errorDetails += "\n" + e.Message;
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");
                return RC.InternalError;
            }

            // Refresh the UI of TL2
            tlc.tlapp.ForceRefreshUI();

            return iRet;
        }

        //
        // Gets print settings for a file list item from INI-file
        //
        private static ITaskProc.CPrintSettings AddItemPrintSettingsFromIni(IniFile ini, string section)
        {
            // Each item starts from the common settings read from the whole INI, and this method
            // then lays the item's own section over them.
            var printSettings = PrintWrapper.GetPrintSettingsFromIni(ini);
            /*
            Temporary solution. If item is additional page and contains specific trayId, we will override
            this additional page settings, because it overrides main settings TrayIDForPages.
            */
            if (ini.GetBool(section, "ThisIsAdditionalPage", false) && ini.EntryExists(section, "CoverPageType", -1))
            {
                // This runs only for additional pages that have a CoverPageType entry. The cover
                // type selects which Query tray key applies, and unlisted types change nothing.
                CoverPageType customPageType = (CoverPageType)ini.GetInt(section, "CoverPageType", -1);
                // SourceTray_EmptyTrayForJob doubles as "no override". If the chosen Query key is
                // missing or holds that value, the common tray is kept. For example, cpBanner with
                // CoversTrayID absent leaves nSourceTrayID as it was.
                ITaskProc.ESourceTrayId pageTrayId = ITaskProc.ESourceTrayId.SourceTray_EmptyTrayForJob;
                switch (customPageType)
                {
                    case CoverPageType.cpBanner:
                    case CoverPageType.cpFolderBanner:
                        pageTrayId = (ITaskProc.ESourceTrayId)ini.GetInt(
                            "Query", "CoversTrayID", (int)ITaskProc.ESourceTrayId.SourceTray_EmptyTrayForJob);
                        break;

                    case CoverPageType.cpAllAttachmentsBanner:
                        pageTrayId = (ITaskProc.ESourceTrayId)ini.GetInt(
                            "Query", "AllAttachmentCoverTrayID", (int)ITaskProc.ESourceTrayId.SourceTray_EmptyTrayForJob);
                        break;

                    case CoverPageType.cpPlaceholder:
                        pageTrayId = (ITaskProc.ESourceTrayId)ini.GetInt(
                            "Query", "PlaceholdersTrayID", (int)ITaskProc.ESourceTrayId.SourceTray_EmptyTrayForJob);
                        break;

                    case CoverPageType.cpAttachmentBanner:
                    case CoverPageType.cpAttachmentFolderBanner:
                        pageTrayId = (ITaskProc.ESourceTrayId)ini.GetInt(
                            "Query", "AttachmentCoverTrayID", (int)ITaskProc.ESourceTrayId.SourceTray_EmptyTrayForJob);
                        break;

                    case CoverPageType.cpFolderCover:
                        pageTrayId = (ITaskProc.ESourceTrayId)ini.GetInt(
                            "Query", "FolderCoverTrayID", (int)ITaskProc.ESourceTrayId.SourceTray_EmptyTrayForJob);
                        break;

                    default:
                        break;
                }

                if (pageTrayId != ITaskProc.ESourceTrayId.SourceTray_EmptyTrayForJob)
                {
                    printSettings.nSourceTrayID = (int)pageTrayId;
                }
                // Cover pages lose the inherited watermarks. Watermark modes 1 and 2 in
                // PrintFileList can still add the section's own list afterwards.
                printSettings.printInWatermarks = null;
            }

            // Only the keys listed in the switch are applied; any other key in the section is
            // ignored. Because this runs after the cover-page block, a section SourceTrayID
            // overrides the cover tray chosen above.
            var names = ini.EnumNames(section);
            if (names != null)
            {
                foreach (var name in names)
                {
                    switch (name)
                    {
                        case "ColorMode":
                            printSettings.nColorMode = (ITaskProc.EPrinterColorMode)ini.GetInt(section, name, -1);
                            break;
                        case "PrintAsImage":
                            printSettings.bPrintAsImage = ini.GetBool(section, name, false);
                            break;
                        case "VectorizeText":
                            printSettings.bVectorizeText = ini.GetBool(section, name, false);
                            break;
                        case "ReverseOrder":
                            printSettings.nReverseOrder = (ITaskProc.EPrintOrder)ini.GetInt(section, name, (int)ITaskProc.EPrintOrder.OrderDirect);
                            break;
                        case "Copies":
                            // The item's own copy count. The list-wide repeat count is set
                            // separately on the exchange from PrintListTimes.
                            printSettings.nCopies = ini.GetInt(section, name, 1);
                            break;
                        case "PageOrientation":
                            printSettings.nPageOrientation = (ITaskProc.EPageOrientation)ini.GetInt(section, name, (int)ITaskProc.EPageOrientation.PageOrientation_PrinterDef);
                            break;
                        case "DuplexMode":
                            printSettings.nDuplexMode = (ITaskProc.EDuplexMode)ini.GetInt(section, name, (int)ITaskProc.EDuplexMode.DuplexMode_PrinterDefault);
                            break;
                        case "PaperSizeID":
                            printSettings.nPaperSizeID = ini.GetInt(section, name, (int)ITaskProc.EPaperSizeId.PaperSizeUnset);
                            break;
                        case "SourceTrayID":
                            printSettings.nSourceTrayID = ini.GetInt(section, name, (int)ITaskProc.ESourceTrayId.SourceTray_Unset);
                            break;
                        case "ResolutionID":
                            printSettings.nResolutionID = ini.GetInt(section, name, (int)ITaskProc.EResolutionID.Resolution_Unset);
                            break;
                        case "AutoRotate":
                            printSettings.nAutoRotate = (ITaskProc.EAutoRotation)ini.GetInt(section, name, (int)ITaskProc.EAutoRotation.AutoRotation_Allowed);
                            break;
                        case "HorAlign":
                            printSettings.nHorAlign = (ITaskProc.EHAlign)ini.GetInt(section, name, (int)ITaskProc.EHAlign.HAlign_Middle);
                            break;
                        case "VerAlign":
                            printSettings.nVerAlign = (ITaskProc.EVAlign)ini.GetInt(section, name, (int)ITaskProc.EVAlign.VAlign_Middle);
                            break;
                        case "ScaleMode":
                            printSettings.nScaleMode = (ITaskProc.EScaleMode)ini.GetInt(section, name, (int)ITaskProc.EScaleMode.ScaleMode_Fit);
                            break;
                        case "ZoomLevel":
                            printSettings.nZoomPercent = ini.GetInt(section, name, (int)ITaskProc.EPrintZoomLevel.PrintZoomLevel_Default);
                            break;
                        case "HorOffset":
                            printSettings.nHorOffset = ini.GetInt(section, name, 0);
                            break;
                        case "VerOffset":
                            printSettings.nVerOffset = ini.GetInt(section, name, 0);
                            break;
                        case "IgnoreHardMargins":
                            printSettings.bIgnoreHardMargins = ini.GetBool(section, name, false);
                            break;
                        case "PrintCutMarks":
                            printSettings.bPrintCutMarks = ini.GetBool(section, name, false);
                            break;
                        case "CutMarksOffset":
                            printSettings.nCutMarksOffset = ini.GetInt(section, name, 0);
                            break;
                        case "Overprint":
                            printSettings.bOverprint = ini.GetBool(section, name, false);
                            break;
                    }
                }
            }

            // The collage subsection is named after the section, for example "F_3.PagesCollage". A
            // missing, unread or disabled collage leaves the inherited PagesCollage as it was.
            string pagesCollageSubSection = section + ".PagesCollage";
            if (ini.SectionExists(pagesCollageSubSection))
            {
                var pc = Tp_PagesCollage.FromIni(ini, pagesCollageSubSection);
                if (pc != null)
                {
                    if (pc.enabled)
                    {
                        // A CPagesCollage is created only when none is inherited, and
                        // To_CPagesCollage then writes the section's collage values into
                        // printSettings.
                        printSettings.PagesCollage ??= new ITaskProc.CPagesCollage();
                        pc.To_CPagesCollage(printSettings);
                    }
                }
            }

            return printSettings;
        }
        #endregion PrintFileList
    }
}
