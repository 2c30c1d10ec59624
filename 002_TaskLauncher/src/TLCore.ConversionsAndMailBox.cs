/*
 * Answers queries from the GUI side about file conversions and incoming-mail settings. Each query
 * arrives as an IniFile, and the reply is written back into that same object and returned as text
 * in result. CanConvert and GetConversionsForFormat ask Cfw which formats can be converted.
 * CheckMailBoxSettings first gets an OAuth 2.0 token through TryGenerateOAuth20Token, which runs
 * fctools.exe and exchanges data with it through a temporary ini file. It then has tpImpl test a
 * POP3 or IMAP connection, reports to the console and refreshes the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

using EngineNG;
using Utils;

using FCTaskProc;


using TaskProcessor.Communicator;


namespace TaskLauncher
{
    internal partial class TLCore
    {
        /// <summary>
        /// Detects the source type from the file itself. correctExtension stays null unless
        /// GetFileType reports that the extension had to be corrected, in which case it gets the
        /// detected type's name. It returns false when detection fails, and the format list Cfw
        /// gives back is discarded.
        /// </summary>
        internal bool CanConvert(string filepath, FileType dstf, out string correctExtension)
        {
            correctExtension = null;
            if (GetFileType(filepath, out var srcf, out var correctedExtension) == RC.Ok)
            {
                if (correctedExtension)
                    correctExtension = srcf.ToString();

                return Cfw.CanConvert(srcf, dstf, out var formats);
            }

            return false;
        }

        internal bool CanConvert(FileType srcf, FileType dstf)
        {
            return Cfw.CanConvert(srcf, dstf, out var formats);
        }

        private RC GetConversionsForFormat(IniFile ini, ref String result, ref String errorDetails)
        {
            List<FileType> dstList = new List<FileType>();

            // Reads DstFormat_0, DstFormat_1 and so on until a key is missing, which makes GetInt
            // return the Unknown default. For example, DstFormat_0=5 and DstFormat_1=7 with no
            // DstFormat_2 give [5, 7]. A gap in the numbering, or a value equal to Unknown, ends
            // the list early.
            for (var i = 0;;)
            {
                var dstf = (FileType)ini.GetInt("Query", $"DstFormat_{i++}", (int)FileType.Unknown);
                if (dstf == FileType.Unknown)
                    break;
                dstList.Add(dstf);
            }

            RC rc = Cfw.GetConversionsForFormatList(dstList, out var srcList);
            if (rc == RC.Ok)
            {
                con.Ok(" Ok \n");

                // The query is cleared so that the reply replaces it in the same IniFile.
                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);

                // srcList has one inner list per requested destination format. The j-th source
                // format for destination i is written under SrcFormat_{i} with key prefix F_{j}.
                var i = 0;
                foreach (List<Tp_SourceFileFormatSettings> dstlist in srcList)
                {
                    var j = 0;
                    foreach (Tp_SourceFileFormatSettings f in dstlist)
                        f.Set(ini, $"SrcFormat_{i}", $"F_{j++}");
                    i++;
                }

                // Запрашиваем у FCTaskProc.dll/TaskProcessor.dll список применяемых внешних программ, чтобы в GUI иметь возможность проверить наличие хотя бы одной из них
                var pid = ITaskProc.EProcID.procConvertFile;
                // A HashSet, so an app used by several helpers is listed only once.
                var appids = new HashSet<Utils.AppId>();
                var ci = new ITaskProc.CHelperInfo {procedureID = pid, checkInstalledApps = false};
                // Every helper ID except Unknown is queried with checkInstalledApps = false. The
                // same ci is passed by ref on each call.
                foreach (ITaskProc.EHelperID derivered in Enum.GetValues(typeof(ITaskProc.EHelperID)))
                    if (derivered != ITaskProc.EHelperID.Unknown)
                        try
                        {
                            var crc = tpImpl.GetHelperInfo(derivered, ref ci);
                            if (crc == RC.Ok && ci.externalAppsIDs != null)
                                foreach (Utils.AppId id in ci.externalAppsIDs)
                                    appids.Add(id);
                        }
                        catch (Exception e)
                        {
                            log?.Error(e.ToString());
                        }

                // AllPossibleApps is written only when at least one helper reported an external
                // app.
                if (!appids.IsNullOrEmpty())
                    ini.SetIntList("Result", "AllPossibleApps", appids.Cast<int>().ToList());

                result = ini.ToString();
            }
            else
            {
                con.Error($"GetConversionsForFormat: \"{rc.GetDescription()}\"\n");
            }

            // Runs on both success and failure.
            tlapp.ForceRefreshUI();
            return rc;
        }

        private RC TryGenerateOAuth20Token(AuthenticationData adata, ref string errorDetails, out string accessToken)
        {
            accessToken = "";

            // For any authentication other than OAuth20, there is nothing to generate, so it
            // succeeds with an empty token.
            if (adata.authentication != Authentication.OAuth20)
                return RC.Ok;

            const RC rcIgnoreKnownRC = (RC)1430614642;

            Process tmpProcess = null;
            // The request and the reply share this one file in the temp folder. The finally block
            // deletes it on every exit path.
            string fileName = LongPath.Combine(tempFolderPath, "token.ini");
            RC rc = rcIgnoreKnownRC;
            try
            {
                // run process

                IniFile ini = new IniFile();
                ini.SetString("Query", "Verb", "GenerateOAuth20Token");
                // The mailbox settings are written under the MailBox section. Incoming and SMTP
                // settings each serialize themselves.
                if (adata is Tp_IncomingEMailSettings ims)
                    ims.Set(ini, "MailBox", "");
                else if (adata is Tp_SMTPServerSettings @is)
                    @is.Set(ini, "MailBox", "");
                ini.SaveToFile(fileName);

                // Runs fctools.exe from the application folder with a hidden window and the quoted
                // ini path as its only argument. WaitForExit blocks this thread until the tool
                // ends.
                tmpProcess = Process.Start(
                    new ProcessStartInfo(
                        LongPath.Combine(AppContext.BaseDirectory, "fctools.exe"),
                        '\"' + fileName + '\"')
                    {
                        WindowStyle = ProcessWindowStyle.Hidden
                    });
                tmpProcess.WaitForExit();

                // The tool's exit code is read as an RC.
                rc = (RC)tmpProcess.ExitCode;
                // A user abort counts as success with an empty token, so callers go ahead without
                // one.
                if (rc == RC.UserAbort)
                    return RC.Ok;

                ini.Clear();
                // The reply is read back from the same file. If it cannot be loaded, the result is
                // InternalError whatever the exit code was.
                if (!ini.LoadFromFile(fileName))
                    rc = RC.InternalError;

                if (rc == RC.Ok)
                {
                    accessToken = ini.GetString("Result", "Token");
                    // Success with a blank Token entry is still treated as a failure.
                    if (string.IsNullOrWhiteSpace(accessToken))
                        rc = RC.InternalError;
                }
                else
                {
                    // On failure, any ErrorDetails the tool wrote are appended on a new line.
                    var str = ini.GetString("Result", "ErrorDetails");
                    if (!str.IsNullOrEmpty())
                        errorDetails += '\n' + str;
                }
            }
            catch (System.IO.FileNotFoundException e)
            {
                errorDetails += "\nGenerateOAuth20Token failed: " + e;
                rc = RC.FileNotFound;
            }
            catch (Exception e)
            {
                errorDetails += "\nGenerateOAuth20Token failed: " + e;
                rc = RC.InternalError;
            }
            finally
            {
                tmpProcess?.Dispose();
                fileName.DeleteFile();
            }

            return rc;
        }


        private RC CheckMailBoxSettings(IniFile ini, ref String result, ref String errorDetails)
        {
            String warning = null;
            // rc keeps this value until a POP3 or IMAP check assigns its own result. The finally
            // block writes the success reply only when rc equals RC.Ok.
            RC rc = (RC)1430614642; // Ignored RC
            // Set by the catch block, which has already appended the helper log, so finally does
            // not append it a second time.
            Boolean rcIsReady = false;

            int msgCount = 0;
            // Kept outside the try so that finally can write the IMAP-only counters and folder
            // list.
            ITaskProc.IMAP_CheckConnection_DataExchange imapDataExchange = null;
            try
            {
                // Reads the settings from the IncomingEMail section of the query.
                Tp_IncomingEMailSettings ims = Tp_IncomingEMailSettings.FromIni(ini, "IncomingEMail");

                // On a user abort this call returns Ok with an empty token, and the check goes on.
                if (TryGenerateOAuth20Token(ims, ref errorDetails, out var accessToken) != RC.Ok)
                {
                    return RC.GenerateOAuth20AccessTokenFailed;
                }

                // Any server type other than POP3 takes the IMAP branch.
                if (ims.serverType == Tp_IncomingEMailSettings.ServerType.POP3 ) // POP3 server
                {
                    var dataExchange = new ITaskProc.POP3_CheckMailBoxSettings_DataExchange()
                    {
                        authentication = ims.authentication,
                        sAccessToken = accessToken,
                        sUserName = ims.userName,
                        sPassword = ims.password,
                        sHostName = ims.server,
                        nServerPort = ims.port,
                        ssl = ims.ResolveAutoSsl()
                    };

                    rc = tpImpl.CheckPOP3MailBoxSettings(ref dataExchange);
                    
                    if (rc == RC.Ok)
                        msgCount = dataExchange.totalMessageCount;
                    else
                    {
                        // The new details are joined to any earlier text with a newline, so there
                        // is no leading newline when errorDetails is empty.
                        if (!errorDetails.IsEmpty())
                            errorDetails += "\n";
                        errorDetails += dataExchange.errorDetails;
                    }
                }
                else // IMAP server
                {
                    ITaskProc.IMAP_CheckConnection_DataExchange dataExchange = new ITaskProc.IMAP_CheckConnection_DataExchange();
                    dataExchange.authentication = ims.authentication;
                    dataExchange.sAccessToken = accessToken;
                    dataExchange.sUserName = ims.userName;
                    dataExchange.sPassword = ims.password;
                    dataExchange.sImapSrv = ims.server;
                    dataExchange.nServerPort = ims.port;
                    dataExchange.sImapStartFolder = ims.startFolder; 
                    dataExchange.ssl = ims.ResolveAutoSsl();
                    dataExchange.ims = ims;

                    rc = tpImpl.CheckIMAPConnection(ref dataExchange);
                    imapDataExchange = dataExchange;
                    if (rc == RC.Ok)
                    {
                        // ok, warning может быть пустым
                        msgCount = dataExchange.messageCount;
                        if (!dataExchange.connectionWarning.IsNullOrEmpty())
                            warning = dataExchange.connectionWarning;
                    }
                    else
                    {
                        if (!errorDetails.IsEmpty())
                            errorDetails += "\n";
                        errorDetails += dataExchange.errorDetails;
                    }
                }
            }
            catch (Exception e)
            {
                errorDetails += "\n" + e.Message;
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");

                rcIsReady = true;
                return RC.InternalError;
            }
            finally
            {
                // Runs on every exit from the try, including the early returns. It reports using
                // the local rc.
                if (rc == RC.Ok)
                {
                    con.Ok($"Ok; {msgCount} message(s) found\n");

                    ini.Clear();
                    ini.SetInt("Result", "Retcode", (Int32)rc);
                    ini.SetInt("Result", "MsgCount", msgCount);
                    if (!warning.IsNullOrEmpty())
                        ini.SetString("Result", "Warning", warning);

                    if (imapDataExchange != null)
                    {
                        ini.SetInt("Result", "Imap.totalMessageCount", imapDataExchange.totalMessageCount);
                        ini.SetInt("Result", "Imap.recentMessageCount", imapDataExchange.recentMessageCount);
                        ini.SetInt("Result", "Imap.firstUnseenMessageNumber", imapDataExchange.firstUnseenMessageNumber);
                        ini.SetInt("Result", "Imap.notSeenMessageCount", imapDataExchange.notSeenMessageCount);
                        // Folders holds the count. Each folder then gets key F_n, which holds its
                        // name, and the overload with extra argument 1 stores its total message
                        // count under the same key. For example, Inbox and Sent give Folders=2,
                        // F_0 and F_1.
                        ini.SetInt("Result", "Folders", imapDataExchange.foldersList.Count);

                        var folderIndex = 0;
                        foreach (ITaskProc.CIMAPFolder folder in imapDataExchange.foldersList)
                        {
                            var folderKey = $"F_{folderIndex++}";
                            ini.SetString("Result", folderKey, folder.sName);
                            ini.SetInt("Result", folderKey, folder.nTotalMessages, 1);
                        }
                    }

                    result = ini.ToString();
                }
                else
                {
                    if (!rcIsReady)
                        log.TryAppendFromTPHelperLog_IfVerbose(rc, true);
                    con.Error($"Error: {rc.GetDescription()}\n");
                }

                tlapp.ForceRefreshUI();
            }

            return rc;
        }
    }

}
