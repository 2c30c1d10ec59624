/*
 * Helpers for an XML logger: extension methods that set a record's text and attribute code, log OS
 * errors and exception details, and write a headline record with its details nested inside it. For
 * nesting, output is redirected into the new record, the detail is written, and the earlier target
 * is restored. DbgLogger opens a verbose log file at a given path with a short header.
 * RenewingLastLogRecord remembers where its last record was written so later calls can overwrite
 * it instead of appending. Colour tables map each LogStatus to a background and foreground pair,
 * and MacrosExpander replaces bracketed macros in a template through a callback.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Utils
{
	public static class IXLoggerExtension
	{
		public static XmlLogger.Rec Set(this XmlLogger.Rec rec, string text, string attr)
		{
			// The text is passed through ToSafeXmlElementString before it is stored, while attr is
			// stored as given.
			rec.text = text.ToSafeXmlElementString();
			rec.attr = attr;
			return rec;
		}

		public static XmlLogger.Rec Set(this XmlLogger.Rec rec, RC rc)
		{
			// A zero code gives "io", which OkWithDetails also uses for its headline. Any other
			// code gives "e", which ErrorWithDetails uses.
			rec.attr = rc == 0 ? "io" : "e";
			return rec;
		}

		public static XmlLogger.Rec SetJobRc(this XmlLogger.Rec rec, RC rc)
		{
			// There are three outcomes: Ok gives "iod", SomeFailed gives "epd", and every other
			// code gives "ed".
			rec.attr = rc == RC.Ok ? "iod" : (rc == RC.SomeFailed ? "epd" : "ed");
			return rec;
		}

		public static void LogWin32Error(this IXLogger log, string msg)
		{
			// The last OS error is read before any logging call runs. A zero value logs msg as
			// info, and anything else logs it as an error followed by the OS message.
			int lasterr = OsError.GetLastError();
			if (lasterr == 0) log.Info(msg);
			else log.Error(msg + "\nOsError: " + OsError.GetErrorMessage(lasterr) + "\n");
		}

		public static void LogSpecialExceptions(this IXLogger log, System.Exception e, string filepath)
		{
			string s = e.GetSpecialExceptionDetails(filepath);
			// Nothing is logged when GetSpecialExceptionDetails gives null or an empty string for
			// this exception.
			if (!s.IsNullOrEmpty()) log.Error(s);
		}

		public static void OkWithDetails(this XmlLogger log, string text, string details, string detailSign = "i")
		{
			// At Laconic or any lower verbosity, neither the headline nor the details are written.
			if (log.VerbosityLevel <= IXLogger.Verbosity.Laconic) return;
			if (details.IsNullOrEmpty()) { log.Ok(text); return; }
			// RedirectOutputTo returns the previous output target. Passing it back to
			// RestoreOutput afterwards keeps later records from landing inside this headline.
			var savedrec = log.RedirectOutputTo(log.NewRec(text, "io"));
			log.PrintRecord(details, detailSign);
			log.RestoreOutput(savedrec);
		}
		public static void ErrorWithDetails(this XmlLogger log, string error, string details)
		{
			// Unlike the Ok and Warning variants, this method has no verbosity check of its own.
			if (details.IsNullOrEmpty()) { log.Error(error); return; }
			var savedrec = log.RedirectOutputTo(log.NewRec(error, "e"));
			log.Error(details);
			log.RestoreOutput(savedrec);
		}

		public static void WarningWithDetails(this XmlLogger log, string warning, string details)
		{
			// At Laconic or lower, nothing is written, even without details.
			if (log.VerbosityLevel > IXLogger.Verbosity.Laconic)
			{
				if (details.IsNullOrEmpty()) { log.Warning(warning); return; }
				var savedrec = log.RedirectOutputTo(log.NewRec(warning, "w"));
				log.Warning(details);
				log.RestoreOutput(savedrec);
			}
		}

		public static void WarningWithInfoDetails(this XmlLogger log, string warning, string details)
		{
			if (log.VerbosityLevel > IXLogger.Verbosity.Laconic)
			{
				if (details.IsNullOrEmpty()) { log.Warning(warning); return; }
				var savedrec = log.RedirectOutputTo(log.NewRec(warning, "w"));
				// This is the same as WarningWithDetails except that the nested details are
				// written at Info level, not as a warning.
				log.Info(details);
				log.RestoreOutput(savedrec);
			}
		}

		public static void DebugWithDetails(this XmlLogger log, string debugMsg, string details)
		{
			// Like ErrorWithDetails, this has no verbosity check here and uses the "d" code for
			// its headline.
			if (details.IsNullOrEmpty()) { log.Debug(debugMsg); return; }
			var savedrec = log.RedirectOutputTo(log.NewRec(debugMsg, "d"));
			log.Debug(details);
			log.RestoreOutput(savedrec);
		}

		public static XmlLogger CreateAndOpenMemoryLog()
		{
			// The in-memory location is opened with an empty path.
			var log = new XmlLogger { Loc = FileLogger.Location.inMemory };
			log.Open("", out _, out _);
			return log;
		}

		/// <summary>
		/// create sublog from xml-file-string / raw-stream
		/// </summary>
		public static bool CopyMemoryLogToLog(this XmlLogger memlog, XmlLogger log, XmlLogger.Rec rec)
		{
			try
			{
				// When the memory log gives no raw bytes, nothing is copied, yet the method still
				// returns true. Only an exception yields false.
				byte[] rawLog = memlog.GetRawStreamBytes();
				if (rawLog != null)
				{
					using (var ms = new MemoryStream(rawLog))
					{
						// While output is redirected to rec, the bytes are added to it as a
						// sublog, and then output is restored using rec.
						log.RedirectOutputTo(rec);
						rec.AddSublogXml(ms);
						log.RestoreOutput(rec);
					}
				}
				return true;
			}
			catch { }
			return false;
		}
	}

	/// <summary>
	/// Debugging log
	/// </summary>
	public class DbgLogger : XmlLogger
	{
		public DbgLogger(string logFilepath, DuplicateFilenameMode dfm = DuplicateFilenameMode.OverwriteExistingLog)
		{
			// The log goes to a custom file location at logFilepath. RemoveAtExit is false, and
			// verbosity is Verbose.
			Loc = Location.customFileLocation;
			DupFilenameMode = dfm;
			RemoveAtExit = false;
			VerbosityLevel = Verbosity.Verbose;
			// If opening fails, the constructor throws an exception that carries the path and the
			// open error, so the object is never returned half-opened.
			if (!Open(logFilepath, out string err, out _))
				throw new Exception("Bad open for \"" + logFilepath + "\":\n" + err);
			PrintHeader();
		}
		public override void PrintHeader(string extra = null, string extraAppInfo = null)
		{
			// Only the app name and the start time are written here. The time uses the round-trip
			// "o" format with the invariant culture.
			if (IsOpened)
				RawPrint("<Header AppName=\"Debug\""
					+ " LoggingStartTime=\"" + startTime.ToString("o", CultureInfo.InvariantCulture) + "\">\n"
					+ "</Header>\n");
		}
		/// <summary>
		/// The footer is left empty, so Close writes nothing extra before base.Close runs.
		/// </summary>
		public override void PrintFooter()
		{ }
		public override void Close()
		{
			PrintFooter();
			base.Close();
		}
	}

	/// <summary>
	/// Record within xml-log, that can be renewed within some time.
	/// Might be useful for infinite some additional loop for repeating some to time to time <br/>
	/// Once created no need to update anything in code: just call <see cref="PrintRecord(XmlLogger, string, string, string)"/>.
	/// <para>Works only if others logging outputs are not made between calls.</para>
	/// </summary>
	public class RenewingLastLogRecord
	{
		/// <summary>
		/// start and times are set only when a fresh first record is printed.
		/// </summary>
		public DateTime start;
		public int times;
		/// <summary>
		/// pos, size and the log file's time and size are captured by Write. They are later handed
		/// to TryRenewLastRecord to find and check the record to overwrite.
		/// </summary>
		public long pos, size, logfileTime, logfileSize;
		/// <summary>
		/// A pos of zero means nothing has been printed yet. Clear resets just pos, so the next
		/// PrintRecord starts over with msgFirst.
		/// </summary>
		public bool IsEmpty() { return pos == 0; }
		public void Clear()
		{
			pos = 0;
		}

		/// <summary>
		/// <para>if current is empty prints record with <paramref name="msgFirst"/>, else try to renew it with <paramref name="msgNext"/>.</para>
		/// If fails - prints new record - with <paramref name="msgNext"/>.
		/// </summary>
		public void PrintRecord(XmlLogger log, string msgFirst, string msgNext, string attr)
		{
			if (IsEmpty())
			{
				start = DateTime.Now;
				times = 1;
				log.NewRec(msgFirst, attr).Write(out pos, out size, out logfileTime, out logfileSize);
			}
			else
			{
				// On success only logfileSize is updated, and pos keeps pointing at the same
				// record, so each later call overwrites it again.
				if (log.TryRenewLastRecord(pos, logfileTime, logfileSize, out long newlfsz, msgNext, attr))
				{
					logfileSize = newlfsz;
				}
				else
				{
					// If renewal fails, a new record is written and its position replaces the
					// stored one. That record then becomes the one that later calls renew.
					log.NewRec(msgNext, attr).Write(out pos, out size, out logfileTime, out logfileSize);
				}
			}
		}
	}

	/// <summary>
	/// This is an immutable pair of 32-bit colour values, which the LogStatusColor tables return.
	/// </summary>
	public readonly struct LogColorPair
	{
		public uint Background { get; }
		public uint Foreground { get; }

		public LogColorPair(uint background, uint foreground)
		{
			Background = background;
			Foreground = foreground;
		}
	}

	public static class LogStatusExtensions
	{
		public static LogColorPair GetColors(this LogStatus status, bool isDarkMode)
		{
			return LogStatusColor.GetColors(status, isDarkMode);
		}
		public static LogColorPair GetColorsOld(this LogStatus status, bool isDarkMode)
		{
			return LogStatusColor.GetColorsOld(status, isDarkMode);
		}
	}

	public static class LogStatusColor
	{
		/// <summary>
		/// These are fixed colour values per status, one light and one dark set. GetColors reads
		/// them, and GetColorsOld reads only LightInfo for its default case.
		/// </summary>
		public static readonly uint LightTraceBackground = 0xFFF1F5F9;
		public static readonly uint LightTraceForeground = 0xFF64748B;
		public static readonly uint LightDetailsBackground = 0xFFFFFFFF;
		public static readonly uint LightDetailsForeground = 0xFF475569;
		public static readonly uint LightDebugBackground = 0xFFE0F2FE;
		public static readonly uint LightDebugForeground = 0xFF0284C7;
		public static readonly uint LightInfoBackground = 0xFFFFFFFF;
		public static readonly uint LightInfoForeground = 0xFF000000;
		public static readonly uint LightSuccessBackground = 0xFFDCFCE7;
		public static readonly uint LightSuccessForeground = 0xFF16A34A;
		public static readonly uint LightWarningBackground = 0xFFFEF3C7;
		public static readonly uint LightWarningForeground = 0xFFD97706;
		public static readonly uint LightErrorBackground = 0xFFFEE2E2;
		public static readonly uint LightErrorForeground = 0xFFDC2626;
		public static readonly uint LightFatalBackground = 0xFFFAE8FF;
		public static readonly uint LightFatalForeground = 0xFFA21CAF;
		public static readonly uint DarkTraceBackground = 0xFF0F172A;
		public static readonly uint DarkTraceForeground = 0xFF94A3B8;
		public static readonly uint DarkDetailsBackground = 0xFF18181B;
		public static readonly uint DarkDetailsForeground = 0xFF94A3B8;
		public static readonly uint DarkDebugBackground = 0xFF082F49;
		public static readonly uint DarkDebugForeground = 0xFF38BDF8;
		public static readonly uint DarkInfoBackground = 0xFF020617;
		public static readonly uint DarkInfoForeground = 0xFFF1F5F9;
		public static readonly uint DarkSuccessBackground = 0xFF052E16;
		public static readonly uint DarkSuccessForeground = 0xFF4ADE80;
		public static readonly uint DarkWarningBackground = 0xFF451A03;
		public static readonly uint DarkWarningForeground = 0xFFFBBF24;
		public static readonly uint DarkErrorBackground = 0xFF450A0A;
		public static readonly uint DarkErrorForeground = 0xFFF87171;
		public static readonly uint DarkFatalBackground = 0xFF4A044E;
		public static readonly uint DarkFatalForeground = 0xFFE879F9;

		public static LogColorPair GetColorsOld(LogStatus status, bool isDarkMode)
		{
			// isDarkMode is not read, so both modes get the same pairs. Any status not listed
			// falls back to the light Info pair.
			switch (status)
			{
				case LogStatus.Trace: return new LogColorPair(0XFF64748B, 0XFFF1F1F1);
				case LogStatus.Details: return new LogColorPair(0XFF2020FF, 0XFFF1F1F1);
				case LogStatus.Debug: return new LogColorPair(0XFFFFDAB0, 0XFF202020);
				case LogStatus.Info: return new LogColorPair(0XFFFFFFFF, 0XFF202020);
				case LogStatus.Success: return new LogColorPair(0XFF2E8B57, 0XFFF1F1F1);
				case LogStatus.Warning: return new LogColorPair(0XFFFFFF00, 0XFF202020);
				case LogStatus.Error: return new LogColorPair(0XFFFF0000, 0XFFF1F1F1);
				case LogStatus.Fatal: return new LogColorPair(0XFF000000, 0XFFF1F1F1);
				default: return new LogColorPair(LightInfoBackground, LightInfoForeground);
			}
		}

		public static LogColorPair GetColors(LogStatus status, bool isDarkMode)
		{
			// Each mode has its own table, and a status not listed falls back to that mode's Info
			// pair.
			if (isDarkMode)
			{
				switch (status)
				{
					case LogStatus.Trace: return new LogColorPair(DarkTraceBackground, DarkTraceForeground);
					case LogStatus.Details: return new LogColorPair(DarkDetailsBackground, DarkDetailsForeground);
					case LogStatus.Debug: return new LogColorPair(DarkDebugBackground, DarkDebugForeground);
					case LogStatus.Info: return new LogColorPair(DarkInfoBackground, DarkInfoForeground);
					case LogStatus.Success: return new LogColorPair(DarkSuccessBackground, DarkSuccessForeground);
					case LogStatus.Warning: return new LogColorPair(DarkWarningBackground, DarkWarningForeground);
					case LogStatus.Error: return new LogColorPair(DarkErrorBackground, DarkErrorForeground);
					case LogStatus.Fatal: return new LogColorPair(DarkFatalBackground, DarkFatalForeground);
					default: return new LogColorPair(DarkInfoBackground, DarkInfoForeground);
				}
			}
			else
			{
				switch (status)
				{
					case LogStatus.Trace: return new LogColorPair(LightTraceBackground, LightTraceForeground);
					case LogStatus.Details: return new LogColorPair(LightDetailsBackground, LightDetailsForeground);
					case LogStatus.Debug: return new LogColorPair(LightDebugBackground, LightDebugForeground);
					case LogStatus.Info: return new LogColorPair(LightInfoBackground, LightInfoForeground);
					case LogStatus.Success: return new LogColorPair(LightSuccessBackground, LightSuccessForeground);
					case LogStatus.Warning: return new LogColorPair(LightWarningBackground, LightWarningForeground);
					case LogStatus.Error: return new LogColorPair(LightErrorBackground, LightErrorForeground);
					case LogStatus.Fatal: return new LogColorPair(LightFatalBackground, LightFatalForeground);
					default: return new LogColorPair(LightInfoBackground, LightInfoForeground);
				}
			}
		}
	}

	/// <summary>
	/// enhanced filepath with macros
	/// </summary>
	public class MacrosExpander
	{
		/// <summary>
		/// Both bracket characters can be changed, and they are passed to TryParse on each call.
		/// </summary>
		public char LeftBracket { get; set; } = '{';
		public char RightBracket { get; set; } = '}';

		/// <summary>
		/// (macroname, parameters)
		/// </summary>
		public Func<string, string[], string> OnMacro;

		/// <summary>
		/// Expand, i.e. replase macros with texts
		/// </summary>
		public virtual string Expand(string template, string defValue = null)
		{
			// With no template or no OnMacro callback there is nothing to expand, so defValue is
			// returned, or the template when defValue is null.
			if (template.IsNullOrEmpty() || OnMacro == null)
				return defValue ?? template;
			var sb = new StringBuilder();
			// Any exception in the loop, including one thrown by OnMacro, discards the partial
			// result and returns defValue ?? template.
			try
			{
				for (int i = 0; i < template.Length; i++)
				{
					var ch = template[i];
					if (ch != LeftBracket)
						sb.Append(ch);
					else
					{
						if (TryParse(template, i, out int end, out string name, out string[] parms, LeftBracket, RightBracket))
						{
							var res = OnMacro(name, parms);
							// A null result from OnMacro copies the macro text through unchanged,
							// from the bracket to end, or to the end of the text if end ran past
							// it.
							if (res == null)
								sb.Append(end >= template.Length ? template.Substring(i) : template.Substring(i, end - i + 1));
							else
								sb.Append(res);
						}
						else
							sb.Append(end >= template.Length ? template.Substring(i) : template.Substring(i, end - i + 1));
						// Setting i to end resumes the scan just after the macro. For example,
						// with "a{x}b" and OnMacro returning "X", end is 3 (the '}'), the scan
						// resumes at 'b', and the result is "aXb".
						i = end;
					}
				}
			}
			catch { return defValue ?? template; }
			return sb.ToString();
		}

		/// <summary>
		/// parse next [part of] filepath for macros.
		/// <para>format: {name} or {name("optional parameter","optional parameter",...)}, where parameters are string literals</para>
		/// </summary>
		/// <returns>true if valid macros found. name or parameters may have zero length</returns>
		public static bool TryParse(string text, int beg, out int end, out string name, out string[] parameters, char lb = '{', char rb = '}')
		{
			// The outputs start as an empty name and a single empty parameter, so a successful
			// parse with no usable parameters returns [""].
			end = beg; name = ""; parameters = new[] { "" };
			if (text.IsNullOrEmpty() || beg >= text.Length || text[beg] != lb) return false;
			bool noargs = false;
			for (end = beg + 1; end < text.Length; end++)
			{
				if (text[end] == rb)
				{
					if (name.IsEmpty()) return false;
					return true;
				}
				// A '(' followed by a quote switches to quoted parameters, where noargs is true. A
				// '(' followed by anything else leaves end after the '(' and reads the parameters
				// as one raw string up to ")" plus the right bracket.
				if (text[end] == '(') { end++; if (end >= text.Length || text[end] != '\"') break; end++; noargs = true; break; }
				name += text[end];
			}
			if (name.IsEmpty()) return false;
			string param = null;
			System.Collections.Generic.List<string> plist = null;
			// Null or whitespace-only parameters are dropped. This means "" in a quoted list adds
			// nothing.
			void AddParam() { if (!string.IsNullOrWhiteSpace(param)) { if (plist == null) plist = new System.Collections.Generic.List<string>(); plist.Add(param); param = null; } }
			for (; end < text.Length; end++)
			{
				// In quoted mode, a quote must be followed by ")" and the right bracket, or by ","
				// and a quote, otherwise parsing fails. For example, in {f("a","b")} the quote
				// after a sees ,", which gives "a", and the quote after b sees ")}", which gives
				// ["a","b"] with end at '}'.
				if (text[end] == '\"' & noargs)
				{
					if (end >= text.Length - 2) break;
					if (text[end + 1] == ')' && text[end + 2] == rb)
					{ end++; end++; AddParam(); if (!(plist?.IsNullOrEmpty() ?? true)) parameters = plist.ToArray(); return true; }
					if (text[end + 1] != ',' || text[end + 2] != '\"') break;
					end++; end++; AddParam();
				}
				else
				{
					// In raw mode there is no splitting at commas, so {f(a,b)} yields the single
					// parameter "a,b".
					if (text[end] == ')' && !noargs)
					{
						if (end >= text.Length - 1 || text[end + 1] != rb) break;
						end++; AddParam(); if (!(plist?.IsNullOrEmpty() ?? true)) parameters = plist.ToArray(); return true;
					}
					// A backslash before a quote adds a literal quote, and the quote is skipped,
					// so it neither ends a quoted parameter nor is checked as a delimiter.
					if (text[end] == '\\' && end < text.Length - 1 && text[end + 1] == '\"') { param += "\""; end++; }
					else param += text[end];
				}
			}
			// Reaching here means the text ended before a closing bracket was found. end is left
			// at text.Length, so Expand copies the rest of the template verbatim.
			return false;
		}
	}
}
