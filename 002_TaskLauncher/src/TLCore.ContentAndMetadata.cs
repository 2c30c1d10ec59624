/*
 * Handles INI-encoded requests: sending an e-mail over SMTP with an optional OAuth 2.0 token,
 * extracting content from documents and archives, and reading bookmarks, metadata, file type and
 * FTP or SFTP listings, plus one public helper that appends a blank page to a document. Most
 * handlers read parameters from the "Query" section and fill a *_DataExchange object. They then
 * pass it by ref to tpImpl, print the outcome to con and call tlapp.ForceRefreshUI. On success
 * most handlers clear the same IniFile they were given, write a "Result" section headed by
 * Retcode, and serialize it into result, so the query values are gone afterwards. Several public
 * overloads build their own IniFile and reuse these same paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TaskProcessor.Communicator;
using Utils;
using static Utils.Archive;
using FCTaskProc;
using static FCTaskProc.ITaskProc;

namespace TaskLauncher
{
    internal partial class TLCore
    {
        /// <summary>
        /// Created on first access and reused by every later ExtractContent call through this
        /// instance.
        /// </summary>
        internal ExtractContentWrapper Ecw
        {
            get
            {
                return _ecw ?? (_ecw = new ExtractContentWrapper());
            }
        }

        /// <summary>
        /// Built on first access, then the same instance is returned; AppendExtraBlankPage uses it
        /// for page counting.
        /// </summary>
        internal FileInfoWrapper Fiwr
        {
            get
            {
                if (_fiwr == null)
                {
                    _fiwr = new FileInfoWrapper();
                }
                return _fiwr;
            }
        }

        /// <summary>
        /// </summary>
        /// <param name="ini"></param>
        /// <param name="result">ini string</param>
        /// <param name="errorDetails"></param>
        /// <returns></returns>
        private RC SendEMail(IniFile ini, ref string result, ref string errorDetails)
        {
            // Starts as a non-Ok value, so the finally block reports an error if the method leaves
            // before any real result is assigned, including the early return after a failed token
            // step.
            var rc = RC.UndefinedError;
            // Set when the catch block has already appended the TP helper log, so the finally
            // block does not append it a second time.
            var errorLogGot = false;
            try
            {
                // All SMTP settings, including recipients and message text, come from the "Query"
                // section of the request.
                Tp_SMTPServerSettings stg = Tp_SMTPServerSettings.FromIni(ini, "Query");

                // For non-OAuth authentication the token step returns Ok with a null token, so
                // plain sends pass through. errorDetails is an out argument here, so any text the
                // caller passed in is replaced.
                RCExtensions.TR(
                    TryGenerateOAuth20Token(stg, out string accessToken, out errorDetails), 
                    RC.GenerateOAuth20AccessTokenFailed, 
                    out rc);
                // A token failure stops before the message is built; the finally block still
                // prints the error, but the UI refresh at the end is skipped.
                if (rc != RC.Ok)
                {
                    return rc;
                }

                // Exactly one message is sent; the code below fills its recipient lists through
                // messagesList[0].
                var sse = new SMTP_SendMessages_DataExchange
                {
                    sServerName = stg.server,
                    ssl = stg.ResolveAutoSsl(),
                    nServerPort = stg.port,
                    timeout = stg.timeout,
                    authentication = stg.authentication,
                    sAccessToken = accessToken,
                    sUserName = stg.userName,
                    sPassword = stg.password,
                    from = new CMailMSGAddress
                    {
                        sEmail = stg.fromAddress,
                        sPersonName = stg.person,
                    },
                    messagesList = new List<CMSGItemData>
                    {
                        new CMSGItemData{
                            // Starts empty and is filled from toAddress after construction.
                            // Attachments are read from the "Attachments" section entries whose
                            // keys begin with "F_".
                            targets = new List<CMailMSGAddress>(),
                            sSubject = stg.subject,
                            sMessageBody = stg.body,
                            bodyInTextFormat = stg.bodyInTextFormat,
                            sMessageBodyFilePath = stg.body_textOrHtmlFilepath,
                            saAttachments = ini.GetStringEntriesList("Attachments", "F_")
                        }
                    }
                };
                // Splits on ';' and drops empty pieces, so "a@x;;b@y;" yields two targets. Each
                // target gets the sender's display name stg.person.
                foreach (string to in stg.toAddress.Split(
                    new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    sse.messagesList[0].targets.Add(new CMailMSGAddress
                    {
                        sEmail = to,
                        sPersonName = stg.person,
                    });
                }
                // The bcc list is created only when a non-empty address actually appears. A blank
                // value or one made only of separators, such as ";;", leaves bcc null.
                if (!string.IsNullOrEmpty(stg.bcc))
                {
                    foreach (string to in stg.bcc.Split(
                        new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (sse.messagesList[0].bcc == null)
                        {
                            sse.messagesList[0].bcc = new List<CMailMSGAddress>();
                        }
                        sse.messagesList[0].bcc.Add(new CMailMSGAddress
                        {
                            sEmail = to,
                            sPersonName = "",
                        });
                    }
                }

                // sse is passed by ref; on failure its loginErrorDetails is read back below.
                rc = tpImpl.SendSMTPMessages(ref sse);
                if (rc != RC.Ok)
                {
                    // Login details from the SMTP layer are added to whatever the token step left
                    // in errorDetails.
                    errorDetails = errorDetails.AddNewLine(sse.loginErrorDetails);
                }
            }
            catch (Exception x)
            {
                // Any exception, including one from a null recipient string during Split, becomes
                // InternalError, and the helper log is pulled into the log immediately.
                rc = RC.InternalError;
                errorDetails = errorDetails.AddNewLine(x.ToString());
                log.TryAppendFromTPHelperLog(rc, true, "TP exception log:");
                errorLogGot = true;
            }
            finally
            {
                // Only a successful send rewrites ini and result. On failure result keeps its
                // incoming value and only errorDetails carries information back.
                if (rc == RC.Ok)
                {
                    con.Ok("Ok\n");
                    ini.Clear();
                    ini.SetInt("Result", "Retcode", (int)rc);
                    result = ini.ToString();
                    if (!errorLogGot)
                    {
                        log.TryAppendFromTPHelperLog_IfVerbose(rc, true);
                    }
                }
                else
                {
                    if (!errorLogGot)
                    {
                        log.TryAppendFromTPHelperLog_IfVerbose(rc, true);
                    }
                    con.Error("Error: " + rc.GetDescription() + "\n");
                }
            }

            // Reached only when the method did not return early inside the try block.
            tlapp.ForceRefreshUI();
            return rc;
        }

        /// <summary>
        /// Extraction that reports AttachmentsWithDarkWatermarkFound still counts as producing
        /// files. The reply lists them as Files=N plus F_0 to F_(N-1), so two files give Files=2,
        /// F_0 and F_1. Any other code leaves ini and result untouched.
        /// </summary>
        public RC ExtractContent(IniFile ini, ref string result, ref string errorDetails)
        {
            RC rc = ExtractContent(ini, out List<Entry> extractedFiles);
            if (rc == RC.Ok || rc == RC.AttachmentsWithDarkWatermarkFound)
            {
                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                ini.SetInt("Result", "Files", extractedFiles.Count);
                for (int i = 0; i < extractedFiles.Count; ++i)
                {
                    ini.SetString("Result", "F_" + i, extractedFiles[i].path);
                }
                result = ini.ToString();
            }

            return rc;
        }

        /// <summary>
        /// Delegates to Ecw, which fills extractedFiles through its ref parameter, and prints the
        /// outcome in one of three console styles. The watermark code is shown as a warning rather
        /// than an error.
        /// </summary>
        public RC ExtractContent(IniFile ini, out List<Entry> extractedFiles)
        {
            extractedFiles = default;

            con.Print("ExtractContent\n", 0xFFFFFFFFu, 0xFF000000u);
            RC rc = Ecw.ExtractContent(ini, ref extractedFiles);
            if (rc == RC.Ok)
            {
                con.Ok(" Ok \n");
            }
            else if (rc == RC.AttachmentsWithDarkWatermarkFound)
            {
                con.Warning(rc.GetDescription() + "\n");
            }
            else
            {
                con.Error(" Error: " + rc.GetDescription() + "\n");
            }
            tlapp.ForceRefreshUI();

            return rc;
        }

        /// <summary>
        /// Returns Ok with a null token whenever authentication is not OAuth20. Otherwise it looks
        /// up a cached token by host, client id and tenant. If that token is missing or expired and
        /// addTokenWhenAbsent is set, it runs an interactive authorization through the OAuth helper
        /// window and returns the new token. If addTokenWhenAbsent is clear, it returns
        /// CacheForcesOAuth2Reacquire.
        /// </summary>
        private Utils.RC TryGenerateOAuth20Token(global::TaskProcessor.Communicator.Tp_SMTPServerSettings stg, out string accessToken, out string errorDetails)
        {
            accessToken = default;
            errorDetails = default;

            if (stg.authentication != global::TaskProcessor.Communicator.Authentication.OAuth20)
            {
                return Utils.RC.Ok;
            }

            // The lookup key is the triple tokenHost, clientId and tenantId; the found entry ti is
            // reused below for the new-token flow.
            TokenInfo_ByFields ti = TLApp.tokenMgr.Find(stg.tokenHost, stg.clientId, stg.tenantId);
            // Expiration is compared with UTC time, so a token whose expiration has already passed
            // is treated the same as a missing one.
            if (ti.outData.tokenOrCode == null ||
                ti.expiration < DateTime.UtcNow)
            {
                // token is not found in cache or has expired
                if (stg.addTokenWhenAbsent)
                {
                    // acquire new one and save in cache

                    var rc = TLApp.tokenMgr.Add(
                        clientId_: stg.clientId,
                        clientSecret_: null,
                        tokenHost_: stg.tokenHost,
                        tenant_: stg.tenantId,
                        out ti,
                        out string errorDetails_ik);
                    // TokenAlreadyExists is accepted because an entry for this triple may exist
                    // with an expired or empty token; the flow then continues with that entry in
                    // ti.
                    if (rc != Utils.RC.Ok && rc != Utils.RC.TokenAlreadyExists)
                    {
                        errorDetails = errorDetails_ik;
                        return rc;
                    }

                    // Produces the authorization page URL that the user must open to grant a code;
                    // a failure here returns its own code without any errorDetails text.
                    rc = ti.BeginGetNewTokenByCode_ForSMTP(out string urlForAuthorizationCode);
                    if (rc != Utils.RC.Ok)
                    {
                        return rc;
                    }

                    // With a debugger attached, execution stops here before the authorization
                    // window is shown.
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        System.Diagnostics.Debugger.Launch(); System.Diagnostics.Debugger.Break();
                    }

                    // The URL goes to the helper window, which is then activated with blinking so
                    // the user notices the pending authorization.
                    TLApp.OAuthHelperWindow.SetAuthorizationPageUrl(urlForAuthorizationCode);
                    TLApp.ActivateZ_OAuthHelperWindow(blink: true);

                    // Any notification other than TokenChanged ends in
                    // GenerateOAuth20AccessTokenFailed. On TokenChanged the token is read from the
                    // same ti instance, which is expected to have been updated in place.
                    if (TLApp.WaitForTokenInChache() == TLApp.OAuthHelperNotification.TokenChanged)
                    {
                        System.Diagnostics.Debug.Assert(ti.outData.tokenOrCode != null);
                        accessToken = ti.outData.tokenOrCode;
                    }
                    else
                    {
                        return Utils.RC.GenerateOAuth20AccessTokenFailed;
                    }
                }
                else
                {
                    // The cache holds no usable token and adding one is not allowed, so no
                    // interactive prompt happens.
                    return Utils.RC.CacheForcesOAuth2Reacquire;
                }
            }
            else
            {
                // token is found in cache and has not expired yet

                accessToken = ti.outData.tokenOrCode;
            }

            return Utils.RC.Ok;
        }

        /// <summary>
        /// Extracts a file and its attachments, recursing into nested archives, into a fresh folder
        /// under tempFolderPath. The dark-watermark outcome is returned as Ok, so callers see only
        /// Ok or a real error and read the files from extractedFiles.
        /// </summary>
        public RC ExtractContentToTempFolder(
            string filepath,
            List<string> srcPwd,
            out string tempFolder,
            out List<Entry> extractedFiles,
            List<string> extractIncludeMask,
            List<string> extractExcludeMask,
            SortAttachments sortAttachments,
            bool putMainDocFilenameBeforeItsAttachmentsInList)
        {
            extractedFiles = default;

            // Assigned before extraction, so the caller receives the folder path even when
            // extraction fails.
            tempFolder = FSExtensions.GetUniqueFolder(tempFolderPath, "att", true);

            var ini = new IniFile();
            ini.SetString("Query", "Filepath", filepath);
            ini.SetString("Query", "OutFolder", tempFolder);
            ini.SetStringList("Query", "ExtractIncludeMask", extractIncludeMask);
            ini.SetStringList("Query", "ExtractExcludeMask", extractExcludeMask);
            ini.SetBool("Query", "ExtractNestedArchives", true);
            ini.SetStringList("Query", "SrcPwd", srcPwd);
            ini.SetBool("Query", "ExtractAttachments", true);
            ini.SetInt("Query", "SortAttachments", (int)sortAttachments);
            ini.SetBool("Query", "PutMainDocFilenameBeforeItsAttachmentsInList", putMainDocFilenameBeforeItsAttachmentsInList);

            RC rc = ExtractContent(ini, out extractedFiles);
            if (rc == RC.AttachmentsWithDarkWatermarkFound)
            {
                return RC.Ok;
            }
            return rc;
        }

        /// <summary>
        /// Extracts one inner file, chosen by path and duplicate index, from an archive into
        /// outFolder without recursing into nested archives. Only the first extracted entry is
        /// returned. An Ok result with no entries becomes FileNotFound, and the watermark code with
        /// a file present returns Ok with resultFilepath set.
        /// </summary>
        public RC ExtractFile(
            string arcFilepath,
            string innerFilepath,
            string outFolder,
            out string resultFilepath,
			ExtractFileParam efp)
        {
            resultFilepath = "";

            var ini = new IniFile();
            ini.SetString("Query", "Filepath", arcFilepath);
            ini.SetInt("Query", "DuplicateIndex", efp.duplicateIndex);
            ini.SetString("Query", "OutFolder", outFolder);
            // The include mask is innerFilepath prefixed with a fixed pattern, so only entries
            // matching that inner path are extracted.
            ini.SetString("Query", "ExtractIncludeMask", "(_|_)<*>" + innerFilepath);
            ini.SetInt("Query", "UnknownAttachmentAction", 0);
            ini.SetBool("Query", "ExtractNestedArchives", false);
            ini.SetStringList("Query", "SrcPwd", efp.srcPwd);
            ini.SetBool("Query", "ExtractAttachments", true);

            RC rc = ExtractContent(ini, out List<Entry> extractedFiles);
            if (rc == RC.Ok || rc == RC.AttachmentsWithDarkWatermarkFound)
            {
                if (extractedFiles.IsNullOrEmpty())
                {
                    rc = RC.FileNotFound;
                }
                else
                {
                    resultFilepath = extractedFiles[0].path;
                }
            }

            if (rc == RC.AttachmentsWithDarkWatermarkFound)
            {
                return RC.Ok;
            }
            return rc;
        }

        /// <summary>
        /// Requires a non-empty "Query"/"Filepath" and asks GetDocInfo for the bookmark list. On
        /// success the reply holds Count plus entries prefixed "Bookmark_", and Count is 0 when the
        /// list is null or empty. An exception returns InternalError with its message appended and
        /// skips the UI refresh.
        /// </summary>
        private RC GetFileBookmarkList(IniFile ini, ref string result, ref string errorDetails)
        {
            string filepath = ini.GetString("Query", "Filepath", "");
            if (String.IsNullOrEmpty(filepath))
            {
                return RC.InputFileMissing;
            }

            var gide = new GetInfo_DataExchange
            {
                processFilesLocallyOnly = ini.GetBool("Query", "ProcessFilesLocallyOnly", false),
                nMode = EGetInfoMode.GetFileBookmarkList,
                sFile = filepath,
                jobIniFile = ini,
            };

            con.Print("Get bookmark list: " + filepath + "\n", 0xFFFFFFFFu, 0xFF000000u);

            RC rc;
            try
            {
                rc = tpImpl.GetDocInfo(ref gide);
            }
            catch (Exception x)
            {
                // If errorDetails was empty, the result begins with a newline before the exception
                // message.
                errorDetails = errorDetails + "\n" + x.Message;
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");
                return RC.InternalError;
            }

            if (rc == RC.Ok)
            {
                con.Ok("Ok\n");

                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                if (gide.bookmarkList.IsNullOrEmpty())
                {
                    ini.SetInt("Result", "Count", 0);
                }
                else
                {
                    ini.SetInt("Result", "Count", gide.bookmarkList.Count);
                    ini.SetStringEntriesList(gide.bookmarkList, "Result", "Bookmark_");
                }
                result = ini.ToString();
            }
            else
            {
                con.Error("Error: " + rc.GetDescription() + "\n");
            }
            tlapp.ForceRefreshUI();

            return rc;
        }

    /// <summary>
    /// The ExpandBinaryToReadable flag is read before the call below because ini is cleared once
    /// the call succeeds. PDF and MSG items write their non-empty values into "PDF" and "MSG"
    /// sections. Without expansion, other items become blobs keyed by their type name, for example
    /// "EXIF". With expansion, only EXIF is decoded and every other binary type is dropped. Count
    /// is the number of items, including those that write nothing.
    /// </summary>
    private RC GetFileMetadata(IniFile ini, ref string result, ref string errorDetails)
    {
        bool expandBinaryToReadable = ini.GetBool("Query", "ExpandBinaryToReadable", false);
        RC rc = GetFileMetadata(ini, out List<FileMetadataBase> metadataList, ref errorDetails);
        if (rc == RC.Ok)
        {
            ini.Clear();
            ini.SetInt("Result", "Retcode", (int)rc);
            if (metadataList.IsNullOrEmpty())
            {
                ini.SetInt("Result", "Count", 0);
            }
            else
            {
                ini.SetInt("Result", "Count", metadataList.Count);
                foreach (var obj in metadataList)
                {
                    var mdt = ResolveMDT(obj);
                    if (mdt == MetadataType.PDF)
                    {
                        var fmpdf = (FileMetadataPdf)obj;
                        foreach (var kvp in fmpdf.info)
                        {
                            if (!String.IsNullOrEmpty(kvp.Value))
                            {
                                ini.SetString("PDF", kvp.Key, kvp.Value);
                            }
                        }
                    }
                    else if (mdt == MetadataType.MSG)
                    {
                        var mdMSG = (FileMetadataMSG)obj;
                        foreach (var kvp in mdMSG.info)
                        {
                            if (!String.IsNullOrEmpty(kvp.Value))
                            {
                                ini.SetString("MSG", kvp.Key, kvp.Value);
                            }
                        }
                    }
                    else
                    {
                        if (expandBinaryToReadable)
                        {
                            if (mdt == MetadataType.EXIF)
                            {
                                // The EXIF bytes are decoded as UTF-16 little-endian text and
                                // loaded into ini as INI content.
                                ini.LoadFromString(Encoding.Unicode.GetString(obj.binaryData));
                            }
                        }
                        else
                        {
                            // Key is the enum name, so two items of the same type write to the
                            // same key and the later one wins.
                            ini.SetBlob("Result", String.Format("{0}", mdt), obj.binaryData);
                        }
                    }
                }
            }
            result = ini.ToString();
        }
        return rc;
    }

        /// <summary>
        /// Builds a one-off query for callers without an IniFile. Any errorDetails text is
        /// collected in a local and discarded, so only the return code reports failures.
        /// </summary>
        internal RC GetFileMetadata(
            string filepath, in List<string> srcPwd, bool binaryToReadable, out List<FileMetadataBase> result)
        {
            result = default;

            var ini = new IniFile();
            ini.SetString("Query", "Verb", "GetFileMetadata");
            ini.SetString("Query", "Filepath", filepath);
            ini.SetStringList("Query", "SrcPwd", srcPwd);
            ini.SetBool("Query", "ExpandBinaryToReadable", binaryToReadable);

            string errorDetails = "";
            return GetFileMetadata(ini, out result, ref errorDetails);
        }

        /// <summary>
        /// ide is filled before the call and returned even when GetDocInfo fails; it stays null
        /// only when Filepath is missing. An exception returns InternalError before the console and
        /// UI updates.
        /// </summary>
        internal RC GetFileMetadata(IniFile ini, out GetInfo_DataExchange ide, ref string errorDetails)
        {
            ide = default;

            string filepath = ini.GetString("Query", "Filepath", "");
            if (String.IsNullOrEmpty(filepath))
            {
                return RC.InputFileMissing;
            }

            ide = new GetInfo_DataExchange
            {
                processFilesLocallyOnly = ini.GetBool("Query", "ProcessFilesLocallyOnly", false),
                nMode = EGetInfoMode.GetFileMetadata,
                sFile = filepath,
                jobIniFile = ini,
            };

            con.Print("Get metadata: " + filepath + "\n", 0xFFFFFFFFu, 0xFF000000u);

            RC rc = RC.UndefinedError;
            try
            {
                rc = tpImpl.GetDocInfo(ref ide);
            }
            catch (Exception x)
            {
                errorDetails = errorDetails + "\n" + x.Message;
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");
                return RC.InternalError;
            }

            if (rc == RC.Ok)
            {
                con.Ok("Ok\n");
            }
            else
            {
                con.Error("Error: " + rc.GetDescription() + "\n");
            }
            tlapp.ForceRefreshUI();

            return rc;
        }

        /// <summary>
        /// metadataList is handed back only on Ok; on any other code result remains null.
        /// </summary>
        internal RC GetFileMetadata(IniFile ini, out List<FileMetadataBase> result, ref string errorDetails)
        {
            result = default;

            RC rc = GetFileMetadata(ini, out GetInfo_DataExchange ide, ref errorDetails);
            if (rc == RC.Ok)
            {
                result = ide.metadataList;
            }

            return rc;
        }
        
        /// <summary>
        /// Matches exact runtime types, so an object of a subclass of any listed type falls through
        /// to UNKNOWN.
        /// </summary>
        private MetadataType ResolveMDT(FileMetadataBase obj)
    {
        if (obj.GetType() == typeof(FileMetadataExif))
        {
            return MetadataType.EXIF;
        }
        if (obj.GetType() == typeof(FileMetadataIptc))
        {
            return MetadataType.IPTC;
        }
        if (obj.GetType() == typeof(FileMetadataIcc))
        {
            return MetadataType.ICC;
        }
        if (obj.GetType() == typeof(FileMetadataXmp))
        {
            return MetadataType.XMP;
        }
        if (obj.GetType() == typeof(FileMetadataPdf))
        {
            return MetadataType.PDF;
        }

        if (obj.GetType() == typeof(FileMetadataMSG))
        {
            return MetadataType.MSG;
        }

        return MetadataType.UNKNOWN;
    }

        /// <summary>
        /// Adds one blank page after the last page and overwrites the file in place, going through
        /// a temporary folder that is always deleted afterwards. The outcome is logged in the
        /// finally block whether the conversion succeeded, failed or threw.
        /// </summary>
        public RC AppendExtraBlankPage(string filepath)
        {
            log.Info($"Try AppendExtraBlankPage: {LongPath.GetFileName(filepath)}");

            if (String.IsNullOrEmpty(filepath))
            {
                return RC.FileProcessingError;
            }

            Utils.FileType type = default;
            // Rejects only when type detection succeeds and reports a single-page format; if
            // detection fails, processing continues to the page count.
            if (fileInfo.GetFileType(filepath, out type, false).IsOK() &&
                !FilesInfo.CanBeMultipage(type))
            {
                return RC.FileFormatNotSupported;
            }

            // A count of -1 means the page count could not be read, and the document is rejected
            // before any conversion work starts.
            int pc = Fiwr.FastGetPagesCount(filepath);
            if (pc == -1)
            {
                return RC.BadDocumentFile;
            }
            RC rc = RC.FileProcessingError;
            string tmpFolder = FSExtensions.GetUniqueFolder(tempFolderPath, "aebp");
            try
            {
                var ce_dx = new Convert_DataExchange
                {
                    sFile = filepath,
                    helperID = EHelperID.HID_PDFCore,
                    SaveSettings = new CPDFSaveSettings
                    {
                        sPageRange = "all",
                        nMultipageMode = EMultipageMode.TIFF,
                        sOutFolder = tmpFolder
                    },
                    EditOperationsList = new List<CPerPageAction>
                    {
                        new CInsertBlankPages
                        {
                            // The new page is inserted at key pc with its size copied from page
                            // index pc - 1. For a 3-page file the key is "3" and the size comes
                            // from index 2.
                            sPageRange = "all",
                            pagesToInsert = new Dictionary<string, List<CPageSizeToInsert>>
                            {
                                // Appending an extra blank page.
                                // Page insertion is chosen (instead of appending) because it
                                // is more universal operation when it may come to rewriting of entire file.
                                { pc.ToString(), new List<CPageSizeToInsert>
                                    {
                                        new CPageSizeToInsert
                                        {
                                            bUseExistingPageSize = true,
                                            nExistingPageIndex = pc - 1,
                                        }
                                    }
                                }
                            }
                        }
                    }
                };
                rc = tpImpl.ConvertFile(ref ce_dx);
                // Ok with no output files is turned into FileListIsEmpty, so the [0] index below
                // is only reached when at least one file exists.
                if (rc == RC.Ok && ce_dx.saOutFilesList.IsNullOrEmpty())
                {
                    rc = RC.FileListIsEmpty;
                }
                if (rc == RC.Ok)
                {
                    // Overwriting original document.
                    rc = FSExtensions.CopyFile(ce_dx.saOutFilesList[0].m_sFileName, filepath,
                        FSExtensions.CopyFileMode.failIfOriginalIsNewer) ?
                        RC.Ok : RC.CopyFileFailed;
                }
            }
            catch
            {
                // Every exception from conversion or copying is reported as FileProcessingError.
                rc = RC.FileProcessingError;
            }
            finally
            {
                FSExtensions.DeleteFolder(tmpFolder);
                log.Info($"AppendExtraBlankPage: {rc.GetDescription()}");
            }

            return rc;
        }

        /// <summary>
        /// The path is validated after the exchange object is built. CheckBySign selects detection
        /// from the file content instead of from the extension. The detected type is returned as an
        /// integer under "Result"/"FileType".
        /// </summary>
        private RC GetFileType(IniFile ini, ref string result, ref string errorDetails)
        {
            var gide = new GetInfo_DataExchange
            {
                processFilesLocallyOnly = ini.GetBool("Query", "ProcessFilesLocallyOnly", false),
                sFile = ini.GetString("Query", "Filepath", ""),
                jobIniFile = ini,
            };
            if (String.IsNullOrEmpty(gide.sFile))
            {
                return RC.InputFileMissing;
            }

            gide.nMode = ini.GetBool("Query", "CheckBySign", false) ?
                EGetInfoMode.GetFileTypeFromDocContent : EGetInfoMode.GetFileTypeByFilenameExtension;

            con.Print("Processing: " + gide.sFile + "\n", 0xFFFFFFFFu, 0xFF000000u);

            RC rc;
            try
            {
                rc = tpImpl.GetDocInfo(ref gide);
            }
            catch (Exception x)
            {
                errorDetails = errorDetails + "\n" + x.Message;
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");
                return RC.InternalError;
            }

            if (rc == RC.Ok)
            {
                con.Ok("Ok\n");

                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                ini.SetInt("Result", "FileType", (int)gide.nFileType);
                result = ini.ToString();
            }
            else
            {
                con.Error("Error: " + rc.GetDescription() + "\n");
            }
            tlapp.ForceRefreshUI();

            return rc;
        }

        /// <summary>
        /// Chooses SFTP when the type is Sftp and plain FTP for any other type, with active
        /// transfer mode and no blanket certificate acceptance. The nested item tree is flattened
        /// into file paths below startFolder. Returns inside try still run the finally block, which
        /// prints the outcome and refreshes the UI on every path.
        /// </summary>
        private RC GetFtpItemsList(Tp_FtpSettings fts, out List<string> list, ref string errorDetails)
        {
            list = default;

            var rc = RC.UndefinedError;
            var itemsList = default(List<CFTPItemData>);
            try
            {
                if (fts.type == Tp_FtpSettings.ProtocolType.Sftp)
                {
                    var ssfte = new SFTP_ItemsList_DataExchange
                    {
                        sHostName = fts.hostName,
                        sUserName = fts.userName,
                        sPassword = fts.password,
                        nServerPort = fts.port,
                        sActualDir = fts.startFolder,
                        bRecurseSubFolders = fts.recurseSubFolders,
                        fts = fts
                    };
                    rc = tpImpl.GetSFTPItemsList(ref ssfte);
                    if (rc != RC.Ok)
                    {
                        // A newline is added only when earlier text exists, so a fresh
                        // errorDetails does not start with a blank line.
                        if (!String.IsNullOrEmpty(errorDetails))
                        {
                            errorDetails += "\n";
                        }
                        errorDetails += ssfte.loginErrorDetails;
                        return rc;
                    }
                    itemsList = ssfte.itemsList;
                }
                else
                {
                    var fie = new FTP_ItemsList_DataExchange
                    {
                        sHostName = fts.hostName,
                        sUserName = fts.userName,
                        sPassword = fts.password,
                        nServerPort = fts.port,
                        ssl = fts.sslMode,
                        bSslAcceptAllCertificates = false,
                        nTransferMode = EFtpTransferMode.Active,
                        sActualDir = fts.startFolder,
                        bRecurseSubFolders = fts.recurseSubFolders,
                    };
                    rc = tpImpl.GetFTPItemsList(ref fie);
                    if (rc != RC.Ok)
                    {
                        if (!String.IsNullOrEmpty(errorDetails))
                        {
                            errorDetails += "\n";
                        }
                        errorDetails += fie.loginErrorDetails;
                        return rc;
                    }
                    itemsList = fie.itemsList;
                }
            }
            catch (Exception x)
            {
                errorDetails += "\n" + x.Message;
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");
                return RC.InternalError;
            }
            finally
            {
                if (rc == RC.Ok)
                {
                    con.Ok("Ok\n");

                    if (!itemsList.IsNullOrEmpty())
                    {
                        var _list = new List<string>();

                        // path1 is a by-value parameter, so each sibling starts again from its
                        // parent's path. Folders without a subitemsList are skipped, and items
                        // that are neither folder nor file are ignored. A folder "a" holding
                        // "b.txt" under startFolder yields startFolder combined with "a" and then
                        // "b.txt".
                        void Recurse(CFTPItemData fid, string path1)
                        {
                            if (fid.nType == EFTPItemType.Folder)
                            {
                                if (fid.subitemsList != null)
                                {
                                    path1 = LongPath.Combine(path1, fid.sName);
                                    foreach (var subItem in fid.subitemsList)
                                    {
                                        Recurse(subItem, path1);
                                    }
                                }
                            }
                            else if (fid.nType == EFTPItemType.File)
                            {
                                path1 = LongPath.Combine(path1, fid.sName);
                                _list.Add(path1);
                            }
                        }

                        string path = fts.startFolder;
                        foreach (var item in itemsList)
                        {
                            Recurse(item, path);
                        }

                        // list stays null when the listing held no files, for example only empty
                        // folders.
                        if (!_list.IsEmpty())
                        {
                            list = _list;
                        }
                    }
                }
                else
                {
                    con.Error("Error: " + rc.GetDescription() + "\n");
                }
                tlapp.ForceRefreshUI();
            }

            return rc;
        }

        /// <summary>
        /// Settings come from the "Query" section. The reply holds Files, which is 0 when list is
        /// null, plus entries prefixed "F_". On failure ini and result are left unchanged.
        /// </summary>
        private RC GetFtpItemsList(IniFile ini, ref string result, ref string errorDetails)
        {
            Tp_FtpSettings sMenu = Tp_FtpSettings.FromIni(ini, "Query");
            RC rc = GetFtpItemsList(sMenu, out List<string> list, ref errorDetails);
            if (rc == RC.Ok)
            {
                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                ini.SetInt("Result", "Files", (int)(list?.Count ?? 0));
                ini.SetStringEntriesList(list, "Result", "F_");
                result = ini.ToString();
            }

            return rc;
        }
    }
}
