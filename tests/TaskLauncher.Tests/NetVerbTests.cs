using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using TaskProcessor.Communicator;
using Utils;
using Xunit;

namespace TaskLauncher.Tests
{
	/// <summary>Mail, FTP and HTTP verbs: a local folder stands for the mail/FTP server (engine stand-in), an HttpListener on loopback for the web server.</summary>
	public class NetVerbTests
	{
		/// <summary>An HTTP server on a free loopback port; it keeps the requests and closes itself after 30 s at most.</summary>
		sealed class LocalHttp : IDisposable
		{
			readonly HttpListener l = new HttpListener();
			public readonly string Url;
			public readonly List<(string Method, System.Collections.Specialized.NameValueCollection Headers, string Body)> Requests = new List<(string, System.Collections.Specialized.NameValueCollection, string)>();

			public LocalHttp(int status = 200)
			{
				// Port 0 lets the OS pick a free loopback port; t is stopped only to release it
				// for the HttpListener.
				var t = new TcpListener(IPAddress.Loopback, 0);
				t.Start();
				Url = $"http://127.0.0.1:{((IPEndPoint)t.LocalEndpoint).Port}/";
				t.Stop();
				l.Prefixes.Add(Url);
				l.Start();
				// Closes the listener after 30 s even if a test never reaches its using block's
				// end; Dispose may then run twice.
				Task.Delay(30000).ContinueWith(_ => Dispose());
				Task.Run(async () => {
					while (l.IsListening) {
						// Once the listener is closed this call throws, which ends the loop's
						// task.
						var c = await l.GetContextAsync();
						using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
							lock (Requests) Requests.Add((c.Request.HttpMethod, c.Request.Headers, r.ReadToEnd()));
						// The status must be set before the body is written, because writing the
						// body sends the headers.
						c.Response.StatusCode = status;
						var b = Encoding.UTF8.GetBytes("hello");
						c.Response.OutputStream.Write(b, 0, b.Length);
						c.Response.Close();
					}
				});
			}

			/// <summary>
			/// The IsListening check lets Dispose run more than once: early in a test, by the
			/// timer, and at the end of using.
			/// </summary>
			public void Dispose() { if (l.IsListening) l.Close(); }
		}

		static IniFile Query(string verb)
		{
			var ini = new IniFile();
			ini.SetString("Query", "Verb", verb);
			return ini;
		}

		/// <summary>
		/// -1 stands for an answer without a Retcode entry.
		/// </summary>
		static RC Retcode(IniFile answer) => (RC)answer.GetInt("Result", "Retcode", -1);

		static string Mail(string folder, string name, string subject)
		{
			Directory.CreateDirectory(folder);
			var path = Path.Combine(folder, name);
			// The subject is always the third line, which the fetch test reads back.
			File.WriteAllText(path, $"From: ann@example.com\r\nTo: bob@example.com\r\nSubject: {subject}\r\n\r\nBody of {subject}\r\n");
			return path;
		}

		#region HTTP

		[Fact]
		public void GetWebFileSavesTheUrlFileInOutFolder()
		{
			using (var http = new LocalHttp()) {
				var dir = TLHost.TempDir("webfile");
				var ini = Query("GetWebFile");
				ini.SetString("Query", "Url", http.Url + "docs/a.txt");
				ini.SetString("Query", "OutFolder", dir);
				var answer = TLHost.Job(ini.ToString());
				Assert.Equal(RC.Ok, Retcode(answer));
				// F_0 holds the saved path, named after the last URL segment: ".../docs/a.txt"
				// gives "a.txt".
				Assert.Equal(Path.Combine(dir, "a.txt"), answer.GetString("Result", "F_0"));
				Assert.Equal("hello", File.ReadAllText(Path.Combine(dir, "a.txt")));
			}
		}

