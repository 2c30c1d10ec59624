/*
 * Two loggers that write each entry to an XML log file and also echo it to a console. TPLog opens
 * its log at TPPath through Setup. After a helper has written its own XML log at HelperLogPath,
 * the TryAppend methods read that body, nest it as a record in this log, echo tag-stripped text to
 * the console when running standalone, and then delete the helper file. The con field must be set
 * before any logging call, because every override and every console echo uses it. DbgLog opens a
 * trace-level log and writes a header listing the installed .NET versions, applications and
 * printers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Utils;

namespace TaskLauncher {
	internal class TPLog: XmlLogger {
		internal ConsoleBase con;
		internal string TPPath { get; set; }
		internal string HelperLogPath { get; set; }
		private readonly TLCore tlc;

		internal TPLog(TLCore tlc) {
			this.tlc= tlc;
			WriteMLFormatHeaders= false;
			Loc= Location.tempFolder;
			DupFilenameMode= DuplicateFilenameMode.OverwriteExistingLog;
		}

		internal bool Setup(out string errorDetails, out string errorFilepath) {
			return Open(TPPath, out errorDetails, out errorFilepath);
		}

		internal void Cleanup() {
			Close();
		}

		internal bool TryAppendFromTPHelperLog_IfVerbose(RC rc, bool tpLogMustExists = true) {
			// Below Trace this returns true without reading anything, so the helper log is neither
			// appended nor deleted.
			return VerbosityLevel< Verbosity.Trace || TryAppendFromTPHelperLog(rc, tpLogMustExists);
		}

		internal bool TryAppendFromTPHelperLog(RC rc, bool tpLogMustExists = true, string titleText= null) {
			bool result= false;
			// If the log is not open, nothing is appended and result stays false, but the helper
			// file is still deleted below.
			if( IsOpened ) {
				string xmlBody, ex;
				// result reports only whether the helper log could be read; on failure ex holds
				// the reason, which becomes a warning only when tpLogMustExists is true.
				if( result= XmlLogger.ReadXmlLogBody(HelperLogPath, out xmlBody, out ex) ) {
					string title= titleText +" From: \""+ HelperLogPath.ShortenPathUsingMacros() +'"';
					// The record type is "exo" for RC.Ok and "exe" otherwise. Output goes into
					// this record until RestoreOutput, so the two calls must stay paired.
					XmlLogger.Rec origin= RedirectOutputTo(NewRec(title, rc== RC.Ok ? "exo" : "exe"));
					if( VerbosityLevel>= Verbosity.Trace ) {
						origin.AddRaw(xmlBody);
					} else {
						try {
							// The body is wrapped in an XML declaration and a Log root so it can
							// be parsed as a sublog; if parsing throws, it is added as raw text
							// instead.
							using( var ms= new MemoryStream(("<?xml version=\"1.0\" encoding=\"utf-8\"?><Log>\n"+ xmlBody+ "</Log>").ToUtf8ByteArray()) ) {
								origin.AddSublogXml(ms);
							}
						} catch {
							origin.AddRaw(xmlBody);
						}
					}
					RestoreOutput(origin);

					if( tlc.IsStandalone ) {
						// Also print on console only exec messages
						try {
							// Removes every span from '<' to '>', leaving only the text content; a
							// console failure is swallowed so it cannot break logging.
							string contentForConsole= xmlBody.ReplaceBetween('<', '>', "");
							if( rc== RC.Ok ) {
								con.Print(contentForConsole+"\n", 0xff005032, 0xff000000);
							} else {
								con.Print(contentForConsole+"\n", 0xff1F7FB3, 0xff000000);
							}
						} catch {}
					}

				} else if( tpLogMustExists ) {
					Warning(ex);
				}
			}

			// The file is deleted whether or not it was read, so a stale helper log is never
			// appended by a later call.
			ClearTPHelperLog();
			return result;
		}

		internal bool TryAppendFromTPHelperLog_IfVerbose_Expandable(RC rc, string titleText, bool tpLogMustExists) {
			return VerbosityLevel< Verbosity.Trace || TryAppendFromTPHelperLog_Expandable(rc, tpLogMustExists, titleText);
		}

		internal bool TryAppendFromTPHelperLog_Expandable(RC rc, bool tpLogMustExists, string titleText) {
			bool result= false;
			if( IsOpened ) {
				string xmlBody, ex;
				if( result= XmlLogger.ReadXmlLogBody(HelperLogPath, out xmlBody, out ex) ) {
					// Unlike the non-expandable variant, ".+" is added to the type tag, and the
					// source path goes on its own "t" line instead of in the title.
					var origin= RedirectOutputTo(NewRec(titleText, (rc== RC.Ok ? "exo" : "exe")+".+"));
					origin.Add("From: \""+ HelperLogPath.ShortenPathUsingMacros() +'"', "t");
					if( VerbosityLevel>= Verbosity.Trace ) {
						origin.AddRaw(xmlBody);
					} else {
						try {
							using( var ms= new MemoryStream(("<?xml version=\"1.0\" encoding=\"utf-8\"?><Log>\n"+ xmlBody+ "</Log>").ToUtf8ByteArray()) ) {
								origin.AddSublogXml(ms);
							}
						} catch {
							origin.AddRaw(xmlBody);
						}
					}
					RestoreOutput(origin);

					if( tlc.IsStandalone ) {
						// Also print on console only exec messages
						try {
							string contentForConsole= xmlBody.ReplaceBetween('<', '>', "");
							if( rc== RC.Ok ) {
								con.Print(contentForConsole+"\n", 0xff005032, 0xff000000);
							} else {
								con.Print(contentForConsole+"\n", 0xff1F7FB3, 0xff000000);
							}
						} catch {}
					}

				} else if( tpLogMustExists ) {
					Warning(ex);
				}
			}

			ClearTPHelperLog();
			return result;
		}


		internal void ClearTPHelperLog() {
			HelperLogPath.DeleteFile();
		}

		public override void Ok(string text) {
			base.Ok(text);
			con.Ok(LF(text));
		}

		public override void Warning(string text) {
			base.Warning(text);
			con.Warning(LF(text));
		}

		public override void Error(string text) {
			base.Error(text);
			con.Error(LF(text));
		}

		public override void Debug(string text) {
			base.Debug(text);
			con.Debug(LF(text));
		}

		public override void Info(string text) {
			base.Info(text);
			con.Info(LF(text));
		}

		/// <summary>
		/// Adds a newline only when one is missing: "a\n" stays as it is and "a" becomes "a\n".
		/// </summary>
		private string LF(string txt) {
			return txt.EndsWith('\n') ? txt : txt+"\n";
		}

		/// <summary>
		/// Closes the current log and reopens it at a fixed path with headers turned on; any open
		/// failure is ignored.
		/// </summary>
		internal void OpenShutdownLog() {
			Cleanup();
			string ex1, ex2;
			Open("c:/out/ShutdownLog.xml", out ex1, out ex2);
			WriteMLFormatHeaders= true;
			WriteRawHeader();

			Info("TL.Shutdown command recieved");
		}
	}


	public class DbgLog: AppLogger {
		ConsoleBase con;

		public DbgLog(): base("TaskProc integral test") {}

		public bool Setup(string logFilepath) {
			// The console comes from the TLCore singleton, so TLCore.Instance must already exist
			// when Setup runs.
			var tlc= TLCore.Instance;
			this.con= tlc.con;

			// Limit of 64*1024*1024 bytes (64 MiB); a name clash creates a new unique file, and
			// the log is kept after exit.
			SizeLimit= 64*1024*1024;
			Loc= FileLogger.Location.tempFolder;
			DupFilenameMode= FileLogger.DuplicateFilenameMode.MakeNewLogUnique;
			RemoveAtExit= false;
			VerbosityLevel= IXLogger.Verbosity.Trace;
			string ex1, ex2;
			if( !Open(logFilepath, out ex1, out ex2) ) {
				con.Error("Bad open for \""+ logFilepath +"\":\n"+ ex1);
				return false;
			}

			var sb= new StringBuilder();
			string dotNetVerList= Win32.GetDotNetVersionListAsString();
			if( dotNetVerList.IsNullOrEmpty() ) {
				sb.Append("\n<<Span Background=\"Red\" Foreground=\"White\">>Any .NET not installed<</Span>>\n");
			} else {
				sb.Append("\nInstalled .NET version(s):\n"+ dotNetVerList+ "\n");
			}

			sb.Append(string.Format("\nInstalled Application(s):{0}\n", (char)0xE009));

			// Walks every AppId value; apps with no info, or with a status other than CanUsed or
			// WrongVersion, are left out.
			foreach( var ai in (AppId[])Enum.GetValues(typeof(AppId)) ) {
				var appData= tlc.appInfo.GetAppInfo(ai);
				if( appData== null ) {
					continue;
				}

				if( appData.status== AppStatus.CanUsed ) {
					sb.Append(string.Format("{0} {1}\n", (char)0xE009, appData.fullname));
				} else if( appData.status== AppStatus.WrongVersion ) {
					sb.Append(string.Format("{0} {1}. This version is not supported! Please contact support for detail.\n", (char)0xE009, appData.fullname));
				}
			}

			List<string> installedPrintersList= PrinterWrapper.GetInstalledPrinters();
			if( installedPrintersList== null || installedPrintersList.Count== 0 ) {
				sb.Append("<<Span Background=\"Red\" Foreground=\"White\">>There are no printer(s) installed<</Span>>\n");
			} else {
				string defPrinter= PrinterWrapper.GetDefaultPrinter();
				sb.Append(string.Format("{0} printer(s) installed:{1}\n", installedPrintersList.Count, (char)0xE009));
				foreach( string curPrinter in installedPrintersList ) {
					// The default printer is found by exact string equality with each installed
					// name.
					if( defPrinter== curPrinter ) {
						sb.Append(string.Format("{0} <<Bold>>\"{1}\" [default]<</Bold>>\n", (char)0xE009, curPrinter));
					} else {
						sb.Append(string.Format("{0} \"{1}\"\n", (char)0xE009, curPrinter));
					}
				}
			}

			PrintHeader(sb.ToString());

			return true;
		}

		/// <summary>
		/// Each method ending in 2 writes to the log and also echoes the text to the console with a
		/// trailing newline.
		/// </summary>
		public void Error2(string text) {
			Error(text);
			con.Error(text +"\n");
		}

		public void Fatal2(string text) {
			Fatal(text);
			con.Error(text +"\n");
		}

		public void Info2(string text) {
			Info(text);
			// Info2 prints white text on black directly instead of going through a console Info
			// call.
			con.Print(text +"\n", 0xffffffff, 0xff000000);
		}

		public void Warning2(string text) {
			Warning(text);
			con.Warning(text +"\n");
		}

	}
}
