/*
 * Downloads incoming mail and then acts on the downloaded messages, over either POP3 or IMAP, and
 * checks an SMTP login; all three methods take their settings from an IniFile, get an OAuth 2.0
 * token first, and hand the real protocol work to tpImpl through ITaskProc data-exchange objects.
 * GetEMailMessages lists messages, filters them by date, subject, sender, attachments, size and
 * body words, downloads the rest into the OutFolder, and returns their file names and unique IDs.
 * DoEMailMessagesAction reads those IDs back from M_n sections and deletes, moves or marks them.
 * On success each method clears the same IniFile and serializes it into result; on failure it
 * reports to the console instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel.Design;
using EngineNG;
using Utils;
using FCTaskProc;
using static FCTaskProc.ITaskProc;
using TaskProcessor.Communicator;

namespace TaskLauncher
{
    internal partial class TLCore
    {
        /// <summary>
        /// Returns the RC of the last TaskProc call, and on success fills result with a serialized
        /// ini holding Retcode, MessagesCount and the saved files. The finally block does all
        /// console, ini and UI reporting, so every return inside try, including the early Ok
        /// returns, ends up there.
        /// </summary>
        RC GetEMailMessages(IniFile ini, ref string result, ref string errorDetails)
        {
            // The finally block branches on this variable, not on the value returned. Returns that
            // don't assign it, such as the token failure below, reach finally with UndefinedError
            // and take its error branch.
            RC retCode = RC.UndefinedError;
            // Stays null unless a download call succeeds; the finally block checks it with
            // null-safe calls, so an Ok run with no messages reports "Ok" and MessagesCount 0.
            List<CMessageFileData> saOutFilesList = null;
            // Set only in catch, where the TP helper log has already been printed in full, so the
            // finally block doesn't print it a second time.
            bool tpExceptionLogShown = false;

            try
            {
                // The mail settings come from the IncomingEMail section, while the output folder
                // is read later from the Query section of the same ini.
                Tp_IncomingEMailSettings ims = Tp_IncomingEMailSettings.FromIni(ini, "IncomingEMail");
                if (TryGenerateOAuth20Token(ims, ref errorDetails, out string sAccessToken) != RC.Ok)
                    return RC.GenerateOAuth20AccessTokenFailed;

                // Any server type other than POP3 takes the IMAP branch.
                if (ims.serverType == Tp_IncomingEMailSettings.ServerType.POP3)
                {
                    // 1. get messages list

                    ITaskProc.POP3_MessageInfoList_DataExchange de = new ITaskProc.POP3_MessageInfoList_DataExchange
                    {
                        authentication = ims.authentication,
                        sAccessToken = sAccessToken,
                        sUserName = ims.userName,
                        sPassword = ims.password,
                        sHostName = ims.server,
                        nServerPort = ims.port,
                        ssl = ims.ResolveAutoSsl(),
                        filters = new MailInputFilters()
                        {
                            arrivedSince = DateTime.Now - TimeSpan.FromTicks(ims.arrivedSince),
                            arrivedBefore = DateTime.Now.AddMinutes(1),
                            subject = ims.subject,
                            from = ims.from
                        }
                    };

                    // arrivedSince is a tick count, so the listing window runs from now minus that
                    // span to one minute past now; with arrivedSince = 864,000,000,000 ticks (one
                    // day) and a run at 10:00, the window is yesterday 10:00 to today 10:01.
                    // Subject and sender are filtered in this listing call, while body words and
                    // attachments are filtered in the download call below.
                    retCode = tpImpl.GetPOP3MessageInfoList(ref de);
                    if (retCode != RC.Ok)
                        return retCode;
                    // retCode is already Ok here, so finding no messages is a success with zero
                    // files, not an error.
                    if (de.messageInfoList.IsNullOrEmpty())
                        return RC.Ok;

                    // 2. get the messages

                    ITaskProc.POP3_Messages_DataExchange dm = new ITaskProc.POP3_Messages_DataExchange
                    {
                        authentication = ims.authentication,
                        sAccessToken = sAccessToken,
                        sUserName = ims.userName,
                        sPassword = ims.password,
                        sHostName = ims.server,
                        nServerPort = ims.port,
                        ssl = ims.ResolveAutoSsl(),

                        sOutFolder = ini.GetString("Query", "OutFolder"),
                        nOverwriteExistingFile = ITaskProc.ExistingFileActions.Overwrite,
                        mw = new MacrosWrapper
                        {
                            outFileNameTemplate = "{SrcFileName}.{DstFileExt}"
                        },

                        filters = new MailInputFilters
                        {
                            hasTheWords = ims.hasTheWords,
                            doesntHaveWords = ims.doesntHaveWords,
                            hasAttachment = ims.HasAttachment2Bool()
                        }
                    };

                    // Only messages returned by the listing are requested, by their unique ID.
                    foreach (var m in de.messageInfoList)
                        dm.saMessageUniqueIDs.Add(m.sUniqueID);

                    // On failure saOutFilesList stays null and the failing code reaches the final
                    // return and the error branch of finally.
                    retCode = tpImpl.GetPOP3Messages(ref dm);
                    if (retCode == RC.Ok)
                        saOutFilesList = dm.saOutFilesList;
                }
                else
                {
                    // 1. get messages list

                    ITaskProc.IMAP_MessagesList_DataExchange de = new ITaskProc.IMAP_MessagesList_DataExchange
                    {
                        authentication = ims.authentication,
                        sAccessToken = sAccessToken,
                        sUserName = ims.userName,
                        sPassword = ims.password,
                        sImapSrv = ims.server,
                        sImapStartFolder = ims.startFolder,
                        nServerPort = ims.port,
                        ssl = ims.ResolveAutoSsl(),
                        bOnlyUnreadMessages = ims.getOnlyUnreadMessages,
                        arrivedSince = DateTime.Now - TimeSpan.FromTicks(ims.arrivedSince) - TimeSpan.FromDays(1),
                        arrivedBefore = DateTime.Now.AddDays(1),
                    };

                    // Drops empty entries from both word lists. An empty string is contained in
                    // every body, so an empty entry in doesntHaveWords would reject every message
                    // in the local body check. If every entry is empty the list becomes empty and
                    // counts as unset in all later checks.
                    if (!ims.hasTheWords.IsNullOrEmpty())
                        ims.hasTheWords = ims.hasTheWords.Where(x => !x.IsNullOrEmpty()).ToList();
                    if (!ims.doesntHaveWords.IsNullOrEmpty())
                        ims.doesntHaveWords = ims.doesntHaveWords.Where(x => !x.IsNullOrEmpty()).ToList();

                    // Log IMAP settings
                    string logString = "IMAP. Enhanced filtering: " + (ims.enhancedFiltering ? "Yes" : "No");
                    // Only whether each filter is set is logged, never its text.
                    logString += ims.from.IsNullOrEmpty() ? ", 'from' not set" : ", 'from' is set";
                    logString += ims.subject.IsNullOrEmpty() ? ", 'subject' not set" : ", 'subject' is set";
                    logString += ims.hasTheWords.IsNullOrEmpty() ? ", 'hasTheWords' not set" : ", 'hasTheWords' is set";
                    logString += ims.doesntHaveWords.IsNullOrEmpty() ? ", 'doesntHave' not set" : ", 'doesntHave' is set";
                    logString += ", 'getOnlyUnreadMessages': " + (ims.getOnlyUnreadMessages ? "Yes" : "No");
                    // The cast truncates: a span of 2.5 days is logged as 2 day(s).
                    logString += $", Date within: {(long)TimeSpan.FromTicks(ims.arrivedSince).TotalDays} day(s)";
                    logString += $", Has attachments: {ims.hasAttachment}";
                    log.Info(logString);

                    // Without enhanced filtering, sender, subject and body words go into the
                    // server-side listing query; with it, the server gets only the date and unread
                    // filters and the rest is applied locally below.
                    if (!ims.enhancedFiltering)
                    {
                        de.sFromContains = ims.from;
                        de.sSubjectContains = ims.subject;

                        // Required words are joined with cmAND, while excluded words are joined
                        // with cmOR.
                        if (!ims.hasTheWords.IsNullOrEmpty())
                        {
                            de.saBodyContains = new ITaskProc.CSearchParameter
                            {
                                nConcatenationMode = ITaskProc.EConcatenationMode.cmAND,
                                saStrings = ims.hasTheWords
                            };
                        }
                        if (!ims.doesntHaveWords.IsNullOrEmpty())
                        {
                            de.saBodyNotContains = new ITaskProc.CSearchParameter
                            {
                                nConcatenationMode = ITaskProc.EConcatenationMode.cmOR,
                                saStrings = ims.doesntHaveWords
                            };
                        }
                    }

                    retCode = tpImpl.GetIMAPMessagesList(ref de);

                    // The helper log is appended whatever the result, so server-side details are
                    // logged before any error message.
                    log.TryAppendFromTPHelperLog(retCode);

                    if (retCode != RC.Ok)
                    {
                        log.Error($"GetIMAPMessagesList() failed: {retCode.GetDescription()}");
                        return retCode; // TRICK
                    }

                    if (de.messagesList.IsNullOrEmpty())
                    {
                        // In enhanced mode this query used only the date and unread filters, which
                        // the message states.
                        log.Info(ims.enhancedFiltering ? "No email(s) found, using 'date' and 'unread' filters only" : "No email(s) found");
                        return RC.Ok; // TRICK
                    }

                    // count holds the current list size, so each "left after" message is logged
                    // only when a filter actually removed something.
                    int count = de.messagesList.Count;
                    if (ims.getOnlyUnreadMessages)
                        log.Info($"Found {count} email(s) from {TimeSpan.FromTicks(ims.arrivedSince).TotalDays} day(s) ago, showing only unread emails");
                    else
                        log.Info($"Found {count} email(s) from {TimeSpan.FromTicks(ims.arrivedSince).TotalDays} day(s) ago");

                    // Filter by exact datetime
                    for (int i = 0; i < de.messagesList.Count; i++)
                    {
                        CMessageData m = de.messagesList[i];
                        // The listing asked the server for one extra day on each side of the
                        // window, so this exact cut at now minus arrivedSince decides. With
                        // arrivedSince of two days at 10:00, a message dated three days ago at
                        // 12:00 is listed but rejected here.
                        if (m.msgDate < DateTime.Now - TimeSpan.FromTicks(ims.arrivedSince))
                        {
                            log.Info("Message \"" + m.sSubject + "\" rejected by the exact date filter");
                            // Removing shifts later items down one place, so i-- makes the loop
                            // look at the same index again.
                            de.messagesList.Remove(m);
                            i--;
                        }
                    }
                    if (de.messagesList.Count != count)
                    {
                        count = de.messagesList.Count;
                        log.Info($"{count} messages left after exact date filter");
                    }

                    // Filter messages
                    if (ims.enhancedFiltering)
                    {
                        // Subject is checked before sender, both as case-insensitive substrings,
                        // so a message failing both is logged only as a subject rejection.
                        for (int i = 0; i < de.messagesList.Count; i++)
                        {
                            CMessageData m = de.messagesList[i];

                            if (!ims.subject.IsNullOrEmpty() && !m.sSubject.Contains(ims.subject, StringComparison.InvariantCultureIgnoreCase))
                            {
                                log.Info("Message \"" + m.sSubject + "\" rejected by the 'subject' filter");
                                de.messagesList.Remove(m);
                                i--;
                                continue;
                            }
                            else if (!ims.from.IsNullOrEmpty() && !m.sFrom.Contains(ims.from, StringComparison.InvariantCultureIgnoreCase))
                            {
                                log.Info("Message \"" + m.sSubject + "\" rejected by the 'from' filter");
                                de.messagesList.Remove(m);
                                i--;
                                continue;
                            }
                        }

                        // Enhanced filtering removed everything; retCode is still Ok from the
                        // listing, so this counts as success with no files.
                        if (de.messagesList.IsEmpty())
                        {
                            log.Info("0 messages left after enchanced filtering");
                            return RC.Ok; // TRICK
                        }

                        if (de.messagesList.Count != count)
                        {
                            count = de.messagesList.Count;
                            log.Info($"{count} messages left after enchanced filtering");
                        }
                    }

                    // 2. get the messages

                    ITaskProc.IMAP_Messages_DataExchange dm = new ITaskProc.IMAP_Messages_DataExchange
                    {
                        authentication = ims.authentication,
                        sAccessToken = sAccessToken,
                        sUserName = ims.userName,
                        sPassword = ims.password,
                        sImapSrv = ims.server,
                        sImapStartFolder = ims.startFolder,
                        nServerPort = ims.port,
                        ssl = ims.ResolveAutoSsl(),

                        sOutFolder = ini.GetString("Query", "OutFolder"),
                        nOverwriteExistingFile = ITaskProc.ExistingFileActions.Overwrite,
                        bKeepMessageUnread = !ims.processedMarkAsRead || !ims.failedMarkAsRead,
                        mw = new MacrosWrapper
                        {
                            outFileNameTemplate = "{SrcFileName}.{DstFileExt}"
                        },
                    };

                    // Both start null and grow with one line per rejected message; += on a null
                    // string just starts from the appended text. Non-null means at least one
                    // rejection of that kind.
                    string attachmentRejected = null;
                    string sizeRejected = null;

                    // Checks attachments, then size; a message failing either is skipped and only
                    // survivors enter saMessageUniqueIDs. It is assigned by key, so a repeated
                    // sUniqueID keeps only its last message.
                    foreach (var message in de.messagesList)
                    {
                        // Filter attachments
                        bool hasAttachment;
                        // A null result from HasAttachment2Bool means no attachment filter; a true
                        // or false value requires messages to have or lack attachments.
                        if (ims.HasAttachment2Bool() is bool b)
                        {
                            hasAttachment = b;
                            if (message.bHasAttachment != hasAttachment)
                            {
                                // The text names the side that failed: a message with attachments
                                // when none were wanted, or one without them when they were
                                // required.
                                if (message.bHasAttachment)
                                    attachmentRejected += "\n\"" + message.sSubject + "\": The presence of attachments does not match the filter";
                                else
                                    attachmentRejected += "\n\"" + message.sSubject + "\": Lack of attachments does not match the filter";
                                continue;
                            }
                        }
                        // Filter by size
                        if (ims.size != -1)
                        {
                            // A size of -1 disables this filter. The bound is inclusive on both
                            // sides: with size 1000 and sizeGreatherThan set, 999 bytes is
                            // rejected and 1000 is kept.
                            if (ims.sizeGreatherThan)
                            {
                                if (message.nLength < ims.size)
                                {
                                    sizeRejected += $"\n\"{message.sSubject}\": size {message.nLength} less than {ims.size} bytes";
                                    continue;
                                }
                            }
                            else
                            {
                                if (message.nLength > ims.size)
                                {
                                    sizeRejected += $"\n\"{message.sSubject}\": size {message.nLength} greater than {ims.size} bytes";
                                    continue;
                                }
                            }
                        }

                        // Good message otherwise
                        dm.saMessageUniqueIDs[message.sUniqueID] = message;
                    }

                    // count still holds the size before the attachment and size filters, so a
                    // change means something was skipped.
                    if (dm.saMessageUniqueIDs.Count != count)
                    {
                        count = dm.saMessageUniqueIDs.Count;

                        string filteredLog = null;
                        // With both kinds of rejection one combined header is used; otherwise the
                        // header names the one filter that rejected, followed by its lines.
                        if (!attachmentRejected.IsNullOrEmpty() && !sizeRejected.IsNullOrEmpty())
                            filteredLog = $"{count} messages left after attachment and size filter:";
                        else
                        {
                            if (!attachmentRejected.IsNullOrEmpty())
                                filteredLog = $"{count} messages left after attachments filter:";
                            if (!sizeRejected.IsNullOrEmpty())
                                filteredLog = $"{count} messages left after size filter:";
                        }
                        if (!attachmentRejected.IsNullOrEmpty())
                            filteredLog += attachmentRejected;
                        if (!sizeRejected.IsNullOrEmpty())
                            filteredLog += sizeRejected;

                        log.Info(filteredLog);
                    }

                    // check mail's body
                    if (ims.enhancedFiltering && (!ims.hasTheWords.IsNullOrEmpty() || !ims.doesntHaveWords.IsNullOrEmpty()))
                    {
                        // Set only in enhanced mode with body words present, because otherwise the
                        // words were already sent to the server query. GetIMAPMessages calls it
                        // with a subject and body; returning false rejects that message.
                        dm.CheckMailBody = (subject, body) =>
                        {
                            // if body is empty and hasTheWords present - discard message
                            if (body.IsNullOrEmpty() && !ims.hasTheWords.IsNullOrEmpty())
                            {
                                log.Info("\"" + subject + "\" has empty body, rejected by the 'hasTheWords' filter");
                                return false;
                            }

                            // Every word in hasTheWords must appear (case-insensitive); the first
                            // missing one rejects the message.
                            if (!ims.hasTheWords.IsNullOrEmpty())
                            {
                                foreach (var hasTheWord in ims.hasTheWords)
                                {
                                    if (!body.Contains(hasTheWord, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        log.Info("\"" + subject + "\": word \"" + hasTheWord + "\" is missing, rejected by the 'hasTheWords' filter");
                                        return false;
                                    }
                                }
                            }
                            // Any single excluded word found in the body rejects the message.
                            if (!ims.doesntHaveWords.IsNullOrEmpty())
                            {
                                foreach (var doesntHaveWord in ims.doesntHaveWords)
                                {
                                    if (body.Contains(doesntHaveWord, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        log.Info("\"" + subject + "\": word \"" + doesntHaveWord + "\" present, rejected by the 'doesntHaveWords' filter");
                                        return false;
                                    }
                                }
                            }
                            return true;
                        };
                    }

                    // The download keeps messages unread unless both processedMarkAsRead and
                    // failedMarkAsRead are set; per-message marking can still be done later by
                    // DoEMailMessagesAction.
                    retCode = tpImpl.GetIMAPMessages(ref dm);
                    if (retCode != RC.Ok)
                        return retCode; // TRICK

                    // Assigned only after a successful download, which the finally block relies on
                    // for the file list.
                    saOutFilesList = dm.saOutFilesList;
                }

                // Reached only after a POP3 download, since the IMAP branch returns directly on
                // failure and reaches here only with Ok.
                return retCode;
            }
            catch (Exception ex)
            {
                // Setting retCode makes finally take its error branch and skip writing a result.
                retCode = RC.InternalError;
                errorDetails += "\n" + ex.Message;

                // The full TP log is printed here and flagged so finally doesn't repeat it.
                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");
                tpExceptionLogShown = true;

                return RC.InternalError; // TRICK
            }
            finally
            {
                // The request ini is turned into the response: it is cleared, then Retcode,
                // MessagesCount and the file list are written back.
                if (retCode == RC.Ok)
                {
                    if (!saOutFilesList.IsNullOrEmpty())
                        con.Ok($"Ok; {saOutFilesList.Count} message(s) received\n");
                    else
                        con.Ok("Ok\n");

                    // Clearing discards every request setting, so nothing that reads the settings
                    // may run after this point.
                    ini.Clear();
                    ini.SetInt("Result", "Retcode", (int)retCode);
                    ini.SetInt("Result", "MessagesCount", saOutFilesList?.Count ?? 0);
                    if (!saOutFilesList.IsNullOrEmpty())
                    {
                        // File names and message unique IDs are written as two lists under Query
                        // with prefix F_, the IDs with index 1, so a caller can pair each file
                        // with its message.
                        ini.SetStringEntriesList(saOutFilesList.Select(x => x.m_sFileName).ToList(), section: "Query", prefix: "F_");
                        ini.SetStringEntriesList(saOutFilesList.Select(x => x.m_sMessageUniqueID).ToList(), section: "Query", prefix: "F_", index: 1);
                    }
                    result = ini.ToString();
                }
                else
                {
                    // The helper log is printed on failure only in verbose mode, and not at all if
                    // catch already printed it.
                    if (!tpExceptionLogShown)
                        log.TryAppendFromTPHelperLog_IfVerbose(retCode);

                    con.Error($"Error: {retCode.GetDescription()}\n");
                }

                // Runs on every path, success or error.
                tlapp.ForceRefreshUI();
            }
        }

        /// <summary>
        /// Applies post-processing to messages described in M_0 to M_{MessagesCount-1}: POP3 can
        /// only delete, while IMAP can mark as read, move to the recycle bin or move to a folder.
        /// Returns the TaskProc result; reporting and the result ini work as in GetEMailMessages.
        /// </summary>
        RC DoEMailMessagesAction(IniFile ini, ref string result, ref string errorDetails)
        {
            // Only the TaskProc calls assign this, so it is still UndefinedError after a token
            // failure or an exception, and finally then takes its error branch.
            RC retCode = RC.UndefinedError;
            bool tpExceptionLogShown = false;

            try
            {
                Tp_IncomingEMailSettings ims = Tp_IncomingEMailSettings.FromIni(ini, "IncomingEMail");
                // Both methods read the same IncomingEMail section, so the token request matches
                // the one used for download.
                if (TryGenerateOAuth20Token(ims, ref errorDetails, out string sAccessToken) != RC.Ok)
                    return RC.GenerateOAuth20AccessTokenFailed;

                if (ims.serverType == Tp_IncomingEMailSettings.ServerType.POP3)
                {
                    ITaskProc.POP3_MessagesDelete_DataExchange de = new ITaskProc.POP3_MessagesDelete_DataExchange
                    {
                        authentication = ims.authentication,
                        sAccessToken = sAccessToken,
                        sUserName = ims.userName,
                        sPassword = ims.password,
                        sHostName = ims.server,
                        nServerPort = ims.port,
                        ssl = ims.ResolveAutoSsl(),
                    };

                    // MessagesCount and each M_n section are written by the caller; a count of
                    // zero leaves the ID list empty but DeletePOP3Messages is still called.
                    int count = ini.GetInt("Query", "MessagesCount");
                    for (int i = 0; i < count; i++)
                    {
                        Tp_EMailPostProcess pp = Tp_EMailPostProcess.FromIni(ini, $"M_{i}");
                        // POP3 has no read state or folders, so every action except deletion is
                        // ignored.
                        if (pp.action != Tp_IncomingEMailSettings.PostProcessAction.DeleteFromServer)
                            continue;
                        de.saMessageUniqueIDs.Add(pp.uid);
                    }

                    retCode = tpImpl.DeletePOP3Messages(ref de);
                }
                else
                {
                    ITaskProc.IMAP_MessagesActions_DataExchange de = new ITaskProc.IMAP_MessagesActions_DataExchange
                    {
                        authentication = ims.authentication,
                        sAccessToken = sAccessToken,
                        sUserName = ims.userName,
                        sPassword = ims.password,
                        sImapSrv = ims.server,
                        nServerPort = ims.port,
                        sImapStartFolder = ims.startFolder,
                        ssl = ims.ResolveAutoSsl(),
                    };

                    // Unlike POP3, every message gets an entry here, even one whose acts
                    // dictionary ends up empty.
                    int count = ini.GetInt("Query", "MessagesCount");
                    for (int i = 0; i < count; i++)
                    {
                        Tp_EMailPostProcess pp = Tp_EMailPostProcess.FromIni(ini, $"M_{i}");

                        // The dictionary maps each action to its argument: an empty string for the
                        // flag actions, the target folder for MoveToFolder.
                        ITaskProc.CMessageAction addAction = new ITaskProc.CMessageAction
                        {
                            sUniqueID = pp.uid,
                            acts = new Dictionary<ITaskProc.EMessageAction, string>()
                        };

                        // Marking as read is independent of the main action, so one message can be
                        // marked and also moved or deleted. For example, M_0 with DeleteFromServer
                        // and markAsRead gets {MarkAsRead: "", MoveToRecycleBin: ""}.
                        if (pp.markAsRead) addAction.acts[ITaskProc.EMessageAction.MarkAsRead] = "";

                        // Move to recycle bin by default
                        if (pp.action == Tp_IncomingEMailSettings.PostProcessAction.DeleteFromServer)
                            addAction.acts[ITaskProc.EMessageAction.MoveToRecycleBin] = "";

                        else if (pp.action == Tp_IncomingEMailSettings.PostProcessAction.MoveToAnotherFolder)
                            addAction.acts[ITaskProc.EMessageAction.MoveToFolder] = pp.folder;

                        de.msgsActions.Add(addAction);
                    }

                    retCode = tpImpl.DoIMAPMessageActions(ref de);
                }

                return retCode;
            }
            catch (Exception ex)
            {
                // retCode is not set here, so finally sees UndefinedError while the method returns
                // InternalError.
                errorDetails += "\n" + ex.Message;

                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");
                tpExceptionLogShown = true;

                return RC.InternalError; // TRICK
            }
            finally
            {
                // On success the request ini is cleared and only Retcode is written back as the
                // result.
                if (retCode == RC.Ok)
                {
                    con.Ok("Ok\n");

                    ini.Clear();
                    ini.SetInt("Result", "Retcode", (int)retCode);
                    result = ini.ToString();
                }
                else
                {
                    if (!tpExceptionLogShown)
                        log.TryAppendFromTPHelperLog_IfVerbose(retCode);

                    con.Error($"Error: {retCode.GetDescription()}\n");
                }

                tlapp.ForceRefreshUI();
            }
        }

        /// <summary>
        /// Tests an SMTP login with settings from the Query section and returns the TaskProc
        /// result. Reporting runs after the try rather than in finally, so the returns inside try
        /// skip it.
        /// </summary>
        RC CheckSmtpSettings(IniFile ini, ref string result, ref string errorDetails)
        {
            RC retCode = RC.UndefinedError;
            bool tpExceptionLogShown = false;

            try
            {
                // SMTP settings are read from Query, not from a dedicated section as the incoming
                // mail settings are.
                Tp_SMTPServerSettings ts = Tp_SMTPServerSettings.FromIni(ini, "Query");

                // This return skips the console, ini and UI code after the try.
                if (TryGenerateOAuth20Token(ts, ref errorDetails, out string sAccessToken) != RC.Ok)
                    return RC.GenerateOAuth20AccessTokenFailed;

                ITaskProc.SMTP_SendMessages_DataExchange de = new ITaskProc.SMTP_SendMessages_DataExchange
                {
                    sServerName = ts.server,
                    ssl = ts.ResolveAutoSsl(),
                    authentication = ts.authentication,
                    sAccessToken = sAccessToken,
                    sUserName = ts.userName,
                    sPassword = ts.password,
                    nServerPort = ts.port,
                    timeout = ts.timeout
                };

                // Only the connection and login are tested; the data exchange carries no message
                // to send.
                retCode = tpImpl.CheckSMTPConnection(ref de);
                if (retCode != RC.Ok)
                {
                    // A newline is added only when errorDetails already holds text, so login
                    // details don't start with a blank line.
                    if (!errorDetails.IsEmpty())
                        errorDetails += "\n";
                    errorDetails += de.loginErrorDetails;
                }
            }
            catch (Exception ex)
            {
                errorDetails += "\n" + ex.Message;

                log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");
                tpExceptionLogShown = true;

                // Returning here skips the reporting below, so the console error and UI refresh
                // don't happen for an exception.
                return RC.InternalError; // TRICK
            }

            // Reached only when the try block completed without returning.
            if (retCode == RC.Ok)
            {
                con.Ok("Ok\n");

                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)retCode);
                result = ini.ToString();
            }
            else
            {
                if (!tpExceptionLogShown)
                    log.TryAppendFromTPHelperLog_IfVerbose(retCode);

                con.Error($"Error: {retCode.GetDescription()}\n");
            }

            // Runs for both the Ok and error results of the connection check.
            tlapp.ForceRefreshUI();

            // The same code is returned whether the check passed or failed; errorDetails carries
            // the login details on failure.
            return retCode;
        }
    }
}
