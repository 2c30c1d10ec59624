/*
 * Runs a job launcher that either works standalone or as a hidden helper driven by an owner
 * window. The private constructor turns command-line switches into mode flags, the owner handle
 * and an owner id. Startup must come first because it stores the app, console and log that every
 * later method uses. SetupMainWindow then either sets up standalone mode or hooks WndProc and
 * announces this window to the owner with WM_TL_START. Owner jobs arrive as WM_COPYDATA text and
 * are queued to the UI thread. Cleanup ends the session, and the job methods read an IniFile query
 * and mostly answer by rewriting it with a Result section.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using FCTaskProc;
using Utils;
using static Utils.Archive;
using TaskProcessor.Communicator;

namespace TaskLauncher
{
    internal partial class TLCore
    {

        /// <summary>
        /// Startup timestamp taken at construction; Startup later sets tm2 and SetupMainWindow sets
        /// tm3, giving later points to compare against.
        /// </summary>
        internal DateTime tm1 = DateTime.Now;

        internal HashSet<ITaskProc.EHelperID> disabledHelpers = new HashSet<ITaskProc.EHelperID>();
        internal Dictionary<string, string> additionalExts = new Dictionary<string, string>();
        internal AppsInfo appInfo = new AppsInfo();
        internal FilesInfo fileInfo = new FilesInfo();

        internal bool IsStandalone { get; set; }

        /// <summary>
        /// Created on first access; the constructor reads the command line at that moment, so the
        /// switches are fixed for the process lifetime.
        /// </summary>
        internal static TLCore Instance => _tlc ?? (_tlc = new TLCore());

        private TLCore()
        {
            // Defaults used when a switch is absent: standalone, no diagnostics, hidden in slave
            // mode and no owner id.
            IsStandalone = true;
            diagnoseMode = false;
            isVisibleInSlaveMode = false;
            ownerId_param = "";

            var args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++) // 0-th arg is program name
            {
                // Arguments without the "--" prefix are ignored here; a value right after a switch
                // is consumed by GetOptionValue instead.
                if (args[i].StartsWith("--"))
                {
                    // The switch name is matched in lower case, but argval itself keeps its case,
                    // so the ownerId: prefix check below is case-sensitive.
                    var argval = args[i].TrimStart("--", true, StringComparison.OrdinalIgnoreCase);
                    switch (argval.ToLowerInvariant())
                    {
                        case "standalone":
                            // "--standalone false" selects slave mode; a bare "--standalone"
                            // yields 1 and keeps standalone mode.
                            IsStandalone = GetOptionValue(1) == 1;
                            break;

                        case "hwnd":
                            // The handle is parsed as a 64-bit integer, e.g. "--hwnd 1234" gives
                            // 1234; if the value is missing or not a number, GetOptionValue
                            // returns 1.
                            ownerHWND = (IntPtr)(GetOptionValue(0));
                            break;

                        case "visible":
                            isVisibleInSlaveMode = GetOptionValue(1) == 1;
                            break;

                        case "diagnose":
                            diagnoseMode = true;
                            break;

                        default:
                            // The whole switch text, e.g. "ownerId:7", is kept and later appended
                            // to the window title in slave mode.
                            if (argval.StartsWith("ownerId:")) // use owner id to distinguish ownership of a window
                            {
                                ownerId_param = argval;
                            }
                            break;
                    }
                }

                #region --- Local functions ---
                // Captures the loop index i and advances it when it takes the next argument, so
                // that value is not parsed again as a switch. Type 0 reads a number and type 1
                // reads "true" or "false". Example: "--visible --diagnose" leaves "--diagnose"
                // alone and returns 1, while "--visible false" consumes "false" and returns 0.
                long GetOptionValue(byte type)
                {
                    if ((i + 1 < args.Length) && args[i + 1].StartsWith("--") == false)
                    {
                        i++;
                        switch (type)
                        {
                            case 0:
                                // The conversion returns a sentinel on failure, which falls
                                // through to the default result of 1.
                                var a = args[i].ToInt64OrInvalid();
                                if (a != Utils.Func._INVALID_NUMBER)
                                    return a;
                                break;

                            case 1:
                                var s = args[i].ToLowerInvariant();
                                if (s == "true")  return 1;
                                if (s == "false") return 0;
                                break;

                            default:
                                break;
                        }
                    }
                    // Also reached when a value was consumed but not recognised, e.g. "--visible
                    // yes" consumes "yes" and still returns 1.
                    return 1;
                }
                #endregion
            }
        }

        internal void Startup(ITLApp app, ConsoleBase con)
        {
            this.tlapp = app;
            this.con = con;

            // The log is bound to the same console, so log entries and job output share one view.
            log = new TPLog(this) { con = con };

            //Request: ProcExpl shouldn't show (null) if TL crashed 
            AppDomain.CurrentDomain.UnhandledException += UnhandledException_Handler;
            // Assembly diagnostics are hooked only when the console can be seen (standalone or
            // visible slave mode) and --diagnose was given.
            if (IsStandalone || isVisibleInSlaveMode)
            {
                if (diagnoseMode)
                {
                    AppDomain.CurrentDomain.AssemblyLoad += (sender, args) =>
                    {
                        ((IXLogger)log).Ok("Assembly loaded: \"" + args.LoadedAssembly.FullName + "\" from \"" + args.LoadedAssembly.Location + "\"");
                    };
                    // Returning null from AssemblyResolve does not resolve anything, so the load
                    // still fails after the failure is logged.
                    AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                    {
                        ((IXLogger)log).Error("Load assembly failed: \"" + args.Name + "\"");
                        return null;
                    };
                    // FirstChanceException fires for every thrown exception, including caught
                    // ones; only FileLoadException is reported, together with the Fusion EnableLog
                    // registry setting that decides whether FusionLog holds binding details.
                    AppDomain.CurrentDomain.FirstChanceException += (sender, args) =>
                    {
                        var e = args.Exception as System.IO.FileLoadException;
                        if (e != null)
                        {
                            var RegVal = Win32.RegGetValue(
                                     Microsoft.Win32.RegistryHive.LocalMachine,
                                     @"\SOFTWARE\Microsoft\Fusion",
                                     "EnableLog",
                                     1
                                 );
                            // Any result that is not an int is logged as the key not being found.
                            if (RegVal is int)
                            {
                                // Only the value 1 is reported as Yes; every other integer is
                                // reported as No.
                                int intVal = (int)RegVal;
                                ((IXLogger)log).Info("HKLM\\SOFTWARE\\Microsoft\\Fusion\\EnableLog: " + (intVal == 1 ? "Yes" : "No"));
                            }
                            else
                            {
                                ((IXLogger)log).Warning("HKLM\\SOFTWARE\\Microsoft\\Fusion\\EnableLog key not found");
                            }
                            ((IXLogger)log).Error("FirstChanceException: " + e.Message);
                            ((IXLogger)log).Error("Assembly: " + e.FileName);
                            ((IXLogger)log).Error("FusionLog: " + e.FusionLog);
                        }
                    };
                }
            }


            tm2 = DateTime.Now;
        }

        internal void SetupMainWindow()
        {
            if (IsStandalone)
            {
                Init_Standalone();
            }
            else
            {
                // In slave mode the window is the app's queue window, and its handle is what the
                // owner must send messages to.
                thisHWND = tlapp.QueueWindowHWND;

                // The hook is installed before WM_TL_START is sent, so messages the owner sends
                // once it learns thisHWND already reach WndProc.
                tlapp.AddWndProcHook(new Utils.FakeWindow.WndProcHook(WndProc));

                tm3 = DateTime.Now;

                // wParam carries this window and lParam the owner, letting the owner pair the
                // helper with its own handle.
                NativeMethods.SendMessage(ownerHWND, (int)NativeMethods.WindowMessage.WM_TL_START, thisHWND, ownerHWND);

                // The owner id becomes part of the title so windows of different owners can be
                // told apart.
                if (ownerId_param.IsNullOrEmpty() == false)
                {
                    tlapp.SetMainWindowTitle("TaskLauncher " + ownerId_param);
                }
            }
            // A user configuration error is shown only after setup, once the console exists in
            // either mode.
            if (userConfigError.IsNullOrEmpty() == false)
            {
                con.Warning("\n" + userConfigError);
            }
            con.Print(string.Format("{0:t} Waiting for work\n\n", DateTime.Now), uint.MaxValue, 0xFF000000u);
            // Stores the process memory after setup as a baseline for this session.
            processMemory0 = GetProcessMemory();
        }

        /// <summary>
        /// Handles only messages whose wParam equals the owner handle. Any other message returns
        /// zero with handled left false, so the default processing still sees it.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (wParam != ownerHWND)
            {
                return IntPtr.Zero;
            }
            handled = true;
            switch (msg)
            {
                case (int)NativeMethods.WindowMessage.WM_COPYDATA:
                    {
                        try
                        {
                            // lParam points to the sender's COPYDATASTRUCT, and the job text is
                            // copied out before WndProc returns because that memory is only valid
                            // during the message.
                            object m = Marshal.PtrToStructure(lParam, typeof(NativeMethods.COPYDATASTRUCT));
                            if (m is NativeMethods.COPYDATASTRUCT)
                            {
                                NativeMethods.COPYDATASTRUCT cds = (NativeMethods.COPYDATASTRUCT)m;
                                // cbData is a byte count and the text is UTF-16, so it is halved
                                // to get characters: for example, 20 bytes give 10 characters.
                                var job = Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2);
                                // The job runs later on the UI thread, so WndProc returns at once
                                // and the owner's SendMessage does not wait for the whole job.
                                tlapp.BeginInvokeMethod(() =>
                                {
                                        RunJob(job, out _);
                                });
                            }
                            else { ((IXLogger)log).Error("TL.WM_COPYDATA recieve failed; bad PtrToStructure()"); }
                        }
                        catch (Exception e)
                        {
                            ((IXLogger)log).Error($"TL.WM_COPYDATA recieve failed w/err {e}");
                        }
                        // Reached after a parse failure too, because errors are only logged here.
                        return (IntPtr)1; // TL msg recieved; return whatever, it is not used
                    }

                case (int)NativeMethods.WindowMessage.WM_GET_TL_MODE:
                    return (IntPtr)(0x07e2); // 2018: standalone; non-zero positive: TL invisble slave mode (2018+: supports single-thread operation); 

                case (int)NativeMethods.WindowMessage.WM_SET_TL_VIS:
                    // The owner's WM_SET_TL_VIS is handled by queueing an application quit; the
                    // message then falls through and returns zero.
                    tlapp.BeginInvokeMethod(() =>
                    {
                        tlapp.QuitApp();
                    });
                    break;
            }
            return IntPtr.Zero;
        }

        internal void Cleanup()
        {
            // Raised before the engine and log are torn down.
            terminating = true;

            // Failures while releasing are printed rather than rethrown, so the temp folder
            // removal or the exit notice to the owner still happens.
            try
            {
                tpImpl?.Release();
                log?.Cleanup();
            }
            catch (Exception e)
            {
                con.Error(e.ToString());
            }

            if (IsStandalone)
            {
                tempFolderPath.DeleteFolder();
            }
            else
            {
                // PostMessage does not wait for the owner to process the exit notice, so shutdown
                // is not blocked by the owner.
                NativeMethods.PostMessage(ownerHWND, (uint)NativeMethods.WindowMessage.WM_TL_EXIT, thisHWND, IntPtr.Zero);
            }
        }

        /// <summary>
        /// 512 MiB, that is 536,870,912 bytes.
        /// </summary>
        private long leaksLimit = 512L * 1024 * 1024;
        private int restartAfterJobs = 4096;

        public bool enableCustomScripts = true;

        // GetFtpFiles

        private RC GetFtpFiles(Utils.IniFile ini, ref string result, ref string errorDetails)
        {
            // Lists remote items, keeps names that match any include mask, then drops names that
            // match any exclude mask, and downloads what remains over SFTP or FTP. If nothing
            // remains at any stage, Ok is returned with no download and the ini left untouched.
            // Example: a.pdf and b.txt with include *.pdf leave a.pdf; an exclude mask a* then
            // empties the list, giving Ok.
            var s = Tp_FtpSettings.FromIni(ini, "Query");
            var rc = GetFtpItemsList(s, out var filesList, ref errorDetails);
            if (rc != RC.Ok)
            {
                return rc;
            }
            if (filesList.IsNullOrEmpty())
            {
                return RC.Ok;
            }

            if (s.HasIncludeMasks)
            {
                var incl = new List<string>();
                foreach (var file in filesList)
                {
                    // Masks are tested against the file name only, not the remote folder part.
                    var name = LongPath.GetFileName(file);
                    foreach (var mask in s.includeMasks)
                    {
                        if (name.IsMatchFilenameWithWildCards(mask))
                        {
                            incl.Add(file);
                            // Stops at the first matching mask so a file is added once even if
                            // several masks match.
                            break;
                        }
                    }
                }
                if (incl.IsNullOrEmpty())
                {
                    return RC.Ok;
                }
                filesList = incl;
            }

            if (s.HasExcludeMasks)
            {
                var excl = new List<string>();
                foreach (var file in filesList)
                {
                    var name = LongPath.GetFileName(file);
                    var add = true;
                    foreach (var mask in s.excludeMasks)
                    {
                        if (name.IsMatchFilenameWithWildCards(mask))
                        {
                            add = false;
                            break;
                        }
                    }
                    if (add)
                    {
                        excl.Add(file);
                    }
                }
                if (excl.IsNullOrEmpty())
                {
                    return RC.Ok;
                }
                filesList = excl;
            }

            List<ITaskProc.CFileData> files = null;
            try
            {
                // Traversal is always recursive; moveFiles selects moving over copying for every
                // item.
                var traversalMode = ITaskProc.ETraversalMode.Recursive;
                var trMethod = s.moveFiles ? ITaskProc.ETransferMethod.Moving : ITaskProc.ETransferMethod.Copying;
                var keepOriginalSubfolders = s.keepOriginalSubfolders;
                var mode = s.deleteEmptySubfolders ? ITaskProc.EMoveMode.DeleteSubfolders : ITaskProc.EMoveMode.SaveSubfolders;

                if (s.type == Tp_FtpSettings.ProtocolType.Sftp)
                {
                    var edxSFTP = new ITaskProc.SFTP_Items_DataExchange
                    {
                        sHostName = s.hostName,
                        sUserName = s.userName,
                        sPassword = s.password,
                        nServerPort = s.port,
                        sOutFolder = ini.GetString("Query", "OutFolder", ""),
                        itemsList = new List<ITaskProc.CFTPItem>(),
                        nMoveMode = mode,
                        fts = s, // custom: for error messages
                    };

                    foreach (var file in filesList)
                    {
                        var item = new ITaskProc.CFTPItem()
                        {
                            sMaskToFindItems = file.Replace(@"\", "/"),
                            nTransferMethod = trMethod,
                            nTraversalMode = traversalMode,
                            nOverwriteExistingFile = s.existingFileMode
                        };
                        if (keepOriginalSubfolders)
                        {
                            // Keeps the remote folder layout under OutFolder: with OutFolder
                            // C:\Out and file docs\a.pdf, the item goes to C:\Out\docs.
                            item.sOutFolder = LongPath.Join(edxSFTP.sOutFolder, LongPath.GetDirectoryName(file));
                        }
                        edxSFTP.itemsList.Add(item);
                    }

                    // Downloaded files come back in saOutFilesList of the exchange object passed
                    // by ref.
                    rc = tpImpl.GetSFTPItems(ref edxSFTP);
                    if (rc != RC.Ok)
                    {
                        return rc;
                    }
                    files = edxSFTP.saOutFilesList;
                }
                else
                {
                    // Plain FTP also carries the SSL mode from the settings, with certificate
                    // acceptance off and binary transfer.
                    var edxFTP = new ITaskProc.FTP_Items_DataExchange
                    {
                        sHostName = s.hostName,
                        sUserName = s.userName,
                        sPassword = s.password,
                        nServerPort = s.port,
                        ssl = s.sslMode,
                        bSslAcceptAllCertificates = false,
                        nTransferMode = ITaskProc.EFtpTransferMode.Binary,
                        sOutFolder = ini.GetString("Query", "OutFolder", ""),
                        itemsList = new List<ITaskProc.CFTPItem>(),
                        nMoveMode = mode,
                        deleteEmptySubfolders = s.deleteEmptySubfolders,
                    };

                    foreach (var file in filesList)
                    {
                        var item = new ITaskProc.CFTPItem()
                        {
                            sMaskToFindItems = file.Replace(@"\", "/"),
                            nTransferMethod = trMethod,
                            nTraversalMode = traversalMode,
                            nOverwriteExistingFile = s.existingFileMode
                        };
                        if (keepOriginalSubfolders)
                        {
                            item.sOutFolder = LongPath.Join(edxFTP.sOutFolder, LongPath.GetDirectoryName(file));
                        }
                        edxFTP.itemsList.Add(item);
                    }

                    rc = tpImpl.GetFTPItems(ref edxFTP);
                    if (rc != RC.Ok)
                    {
                        return rc;
                    }
                    files = edxFTP.saOutFilesList;
                }
            }
            catch (Exception e)
            {
                // rc is set to InternalError so the finally block below takes its error branch.
                errorDetails += "\n" + e.Message;
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");
                rc = RC.InternalError;
                return rc;
            }
            finally
            {
                // Runs on every exit from the try, including the early error returns, so console
                // and log reporting always happen. On success the query ini is cleared and reused
                // as the reply, holding Retcode, the file count and one F_ entry per downloaded
                // file name.
                if (rc == RC.Ok)
                {
                    con.Ok($"Ok. Downloaded: {files.Count} file(s)\n");
                    log.TryAppendFromTPHelperLog(rc, true);

                    ini.Clear();
                    ini.SetInt("Result", "Retcode", (int)rc);
                    ini.SetInt("Result", "Files", files.Count);
                    ini.SetStringEntriesList(files.Select((x) => x.m_sFileName).ToList(), "Result", "F_");
                    result = ini.ToString();
                }
                else
                {
                    con.Error($"Error: {rc.GetDescription()}\n");
                    log.TryAppendFromTPHelperLog(rc, true);
                }
                tlapp.ForceRefreshUI();
            }

            return rc;
        }

        public virtual RC UploadFilesToFtp(Utils.IniFile ini, ref string result, ref string errorDetails)
        {
            // Stays UndefinedError until a transfer returns, which is what the finally block sees
            // if the method leaves earlier.
            var rc = RC.UndefinedError;
            List<ITaskProc.CFTPUploadItem> sharedItemsList = null;

            var s = Tp_FtpSettings.FromIni(ini, "Query");

            try
            {
                var filePairs = new List<Communicator.FtpFileSource>();
                // Reads F_0, F_1 and so on until the first empty entry, so a gap ends the list:
                // with F_0, F_1 and F_3, only two files are used. The subfolder comes from the
                // same F_i key read with the extra argument 1.
                for (int i = 0; true; i++)
                {
                    var f = ini.GetString("Query", $"F_{i}", null);
                    if (f.IsNullOrEmpty())
                    {
                        break;
                    }
                    filePairs.Add(new Communicator.FtpFileSource()
                    {
                        filepath = f,
                        subfolder = ini.GetString("Query", $"F_{i}", "", 1),
                    });
                }
                if (filePairs.IsNullOrEmpty())
                {
                    return RC.FileListIsEmpty;
                }
                if (s.type == Tp_FtpSettings.ProtocolType.Sftp)
                {
                    // SFTP upload
                    var edxSFTP = new ITaskProc.SFTP_UploadItems_DataExchange
                    {
                        sHostName = s.hostName,
                        sUserName = s.userName,
                        sPassword = s.password,
                        nServerPort = s.port,
                        fts = s,
                        itemsList = new List<ITaskProc.CFTPUploadItem>(),
                    };
                    foreach (var src in filePairs)
                    {
                        // Builds the server folder: start folder /in with subfolder a/b gives
                        // /in/a/b, and an empty start folder gives /a/b. Without
                        // keepOriginalSubfolders every file goes to the start folder.
                        var dstFolder = s.startFolder;
                        if (s.keepOriginalSubfolders && !src.subfolder.IsNullOrEmpty())
                        {
                            if (dstFolder.IsNullOrEmpty()) dstFolder = "/";
                            else if (!dstFolder.EndsWith('/')) dstFolder += "/";
                            dstFolder += src.subfolder;
                        }
                        edxSFTP.itemsList.Add(new ITaskProc.CFTPUploadItem()
                        {
                            sMaskToFindLocalItems = src.filepath,
                            sDirOnServer = dstFolder,
                            nOverwriteExistingFile = s.existingFileMode,
                            nTransferMethod = ITaskProc.ETransferMethod.Copying,
                            nTraversalMode = ITaskProc.ETraversalMode.Recursive,
                        });
                    }
                    rc = tpImpl.UploadSFTPItems(ref edxSFTP);
                    if (rc != RC.Ok)
                    {
                        // Login details are added on a new line only when errorDetails already
                        // holds text.
                        if (!errorDetails.IsEmpty())
                        {
                            errorDetails += '\n';
                        }
                        errorDetails += edxSFTP.loginErrorDetails;
                        return rc;
                    }
                    // Kept for the finally block, which reports the item count and the local
                    // masks.
                    sharedItemsList = edxSFTP.itemsList;
                }
                else
                {
                    // FTP upload
                    var edxFTP = new ITaskProc.FTP_UploadItems_DataExchange
                    {
                        sHostName = s.hostName,
                        sUserName = s.userName,
                        sPassword = s.password,
                        nServerPort = s.port,
                        ssl = s.sslMode,
                        bSslAcceptAllCertificates = false,
                        nTransferMode = ITaskProc.EFtpTransferMode.Binary,
                        itemsList = new List<ITaskProc.CFTPUploadItem>()
                    };
                    foreach (var src in filePairs)
                    {
                        var dstFolder = s.startFolder;
                        if (s.keepOriginalSubfolders && !src.subfolder.IsNullOrEmpty())
                        {
                            if (dstFolder.IsNullOrEmpty()) dstFolder = "/";
                            else if (!dstFolder.EndsWith('/')) dstFolder += "/";
                            dstFolder += src.subfolder;
                        }
                        edxFTP.itemsList.Add(new ITaskProc.CFTPUploadItem()
                        {
                            sMaskToFindLocalItems = src.filepath,
                            sDirOnServer = dstFolder,
                            nOverwriteExistingFile = s.existingFileMode,
                            nTransferMethod = ITaskProc.ETransferMethod.Copying,
                            nTraversalMode = ITaskProc.ETraversalMode.Recursive,
                        });
                    }
                    rc = tpImpl.UploadFTPItems(ref edxFTP);
                    if (rc != RC.Ok)
                    {
                        if (!errorDetails.IsEmpty())
                        {
                            errorDetails += '\n';
                        }
                        errorDetails += edxFTP.loginErrorDetails;
                        return rc;
                    }
                    sharedItemsList = edxFTP.itemsList;
                }
            }
            catch (Exception e)
            {
                errorDetails += "\n" + e.Message;
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");
                return RC.InternalError;
            }
            finally
            {
                // On success the reply holds Retcode and Files under Result, while the local masks
                // are written as F_ entries under Query. The helper log is appended only in
                // verbose mode on success but always on failure.
                if (rc == RC.Ok)
                {
                    con.Ok("Ok\n");
                    ini.Clear();
                    ini.SetInt("Result", "Retcode", (int)rc);
                    ini.SetInt("Result", "Files", sharedItemsList.Count);
                    ini.SetStringEntriesList(sharedItemsList.Select((x) => x.sMaskToFindLocalItems).ToList(), "Query", "F_");
                    result = ini.ToString();
                    log.TryAppendFromTPHelperLog_IfVerbose(rc, true);
                }
                else
                {
                    con.Error($"Error: {rc.GetDescription()}\n");
                    log.TryAppendFromTPHelperLog(rc, true);
                }
                tlapp.ForceRefreshUI();
            }
            return rc;
        }


        private void Interface(Utils.IniFile ini)
        {
            try
            {
                // Only the presence of the key matters; each request flips the current visibility.
                if (ini.EntryExists("Interface", "SwitchVisibility"))
                {
                    if (tlapp.IsMainWindowVisible == false)
                    {
                        tlapp.ShowApp();
                        con.Print("Interface: Visible=true\n", uint.MaxValue, 0xFF000000u);
                    }
                    else
                    {
                        tlapp.HideApp();
                    }
                }
                var cmd = ini.GetString("Interface", "RunCmd", "");
                if (cmd.IsNullOrEmpty() == false)
                {
                    RunCmd(cmd);
                }

                // Read on every call, so a query without the key turns script dumping off again.
                dbgDumpScript = ini.GetBool("Interface", "DbgDumpScript", false);
            }
            catch
            {
            }
            tlapp.ForceRefreshUI();
        }

        // batch front-end
        private RC GetDocumentPreview(Utils.IniFile ini, ref string result, ref string errorDetails)
        {
            // Renders the first page of a document to PNG at 96 DPI by building a ConvertFile
            // query. OutFolder, the file name template and the source password are copied from the
            // caller, and attachments are not converted. The path of the first converted file is
            // returned.
            var filepath = ini.GetString("Query", "Filepath", "");
            if (filepath.IsNullOrEmpty())
            {
                return RC.InvalidParameter;
            }
            con.Print("GetDocumentPreview: " + filepath + "\n", uint.MaxValue, 0xFF000000u);

            var query = new Utils.IniFile();
            query.SetString("Query", "Verb", "ConvertFile");
            query.SetString("Query", "Filepath", filepath);
            query.CopyEntryFrom(ini, "Query", "OutFolder");
            query.SetFileType("Query", "OutFormat", fileInfo, FileType.Png);
            query.SetInt("Query", "ExistingFileActions", 1);
            query.CopyEntryFrom(ini, "Query", "OutFileNameTemplate");
            query.SetString("Query", "PageRange", "1");
            query.SetInt("Query", "RasterizationResolution", 96);
            query.CopyEntryFrom(ini, "Query", "SrcPwd");
            query.SetInt("Query", "ConvertAttachments", 0);

            // The caller's EditOper_ and OutFormat_ sections are carried into the query, so edit
            // operations and format options also apply to the preview.
            query.Add(ini.Clone("EditOper_"), true);
            query.Add(ini.Clone("OutFormat_"), true);

            var convFiles = new List<Tp_ConvertedFile>();
            var rc = ConvertFile(query, convFiles, ref errorDetails, out var _);
            // An Ok conversion with no output counts as FileListIsEmpty, which keeps convFiles[0]
            // below in range.
            if (rc == RC.Ok && convFiles.IsEmpty()) rc = RC.FileListIsEmpty;

            if (rc == RC.Ok)
            {
                con.Ok("Ok\n");
                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                ini.SetString("Result", "Filepath", convFiles[0].dstFilePath);
                result = ini.ToString();
            }
            else
            {
                con.Error("Error: " + rc.GetDescription() + "\n");
            }
            // There is no try here, so an exception from ConvertFile reaches the caller without
            // the console message.
            tlapp.ForceRefreshUI();

            return rc;
        }

        /// <summary>
        /// Both wrappers are created on first access and reused afterwards.
        /// </summary>
        internal PrintWrapper Pwr => _pwr ?? (_pwr = new PrintWrapper());

        internal PrintListWrapper Plwr => _plwr ?? (_plwr = new PrintListWrapper());

        internal RC CreateCoverWithBookmarkName(string filepath, string coverFilepath, string bookmarkName, out string coverPdfFilepath, out string errorDetails)
        {
            coverPdfFilepath = null;
            errorDetails = null;
            // The service page is written to the temp folder, and the callback sets the bookmark
            // name before any template text is expanded.
            return CreateServicePage(filepath, coverFilepath, tempFolderPath, (mrs) => { mrs.bookmarkName = bookmarkName; }, out coverPdfFilepath, out errorDetails);
        }

        internal RC CreatePlaceholderThatReplacesAttachment(string attachmentFilepath, string placeholderTemplateFilepath, string outFolder, out string placeholderPdfFilepath, ref string errorDetails)
        {
            // errorDetails is passed as out, so the caller's text is replaced rather than
            // appended.
            return CreateServicePage(attachmentFilepath, placeholderTemplateFilepath, outFolder, null, out placeholderPdfFilepath, out errorDetails);
        }

        /// <summary>
        /// Turns a template ini into a one-page PDF by converting a blank PDF with the template's
        /// operations applied. The template must set CoverPage or Placeholder. Watermark templates
        /// are expanded with macros based on the original file, and the PDF path of the first
        /// output is returned.
        /// </summary>
        internal RC CreateServicePage(string originalFilepath, string templateFilepath, string outFolder, Action<MacrosWrapper> MacrosWrapperCreated, out string placeholderPdfFilepath, out string errorDetails)
        {
            placeholderPdfFilepath = null;
            errorDetails = null;

            string tempFile = null;

            var rc = RC.UndefinedError;
            try
            {
                var templateFile = IniFile.FromFile(templateFilepath);
                // A null result means the template could not be loaded; the file-exists check
                // separates a missing file from a badly formed one.
                if (templateFile == null)
                {
                    if (templateFilepath.FileExists() == false)
                    {
                        errorDetails += "Service page template file not found" + errorDetails;
                        return RC.FileNotFound;
                    }
                    errorDetails += "Service page template file is not in the correct format" + errorDetails;
                    return RC.BadOrMissingSettingsFile;
                }

                if (templateFile.GetBool("General", "CoverPage", false) == false && templateFile.GetBool("General", "Placeholder", false) == false)
                {
                    errorDetails += "Service page template file is not in the correct format" + errorDetails;
                    return RC.BadOrMissingSettingsFile;
                }

                var mrs = new MacrosWrapper()
                {
                    srcFilepath = originalFilepath,
                    AdditionalMacroshandler = (macro, _) =>
                {
                    if (macro == "textfree")
                    {
                        return "";
                    }
                    return null;
                }};
                // Runs before the watermark templates are expanded, so values set by the caller,
                // such as bookmarkName, are already visible to Expand.
                MacrosWrapperCreated?.Invoke(mrs);

                EditOperationsHelper.EnumAllEditOperations(templateFile, (pid, sect, _, baseWmrk) =>
                {
                    // Text and image watermarks get their Template expanded now and ForPrinting
                    // turned off; the callback returns true for every operation.
                    if (pid == ProcId.AddTextWatermark || pid == ProcId.AddImageWatermark) // may need stamps
                    {
                        templateFile.SetBool(sect, "ForPrinting", false);
                        templateFile.SetString(sect, "Template", mrs.Expand(templateFile.GetString(sect, "Template", "")));
                    }
                    return true;
                }, false);

                // Init output macros
                var output = new Utils.IniFile();
                // The query starts as a copy of the template, so its edit operations carry over,
                // and the Query keys set below override it.
                output.Add(templateFile, true); //includeQuery=true

                // With a null outFolder the page is written next to the original file.
                var dstFolder = outFolder ?? LongPath.GetDirectoryName(originalFilepath);

                // Generate the PDF file 
                tempFile = LongPath.Combine(tempFolderPath, originalFilepath.GetFileNameWithoutExtension() + ".pdf");
                LongFile.WriteAllBytes(tempFile, Const.BlankA4_PDF);

                output.SetString("Query", "Verb",         "ConvertFile");
                output.SetString("Query", "Filepath",      tempFile);
                output.SetString("Query", "OutFolder",     dstFolder);
                output.SetFileType("Query", "OutFormat",      fileInfo, FileType.Pdf);
                output.SetInt("Query", "ExistingFileActions", 0);
                output.SetInt("Query", "RasterizationResolution", 54);
                output.SetInt("Query", "MultipageType",     2);
                output.SetInt("Query", "ConvertAttachments", 0); // do not process attachments inside container (if any)
                output.SetBool("Query", "ExtractNestedArchives", false);
                output.SetBool("Query", "ExtractAttachments", false);

                ((IXLogger)log).Info($"Service page Cnv2PDF \"{originalFilepath.ShortenPathUsingMacros()}\", out folder: \"{dstFolder.ShortenPathUsingMacros()}\"");
                var convFiles = new List<Tp_ConvertedFile>();
                rc = ConvertFile(output, convFiles, ref errorDetails, out var _);
                // An empty result counts as FileListIsEmpty, which keeps convFiles[0] in range.
                if (rc == RC.Ok && convFiles.IsNullOrEmpty()) rc = RC.FileListIsEmpty;
                if (rc == RC.Ok)
                {
                    placeholderPdfFilepath = convFiles[0].dstFilePath;
                }
            }
            catch (Exception e)
            {
                errorDetails += $"{e}\n";
                return RC.InternalError;
            }
            finally
            {
                // Runs after both success and failure, so the blank temp PDF does not stay in the
                // temp folder.
                tempFile.DeleteFile();
            }
            return rc;
        }

    }
}
