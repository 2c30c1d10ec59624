// Stand-in for the document engine FCTaskProc (not part of this project): FTP/SFTP, POP3/IMAP and SMTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Utils;
using static FCTaskProc.ITaskProc;

namespace FCTaskProc
{
	// No network: a local folder that the job's host setting names stands for the server; mail is kept there as .eml files.
	public partial class CTaskProc
	{
		static RC ServerFolder(CServerDataExchange de, string host, out string root)
		{
			root = host;
			if (!string.IsNullOrEmpty(host) && Directory.Exists(host))
				return RC.Ok;
			de.loginErrorDetails = $"No server folder \"{host}\"";
			if (de is CMailServerDataExchange m)
				m.errorDetails = de.loginErrorDetails;
			return RC.ConnectFailed;
		}

		static string Under(string root, string dir) => string.IsNullOrEmpty(dir) ? root : Path.Combine(root, dir.Replace('\\', '/').Trim('/').Replace('/', Path.DirectorySeparatorChar));

		static bool Overwrites(Enum mode) => Regex.IsMatch(mode.ToString(), "Overwrite|Replace|Clear", RegexOptions.IgnoreCase);

		/// <summary>Copies (or moves) a file into a folder, replacing or making the name unique.</summary>
		static string Transfer(string file, string folder, bool move, bool overwrite, string name = null)
		{
			Directory.CreateDirectory(folder);
			string stem = Path.Combine(folder, Path.GetFileNameWithoutExtension(name ?? file)), ext = Path.GetExtension(name ?? file), path = stem + ext;
			for (int i = 1; !overwrite && File.Exists(path); i++)
				path = $"{stem} ({i}){ext}";
			File.Copy(file, path, true);
			if (move)
				File.Delete(file);
			return path;
		}

		static string[] Find(string pathWithMask, bool recursive)
		{
			string dir = Path.GetDirectoryName(pathWithMask), mask = Path.GetFileName(pathWithMask);
			bool wild = mask.IndexOfAny(new[] { '*', '?' }) >= 0;
			return Directory.Exists(dir) ? Directory.GetFiles(dir, mask, recursive && wild ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly) : new string[0];
		}

		#region FTP, SFTP
		static List<CFTPItemData> ListFolder(string dir, bool recurse) =>
			Directory.GetDirectories(dir).OrderBy(d => d).Select(d => new CFTPItemData { sName = Path.GetFileName(d), nType = EFTPItemType.ecSubFolder, dtModified = Directory.GetLastWriteTime(d), subitemsList = recurse ? ListFolder(d, true) : null })
			.Concat(Directory.GetFiles(dir).OrderBy(f => f).Select(f => new CFTPItemData { sName = Path.GetFileName(f), nType = EFTPItemType.ecFile, nSize = new FileInfo(f).Length, dtModified = File.GetLastWriteTime(f) })).ToList();

		public RC GetFTPItemsList(ref FTP_ItemsList_DataExchange de) => Logged(de, GetFTPItemsList(de));

		RC GetFTPItemsList(FTP_ItemsList_DataExchange de)
		{
			RC rc = ServerFolder(de, de.sHostName, out string root);
			if (rc != RC.Ok)
				return rc;
			string dir = Under(root, de.sActualDir);
			if (!Directory.Exists(dir))
				return RC.InvalidStartFolder;
			de.itemsList = ListFolder(dir, de.bRecurseSubFolders);
			return RC.Ok;
		}

		public RC GetSFTPItemsList(ref SFTP_ItemsList_DataExchange de)
		{
			FTP_ItemsList_DataExchange d = de;
			return GetFTPItemsList(ref d);
		}

		public RC GetFTPItems(ref FTP_Items_DataExchange de) => Logged(de, GetFTPItems(de));

