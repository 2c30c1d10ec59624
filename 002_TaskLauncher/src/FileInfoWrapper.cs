/*
 * Answers file-information queries: page counts, page colors, page sizes, non-empty pages, pages
 * with barcodes, color/gray counts, embedded files and EXIF tags. Most query methods read a
 * "Query" section from an IniFile, fill an ITaskProc.GetInfo_DataExchange, and pass it to the
 * task-processor engine held by the TLCore singleton. On success they clear that same IniFile and
 * rewrite it as a "Result" section, then return its text through the result argument. Page
 * counting walks a per-format helper list that is built once and cached. It can fall back to
 * converting the file to PDF in a temporary folder and counting the PDF's pages. Conversion goes
 * through Convert2PDF_TIFF, and callers delete the output's folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Utils;
using FCTaskProc;
using TaskProcessor.Communicator;

namespace TaskLauncher
{
    internal partial class FileInfoWrapper
    {
        /// <summary>
        /// Marker value in helper lists, not a real engine helper: GetPageCount sees it and calls
        /// TryGetPagesCountViaPDF instead of passing it to the engine.
        /// </summary>
        private const HelperId QuickPageCountHelper = (HelperId)(-2);

        private readonly TPLog log;
        /// <summary>
        /// Cache behind FormatsAndHelpers_GetPagesCount; null until the first read, then returned
        /// as is without being rebuilt here.
        /// </summary>
        private Dictionary<FileType, List<HelperId>> formatsAndHelpers_GetPagesCount;
        /// <summary>
        /// Shared singleton giving access to the engine, console output, temp folder, current job
        /// and disabled helpers.
        /// </summary>
        private readonly TLCore tlc = TLCore.Instance;

        #region FileInfoWrapper
        internal FileInfoWrapper()
        {
            // Logging goes through the core's log, so entries from this class land with the rest
            // of the launcher's output.
            log = tlc.log;
        } // FileInfoWrapper
        #endregion

        #region FormatsAndHelpers_GetPagesCount
        /// <summary>
        /// The helpers that count pages, by format, in the engine's order; QuickPageCountHelper (convert to PDF, count its pages)
        /// comes last for the formats that a helper converts to PDF.
        /// </summary>
        internal Dictionary<FileType, List<HelperId>> FormatsAndHelpers_GetPagesCount
        {
            get
            {
                // Cached after the first build, so the engine is probed only once per instance.
                if (formatsAndHelpers_GetPagesCount != null)
                    return formatsAndHelpers_GetPagesCount;

                var result = new Dictionary<FileType, List<HelperId>>();
                var toPdf = new HashSet<FileType>();

                // Enum order decides the order of helpers in each format's list, which is the
                // order GetPageCount tries them in by default.
                foreach (ITaskProc.EHelperID hid in Enum.GetValues(typeof(ITaskProc.EHelperID)))
                {
                    // Unknown is not a real helper and disabled helpers must never be offered, so
                    // both are skipped before any engine query.
                    if (hid == ITaskProc.EHelperID.Unknown || tlc.disabledHelpers.Contains(hid))
                        continue;

                    try
                    {
                        // checkInstalledApps asks the engine to report only formats whose
                        // supporting applications are present.
                        var hi = new ITaskProc.CHelperInfo { procedureID = ITaskProc.EProcID.procGetDocInfo, checkInstalledApps = true };

                        // A helper is listed for a format only if it handles doc-info for that
                        // format and its info modes include GetPagesCount.
                        if (tlc.tpImpl.GetHelperInfo(hid, ref hi) == RC.Ok && hi.getInfoMode != null && hi.getInfoMode.Contains(ITaskProc.EGetInfoMode.GetPagesCount))
                        {
                            foreach (FileType ft in hi.srcFilesList.Cast<FileType>())
                            {
                                if (!result.ContainsKey(ft))
                                    result[ft] = new List<HelperId>();
                                result[ft].Add((HelperId)hid);
                            }
                        }

                        // A second, independent probe: which formats this helper can convert to
                        // PDF, whether or not it can count pages itself.
                        var ci = new ITaskProc.CHelperInfo { procedureID = ITaskProc.EProcID.procConvertFile, checkInstalledApps = true };

                        if (tlc.tpImpl.GetHelperInfo(hid, ref ci) == RC.Ok && ci.dstFilesList.Contains(ITaskProc.EFileType.ftPdf))
                            toPdf.UnionWith(ci.srcFilesList.Cast<FileType>());
                    }
                    catch (Exception ex)
                    {
                        log.Error($"{ex}");
                    }
                }

                // PDF is excluded, so the PDF list never holds the marker; this keeps
                // TryGetPagesCountViaPDF from looping back into itself.
                foreach (FileType ft in toPdf.Where(x => x != FileType.Pdf))
                {
                    if (!result.ContainsKey(ft))
                        result[ft] = new List<HelperId>();
                    // Appended after the direct helpers, so it is tried last. Example: a format
                    // with counters A and B that some helper converts to PDF gets [A, B, marker];
                    // a format only convertible gets [marker].
                    result[ft].Add(QuickPageCountHelper);
                }

                // The assignment stores the map in the cache and returns it in one step.
                return formatsAndHelpers_GetPagesCount = result;
            }
        } // FormatsAndHelpers_GetPagesCount
        #endregion

        #region GetArchivePwd
        /// <summary>
        /// Passwords of the current job's source (Query/SrcPwd): of the archive it is taken from and of the file itself.
        /// </summary>
        internal List<string> GetArchivePwd()
        {
            // The current job is kept as INI text in the core. It is parsed fresh on each call, so
            // it always reflects the job at call time.
            IniFile job = new IniFile();

            // Returns null when there is no job or its text fails to parse, rather than an empty
            // list.
            if (tlc.currentJob.IsNullOrEmpty() || !job.LoadFromString(tlc.currentJob))
                return null;

            return job.GetStringList("Query", "SrcPwd");
        } // GetArchivePwd
        #endregion

        #region GetExif
        /// <summary>
        /// EXIF values of an image file: the tags asked for that the file has. A GPS tag brings the whole position
        /// (latitude, longitude and their references).
        /// </summary>
        internal Dictionary<ExifTagEnum, string> GetExif(string filepath, params ExifTagEnum[] tags)
        {
            // Tags the file lacks are left out, not mapped to empty strings, so callers must use
            // ContainsKey or TryGetValue.
            var result = new Dictionary<ExifTagEnum, string>();

            // Asking for any one GPS position tag pulls in the full set; Union also drops
            // duplicate requested tags.
            if (tags.Any(x => ExifEx.GpsPosition.Contains(x)))
                tags = tags.Union(ExifEx.GpsPosition).ToArray();

            try
            {
                // Read-only access with read sharing lets other readers keep the file open. The
                // two false arguments turn off embedded color management and full image-data
                // validation, so only the header and metadata need to be usable.
                using (var stream = LongFile.Open(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                using (var image = Image.FromStream(stream, false, false))
                {
                    foreach (ExifTagEnum tag in tags)
                    {
                        // GetPropertyItem throws for absent ids, so each tag is checked against
                        // the image's id list first.
                        if (image.PropertyIdList.Contains((int)tag))
                            result[tag] = ExifEx.ToText(image.GetPropertyItem((int)tag));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure (missing file, non-image data, bad property) is logged, and the tags
                // read so far are still returned.
                log.Error($"GetExif \"{filepath.ShortenPathUsingMacros()}\": {ex.Message}");
            }

            return result;
        } // GetExif
        #endregion

        #region FastGetPagesCount
        /// <summary>
        /// Get pages count as fast as possible, approximate result ok:
        /// pages from embedded objects count / metadata contains more pages count than actually present etc.
        /// </summary>
        internal int FastGetPagesCount(string filepath)
        {
            // Builds a one-off query and runs it through GetPageCount, the same path a
            // command-line PagesCount verb takes.
            IniFile cmdLineIniFile = new IniFile();

            string result = "", errorDetails = "";

            cmdLineIniFile.SetString("Query", "Filepath", filepath);
            cmdLineIniFile.SetString("Query", "Verb", "PagesCount");
            // Exact mode is left off, so GetPageCount uses the cached or job-preferred helper
            // order instead of forcing PDF conversion.
            cmdLineIniFile.SetBool("Query", "PagesNumber_ExactButSlowly", false);      // don't care

            // On success GetPageCount writes the Result section into result; it is reloaded into
            // the same IniFile to read PagesCount back. Any failure, or a missing key, gives -1.
            if (GetPageCount(cmdLineIniFile, ref result, ref errorDetails) == RC.Ok && cmdLineIniFile.LoadFromString(result))
                return cmdLineIniFile.GetInt("Result", "PagesCount", -1);

            return -1;
        } // FastGetPagesCount
        #endregion

        #region GetAttachmentsCount
        /// <summary>
        /// All the options from FastGetPagesCount also applicable to this function. 
        /// </summary>
        internal int GetAttachmentsCount(string filepath, IniFile ini)
        {
            // No helperID is set, so the engine call gets the default helper value; only the mode,
            // file, passwords and job settings are supplied.
            ITaskProc.GetInfo_DataExchange gidx = new ITaskProc.GetInfo_DataExchange()
            {
                processFilesLocallyOnly = ini.GetBool("Query", "ProcessFilesLocallyOnly"),
                nMode = ITaskProc.EGetInfoMode.GetAttachmentsCount,
                sFile = filepath,
                jobIniFile = ini
            };

            // Source passwords from the job are merged into the exchange's password set so
            // protected documents can be opened.
            gidx.saPassword.UnionWithCheckNull(ini.GetStringList("Query", "SrcPwd"));

            int attachmentsCount = -1;

            try
            {
                RC rc = tlc.tpImpl.GetDocInfo(ref gidx);

                if (rc == RC.Ok)
                    attachmentsCount = gidx.saEmbeddedFilesList.Count;
            }
            catch (Exception ex)
            {
                log.Error($"{ex}");
            }

            return attachmentsCount;
        } // GetAttachmentsCount
        #endregion

        #region GetPageCount
        /// <summary>
        /// Reads Filepath, PageRange and the exact/embedded flags from the Query section.
        /// Single-page formats get their count from the range over one page; multipage formats go
        /// through a list of helpers until one succeeds. On success the ini is cleared and
        /// rewritten with Result/Retcode and Result/PagesCount, and that text is returned in
        /// result. A missing path or an unsupported multipage format gives InvalidParameter. An
        /// exception from the engine stops the method with InternalError, and the message is added
        /// to errorDetails.
        /// </summary>
        internal RC GetPageCount(IniFile ini, ref string result, ref string errorDetails)
        {
            string filepath = ini.GetString("Query", "Filepath");

            if (filepath.IsNullOrEmpty())
                return RC.InvalidParameter;

            RC rc = RC.UnknownOrDisabledHelper;

            // "all" is the default range, used when the query gives none.
            string pageRange = ini.GetString("Query", "PageRange", "all");

            int pageRangeTotalPages = -1;

            FileType type = default;
            // The return code of type detection is not checked here; the method goes on with
            // whatever type it produced.
            tlc.fileInfo.GetFileType(filepath, out type, false);

            bool pagesNumber_ExactButSlowly = ini.GetBool("Query", "PagesNumber_ExactButSlowly");
            bool pagesNumber_ConsiderEmbeddedFiles = ini.GetBool("Query", "PagesNumber_ConsiderEmbeddedFiles");

            // Counting pages of embedded files needs the conversion path, so it forces exact mode
            // too.
            if (pagesNumber_ConsiderEmbeddedFiles)
                pagesNumber_ExactButSlowly = true;

            if (FilesInfo.CanBeMultipage(type) == false)
            {
                // For formats that can't hold more than one page the count depends only on the
                // range, with the document's total taken as 1.
                pageRangeTotalPages = PageRangeWrapper.CalculateTotalPages(pageRange, 1);
                rc = RC.Ok;
            }
            else
            {
                // A multipage format with no page-count helper and no PDF conversion route cannot
                // be counted.
                if (FormatsAndHelpers_GetPagesCount.ContainsKey(type) == false)
                    return RC.InvalidParameter;

                // This is the cached list itself; it must not be changed in place, which is why
                // the reorder below copies it first.
                List<HelperId> helperIdList = FormatsAndHelpers_GetPagesCount[type];

                // In exact mode, a non-PDF format that has the conversion marker is counted only
                // through conversion. A PDF is counted through conversion only when embedded files
                // count. PDF lists never hold the marker, so this branch builds a new one-item
                // list.
                if (pagesNumber_ExactButSlowly &&
                    (type != FileType.Pdf && helperIdList.Contains(FileInfoWrapper.QuickPageCountHelper) ||
                    type == FileType.Pdf && pagesNumber_ConsiderEmbeddedFiles))
                {
                    helperIdList = new List<HelperId>() { FileInfoWrapper.QuickPageCountHelper };
                }
                else
                {
                    Dictionary<FileType, List<HelperId>> formatsAndHelpers = null;

                    // The job can name preferred helpers per format, read from FileInfo keys with
                    // the SetPagesCountHelper_ prefix.
                    if (global::TaskProcessor.Communicator.HelperListWrapper.Get(ref ini, "FileInfo", "SetPagesCountHelper_", 
                        tlc.fileInfo, out formatsAndHelpers))
                    {
                        if (formatsAndHelpers.ContainsKey(type))
                        {
                            // Copy first so the reorder and trim below leave the cached map
                            // untouched for later calls.
                            helperIdList = new List<HelperId>(helperIdList);

                            int ind = 0;

                            // Each preferred helper found in the list is moved to the next front
                            // slot in preference order; preferred helpers the list lacks are
                            // ignored.
                            foreach (var priorHelperID in formatsAndHelpers[type])
                            {
                                if (helperIdList.IndexOf(priorHelperID) != -1)
                                {
                                    helperIdList.Remove(priorHelperID);
                                    helperIdList.Insert(ind++, priorHelperID);
                                }
                            }

                            // Keeps only the matched preferred helpers. Example: list [A, B, C,
                            // marker] with preference [C, X, A] becomes [C, A, B, marker], ind =
                            // 2, so [C, A]. If nothing matched, ind stays 0 and the full list is
                            // kept.
                            if (ind > 0)
                                helperIdList.RemoveRange(ind, helperIdList.Count - ind);
                        }
                    }
                }

                // One exchange object serves every helper in the loop; only helperID changes
                // between attempts.
                ITaskProc.GetInfo_DataExchange gidx = new ITaskProc.GetInfo_DataExchange()
                {
                    processFilesLocallyOnly = ini.GetBool("Query", "ProcessFilesLocallyOnly"),
                    nMode = ITaskProc.EGetInfoMode.GetPagesCount,
                    sFile = filepath,
                    sPageRange = pageRange,
                    jobIniFile = ini
                };

                gidx.saPassword.UnionWithCheckNull(ini.GetStringList("Query", "SrcPwd"));

                tlc.con.Print($"Processing: {filepath}\n");

                // The first helper that returns Ok wins. If all fail, rc keeps the last helper's
                // code, or UnknownOrDisabledHelper if the list was empty.
                foreach (HelperId helperId in helperIdList)
                {
                    if (helperId == QuickPageCountHelper)
                    {
                        rc = TryGetPagesCountViaPDF(filepath, pageRange, pagesNumber_ConsiderEmbeddedFiles, ini, ref errorDetails, out pageRangeTotalPages);

                        // A failed conversion attempt doesn't stop the loop; any helpers after the
                        // marker are still tried.
                        if (rc == RC.Ok)
                            break;
                    }
                    else
                    {
                        gidx.helperID = (ITaskProc.EHelperID)helperId;

                        try
                        {
                            // nPages is read only after Ok, so a failed helper's partial output is
                            // never reported.
                            rc = tlc.tpImpl.GetFileInfo(ref gidx);

                            log.TryAppendFromTPHelperLog_IfVerbose(rc);

                            if (rc == RC.Ok)
                            {
                                pageRangeTotalPages = gidx.nPages;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            errorDetails += "\n" + ex.Message;
                            log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");

                            // An exception from one helper aborts the whole count and later
                            // helpers are not tried, unlike a failing return code.
                            return RC.InternalError;
                        }
                    }
                } // foreach
            }

            if (rc == RC.Ok)
            {
                tlc.con.Ok($"Ok. Pages: {pageRangeTotalPages}\n");

                // The caller's query ini is wiped and becomes the result document, so query values
                // can't be read from it after this point.
                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                ini.SetInt("Result", "PagesCount", pageRangeTotalPages);

                result = ini.ToString();
            }
            else
                tlc.con.Error($"Get page count failed: {rc.GetDescription()}\n");

            return rc;
        } // GetPageCount
        #endregion

        #region GetPageColors
        /// <summary>
        /// Asks the engine for a per-page color/gray verdict over the requested range, using
        /// pixel-share and channel-difference thresholds from the FileInfo section. Defaults are
        /// 0.3 and 6. Results are written as one PageColor_i key per reported page.
        /// </summary>
        internal RC GetPageColors(IniFile ini, ref string result, ref string errorDetails)
        {
            string filepath = ini.GetString("Query", "Filepath");

            if (filepath.IsNullOrEmpty())
                return RC.InvalidParameter;

            RC rc = RC.UnknownOrDisabledHelper;

            ITaskProc.GetInfo_DataExchange gidx = new ITaskProc.GetInfo_DataExchange()
            {
                processFilesLocallyOnly = ini.GetBool("Query", "ProcessFilesLocallyOnly"),
                nMode = ITaskProc.EGetInfoMode.GetPageColors,
                sFile = filepath,
                sPageRange = ini.GetString("Query", "PageRange", "all"),
                minColorPixelsQtyPercentThreshold = ini.GetFloat("FileInfo", "ColorPage_PixelThreshold", 0.3M),
                minColorChannelsDifferencePercentThreshold = ini.GetFloat("FileInfo", "ColorPage_ChannelThreshold", 6M),
                jobIniFile = ini
            };

            gidx.saPassword.UnionWithCheckNull(ini.GetStringList("Query", "SrcPwd"));

            tlc.con.Print("Processing: " + filepath + "\n");

            try
            {
                rc = tlc.tpImpl.GetDocInfo(ref gidx);
                log.TryAppendFromTPHelperLog_IfVerbose(rc);
            }
            catch (Exception ex)
            {
                errorDetails += "\n" + ex.Message;
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");

                return RC.InternalError;
            }

            // An Ok call that reports no pages is turned into ItemNotFound, so callers never get a
            // success with zero entries.
            if (rc == RC.Ok && gidx.colorInfoPageList.IsNullOrEmpty())
                rc = RC.ItemNotFound;

            if (rc == RC.Ok)
            {
                tlc.con.Ok($"Ok; pages: {gidx.colorInfoPageList.Count}\n");

                // The per-page listing is printed only when running standalone; the result ini is
                // written either way.
                if (tlc.IsStandalone)
                {
                    foreach (Tuple<int, bool> page in gidx.colorInfoPageList)
                        tlc.con.Print($"page: {page.Item1}, color: {page.Item2}\n");
                }

                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                ini.SetInt("Result", "PagesCount", gidx.colorInfoPageList.Count);

                int i = 0;

                foreach (Tuple<int, bool> page in gidx.colorInfoPageList)
                {
                    // PageColor_0=0
                    string name = $"PageColor_{i++}";

                    // The engine's page numbers are 1-based and written 0-based as value 0, with
                    // the color flag as value 1 of the same key. Example: first reported entry,
                    // page 3 in color, gives PageColor_0 with 2 and true.
                    ini.SetInt("Result", name, page.Item1 - 1);
                    ini.SetBool("Result", name, page.Item2, 1);
                }

                result = ini.ToString();
            }
            else
                tlc.con.Error("Get page colors failed: " + rc.GetDescription() + "\n");

            // The UI is refreshed on both success and failure; the early InvalidParameter and
            // exception returns skip it.
            tlc.tlapp.ForceRefreshUI();

            return rc;
        } // GetPageColors
        #endregion

        #region GetPageSizes
        /// <summary>
        /// Reports page sizes for the range. Raster images are measured in pixels; PDFs are
        /// measured directly. Any other format is first converted to a temporary PDF and that file
        /// is measured. The Result section gives Units, then one PageSize_i key per page holding
        /// the 0-based page, width and height.
        /// </summary>
        internal RC GetPageSizes(IniFile ini, ref string result, ref string errorDetails)
        {
            string filepath = ini.GetString("Query", "Filepath");

            if (filepath.IsNullOrEmpty())
                return RC.InvalidParameter;

            RC rc = RC.UnknownOrDisabledHelper;

            FileType type = default;
            tlc.fileInfo.GetFileType(filepath, out type, false);

            // Despite its name this holds the converted file's path; the folder that gets deleted
            // is its parent directory.
            string outFolderToDelete = null;

            if (FilesInfo.IsRaster(type) == false && type != FileType.Pdf)
            {
                // Only a failed conversion ends the method here; the original file is never
                // measured when conversion fails.
                rc = Convert2PDF_TIFF(FileType.Pdf, filepath, false, ini, ref errorDetails, out outFolderToDelete);

                if (rc != RC.Ok)
                    return rc;

                // From here on the query runs on the converted copy, and its type is treated as
                // PDF so the unit choice below follows.
                filepath = outFolderToDelete;

                type = FileType.Pdf;
            }

            ITaskProc.GetInfo_DataExchange gidx = new ITaskProc.GetInfo_DataExchange()
            {
                processFilesLocallyOnly = ini.GetBool("Query", "ProcessFilesLocallyOnly"),
                nMode = ITaskProc.EGetInfoMode.GetPageSizes,
                sFile = filepath,
                sPageRange = ini.GetString("Query", "PageRange", "all"),
                jobIniFile = ini
            };

            // default for images
            if (FilesInfo.IsRaster(type))
                gidx.getPageSizeUnits = ITaskProc.EUnitMeasure.Pixel;

            gidx.saPassword.UnionWithCheckNull(ini.GetStringList("Query", "SrcPwd"));

            tlc.con.Print("Processing: " + filepath + "\n");

            try
            {
                // The engine call runs on the original file when no conversion was needed, or on
                // the converted copy.
                rc = tlc.tpImpl.GetDocInfo(ref gidx);
                log.TryAppendFromTPHelperLog_IfVerbose(rc);
            }
            catch (Exception ex)
            {
                errorDetails += "\n" + ex.Message;
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");

                return RC.InternalError;
            }
            finally
            {
                // Runs after success, failure or exception, so the temporary copy is removed
                // before results are reported; the size data is already in gidx.
                LongPath.GetDirectoryName(outFolderToDelete).DeleteFolder();
            }

            // As with page colors, an Ok call with no sizes becomes ItemNotFound.
            if (rc == RC.Ok && gidx.pageSizesList.IsNullOrEmpty())
                rc = RC.ItemNotFound;

            if (rc == RC.Ok)
            {
                tlc.con.Ok($"Ok; pages: {gidx.pageSizesList.Count}\n");

                if (tlc.IsStandalone)
                {
                    foreach (Tuple<int, SizeF> page in gidx.pageSizesList)
                    {
                        if (gidx.getPageSizeUnits == ITaskProc.EUnitMeasure.Pixel)
                            tlc.con.Print($"page: {page.Item1}, size: {page.Item2.Width} x {page.Item2.Height} px\n");
                        else
                            tlc.con.Print($"page: {page.Item1}, size: {page.Item2.Width}\" x {page.Item2.Height}\"\n");
                    }
                }

                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                // Units are written as the enum's integer so the reader knows how to read the
                // sizes.
                ini.SetInt("Result", "Units", (int)gidx.getPageSizeUnits);   // Pixel or Inch
                ini.SetInt("Result", "PagesCount", gidx.pageSizesList?.Count ?? 0);

                int i = 0;

                foreach (Tuple<int, SizeF> page in gidx.pageSizesList)
                {
                    string name = $"PageSize_{i++}";

                    // Value 0 is the 0-based page, value 1 the width, value 2 the height. Example:
                    // page 1 at 8.5 x 11 inches gives PageSize_0 with 0, 8.5 and 11.
                    ini.SetInt("Result", name, page.Item1 - 1);
                    ini.SetFloat("Result", name, (decimal)page.Item2.Width, 1);
                    ini.SetFloat("Result", name, (decimal)page.Item2.Height, 2);
                }

                result = ini.ToString();
            }
            else
                tlc.con.Error("Get page sizes failed: " + rc.GetDescription() + "\n");

            tlc.tlapp.ForceRefreshUI();

            return rc;
        } // GetPageSizes
        #endregion

        /// <summary>
        /// Query-level entry point: reads the path, range, EmptyPage thresholds (channel 4, pixel
        /// 0.5 by default) and passwords from the ini. It delegates to the overload below and on
        /// success rewrites the ini as Result/NotEmptyPages plus PagesCount.
        /// </summary>
        internal RC GetNotEmptyPages(IniFile ini, ref string result, ref string errorDetails)
        {
            string filepath = ini.GetString("Query", "Filepath");

            if (filepath.IsNullOrEmpty())
                return RC.InvalidParameter;

            // errorDetails is passed as out, so the overload resets it to "" and any text the
            // caller already had in it is lost.
            RC rc = GetNotEmptyPages(ini, filepath,
                ini.GetString("Query", "PageRange", "all"),
                ini.GetFloat("FileInfo", "EmptyPage_ChannelThreshold", 4M),
                ini.GetFloat("FileInfo", "EmptyPage_PixelThreshold", 0.5M),
                ini.GetStringList("Query", "SrcPwd"),
                out string notEmptyPageRange,
                out int totalPages,
                out errorDetails);

            if (rc == RC.Ok)
            {
                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                ini.SetString("Result", "NotEmptyPages", notEmptyPageRange);
                ini.SetInt("Result", "PagesCount", totalPages);

                result = ini.ToString();
            }
            else
                tlc.con.Error("Get not empty pages failed: " + rc.GetDescription() + "\n");

            tlc.tlapp.ForceRefreshUI();

            return rc;
        } // GetNotEmptyPages

        #region GetNotEmptyPages

        /// <summary>
        /// Finds non-empty pages of a file. Raster files go straight to ExtractNotEmptyPages. Other
        /// files go to ProcessLauncher as a PDF (converted first unless already PDF) when that
        /// helper is present, otherwise to ExtractNotEmptyPages as a converted TIFF. ct and pt are
        /// the channel and pixel thresholds. Outputs are set to null/0/"" first, so they hold
        /// defined values on every early return.
        /// </summary>
        internal RC GetNotEmptyPages(IniFile ini, string filepath,
            string pageRange, 
            decimal ct, 
            decimal pt, 
            List<string> srcPwd, 
            out string notEmptyPageRange, 
            out int totalPages, 
            out string errorDetails)
        {
            notEmptyPageRange = null;
            totalPages = 0;
            errorDetails = "";

            RC rc;

            FileType type = default;
            // Unlike the other queries, a failed type detection ends this one with that code.
            rc = tlc.fileInfo.GetFileType(filepath, out type, false);

            if (rc != RC.Ok)
                return rc;

            string outFileToDelete = null;

            // Whether ProcessLauncher can convert decides between the PDF route and the TIFF route
            // for non-raster input.
            bool isPLAvailable = tlc.IsHelperPresent(ITaskProc.EProcID.procConvertFile, ITaskProc.EHelperID.ProcessLauncher);
            ITaskProc.EHelperID helperId;

            if (FilesInfo.IsRaster(type))
                helperId = ITaskProc.EHelperID.ExtractNotEmptyPages;
            else
            {
                // for pdfinfo
                if (isPLAvailable)
                {
                    helperId = ITaskProc.EHelperID.ProcessLauncher;

                    // A PDF source is passed as is; only other formats need conversion for this
                    // helper.
                    if (type != FileType.Pdf)
                    {
                        rc = Convert2PDF_TIFF(FileType.Pdf, filepath, false, ini, ref errorDetails, out outFileToDelete);

                        if (rc != RC.Ok)
                            return rc;

                        filepath = outFileToDelete;
                    }
                }
                else
                {
                    helperId = ITaskProc.EHelperID.ExtractNotEmptyPages;

                    // Without ProcessLauncher every non-raster file, PDF included, is rasterized
                    // to TIFF so the image-based helper can inspect it.
                    rc = Convert2PDF_TIFF(FileType.Tiff, filepath, false, ini, ref errorDetails, out outFileToDelete);

                    if (rc != RC.Ok)
                        return rc;

                    filepath = outFileToDelete;
                }
            }

            // The helper is fixed by the branch above, so no helper list or fallback is used here.
            ITaskProc.GetInfo_DataExchange gidx = new ITaskProc.GetInfo_DataExchange()
            {
                processFilesLocallyOnly = ini.GetBool("Query", "ProcessFilesLocallyOnly"),
                helperID = helperId,
                nMode = ITaskProc.EGetInfoMode.GetEmptyPages,
                sFile = filepath,
                sPageRange = pageRange,
                minColorChannelsDifferencePercentThreshold = ct,
                minEmptyPagePixelsQtyPercentThreshold = pt
            };

            gidx.saPassword.UnionWithCheckNull(srcPwd);

            tlc.con.Print($"Processing: {filepath}\n");

            try
            {
                // The range and thresholds apply to the original or converted file, whichever
                // filepath now points to.
                rc = tlc.tpImpl.GetFileInfo(ref gidx);
                log.TryAppendFromTPHelperLog_IfVerbose(rc);
            }
            catch (Exception ex)
            {
                log.Error($"{ex}\n");
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");

                return RC.InternalError;
            }

            // The converted copy's folder is deleted once the engine has answered.
            LongPath.GetDirectoryName(outFileToDelete).DeleteFolder();

            if (rc == RC.Ok)
            {
                tlc.con.Ok($"Ok; \"{gidx.sNotEmptyPages}\"\n");

                // The engine returns the non-empty pages as a range string, passed on unchanged.
                notEmptyPageRange = gidx.sNotEmptyPages;
                totalPages = gidx.nPages;
            }
            else
                tlc.con.Error($"Get not empty pages failed: {rc.GetDescription()}\n");

            tlc.tlapp.ForceRefreshUI();

            return rc;
        } // GetNotEmptyPages
        #endregion

        #region GetPagesWithBarcodes
        /// <summary>
        /// Lists pages that carry barcodes of the accepted formats, always through the
        /// ProcessLauncher helper. Each hit page gets its own section P_0, P_1, … with the page
        /// number and, when present, the decoded data strings.
        /// </summary>
        internal RC GetPagesWithBarcodes(IniFile ini, ref string result, ref string errorDetails)
        {
            string filepath = ini.GetString("Query", "Filepath");

            if (filepath.IsNullOrEmpty())
                return RC.InvalidParameter;

            ITaskProc.GetInfo_DataExchange gidx = new ITaskProc.GetInfo_DataExchange()
            {
                processFilesLocallyOnly = ini.GetBool("Query", "ProcessFilesLocallyOnly"),
                helperID = ITaskProc.EHelperID.ProcessLauncher,
                nMode = ITaskProc.EGetInfoMode.GetPagesWithBarcodes,
                sFile = filepath,
                sPageRange = ini.GetString("Query", "PageRange", "all"),
                naAcceptableBarcodeFormats = ini.GetIntList("Query", "AcceptableBarcodeFormats"),
                jobIniFile = ini
            };

            gidx.saPassword.UnionWithCheckNull(ini.GetStringList("Query", "SrcPwd"));

            tlc.con.Print("Processing: " + filepath + "\n");

            RC rc = RC.Error;

            try
            {
                rc = tlc.tpImpl.GetFileInfo(ref gidx);
                log.TryAppendFromTPHelperLog_IfVerbose(rc);
            }
            catch (Exception ex)
            {
                errorDetails += "\n" + ex.Message;
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");

                return RC.InternalError;
            }

            if (rc == RC.Ok)
            {
                tlc.con.Ok("Ok\n");

                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                ini.SetInt("Result", "PagesCount", gidx.nPages);

                for (int i = 0; i < gidx.saPagesWithBarcodes.Count; i++)
                {
                    string section = $"P_{i}";

                    // Page numbers are written as the engine reports them, with no 1-to-0 shift,
                    // unlike the color and size results.
                    ini.SetInt(section, "Page", gidx.saPagesWithBarcodes[i].Item1);

                    // A page with no decoded data still gets its Page entry; only the Data key is
                    // left out.
                    if (gidx.saPagesWithBarcodes[i].Item2.IsNullOrEmpty() == false)
                        ini.SetStringList(section, "Data", gidx.saPagesWithBarcodes[i].Item2);
                }

                result = ini.ToString();
            }
            else
                tlc.con.Error("Get pages with barcodes failed: " + rc.GetDescription() + "\n");

            tlc.tlapp.ForceRefreshUI();

            return rc;
        } // GetPagesWithBarcodes
        #endregion

        #region GetColorBWPageCount
        /// <summary>
        /// Counts color and gray pages over the range with the same ColorPage thresholds and
        /// defaults as GetPageColors. It writes the total, color and gray counts to the Result
        /// section.
        /// </summary>
        internal RC GetColorBWPageCount(IniFile ini, ref string result, ref string errorDetails)
        {
            string filepath = ini.GetString("Query", "Filepath");

            if (filepath.IsNullOrEmpty())
                return RC.InvalidParameter;

            FileType type = default;
            tlc.fileInfo.GetFileType(filepath, out type, false);

            ITaskProc.GetInfo_DataExchange gidx = new ITaskProc.GetInfo_DataExchange()
            {
                processFilesLocallyOnly = ini.GetBool("Query", "ProcessFilesLocallyOnly"),
                nMode = ITaskProc.EGetInfoMode.GetPagesCountByColorType,
                sFile = filepath,
                sPageRange = ini.GetString("Query", "PageRange", "all"),
                minColorPixelsQtyPercentThreshold = ini.GetFloat("FileInfo", "ColorPage_PixelThreshold", 0.3M),
                minColorChannelsDifferencePercentThreshold = ini.GetFloat("FileInfo", "ColorPage_ChannelThreshold", 6M),
                jobIniFile = ini
            };

            gidx.saPassword.UnionWithCheckNull(ini.GetStringList("Query", "SrcPwd"));

            tlc.con.Print($"Processing: {filepath}\n");

            RC rc = RC.Error;

            try
            {
                // Color classification goes through GetDocInfo; the type read above is not passed
                // to the engine.
                rc = tlc.tpImpl.GetDocInfo(ref gidx);
                log.TryAppendFromTPHelperLog_IfVerbose(rc);
            }
            catch (Exception ex)
            {
                errorDetails += "\n" + ex.Message;
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");

                return RC.InternalError;
            }

            if (rc == RC.Ok)
            {
                tlc.con.Ok("Ok\n");

                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                ini.SetInt("Result", "PagesCount", gidx.nPages);
                ini.SetInt("Result", "ColorPagesCount", gidx.nColorPages);
                ini.SetInt("Result", "GrayPagesCount", gidx.nGrayPages);

                result = ini.ToString();
            }
            else
                tlc.con.Error($"Get color/BW page count failed: {rc.GetDescription()}\n");

            tlc.tlapp.ForceRefreshUI();

            return rc;
        } // GetColorBWPageCount
        #endregion

        #region GetEmbeddedFileList
        /// <summary>
        /// Lists files embedded in a document. Formats that can't hold attachments get
        /// FileFormatNotSupported without calling the engine. Otherwise the attachment-count mode
        /// fills the engine's embedded-file list. The count is always written; per-file sections
        /// F_i only when the query sets GetAttachmentsFileList.
        /// </summary>
        internal RC GetEmbeddedFileList(IniFile ini, ref string result, ref string errorDetails)
        {
            string filepath = ini.GetString("Query", "Filepath");

            if (filepath.IsNullOrEmpty())
                return RC.InvalidParameter;

            RC rc = RC.UnknownOrDisabledHelper;

            FileType type = default;
            tlc.fileInfo.GetFileType(filepath, out type, false);

            if (FilesInfo.CanHasAttachments(type) == false)
                rc = RC.FileFormatNotSupported;
            else
            {
                ITaskProc.GetInfo_DataExchange gidx = new ITaskProc.GetInfo_DataExchange()
                {
                    processFilesLocallyOnly = ini.GetBool("Query", "ProcessFilesLocallyOnly"),
                    nMode = ITaskProc.EGetInfoMode.GetAttachmentsCount,
                    sFile = filepath,
                    sPageRange = ini.GetString("Query", "PageRange", "all"),
                    jobIniFile = ini
                };

                gidx.saPassword.UnionWithCheckNull(ini.GetStringList("Query", "SrcPwd"));

                tlc.con.Print($"Processing: {filepath}\n");

                try
                {
                    rc = tlc.tpImpl.GetDocInfo(ref gidx);
                    log.TryAppendFromTPHelperLog_IfVerbose(rc);

                    if (rc == RC.Ok)
                    {
                        // Read before ini.Clear below, which would erase the flag along with the
                        // rest of the query.
                        bool getAttachmentsFileList = ini.GetBool("Query", "GetAttachmentsFileList");

                        ini.Clear();
                        ini.SetInt("Result", "Retcode", (int)rc);
                        ini.SetInt("Result", "AttachmentsCount", gidx.saEmbeddedFilesList.Count);

                        if (getAttachmentsFileList)
                            for (int i = 0; i < gidx.saEmbeddedFilesList.Count; i++)
                            {
                                ITaskProc.CFileData fd = gidx.saEmbeddedFilesList[i];
                                string section = $"F_{i}";

                                ini.SetString(section, "Path", fd.m_sFileName);
                                ini.SetString(section, "Size", fd.m_nFileSize.ToString());
                                // Times are stored as DateTime.ToBinary values (ticks plus kind
                                // packed in an Int64) written in decimal, so a reader can rebuild
                                // them with DateTime.FromBinary.
                                ini.SetString(section, "LastModifiedTime", fd.m_nLastModifiedTime.ToBinary().ToString());
                                // DateTime.MinValue means the entry has no delivery time, so the
                                // key is left out.
                                if (fd.m_MessageDeliveryTime != DateTime.MinValue)
                                    ini.SetString(section, "MailDeliveryTime", fd.m_MessageDeliveryTime.ToBinary().ToString());
                                // duplicateIndex is passed through as the engine set it for each
                                // entry.
                                ini.SetInt(section, "DuplicateIndex", fd.duplicateIndex);
                            }

                        result = ini.ToString();
                    }
                }
                catch (Exception ex)
                {
                    // The result ini may already be partly rewritten when an exception occurs;
                    // only InternalError is returned then.
                    errorDetails += "\n" + ex.Message;
                    log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");

                    return RC.InternalError;
                }
            }

            if (rc == RC.Ok)
                tlc.con.Ok("Ok\n");
            else
                tlc.con.Error($"Get embedded file list failed: {rc.GetDescription()}\n");

            tlc.tlapp.ForceRefreshUI();

            return rc;
        } // GetEmbeddedFileList
        #endregion

        /// <summary>
        /// Moves the ids named in order to the front of hids in that order and leaves the others in
        /// their old order. Example: hids [A, B, C] with order [C, A] becomes [C, A, B]. Ids absent
        /// from hids are skipped. A repeated id is moved only once, since after its first move
        /// Contains is checked against a list that no longer holds it.
        /// </summary>
        private void OrderByPriority(List<HelperId> hids, params HelperId[] order)
        {
            List<HelperId> priorHelperIDList = new List<HelperId>();

            foreach (HelperId id in order)
                if (hids.Contains(id))
                {
                    priorHelperIDList.Add(id);
                    hids.Remove(id);
                }

            hids.InsertRange(0, priorHelperIDList);
        } // OrderByPriority

        /// <summary>
        /// Counts pages by converting the file to a temporary PDF and trying the cached PDF
        /// page-count helpers on it in order; the first Ok sets pages. considerEmbeddedFiles makes
        /// the conversion include attachments, so their pages are counted too. pages stays -1 if
        /// conversion fails or no helper succeeds.
        /// </summary>
        private RC TryGetPagesCountViaPDF(string filepath, string pageRange, bool considerEmbeddedFiles, IniFile ini, ref string errorDetails, out int pages)
        {
            pages = -1;

            RC rc = Convert2PDF_TIFF(FileType.Pdf, filepath, considerEmbeddedFiles, ini, ref errorDetails, out string outFile);

            if (rc != RC.Ok)
                return rc;

            try
            {
                ITaskProc.GetInfo_DataExchange gidx = new ITaskProc.GetInfo_DataExchange()
                {
                    processFilesLocallyOnly = ini.GetBool("Query", "ProcessFilesLocallyOnly"),
                    nMode = ITaskProc.EGetInfoMode.GetPagesCount,
                    sFile = outFile,
                    sPageRange = pageRange,
                    jobIniFile = ini
                };

                gidx.saPassword.UnionWithCheckNull(ini.GetStringList("Query", "SrcPwd"));

                // The PDF list never contains the marker, so this loop only calls real helpers and
                // can't recurse into this method.
                foreach (HelperId helperId in FormatsAndHelpers_GetPagesCount[FileType.Pdf])
                {
                    gidx.helperID = (ITaskProc.EHelperID)helperId;

                    try
                    {
                        rc = tlc.tpImpl.GetFileInfo(ref gidx);
                        log.TryAppendFromTPHelperLog_IfVerbose(rc);

                        if (rc == RC.Ok)
                        {
                            pages = gidx.nPages;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        errorDetails += "\n" + ex.Message;
                        log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");

                        // The finally below still runs on this return, so the temporary PDF's
                        // folder is removed.
                        return RC.InternalError;
                    }
                } // foreach
            }
            finally
            {
                // Deletes the folder holding the converted file, which Convert2PDF_TIFF created in
                // the temp area.
                LongPath.GetDirectoryName(outFile).DeleteFolder();
            }

            return rc;
        } // TryGetPagesCountViaPDF

        /// <summary>
        /// Converts a file to dstf through the core's ConvertFile verb. The output goes into a
        /// fresh uniquely named "inf" folder under the temp path, and the first output file's path
        /// is returned. Source passwords are copied from the caller's ini when one is given.
        /// Archive and attachment extraction are turned off, and attachment conversion is switched
        /// on only when embedded files must be counted. Callers delete the directory of the
        /// returned file when done.
        /// </summary>
        private RC Convert2PDF_TIFF(FileType dstf, string filepath, bool considerEmbeddedFiles, in IniFile from, ref string errorDetails, out string outFile)
        {
            outFile = null;

            string folder = tlc.tempFolderPath.GetUniqueFolder("inf", true);

            IniFile cmdLine = new IniFile();
            cmdLine.SetString("Query", "Verb", "ConvertFile");
            // Each call gets its own output folder, so deleting it afterwards can't touch another
            // call's files.
            cmdLine.SetString("Query", "OutFolder", folder);
            cmdLine.SetString("Query", "Filepath", filepath);

            if (from != null)
                cmdLine.CopyEntryFrom(from, "Query", "SrcPwd");

            cmdLine.SetFileType("Query", "OutFormat", tlc.fileInfo, dstf);
            cmdLine.SetInt("Query", "ExistingFileActions", 0);
            cmdLine.SetInt("Query", "RasterizationResolution", 54);
            cmdLine.SetInt("Query", "MultipageType", 2);
            // The attachment setting follows considerEmbeddedFiles; other callers pass false and
            // get plain conversion.
            cmdLine.SetInt("Query", "ConvertAttachments", considerEmbeddedFiles ? 2 : 0);
            cmdLine.SetBool("Query", "ExtractNestedArchives", false);
            cmdLine.SetBool("Query", "ExtractAttachments", false);

            log.Info($"Info-Cnv2PDF \"{filepath.ShortenPathUsingMacros()}\", out folder: \"{folder.ShortenPathUsingMacros()}\"");

            List<Tp_ConvertedFile> convertedFileList = new List<Tp_ConvertedFile>();

            RC rc = tlc.ConvertFile(cmdLine, convertedFileList, ref errorDetails, out List<Archive.Entry> archiveEntries);

            if (rc != RC.Ok)
                return rc;

            // A reported success that produced no file is treated as ItemNotFound, so callers
            // always get a usable outFile with Ok.
            if (convertedFileList.IsNullOrEmpty())
                return RC.ItemNotFound;

            // Only the first converted file is used; with a multipage output setting the whole
            // document is expected to land in it.
            outFile = convertedFileList[0].dstFilePath;

            return rc;
        } // Convert2PDF_TIFF
    } // FileInfoWrapper
}
