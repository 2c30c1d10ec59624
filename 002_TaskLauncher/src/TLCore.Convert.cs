/*
 * Gives the task launcher console commands that list the available conversions and helpers for a
 * file type, and job handlers that each read their parameters from the "Query" section of an
 * IniFile. The Show* commands read the helper maps held by the Cfw, Pwr and Fiwr wrappers and
 * print them. ConsoleCallback and DebugCallback turn task-processor progress callbacks into a text
 * bar or into debug lines. The CMYK, Acrobat append, Excel-to-INI and convert handlers pass the
 * query to tpImpl or to Cfw. On success most of them clear the incoming ini and reuse it to build
 * the result text, which carries at least Result/Retcode, and then call tlapp.ForceRefreshUI.
 * ConvertCmykPdf2Tiff_GS goes back through the same ConvertFile path, via Convert2Tiff, to
 * recompress what Ghostscript produces.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Reflection;
using SD = System.Drawing;
using FCTaskProc;
using Utils;

using global::TaskProcessor.Communicator;

namespace TaskLauncher
{
    partial class TLCore
    {
        /// <summary>
        /// Prints every known conversion chain into the type named by `to`, optionally only those
        /// whose source type is named by `from`. Cfw returns, for each source type, a list of
        /// chains; each chain is a list of steps, and each step is a list of alternative codecs.
        /// For example, a chain with steps [[X,Y],[Z]] from Pdf prints as "{ (X / Y) -&gt; (Z) }"
        /// and logs the two info lines SetHelper_Pdf_&lt;dst&gt;="X","Y" and
        /// SetHelper_Pdf_&lt;dst&gt;="Z".
        /// </summary>
        private void ShowConversionsForFormat(string to, string from)
        {
            // Every console command in this group stops silently when standalone initialisation
            // fails.
            if (!Init_Standalone())
                return;

            FileType dstFmt = default(FileType);
            fileInfo.GetFileType(to, out dstFmt);
            con.Print(string.Format("dst: {0}\n", dstFmt), uint.MaxValue);
            // The value (FileType)(-1) is treated as "unknown type" throughout this file.
            if (dstFmt == (FileType)(-1))
            {
                con.Error("Unknown file type!\n");
                return;
            }


            // Left at -1, the source acts as "no filter", so when `from` is null the chains from
            // all source types are printed.
            var srcFmt = (FileType)(-1);
            if (from != null)
                fileInfo.GetFileType(from, out srcFmt);

            RC rc;
            List<Tuple<FileType, List<List<List<ConvertFileWrapper.Codec>>>>> allHelpers;
            rc = Cfw.GetConversionsForFormat(out allHelpers, dstFmt);
            if (rc == RC.Ok)
            {
                foreach (var item in allHelpers)
                    if (srcFmt == (FileType)(-1) || item.Item1 == srcFmt)
                    {
                        var helpers = "";
                        foreach (var item2 in item.Item2)
                        {
                            // When a source has more than one chain, the first chain starts on a
                            // new line; the later ones follow the "\n" written after the previous
                            // closing brace.
                            helpers += item.Item2.Count > 1 && item2 == item.Item2.First() ? "\n{ " : "{ ";
                            foreach (var item3 in item2)
                            {
                                // One SetHelper_<src>_<dst>= line is built for each step, so the
                                // console shows the same chain again in a form that lists the
                                // step's codec ids.
                                var callback2 = "SetHelper_" + item.Item1.ToString() + "_" + dstFmt.ToString() + "=";
                                helpers += "(";
                                foreach (var item4 in item3)
                                {
                                    helpers += Enum.GetName(typeof(ITaskProc.EHelperID), item4.helperId);
                                    if (item4 != item3.Last()) helpers += " / ";
                                    // The comma goes before every codec except the first, giving
                                    // "a","b","c" with no trailing separator.
                                    if (item4 != item3.First()) callback2 += ",";
                                    callback2 += "\"" + item4.helperId + "\"";
                                }

                                helpers += ")";
                                if (item3 != item2.Last()) helpers += " -> ";

                                // Printed once per step, after all of its alternative codecs have
                                // been appended.
                                con.Info(callback2 + '\n' + "Sorted by priority\n");
                            }
                            helpers += item2 != item.Item2.Last() ? " }\n" : " }";
                        }
                        con.Print(string.Format("\t{0} -> {1}; Cnv-Chain(s)={2}\n",
                            item.Item1, dstFmt, helpers), uint.MaxValue);
                    }
                con.Ok(" Ok \n");
            }
            else
                con.Error("Error: " + rc.GetDescription() + "\n");
        }

        /// <summary>
        /// Lists the print helpers registered for one file type, or for all types when `frm` is the
        /// literal "all". The helper ids are shown by their HelperId names and separated by " / ".
        /// </summary>
        private void ShowPrnHelpersForFormat(string frm)
        {
            if (!Init_Standalone())
                return;

            FileType fmt = default(FileType);
            fileInfo.GetFileType(frm, out fmt);
            con.Print(string.Format("format: {0}\n", fmt), uint.MaxValue);
            // "all" does not resolve to a file type, so it is exempted from the unknown-type check
            // here and matched explicitly in the loop below.
            if (fmt == (FileType)(-1) && frm != "all")
            {
                con.Error("Unknown file type!\n");
                return;
            }

            // An empty helper map is reported as an error and the method returns without the final
            // " Ok ".
            if (Pwr.FormatsAndHelpers.IsEmpty())
            {
                con.Error("\tFormatsAndHelpers is EMPTY\n");
                return;
            }

            foreach (var item in Pwr.FormatsAndHelpers)
                if (frm == "all" || fmt == item.Key)
                {
                    var helpers = "";
                    foreach (var item2 in item.Value)
                    {
                        helpers += Enum.GetName(typeof(HelperId), item2);
                        if (item2 != item.Value.Last()) helpers += " / ";
                    }

                    con.Print(string.Format("\t{0}: Helpers={1}\n",
                        item.Key, helpers), uint.MaxValue);
                }
            con.Ok(" Ok \n");
        }

        /// <summary>
        /// Works like ShowPrnHelpersForFormat but reads Fiwr's page-count helper map, filtering
        /// with Where instead of an if inside the loop.
        /// </summary>
        private void ShowGetInfoHelpersForFormat(string frm)
        {
            if (!Init_Standalone())
                return;

            FileType fmt = default(FileType);
            fileInfo.GetFileType(frm, out fmt);
            con.Print(string.Format("format: {0}\n", fmt), uint.MaxValue);
            if (fmt == (FileType)(-1) && frm != "all")
            {
                con.Error("Unknown file type!\n");
                return;
            }

            if (Fiwr.FormatsAndHelpers_GetPagesCount.IsEmpty())
            {
                con.Error("\tFormatsAndHelpers is EMPTY\n");
                return;
            }

            foreach (var item in Fiwr.FormatsAndHelpers_GetPagesCount
                .Where(x => frm == "all" || fmt == x.Key))
            {
                var helpers = "";
                foreach (var item2 in item.Value)
                {
                    helpers += Enum.GetName(typeof(HelperId), item2);
                    if (item2 != item.Value.Last()) helpers += " / ";
                }

                con.Print(string.Format("\t{0}: Helpers={1}\n", item.Key, helpers), uint.MaxValue);
            }
            con.Ok(" Ok \n");
        }

        /// <summary>
        /// Prints each folder from the "CAD.FontsFolders" loading setting. If the value is missing
        /// or is not a string sequence, the `as` cast gives null and the "is null" line is printed
        /// instead.
        /// </summary>
        private void Sinfo()
        {
            con.Info("===Info===\n");
            var currentFontsFolders = tpImpl.LoadingSettings.GetValue("CAD.FontsFolders") as IEnumerable<string>;
            if (currentFontsFolders != null)
                currentFontsFolders.ToList().ForEach(x =>
                    con.Print("CAD_FontsFolders=\"" + x + "\"\n", uint.MaxValue));
            else
                con.Print("CAD_FontsFolders is null\n", uint.MaxValue);
            con.Info("========\n");
        }

        /// <summary>
        /// Reports which processes hold `filepath` open. Any error text from the lookup is printed
        /// whether or not processes were found.
        /// </summary>
        private void WhoIsLocking(string filepath)
        {
            List<Process> procs; string errors;
            if (ProcessExtensions.WhoIsLocking(filepath, out procs, out errors))
            {
                con.Print("Who is locking \"" + filepath + "\"?\n", uint.MaxValue);
                con.Print(string.Format("{0} locking process(es) found:\n", procs.Count), uint.MaxValue);
                // Reading ProcessName can throw for a process that has already exited, so each
                // name is read in its own try and one failure does not stop the rest of the list.
                foreach (var item in procs)
                    try { con.Print("\t" + item.ProcessName + "\n", uint.MaxValue); }
                    catch (Exception ex) { con.Error("\tCan't get process name: \"" + ex.Message + "\"\n"); }
            }
            else
                con.Print("Locking process(es) not found\n", uint.MaxValue);

            if (!errors.IsNullOrEmpty())
                con.Error(errors + "\n");
        }
        
        /// <summary>
        /// Writes one debug line per progress stage instead of drawing a bar. Grain numbers are
        /// shown 1-based (nActualGrain + 1), and stages not listed in the switch produce no output.
        /// </summary>
        void DebugCallback(FCTaskProc.ITaskProc.CDataCallback cbData)
        {
            string s = "?\n";
            switch (cbData.ps)
            {
                case FCTaskProc.ITaskProc.CDataCallback.EProcStage.PS_Begin:
                    string grainsStr = "";
                    // Builds "pid: duration; pid: duration" with no separator after the last
                    // grain; the bracketed list is left out entirely when there are no grains.
                    foreach (var item in cbData.grains)
                        grainsStr += item.pid.ToString() + ": " + item.duration.ToString() + (item == cbData.grains.Last() ? "" : "; ");
                    con.Debug(s =string.Format( "{0}, grains={1} {2}\n",
                        cbData.ps, cbData.grains.Count, grainsStr.IsEmpty() ? "" : "[" + grainsStr + "]"));
                    break;
                case FCTaskProc.ITaskProc.CDataCallback.EProcStage.PS_Finish:
                    con.Debug(s = string.Format("{0}\n", cbData.ps));
                    break;
                case FCTaskProc.ITaskProc.CDataCallback.EProcStage.PS_Ini2Doc:
                    con.Debug(s = string.Format("\t{0}\n", cbData.ps));
                    break;
                case FCTaskProc.ITaskProc.CDataCallback.EProcStage.PS_GrainBegin:
                    con.Debug(s = string.Format("\t{0} {1} of {2}\n",
                        cbData.ps, cbData.nActualGrain + 1, cbData.grains.Count));
                    break;
                case FCTaskProc.ITaskProc.CDataCallback.EProcStage.PS_GrainInProcess:
                    // nActualGrain is used as an index into grains, so the callback data must keep
                    // it within the grain list for this stage.
                    var grainInProcess = cbData.grains[cbData.nActualGrain];
                    con.Debug(s = string.Format("\t\t{0}, grain={1}: {2}, progressIsValid={3}; unit={4} of {5}\n",
                        cbData.ps, cbData.nActualGrain + 1, grainInProcess.pid, grainInProcess.bProgressIsValid, grainInProcess.nActual, grainInProcess.nTotal));
                    break;
            }
            s = "";
        }
        
        /// <summary>
        /// Draws the processing progress as a one-line text bar when the main window is visible and
        /// console callbacks are enabled, or hands off to DebugCallback when dbgCallback is set.
        /// </summary>
        void ConsoleCallback(FCTaskProc.ITaskProc.CDataCallback cbData)
        {
            if (!tlapp.IsMainWindowVisible || disableConsoleCallback)
                return;
            if (dbgCallback)
            {
                DebugCallback(cbData);
                return;
            }

            // Index 0 and index 1 of each pair are used for even and odd grains (k & 1), so
            // neighbouring grains are drawn with different glyphs.
            char[] HollowRect = new[] { '▯', '○' };
            char[] SolidRect = new[] { '▮', '◙' };
            Action<FCTaskProc.ITaskProc.CDataCallback> Draw = cd =>
            {
                var pBar = "";
                for (int k = 0; k < cd.grains.Count; k++)
                {
                    var g = cd.grains[k];
                    // Each grain gets 16 cells per unit of duration; for example a grain with
                    // duration 0.25 is 4 cells wide.
                    var nWidth = 16.0 * g.duration;
                    if (k == cd.nActualGrain)
                    {
                        if (g.bProgressIsValid)
                        {
                            var s = "";
                            // The filled part is rounded to the nearest cell: with nWidth 4,
                            // nActual 1 and nTotal 4, m = (int)(1 + 0.5) = 1, and since the test
                            // below is i <= m, cells 0 and 1 are solid and cells 2 and 3 hollow.
                            var m = (int)(nWidth * g.nActual / g.nTotal + 0.5);
                            for (int i = 0; i < nWidth; i++)
                                s += (i <= m ? SolidRect[k & 1] : HollowRect[k & 1]).ToString();
                            pBar += s;
                        }
                        else
                            pBar += new string(SolidRect[k & 1], (int)(nWidth + 0.5));
                    }
                    else
                    {
                        // Grains before the current one are drawn complete and grains after it
                        // empty.
                        char c = k < cd.nActualGrain ? SolidRect[k & 1] : HollowRect[k & 1];
                        pBar += new string(c, (int)(nWidth + 0.5));
                    }
                }
                pBar += "\n";

                con.CR();
                con.Progress(pBar);
            };

            switch (cbData.ps)
            {
                case FCTaskProc.ITaskProc.CDataCallback.EProcStage.PS_Begin:
                    // The leading space is printed before the first bar only.
                    con.Progress(" ");
                    Draw(cbData);
                    break;
                case FCTaskProc.ITaskProc.CDataCallback.EProcStage.PS_Finish:
                    con.CR();
                    // On finish a full bar of 16 solid cells is drawn, whatever the grain widths
                    // were.
                    con.Progress(new string(SolidRect[0], 16) + "\n");
                    break;
                case FCTaskProc.ITaskProc.CDataCallback.EProcStage.PS_GrainBegin:
                    Draw(cbData);
                    break;
                case FCTaskProc.ITaskProc.CDataCallback.EProcStage.PS_GrainInProcess:
                    // The counter is a field that this method only increments, so only the first
                    // 255 in-process callbacks redraw the bar; on the 255th, a notice is stored in
                    // postCallbackMessage and later in-process callbacks draw nothing.
                    if (++procStageInProcess_Counter < 256)
                    {
                        Draw(cbData);
                        if (procStageInProcess_Counter == 255)
                            postCallbackMessage = "Drawing progress was suspended due to large amount of 'procStageInProcess_Counter'\n";
                    }
                    break;
            }
        }

        /// <summary>
        /// Loads every assembly referenced, directly or indirectly, by the assemblies already loaded.
        /// </summary>
        public void ForceLoadAllAssemblies()
        {
            // Walks the reference graph breadth-first, starting from the assemblies already in the
            // AppDomain; the set holds every assembly seen, so each assembly's references are
            // queued only once.
            var knownAssemblies = new HashSet<Assembly>(AppDomain.CurrentDomain.GetAssemblies());

            // The queue can hold the same name several times; a repeated name is loaded again, but
            // the failed Add below stops it from being expanded twice.
            var unProcessedList = new Queue<AssemblyName>();
            foreach (var assembly in knownAssemblies)
                foreach (var referencedAssembly in assembly.GetReferencedAssemblies())
                    unProcessedList.Enqueue(referencedAssembly);

            while (unProcessedList.Count > 0)
            {
                var referencedAssemblyName = unProcessedList.Dequeue();
                try
                {
                    var referencedAssembly = Assembly.Load(referencedAssemblyName);
                    if (!knownAssemblies.Add(referencedAssembly))
                        continue;

                    foreach (var item in referencedAssembly.GetReferencedAssemblies())
                        unProcessedList.Enqueue(item);
                }
                catch (Exception ex) { log.Error("" + ex); }
            }
        }
        
        /// <summary>
        /// Converts the PDF at Query/Filepath to CMYK, either with Ghostscript when
        /// Query/UseGhostScript is set or with ABCCMYKHelper otherwise. PageRange defaults to "all"
        /// and RasterizationResolution to 300 when they are missing.
        /// </summary>
        RC ConvertToCmyk(IniFile ini, ref string result, ref string errorDetails)
        {
            var strPath = ini.GetString("Query", "Filepath");
            bool bUseGhostScript = ini.GetBool("Query", "UseGhostScript");
            log.Info(string.Format("Convert 2 CMYK: {0}; using: {1}; timeout: {2}\n",
                LongPath.GetFileName(strPath), bUseGhostScript ? "GhostScript" : "ABCPDF", TimeSpan.FromMilliseconds(tpImpl.m_DIHelper.m_gs.nTimeoutInMilliseconds)));

            RC rc;
            try
            {
                if (bUseGhostScript)
                    rc = ConvertCmykPdf2Tiff_GS(strPath, ini, tpImpl.m_DIHelper.m_gs.nTimeoutInMilliseconds, out errorDetails);
                else
                    rc = ABCCMYKHelper.PDFToCMYK(strPath, ini.GetString("Query", "DstFilepath"),
                        ini.GetString("Query", "PageRange", "all"), (double)ini.GetFloat("Query", "RasterizationResolution", 300),
                        ini.GetBool("Query", "SaveAlpha"), ini.GetString("Query", "ExternalIccProfile"), log, tempFolderPath);
            }
            catch (Exception ex)
            {
                // An exception returns at once with InternalError, skipping both the error log
                // below and the UI refresh.
                errorDetails += "\n" + ex.Message;
                return RC.InternalError;
            }

            if (rc == RC.Ok)
            {
                con.Ok("Ok\n");
                // On success the request ini is emptied and reused, so the result text holds only
                // Result/Retcode.
                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                result = ini.ToString();
            }
            else
                log.Error("Error: " + rc.GetDescription() + "\n" + errorDetails);
            tlapp.ForceRefreshUI();
            return rc;            
        }

        /// <summary>
        /// Rasterises the PDF to a TIFF with Ghostscript, then recompresses that TIFF through
        /// Convert2Tiff and copies the first output back over DstFilepath. All temporary files live
        /// in a "GS2" folder under tempFolderPath, which is deleted when the method leaves.
        /// </summary>
        RC ConvertCmykPdf2Tiff_GS(string pdfFilepath, IniFile ini, int timeoutInMilliseconds, out string errorDetails)
        {
            errorDetails = null;
            var gsPath = GhostScriptHelper.GetGhostScriptExePath();
            if (gsPath.IsNullOrEmpty())
            {
                log.Error("GhostScript is not installed");
                return RC.ApplicationIsNotInstalled;
            }

            var gsTempFolderPath = LongPath.Combine(tempFolderPath, "GS2");
            if (!FSExtensions.CreateFolder(gsTempFolderPath))
            {
                log.Error("Create \"" + gsTempFolderPath + "\" failed");
                return RC.CantCreateFolder;
            }

            var dstFilepath = ini.GetString("Query", "DstFilepath");
            var profilepath = ini.GetString("Query", "ExternalIccProfile");
            var resolution = (int)ini.GetFloat("Query", "RasterizationResolution", 300);
            // The three paths are placed inside double quotes in the argument string, so any path
            // that itself contains a quote is rejected rather than passed on.
            if (new[] { profilepath, dstFilepath, pdfFilepath }.Any(x => x != null && x.IndexOf('"') >= 0))
            {
                log.Error("Invalid character in path");
                return RC.InvalidParameter;
            }
            // tiff32nc is Ghostscript's 32-bit CMYK TIFF device; the ICC profile sets the output
            // colour conversion, and -r sets the rasterisation resolution in dpi.
            var args = string.Format("-q -dNOPAUSE -sDEVICE=tiff32nc -dTextAlphaBits=4 -dDOINTERPOLATE " +
                "-sOutputICCProfile=\"{0}\" -sOutputFile=\"{1}\" -r{2} \"{3}\" -c quit", profilepath, dstFilepath, resolution, pdfFilepath);
            string err = null;
            try
            {
                var gsProcess = new Process();
                gsProcess.StartInfo.FileName = gsPath;
                gsProcess.StartInfo.Arguments = args;
                gsProcess.StartInfo.UseShellExecute = false;
                gsProcess.StartInfo.RedirectStandardError = true;
                gsProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                gsProcess.StartInfo.CreateNoWindow = true;
                gsProcess.StartInfo.ErrorDialog = false;
                // TMPDIR points Ghostscript's temporary files into the private folder, so they are
                // removed with it in the finally block.
                gsProcess.StartInfo.EnvironmentVariables["TMPDIR"] = gsTempFolderPath;
                // Standard error is read asynchronously, line by line, and concatenated into err;
                // it reaches errorDetails only in the finally block.
                gsProcess.ErrorDataReceived += (s, e) =>
                {
                    err += e.Data;
                };
                gsProcess.Start();
                gsProcess.BeginErrorReadLine();
                gsProcess.WaitForExit(timeoutInMilliseconds);
                // On timeout the process is killed and waited for before returning ExeLaunchError;
                // a failed Kill is recorded in err rather than thrown.
                if (!gsProcess.HasExited)
                {
                    try { gsProcess.Kill(); } catch (Exception exc) { err += exc; }
                    gsProcess.WaitForExit();
                    return RC.ExeLaunchError;
                }

                var rc = gsProcess.ExitCode == 0 ? RC.Ok : RC.ExeLaunchError;
                if (rc == RC.Ok)
                {
                    List<Tp_ConvertedFile> outFiles;
                    // The recompressed file is written into the temp folder, so it must be copied
                    // to the destination before the finally block deletes that folder.
                    rc = Convert2Tiff(dstFilepath, out outFiles, gsTempFolderPath);
                    if (rc == RC.Ok && !FSExtensions.CopyFile_Logged(outFiles[0].dstFilePath, dstFilepath, FSExtensions.CopyFileMode.ReplaceIfExisted, log))
                        rc = RC.CopyFileFailed;
                }
                return rc;
            }
            catch (Exception exc) { err += exc; }
            finally
            {
                // Runs on every exit from the try, including the returns inside it, so the temp
                // folder is always deleted and the collected stderr is always appended.
                FSExtensions.DeleteFolder(gsTempFolderPath);
                errorDetails += err;
            }
            return RC.ExeLaunchError;
        }

        /// <summary>
        /// Recompresses `filepath` into `tempFolder` as an LZW TIFF by building a synthetic
        /// ConvertFile query and running it through the internal ConvertFile. That path also prints
        /// to the console and refreshes the UI. outFiles stays null unless it returns Ok.
        /// </summary>
        private RC Convert2Tiff(string filepath, out List<Tp_ConvertedFile> outFiles, string tempFolder)
        {
            outFiles = null;

            var ini2 = new IniFile();
            ini2.SetString("Query", "Verb", "ConvertFile");
            ini2.SetString("Query", "OutFolder", tempFolder);
            ini2.SetFileType("Query", "OutFormat", fileInfo, FileType.Tiff);
            ini2.SetInt("Query", "ExistingFileActions", (int)ITaskProc.ExistingFileActions.ReplaceExisting);
            ini2.SetString("Query", "Filepath", filepath);
            ini2.SetBool("Query", "SaveIccProfile", true);
            // Keeps the source colour space (CMYK from Ghostscript) instead of converting to the
            // colour model named by the eIsRGB pixel-type flag below.
            ini2.SetBool("OutFormat_Tiff", "LeaveSrcColorspaceAsIs", true);
            ini2.SetBool("OutFormat_Tiff", "LZW_Flate_Predictor", true);
            ini2.SetInt("OutFormat_Tiff", "PixelType", (int)(TIFFPixelType.ePtLzw | TIFFPixelType.eIsRGB |
                TIFFPixelType.eBits8 | TIFFPixelType.eSampleIsUInt | TIFFPixelType.eNBitsPerSampleIsUInt | TIFFPixelType.eUse2BytesTag));

            var outFiles2 = new List<Tp_ConvertedFile>();
            log.Info("Try to recompress TIFF\n");
            // Error details from the recompression are not passed back; only the return code is.
            string err2 = "";
            List<Utils.Archive.Entry> ef;
            var rc = ConvertFile(ini2, outFiles2, ref err2, out ef);
            if (rc != RC.Ok)
            {
                log.Error("Recompress failed: " + rc.GetDescription());
                return rc;
            }

            // A successful conversion that produced no files is reported as FileListIsEmpty, so
            // callers can index outFiles[0] whenever Ok is returned.
            if (outFiles2.IsNullOrEmpty())
                return RC.FileListIsEmpty;

            outFiles = outFiles2;
            return RC.Ok;
        }

        /// <summary>
        /// Appends the pages of Query/Filepath to a PDF using the Acrobat helper. When OutFolder is
        /// set and DstFilepath is empty, the target is named after the source file inside
        /// OutFolder. Otherwise the folder and name both come from DstFilepath, and OutFolder is
        /// ignored.
        /// </summary>
        RC AppendPDFToPDFViaAcrobat(IniFile ini, ref string result, ref string errorDetails)
        {
            var srcFilepath = ini.GetString("Query", "Filepath");
            var dstFolder = ini.GetString("Query", "OutFolder");
            var dstFilepath = ini.GetString("Query", "DstFilepath") ?? "";
            bool appendToFolder = !dstFolder.IsNullOrEmpty() && dstFilepath.IsNullOrEmpty();
            if (appendToFolder)
                log.Info("Append PDF to PDF via Acrobat: " + LongPath.GetFileName(srcFilepath) + " -> " + dstFolder);
            else
            {
                log.Info("Append PDF to PDF via Acrobat: " + LongPath.GetFileName(srcFilepath) + " -> " + LongPath.GetFileName(dstFilepath));
                dstFolder = LongPath.GetDirectoryName(dstFilepath);
            }

            RC rc;
            try
            {
                var saveSettings = new ITaskProc.CPDFSaveSettings
                {
                    ps = FormatSaveSettings.FromIni<Pdf_SaveSettings>(ini),
                    nMultipageMode = ITaskProc.EMultipageMode.AppendPages,
                    sOutFolder = dstFolder,
                    nOverwriteExistingFile = ITaskProc.ExistingFileActions.ReplaceExisting,
                    sPageRange = ini.GetString("Query", "PageRange", "all"),
                };

                // The parsed Pdf_SaveSettings are also copied into the flat fields of
                // CPDFSaveSettings.
                saveSettings.nPDFFileVersion = saveSettings.ps.PdfFileVersion;
                saveSettings.pdfFormat = saveSettings.ps.FileFormat;
                saveSettings.bMinimumFileSize = saveSettings.ps.MinSize.Value;
                saveSettings.bText2Curves = saveSettings.ps.Text2Curves;
                saveSettings.pageCreationWidth = saveSettings.ps.PageCreationWidth;
                saveSettings.pageCreationHeight = saveSettings.ps.PageCreationHeight;
                saveSettings.bKeepBookmarks = saveSettings.ps.KeepBookmarks;
                saveSettings.sNewFileBookmarksTitleTemplate = saveSettings.ps.NewFileBookmarksTitleTemplate;

                var dxData2 = new ITaskProc.Convert_DataExchange 
                { 
                    processFilesLocallyOnly = ini.GetBool("Query", "ProcessFilesLocallyOnly"),
                    sFile = srcFilepath, 
                    SaveSettings = saveSettings, 
                    helperID = ITaskProc.EHelperID.PDF2PDFAcrobat, 
                    jobIniFile = ini, 
                    mw = new MacrosWrapper 
                    { 
                        srcFilepath = srcFilepath, 
                        outFileNameTemplate = appendToFolder ? LongPath.GetFileName(srcFilepath) : LongPath.GetFileName(dstFilepath) } 
                };

                rc = tpImpl.ConvertFile(ref dxData2);
                // The path reported by the helper replaces the requested one, so the result's F_0
                // gives the file actually written.
                if (rc == RC.Ok && !dxData2.saOutFilesList.IsNullOrEmpty())
                    dstFilepath = dxData2.saOutFilesList[0].m_sFileName;
            }
            catch (Exception ex)
            {
                errorDetails += "\n" + ex.Message;
                return RC.InternalError;
            }

            if (rc == RC.Ok)
            {
                con.Ok("Ok\n");
                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                ini.SetString("Result", "F_0", dstFilepath);
                result = ini.ToString();
                log.TryAppendFromTPHelperLog_IfVerbose_Expandable(rc, "Done", true);
            }
            else
            {
                log.Error("Error: " + rc.GetDescription() + "\n" + errorDetails);
                log.TryAppendFromTPHelperLog_Expandable(rc, true, "Failed: '" + rc.GetDescription() + "'");
            }

            tlapp.ForceRefreshUI();
            return rc;
        }

        /// <summary>
        /// Exports the spreadsheet at Query/Filepath to the INI file at Query/OutIniFilepath,
        /// limited to the column names listed in Query/Headers.
        /// </summary>
        RC ConvertExcelToIniFile(IniFile ini, ref string result, ref string errorDetails)
        {
            FCTaskProc.ITaskProc.GetList_DataExchange dxData = new FCTaskProc.ITaskProc.GetList_DataExchange();
            dxData.sFile = ini.GetString("Query", "Filepath");
            dxData.sINIFilePath = ini.GetString("Query", "OutIniFilepath");
            dxData.headers = new HashSet<string>();
            dxData.headers.UnionWithCheckNull(ini.GetStringList("Query", "Headers"));

            bool isExcelInstalled = false;
            var hinfo = new FCTaskProc.ITaskProc.CHelperInfo
            {
                procedureID = FCTaskProc.ITaskProc.EProcID.procFileListToIni,
                checkInstalledApps = true
            };
            // The Excel helper counts as available only if GetHelperInfo, asked to check installed
            // applications, returns Ok.
            if (tpImpl.GetHelperInfo(FCTaskProc.ITaskProc.EHelperID.Excel2IniFile, ref hinfo) == RC.Ok)
                isExcelInstalled = true;

            var ht = tpImpl.LoadingSettings.GetValue("FileList2IniHelperId");
            // Helper choice: the FileList2IniHelperId setting chooses Excel2IniFile only when
            // Excel is available; if the setting is HTML2IniFile, HTML2IniFile is always used; if
            // the setting is missing or anything else, Excel2IniFile is used when available and
            // HTML2IniFile otherwise.
            if (ht is FCTaskProc.ITaskProc.EHelperID && ((FCTaskProc.ITaskProc.EHelperID)ht == FCTaskProc.ITaskProc.EHelperID.Excel2IniFile
                || (FCTaskProc.ITaskProc.EHelperID)ht == FCTaskProc.ITaskProc.EHelperID.HTML2IniFile))
                dxData.helperID = isExcelInstalled && (FCTaskProc.ITaskProc.EHelperID)ht == FCTaskProc.ITaskProc.EHelperID.Excel2IniFile ?
                    FCTaskProc.ITaskProc.EHelperID.Excel2IniFile : FCTaskProc.ITaskProc.EHelperID.HTML2IniFile;
            else
                dxData.helperID = isExcelInstalled ? FCTaskProc.ITaskProc.EHelperID.Excel2IniFile : FCTaskProc.ITaskProc.EHelperID.HTML2IniFile;

            // The source path is checked only after the helper probe, so a missing Filepath still
            // costs one GetHelperInfo call.
            if (dxData.sFile.IsNullOrEmpty())
                return RC.InvalidParameter;

            con.Print("Processing: " + dxData.sFile + "\n", uint.MaxValue);

            RC rc = RC.Error;
            try { rc = tpImpl.GetFilesList(ref dxData); }
            catch (Exception exc)
            {
                errorDetails += "\n" + exc.Message;
                // On an exception the task processor's helper log is appended to the log before
                // InternalError is returned.
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");
                return RC.InternalError;
            }

            if (rc == RC.Ok)
            {
                con.Ok("Ok\n");
                log.TryAppendFromTPHelperLog_IfVerbose(rc, true);

                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                result = ini.ToString();
            }
            else
            {
                con.Error("Error: " + rc.GetDescription() + "\n");
                log.TryAppendFromTPHelperLog(rc, true);
            }

            tlapp.ForceRefreshUI();
            return rc;
        }
        
        /// <summary>
        /// The wrapper is created on first access and reused by every later call through this
        /// property.
        /// </summary>
        internal ConvertFileWrapper Cfw { get { return _cfw ?? (_cfw = new ConvertFileWrapper()); } }

                
        /// <summary>
        /// The outcome of Cfw.SetConvertSettings is not checked; this method returns Ok regardless,
        /// and any output goes back through result and errorDetails.
        /// </summary>
        private RC SetConvertSettings(IniFile ini, ref string result, ref string errorDetails)
        {
            con.Print("SetConvertSettings\n", uint.MaxValue);
            Cfw.SetConvertSettings(ini, ref result, ref errorDetails);
            tlapp.ForceRefreshUI();
            return RC.Ok;
        }

        /// <summary>
        /// Entry point for a convert job: on success the result text is built from the output file
        /// list, and the list of files extracted by the conversion is discarded.
        /// </summary>
        private RC ConvertFile(IniFile ini, ref string result, ref string errorDetails)
        {
            var outFilesList = new List<Tp_ConvertedFile>();
            List<Utils.Archive.Entry> extractedFiles; 
            var rc = ConvertFile(ini, outFilesList, ref errorDetails, out extractedFiles);
            if (rc == RC.Ok)
                result = GetOutFilesAsString_IfSuccess(outFilesList);
            return rc;
        }
        
        /// <summary>
        /// Shared by the convert job and by Convert2Tiff. It requires Query/Filepath and passes
        /// commonOutFilesList to Cfw.Convert to collect the output files. The format in the console
        /// line falls back to (FileType)(-1) when Query/OutFormat is missing.
        /// </summary>
        internal RC ConvertFile(IniFile ini, List<Tp_ConvertedFile> commonOutFilesList, ref string errorDetails, out List<Utils.Archive.Entry> extractedFiles)
        {
            extractedFiles = null;
            var srcFilepath = ini.GetString("Query", "Filepath");
            if (srcFilepath.IsNullOrEmpty())
                return RC.InvalidParameter;

            con.Print(string.Format("Convert \"{0}\" to {1}\n", srcFilepath,
                ini.GetFileType("Query", "OutFormat", fileInfo, 0, (FileType)(-1))), uint.MaxValue);

            var rc = Cfw.Convert(ini, srcFilepath, ref errorDetails, commonOutFilesList, out extractedFiles);
            if (rc == RC.Ok)
                con.Ok(" Ok \n");
            else
            {
                con.Error("Error: " + rc.GetDescription() + "\n");
                // Error details are printed as a second console line only when Cfw supplied some.
                if (!errorDetails.IsNullOrEmpty())
                    con.Error("Error: " + errorDetails + "\n");
            }

            tlapp.ForceRefreshUI();
            return rc;
        }
    }
}