		RC GetFTPItems(FTP_Items_DataExchange de)
		{
			RC rc = ServerFolder(de, de.sHostName, out string root);
			if (rc != RC.Ok)
				return rc;
			foreach (CFTPItem item in de.itemsList)
			{
				bool move = item.nTransferMethod == ETransferMethod.Moving;
				foreach (string f in Find(Under(root, item.sMaskToFindItems), item.nTraversalMode == ETraversalMode.Recursive))
					de.saOutFilesList.Add(FileData(Transfer(f, item.sOutFolder ?? de.sOutFolder, move, Overwrites(item.nOverwriteExistingFile)), f));
			}
			if (de.nMoveMode == EMoveMode.DeleteSubfolders || de.deleteEmptySubfolders)
				foreach (string d in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
					if (!Directory.EnumerateFileSystemEntries(d).Any())
						Directory.Delete(d);
			return RC.Ok;
		}

		public RC GetSFTPItems(ref SFTP_Items_DataExchange de)
		{
			FTP_Items_DataExchange d = de;
			return GetFTPItems(ref d);
		}

		public RC UploadFTPItems(ref FTP_UploadItems_DataExchange de) => Logged(de, UploadFTPItems(de));

		RC UploadFTPItems(FTP_UploadItems_DataExchange de)
		{
			RC rc = ServerFolder(de, de.sHostName, out string root);
			if (rc != RC.Ok)
				return rc;
			foreach (CFTPUploadItem item in de.itemsList)
			{
				string[] files = Find(item.sMaskToFindLocalItems, item.nTraversalMode == ETraversalMode.Recursive);
				if (files.Length == 0)
					return RC.FileNotFound;
				foreach (string f in files)
					de.saOutFilesList.Add(FileData(Transfer(f, Under(root, item.sDirOnServer), item.nTransferMethod == ETransferMethod.Moving, Overwrites(item.nOverwriteExistingFile)), f));
			}
			return RC.Ok;
		}

		public RC UploadSFTPItems(ref SFTP_UploadItems_DataExchange de)
		{
			FTP_UploadItems_DataExchange d = de;
			return UploadFTPItems(ref d);
		}
		#endregion

		#region mail
		static string[] Messages(string folder) => Directory.Exists(folder) ? Directory.GetFiles(folder, "*.eml").OrderBy(f => f).ToArray() : new string[0];
		static string Seen(string msg) => msg + ".seen";	// an IMAP message is read once this marker is beside it

		static string BodyText(string raw) => Encoding.UTF8.GetString(MimeParts(raw).FirstOrDefault(p => p.fileName == null).data ?? new byte[0]);

		static CMessageData MessageData(string file)
		{
			var info = MailInfo(file);
			return new CMessageData
			{
				sUniqueID = Path.GetFileName(file), sSubject = info["MSG.Subject"], sFrom = info["MSG.FromAddress"], nLength = new FileInfo(file).Length,
				msgDate = info.TryGetValue("MSG.MessageDeliveryTime", out string t) ? DateTime.FromBinary(long.Parse(t)).ToLocalTime() : File.GetLastWriteTime(file),
				bHasAttachment = MimeParts(File.ReadAllText(file, Encoding.GetEncoding("ISO-8859-1"))).Any(p => p.fileName != null),
			};
		}

		static bool Has(string text, string word) => !string.IsNullOrEmpty(word) && (text ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;

		/// <summary>Copies a message to the out folder under the caller's name template.</summary>
		void Fetch(CMailServerDataExchange de, string file)
		{
			de.mw.srcFilepath = file;
			string path = Free(OutName(de, de.sOutFolder, EFileType.ftEml), de.nOverwriteExistingFile) ?? throw new IOException("File exists");
			File.Copy(file, path, true);
			var fd = FileData(path, file);
			de.saOutFilesList.Add(new CMessageFileData { m_sFileName = path, m_nFileSize = fd.m_nFileSize, m_nLastModifiedTime = fd.m_nLastModifiedTime, srcFileName = fd.srcFileName, m_sMessageUniqueID = Path.GetFileName(file) });
		}

		public RC CheckPOP3MailBoxSettings(ref POP3_CheckMailBoxSettings_DataExchange de) => Logged(de, CheckPOP3MailBoxSettings(de));

		RC CheckPOP3MailBoxSettings(POP3_CheckMailBoxSettings_DataExchange de)
		{
			RC rc = ServerFolder(de, de.sHostName, out string root);
			if (rc == RC.Ok)
				de.totalMessageCount = Messages(root).Length;
			return rc;
		}

		public RC GetPOP3MessageInfoList(ref POP3_MessageInfoList_DataExchange de) => Logged(de, GetPOP3MessageInfoList(de));

		RC GetPOP3MessageInfoList(POP3_MessageInfoList_DataExchange de)
		{
			RC rc = ServerFolder(de, de.sHostName, out string root);
			if (rc != RC.Ok)
				return rc;
			var f = de.filters ?? new EngineNG.MailInputFilters();
			de.messageInfoList = Messages(root).Select(MessageData).Where(m => m.msgDate >= f.arrivedSince && m.msgDate <= f.arrivedBefore
				&& (string.IsNullOrEmpty(f.subject) || Has(m.sSubject, f.subject)) && (string.IsNullOrEmpty(f.from) || Has(m.sFrom, f.from))).ToList();
			return RC.Ok;
		}

		public RC GetPOP3Messages(ref POP3_Messages_DataExchange de) => Logged(de, GetPOP3Messages(de));

		RC GetPOP3Messages(POP3_Messages_DataExchange de)
		{
			RC rc = ServerFolder(de, de.sHostName, out string root);
			if (rc != RC.Ok)
				return rc;
			var f = de.filters ?? new EngineNG.MailInputFilters();
			foreach (string id in de.saMessageUniqueIDs)
			{
				string file = Path.Combine(root, id);
				if (!File.Exists(file))
					continue;
				string body = BodyText(File.ReadAllText(file, Encoding.GetEncoding("ISO-8859-1")));
				if ((f.hasTheWords ?? new List<string>()).Any(w => !Has(body, w)) || (f.doesntHaveWords ?? new List<string>()).Any(w => Has(body, w))
					|| (f.hasAttachment != null && MessageData(file).bHasAttachment != f.hasAttachment))
					continue;
				Fetch(de, file);
			}
			return RC.Ok;
		}

		public RC DeletePOP3Messages(ref POP3_MessagesDelete_DataExchange de) => Logged(de, DeletePOP3Messages(de));

		RC DeletePOP3Messages(POP3_MessagesDelete_DataExchange de)
		{
			RC rc = ServerFolder(de, de.sHostName, out string root);
			if (rc == RC.Ok)
				foreach (string id in de.saMessageUniqueIDs)
					File.Delete(Path.Combine(root, id));
			return rc;
		}

		RC ImapFolder(CIMAPDataExchange de, out string root, out string folder)
		{
			folder = null;
			RC rc = ServerFolder(de, de.sImapSrv, out root);
			if (rc == RC.Ok && !Directory.Exists(folder = Under(root, de.sImapStartFolder)))
			{
				de.errorDetails = $"No folder \"{de.sImapStartFolder}\"";
				return RC.InvalidStartFolder;
			}
			return rc;
		}

		public RC CheckIMAPConnection(ref IMAP_CheckConnection_DataExchange de) => Logged(de, CheckIMAPConnection(de));

		RC CheckIMAPConnection(IMAP_CheckConnection_DataExchange de)
		{
			RC rc = ImapFolder(de, out string root, out string folder);
			if (rc != RC.Ok)
				return rc;
			string[] msgs = Messages(folder);
			de.messageCount = de.totalMessageCount = msgs.Length;
			de.notSeenMessageCount = de.recentMessageCount = msgs.Count(m => !File.Exists(Seen(m)));
			de.firstUnseenMessageNumber = Array.FindIndex(msgs, m => !File.Exists(Seen(m))) + 1;
			de.foldersList = Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderBy(d => d)
				.Select(d => new CIMAPFolder { sName = d.Substring(root.Length).Trim(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/'), nTotalMessages = Messages(d).Length }).ToList();
			return RC.Ok;
		}

		public RC GetIMAPMessagesList(ref IMAP_MessagesList_DataExchange de) => Logged(de, GetIMAPMessagesList(de));

		RC GetIMAPMessagesList(IMAP_MessagesList_DataExchange de)
		{
			RC rc = ImapFolder(de, out _, out string folder);
			if (rc != RC.Ok)
				return rc;
			bool Search(string body, CSearchParameter sp) => sp.nConcatenationMode == EConcatenationMode.cmAND ? sp.saStrings.All(w => Has(body, w)) : sp.saStrings.Any(w => Has(body, w));
			de.messagesList = new List<CMessageData>();
			foreach (string file in Messages(folder))
			{
				if (de.bOnlyUnreadMessages && File.Exists(Seen(file)))
					continue;
				CMessageData m = MessageData(file);
				if (m.msgDate < de.arrivedSince || m.msgDate > de.arrivedBefore || (!string.IsNullOrEmpty(de.sFromContains) && !Has(m.sFrom, de.sFromContains))
					|| (!string.IsNullOrEmpty(de.sSubjectContains) && !Has(m.sSubject, de.sSubjectContains)))
					continue;
				string body = de.saBodyContains != null || de.saBodyNotContains != null ? BodyText(File.ReadAllText(file, Encoding.GetEncoding("ISO-8859-1"))) : null;
				if ((de.saBodyContains != null && !Search(body, de.saBodyContains)) || (de.saBodyNotContains != null && Search(body, de.saBodyNotContains)))
					continue;
				de.messagesList.Add(m);
			}
			return RC.Ok;
		}

		public RC GetIMAPMessages(ref IMAP_Messages_DataExchange de) => Logged(de, GetIMAPMessages(de));

		RC GetIMAPMessages(IMAP_Messages_DataExchange de)
		{
			RC rc = ImapFolder(de, out _, out string folder);
			if (rc != RC.Ok)
				return rc;
			foreach (var kv in de.saMessageUniqueIDs)
			{
				string file = Path.Combine(folder, kv.Key);
				if (!File.Exists(file))
					continue;
				if (de.CheckMailBody != null && !de.CheckMailBody(kv.Value?.sSubject ?? MessageData(file).sSubject, BodyText(File.ReadAllText(file, Encoding.GetEncoding("ISO-8859-1")))))
					continue;
				Fetch(de, file);
				if (!de.bKeepMessageUnread)
					File.WriteAllText(Seen(file), "");
			}
			return RC.Ok;
		}

		public RC DoIMAPMessageActions(ref IMAP_MessagesActions_DataExchange de) => Logged(de, DoIMAPMessageActions(de));

		RC DoIMAPMessageActions(IMAP_MessagesActions_DataExchange de)
		{
			RC rc = ImapFolder(de, out string root, out string folder);
			if (rc != RC.Ok)
				return rc;
			foreach (CMessageAction a in de.msgsActions)
			{
				string file = Path.Combine(folder, a.sUniqueID);
				if (!File.Exists(file))
					return RC.ItemNotFound;
				if (a.acts.ContainsKey(EMessageAction.MarkAsRead))
					File.WriteAllText(Seen(file), "");
				string to = a.acts.TryGetValue(EMessageAction.MoveToFolder, out string f) ? Under(root, f) : a.acts.ContainsKey(EMessageAction.MoveToRecycleBin) ? Under(root, "Trash") : null;
				if (to != null)
				{
					if (File.Exists(Seen(file)))
						Transfer(Seen(file), to, true, true);
					Transfer(file, to, true, true);
				}
			}
			return RC.Ok;
		}

		public RC CheckSMTPConnection(ref SMTP_SendMessages_DataExchange de) => Logged(de, ServerFolder(de, de.sServerName, out _));

		/// <summary>Writes each message as a MIME .eml into the server folder.</summary>
		public RC SendSMTPMessages(ref SMTP_SendMessages_DataExchange de) => Logged(de, SendSMTPMessages(de));

		RC SendSMTPMessages(SMTP_SendMessages_DataExchange de)
		{
			RC rc = ServerFolder(de, de.sServerName, out string root);
			if (rc != RC.Ok)
				return rc;
			string Addr(CMailMSGAddress a) => string.IsNullOrEmpty(a?.sPersonName) ? a?.sEmail : $"\"{a.sPersonName}\" <{a.sEmail}>";
			string B64(byte[] b) => Regex.Replace(System.Convert.ToBase64String(b), ".{76}", "$0\r\n");
			foreach (CMSGItemData m in de.messagesList)
			{
				string boundary = "=_" + Guid.NewGuid().ToString("N");
				string body = !string.IsNullOrEmpty(m.sMessageBodyFilePath) && File.Exists(m.sMessageBodyFilePath) ? File.ReadAllText(m.sMessageBodyFilePath) : m.sMessageBody ?? "";
				var sb = new StringBuilder();
				sb.Append($"From: {Addr(de.from)}\r\nTo: {string.Join(", ", (m.targets ?? new List<CMailMSGAddress>()).Select(Addr))}\r\n");
				if (m.bcc?.Count > 0)
					sb.Append($"Bcc: {string.Join(", ", m.bcc.Select(Addr))}\r\n");
				sb.Append($"Subject: =?utf-8?B?{System.Convert.ToBase64String(Encoding.UTF8.GetBytes(m.sSubject ?? ""))}?=\r\nDate: {DateTime.Now:ddd, dd MMM yyyy HH:mm:ss zz}00\r\nMIME-Version: 1.0\r\n");
				sb.Append($"Content-Type: multipart/mixed; boundary=\"{boundary}\"\r\n\r\n--{boundary}\r\n");
				sb.Append($"Content-Type: text/{(m.bodyInTextFormat ? "plain" : "html")}; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n{B64(Encoding.UTF8.GetBytes(body))}\r\n");
				foreach (string att in m.saAttachments ?? new List<string>())
				{
					if (!File.Exists(att))
						return RC.FileNotFound;
					sb.Append($"--{boundary}\r\nContent-Type: application/octet-stream; name=\"{Path.GetFileName(att)}\"\r\nContent-Transfer-Encoding: base64\r\n");
					sb.Append($"Content-Disposition: attachment; filename=\"{Path.GetFileName(att)}\"\r\n\r\n{B64(File.ReadAllBytes(att))}\r\n");
				}
				sb.Append($"--{boundary}--\r\n");
				string path = Path.Combine(root, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 8)}.eml");
				File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
				de.saOutFilesList.Add(FileData(path));
			}
			return RC.Ok;
		}
		#endregion
	}
}