		[Fact]
		public void CheckHttpConnectionSendsAuthenticationAndHeaders()
		{
			using (var http = new LocalHttp()) {
				var s = new Tp_UploadToHttpSettings { url = http.Url, basicAuthentication = true, userName = "u", password = "p" };
				s.AddPair("X-Job", "42");
				var ini = Query("CheckHttpConnection");
				s.Set(ini, "Query");
				Assert.Equal(RC.Ok, Retcode(TLHost.Job(ini.ToString())));
				var h = http.Requests.Single().Headers;
				// Basic credentials are base64 of "user:password", here "u:p".
				Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("u:p")), h["Authorization"]);
				Assert.Equal("42", h["X-Job"]);
			}
		}

		[Fact]
		public void UploadFilesToHttpPostsTheFilesAsFormData()
		{
			using (var http = new LocalHttp()) {
				var f = Path.Combine(TLHost.TempDir("httpup"), "up.txt");
				File.WriteAllText(f, "payload");
				var s = new Tp_UploadToHttpSettings { url = http.Url };
				s.AddFile("doc", "text/plain", f);
				var ini = Query("UploadFilesToHttp");
				s.Set(ini, "Query");
				var answer = TLHost.Job(ini.ToString());
				Assert.Equal(RC.Ok, Retcode(answer));
				Assert.Equal(1, answer.GetInt("Result", "Files"));
				var r = http.Requests.Single();
				Assert.Equal("POST", r.Method);
				Assert.Contains("name=\"doc\"; filename=\"up.txt\"\r\nContent-Type: text/plain\r\n\r\npayload", r.Body);
			}
		}

		[Theory]
		[InlineData("CheckHttpConnection", 404, RC.HttpError)]
		[InlineData("CheckHttpConnection", 0, RC.ConnectFailed)]	// nothing listens
		[InlineData("UploadFilesToHttp", 200, RC.FileListIsEmpty)]
		[InlineData("GetWebFile", 404, RC.FileIOError)]
		public void HttpVerbsAnswerTheirErrors(string verb, int status, RC expected)
		{
			using (var http = new LocalHttp(status)) {
				// With the listener closed before the job, the URL refuses connections, which
				// gives ConnectFailed.
				if (status == 0)
					http.Dispose();
				var ini = Query(verb);
				// UploadFilesToHttp gets no files here, so it answers FileListIsEmpty even though
				// the server returns 200.
				ini.SetString("Query", "Url", http.Url + "a.txt");
				ini.SetString("Query", "OutFolder", TLHost.TempDir("httperr"));
				Assert.Equal(expected, Retcode(TLHost.Job(ini.ToString())));
			}
		}

		#endregion

		#region mail

		[Theory]
		[InlineData(true, RC.Ok)]
		[InlineData(false, RC.ConnectFailed)]
		public void CheckSmtpSettingsReachesTheServer(bool serverExists, RC expected)
		{
			var server = TLHost.TempDir("smtpcheck");
			var ini = Query("CheckSmtpSettings");
			// The server is a local folder; the "-none" suffix names a folder that does not exist,
			// which gives ConnectFailed.
			new Tp_SMTPServerSettings { server = serverExists ? server : server + "-none", port = 25 }.Set(ini, "Query");
			Assert.Equal(expected, Retcode(TLHost.Job(ini.ToString())));
		}

		/// <summary>
		/// Size -1, messages from the last day only, unread only, and both processed and failed
		/// messages marked read.
		/// </summary>
		static Tp_IncomingEMailSettings Mailbox(string server, Tp_IncomingEMailSettings.ServerType type) => new Tp_IncomingEMailSettings {
			address = "bob@example.com", server = server, serverType = type, port = 993, startFolder = "Inbox", userName = "bob", password = "pw",
			size = -1, arrivedSince = TimeSpan.FromDays(1).Ticks, hasAttachment = Tp_IncomingEMailSettings.HasAttachment.DoesnotMatter,
			getOnlyUnreadMessages = true, processedMarkAsRead = true, failedMarkAsRead = true };

		[Fact]
		public void CheckMailBoxSettingsCountsImapMessages()
		{
			var server = TLHost.TempDir("imapcheck");
			var inbox = Path.Combine(server, "Inbox");
			// The empty ".seen" file marks 1.eml as read, so the inbox holds 2 messages and 1 of
			// them is not seen.
			File.WriteAllText(Mail(inbox, "1.eml", "One") + ".seen", "");
			Mail(inbox, "2.eml", "Two");
			var ini = Query("CheckMailBoxSettings");
			Mailbox(server, Tp_IncomingEMailSettings.ServerType.IMAP).Set(ini, "IncomingEMail");
			var answer = TLHost.Job(ini.ToString());
			Assert.Equal(RC.Ok, Retcode(answer));
			Assert.Equal(2, answer.GetInt("Result", "MsgCount"));
			Assert.Equal(1, answer.GetInt("Result", "Imap.notSeenMessageCount"));
			Assert.Equal("Inbox", answer.GetString("Result", "F_0"));
		}

		[Theory]
		[InlineData(Tp_IncomingEMailSettings.ServerType.IMAP, "", "Two")]	// only the unread one
		[InlineData(Tp_IncomingEMailSettings.ServerType.POP3, "", "One,Two")]
		[InlineData(Tp_IncomingEMailSettings.ServerType.IMAP, "Tw", "Two")]	// subject filter
		public void GetEMailMessagesFetchesTheMatchingMessages(Tp_IncomingEMailSettings.ServerType type, string subject, string expected)
		{
			var server = TLHost.TempDir("mailget");
			// IMAP messages sit in the start folder "Inbox"; POP3 messages sit in the server root.
			// POP3 returns the read message too.
			var box = type == Tp_IncomingEMailSettings.ServerType.IMAP ? Path.Combine(server, "Inbox") : server;
			File.WriteAllText(Mail(box, "1.eml", "One") + ".seen", "");
			Mail(box, "2.eml", "Two");
			var ms = Mailbox(server, type);
			ms.subject = subject;
			var ini = Query("GetEMailMessages");
			ms.Set(ini, "IncomingEMail");
			ini.SetString("Query", "OutFolder", TLHost.TempDir("mailout"));
			var answer = TLHost.Job(ini.ToString());
			Assert.Equal(RC.Ok, Retcode(answer));
			var got = answer.GetStringEntriesList("Query", "F_").Select(f => File.ReadAllText(f)).ToList();
			Assert.Equal(expected, string.Join(",", got.Select(t => t.Split('\n')[2].Substring(9).Trim())));
			Assert.Equal(got.Count, answer.GetInt("Result", "MessagesCount"));
		}

		[Fact]
		public void DoEMailMessagesActionMovesAnImapMessage()
		{
			var server = TLHost.TempDir("mailact");
			Mail(Path.Combine(server, "Inbox"), "1.eml", "One");
			var ini = Query("DoEMailMessagesAction");
			Mailbox(server, Tp_IncomingEMailSettings.ServerType.IMAP).Set(ini, "IncomingEMail");
			// MessagesCount gives the number of M_n sections that follow.
			ini.SetInt("Query", "MessagesCount", 1);
			new Tp_EMailPostProcess { uid = "1.eml", markAsRead = true, action = Tp_IncomingEMailSettings.PostProcessAction.MoveToAnotherFolder, folder = "Done" }.Set(ini, "M_0");
			Assert.Equal(RC.Ok, Retcode(TLHost.Job(ini.ToString())));
			Assert.True(File.Exists(Path.Combine(server, "Done", "1.eml")));
			// With markAsRead the ".seen" mark moves along with the message.
			Assert.True(File.Exists(Path.Combine(server, "Done", "1.eml.seen")));
			Assert.False(File.Exists(Path.Combine(server, "Inbox", "1.eml")));
		}

		[Theory]
		[InlineData("GetEMailMessages")]
		[InlineData("CheckMailBoxSettings")]
		[InlineData("DoEMailMessagesAction")]
		[InlineData("CheckSmtpSettings")]
		public void OAuthSignInFailsTheMailVerbs(string verb)
		{
			var server = TLHost.TempDir("oauth");
			var ini = Query(verb);
			var ms = Mailbox(server, Tp_IncomingEMailSettings.ServerType.IMAP);
			ms.authentication = Authentication.OAuth20;
			ms.Set(ini, "IncomingEMail");
			// Both mailbox and SMTP settings use OAuth, so every verb in the theory reaches the
			// token step.
			new Tp_SMTPServerSettings { server = server, authentication = Authentication.OAuth20, fromAddress = "a@b.c", toAddress = "d@e.f", addTokenWhenAbsent = true }.Set(ini, "Query");
			Assert.Equal(RC.GenerateOAuth20AccessTokenFailed, Retcode(TLHost.Job(ini.ToString())));
			// No file at the server root shows that the verb stopped before it touched the
			// mailbox.
			Assert.Empty(Directory.GetFiles(server));
		}

		#endregion

		#region FTP

		/// <summary>
		/// startFolder "in" with recursion and original subfolders kept; the tests below rely on
		/// all three.
		/// </summary>
		static Tp_FtpSettings Ftp(string server, Tp_FtpSettings.ProtocolType type = Tp_FtpSettings.ProtocolType.Ftp) => new Tp_FtpSettings {
			hostName = server, userName = "u", password = "p", startFolder = "in", recurseSubFolders = true, type = type, port = 21, keepOriginalSubfolders = true };

		/// <summary>
		/// Three files: in/a.txt, in/c.log and in/sub/b.txt, of which two match "*.txt".
		/// </summary>
		static string FtpServer(string name)
		{
			var server = TLHost.TempDir(name);
			Directory.CreateDirectory(Path.Combine(server, "in", "sub"));
			File.WriteAllText(Path.Combine(server, "in", "a.txt"), "a");
			File.WriteAllText(Path.Combine(server, "in", "sub", "b.txt"), "b");
			File.WriteAllText(Path.Combine(server, "in", "c.log"), "c");
			return server;
		}

		[Fact]
		public void GetFtpItemsListListsTheStartFolderRecursively()
		{
			var ini = Query("GetFtpItemsList");
			Ftp(FtpServer("ftplist")).Set(ini, "Query");
			var answer = TLHost.Job(ini.ToString());
			Assert.Equal(RC.Ok, Retcode(answer));
			Assert.Equal(3, answer.GetInt("Result", "Files"));
			// Separators are made '/' and the list is sorted so that the check depends neither on
			// the OS nor on listing order.
			Assert.Equal(new[] { "in/a.txt", "in/c.log", "in/sub/b.txt" }, answer.GetStringEntriesList("Result", "F_").Select(f => f.Replace('\\', '/')).OrderBy(f => f));
		}

		[Theory]
		[InlineData(Tp_FtpSettings.ProtocolType.Ftp)]
		[InlineData(Tp_FtpSettings.ProtocolType.Sftp)]
		public void GetFtpFilesMovesTheMaskedFilesKeepingSubfolders(Tp_FtpSettings.ProtocolType type)
		{
			var server = FtpServer("ftpget");
			var outDir = TLHost.TempDir("ftpgetout");
			var s = Ftp(server, type);
			s.includeMasks = new List<string> { "*.txt" };
			// With moveFiles the matched files leave the server and c.log stays, as the asserts
			// check.
			s.moveFiles = true;
			var ini = Query("GetFtpFiles");
			s.Set(ini, "Query");
			ini.SetString("Query", "OutFolder", outDir);
			var answer = TLHost.Job(ini.ToString());
			Assert.Equal(RC.Ok, Retcode(answer));
			Assert.Equal(2, answer.GetInt("Result", "Files"));
			Assert.True(File.Exists(Path.Combine(outDir, "in", "sub", "b.txt")));
			Assert.False(File.Exists(Path.Combine(server, "in", "a.txt")));
			Assert.True(File.Exists(Path.Combine(server, "in", "c.log")));
		}

		[Theory]
		[InlineData(Tp_FtpSettings.ProtocolType.Ftp)]
		[InlineData(Tp_FtpSettings.ProtocolType.Sftp)]
		public void UploadFilesToFtpPutsFilesIntoTheirSubfolder(Tp_FtpSettings.ProtocolType type)
		{
			var server = TLHost.TempDir("ftpup");
			var f = Path.Combine(TLHost.TempDir("ftpupsrc"), "up.txt");
			File.WriteAllText(f, "up");
			var ini = Query("UploadFilesToFtp");
			Ftp(server, type).Set(ini, "Query");
			// F_0 holds the local path and then the target subfolder, so the file lands in
			// in/day1.
			ini.SetStrings("Query", "F_0", f, "day1");
			var answer = TLHost.Job(ini.ToString());
			Assert.Equal(RC.Ok, Retcode(answer));
			Assert.Equal(1, answer.GetInt("Result", "Files"));
			Assert.Equal("up", File.ReadAllText(Path.Combine(server, "in", "day1", "up.txt")));
		}

		[Theory]
		[InlineData("GetFtpItemsList", false, RC.ConnectFailed)]
		[InlineData("GetFtpFiles", false, RC.ConnectFailed)]
		[InlineData("UploadFilesToFtp", true, RC.FileListIsEmpty)]
		[InlineData("GetFtpItemsList", true, RC.InvalidStartFolder)]
		public void FtpVerbsAnswerTheirErrors(string verb, bool serverExists, RC expected)
		{
			var server = TLHost.TempDir("ftperr");
			var ini = Query(verb);
			// UploadFilesToFtp has no F_ entries, so FileListIsEmpty; an existing server folder
			// without "in" gives InvalidStartFolder.
			Ftp(serverExists ? server : server + "-none").Set(ini, "Query");
			Assert.Equal(expected, Retcode(TLHost.Job(ini.ToString())));
		}

		#endregion
	}
}
