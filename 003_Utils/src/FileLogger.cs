/*
 * Writes a log to a file or an in-memory stream; XmlLogger makes it an XML document of R elements
 * whose A attribute marks the record kind. FileLogger.Open resolves the path from Loc, Subfolders
 * and FilenameTemplate, applies the duplicate-name policy and keeps the stream in _file. Writes
 * then run through ThreadSafeFileIOAction under _writeLock, where BeforeWriteText and
 * AfterWriteText can roll over to a new file by day or by size. XmlLogger adds the header and
 * closing tag, Rec trees written as one block, redirection of PrintRecord into a stack of open
 * Recs, and calls that blank, rewrite or extract a record once the creation time shows the same
 * log.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Threading;  // referenced for Interlocked class

namespace Utils
{
	/// <summary>
	/// Abstract base that owns the log stream, its lock and the rollover logic; subclasses supply
	/// the record format and the header and footer.
	/// </summary>
	public abstract class FileLogger : IXLogger
	{

		#region Statics, constants

		/// <summary>
		/// Written into the root element's version attribute by XmlLogger, giving "1.0".
		/// </summary>
		protected const int major = 1;
		protected const int minor = 0;

		/// <summary>
		/// Chooses where ResolveLogPath puts the log: the first five values map to fixed folders,
		/// the two custom values take the path given to Open as a folder or as the full file path,
		/// and inMemory writes to a MemoryStream.
		/// </summary>
		public enum Location  : int
																{ appFolder = 0
																, tempFolder = 1
																, commonDocuments = 2
																, commonAppData = 3
																, appData = 4
                                , customFolderLocation = 5
                                , customFileLocation = 6
                                , inMemory = 7
                                }

		#endregion

		#region Public properties

		public Location Loc			    { get; set; } = Location.tempFolder;
		/// <summary>
		/// Passed with DefaultFilenamePrefix and DefaultExt to FilesGarbageCollector on the log's
		/// folder after Close; zero or less skips that step, as does customFileLocation.
		/// </summary>
		public int		HistorySize		{ get; set; } = 8;
		public string	DefaultFilenamePrefix { get; set; } = "Log ";
		public string   DefaultExt		{ get; set; } = "xml";
		public string   DefaultExt_New	{ get; set; } = "fclog";
		/// <summary>
		/// Checked after each write, and only while ClearLogEvent is FileSizeLimitExceed; 16 * 1024
		/// * 1024 is 16,777,216 bytes.
		/// </summary>
		public long		SizeLimit		{ get; set; } = 16 * 1024*1024;  // Limit to 16MB
		public bool		WriteMLFormatHeaders	{ get; set; } = true;

		public enum ClearLogfileEvent { FileSizeLimitExceed = 0, Everyday = 1, None = -1 }
		/// <summary>
		/// Not initialised, so it starts as FileSizeLimitExceed, the enum's zero value;
		/// CreateNextLog sets it to None while a rollover runs.
		/// </summary>
		public ClearLogfileEvent	ClearLogEvent	{ get; set; }
		public bool					ShowMsgBoxOnError { get; set; }
		/// <summary>
		/// When set, Close deletes the file, and a rollover only closes the log instead of opening
		/// a next one.
		/// </summary>
		public bool					RemoveAtExit	{ get; set; }

		/// <summary>
		/// Resolved path of the open log, "*mem" for inMemory, and empty after Close.
		/// </summary>
		public string Path				{ get; protected set; }
		public string Subfolders		{ get; set; }
		public string FilenameTemplate	{ get; set; }
		public string RenameAfterClosingTemplate { get; set; }
		/// <summary>
		/// Whether a log is open is judged only by whether a stream is held.
		/// </summary>
		public override bool IsOpened          => _file != null;

		public bool EnableIndentation { get; set; }

		public enum DuplicateFilenameMode
		{
			OverwriteExistingLog = 0,
			AppendToExistingLog = 1,
			MakeNewLogUnique = 2,
			RenameExistingLog = 3
		}

		/// <summary>
		/// Consulted by Open only for file locations and only when the resolved path already
		/// exists.
		/// </summary>
		public DuplicateFilenameMode DupFilenameMode { get; set; } = DuplicateFilenameMode.MakeNewLogUnique;
		/// <summary>
		/// Serializes every access to _file made through ThreadSafeFileIOAction; Monitor is
		/// reentrant, so a rollover started inside a write can write again on the same thread.
		/// </summary>
		readonly object _writeLock = new object();

		#endregion

		#region Protected fields
		protected System.IO.Stream	_file;
		/// <summary>
		/// Set at Open and at each daily rollover; BeforeWriteText measures the day from it.
		/// </summary>
		protected System.DateTime		startTime;
		#endregion


		#region Public methods

		/// <summary>
		/// Returns false with errorDetails and errorFilepath filled instead of throwing. Any open
		/// log is closed first, and the original argument is kept in _path_param so CreateNextLog
		/// can reopen with it; for the fixed-folder locations ResolveLogPath replaces the argument
		/// entirely.
		/// </summary>
		public virtual bool Open(string path, out string errorDetails, out string errorFilepath)
		{
      errorDetails = "";
      errorFilepath = "";
      _path_param = path;

      Close();

			try
			{
				string errorDetails1;
        // ResolveLogPath turns path into the full file path and creates the folders it needs.
        if (!ResolveLogPath(out errorDetails1, ref path)){
          if (!errorDetails1.IsNullOrEmpty())
						errorDetails += errorDetails1;
					errorFilepath = path;
					return false;
				}

				if (Loc == Location.inMemory)
				{
					_file = new MemoryStream();
				}
				else
				{
					// OpenOrCreate also covers a path that does not exist yet; only
					// AppendToExistingLog switches to Open for the file already found.
					var fmode = FileMode.OpenOrCreate;
					if (path.FileExists())
						switch (DupFilenameMode)
						{
							// Overwrite deletes the old file so the log starts empty;
							// MakeNewLogUnique writes under a new name and leaves the old file;
							// RenameExistingLog moves the old file to a unique name and reuses the
							// original path.
							case DuplicateFilenameMode.OverwriteExistingLog:
								path.DeleteFile();
								break;
							case DuplicateFilenameMode.MakeNewLogUnique:
								path = path.MakeFilenameUnique();
								break;
							case DuplicateFilenameMode.RenameExistingLog:
								string newName = path.MakeFilenameUnique();
								path.RenameFile(newName, ExistingFileMode.Overwrite);
								break;
							case DuplicateFilenameMode.AppendToExistingLog:
								fmode = FileMode.Open;
								break;
						}

					// FileShare.Read lets others read the log while it is written; ReadWrite
					// access is needed because XmlLogger reads the tail back and the extraction
					// calls read earlier ranges.
					_file = new FileStream(path, fmode, FileAccess.ReadWrite, FileShare.Read);
				}

				Path = path;
				startTime = System.DateTime.Now;
				return true;
			}
			catch (System.UnauthorizedAccessException e)
			{
				// For access denials the details add whether the path exists as a file or as a
				// folder, whether its parent folder exists, its attributes and the duplicate mode,
				// then any processes reported as locking it.
				errorDetails = e.ToString();
				errorFilepath = path;

				bool fileExist = path.FileExists();
				bool folderExist = path.FolderExists();
				bool parentFolderExist = LongPath.GetDirectoryName(path).FolderExists();
				var attr = path.GetFileAttributes();

				errorDetails += String.Format("\n1. FileExists: {0}, FileAsFolderExists: {1}, FolderExists: {2}, FileAttr: {3}, DupFilenameMode: {4}\n"
																			, fileExist, folderExist, parentFolderExist, attr, DupFilenameMode
																			);
				string lockingProcessList = ProcessExtensions.WhoIsLockingAsString(path);
				if (!lockingProcessList.IsNullOrEmpty())
					errorDetails += "\n2. " + lockingProcessList;

				return false;
			}
			catch (System.IO.IOException e) when (((e.HResult & 0xFFFF) == 32))
			{
				// Only this IO error code gets the list of locking processes; other IO errors fall
				// to the general handler below.
				errorDetails = e.ToString();
				string lockingProcessList = ProcessExtensions.WhoIsLockingAsString(path);
				if (!lockingProcessList.IsNullOrEmpty())
					errorDetails += "\n" + lockingProcessList;
				errorFilepath = path;
				return false;
			}
			catch (System.Exception e)
			{
				errorDetails = e.ToString();
				errorFilepath = path;
				return false;
			}
		}

		public override void Close()
		{
      // Does nothing when no stream is held, so a second call has no effect.
      if (IsOpened)
			{
				var oldpath = Path;

				try
				{
					// Errors while closing are ignored so the reference is still cleared and the
					// cleanup below still runs.
					_file.Close();
				}
				catch { }
				_file = null;

				Path = "";
				if (Loc != Location.inMemory)
				{
					if (RemoveAtExit)
						oldpath.DeleteFile();
					// Old logs are pruned only for generated names; a fixed customFileLocation
					// path is left alone.
					if (HistorySize > 0 && Loc != Location.customFileLocation)
						LongPath.GetDirectoryName(oldpath).FilesGarbageCollector
														(DefaultFilenamePrefix, DefaultExt, HistorySize);
				}
			}
		}

		/// <summary>
		/// Runs routine under _writeLock only while a log is open, so callers' result variables
		/// keep their defaults when it is closed. Exceptions from routine are swallowed and shown
		/// only in a message box when ShowMsgBoxOnError is set; the lockTaken flag makes finally
		/// release the lock only if it was acquired.
		/// </summary>
		protected void ThreadSafeFileIOAction(Action routine)
		{
			if (!IsOpened)
				return;
			var lockTaken = false;
			try
			{
				Monitor.Enter(_writeLock, ref lockTaken);
				routine();
			}
			catch (Exception e)
			{
				if (ShowMsgBoxOnError)
				{
					Win32.MsgBox($"Error writing log to stream. Please, contact support.\n\n{e}",
											 "Error",
											 0x00000010); // MB_ICONERROR       = 0x00000010
				}
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(_writeLock);
			}
		}

		/// <summary>
		/// Each write is flushed at once and then followed by the size check, so SizeLimit is
		/// compared with a length that includes this write.
		/// </summary>
		protected override void RawPrint(byte[] rawtext)
		{
			ThreadSafeFileIOAction(() =>
			{
				BeforeWriteText();

				_file.Write(rawtext, 0, rawtext.Length);

				_file.Flush();

				AfterWriteText();

			});
		}

		/// <summary>
		/// Like RawPrint, but the caller does the writing inside the lock, still wrapped by both
		/// rollover checks.
		/// </summary>
		protected override void RawPrintAction(Action routine)
		{
			ThreadSafeFileIOAction(() =>
			{
				BeforeWriteText();

				routine();

				AfterWriteText();

			});
		}

	  /// <summary>
	  /// 24 * 60 * 60 is 86,400 seconds.
	  /// </summary>
	  const double SecondsPerDay = 24 * 60 * 60;
    protected virtual void BeforeWriteText()
		{
      // The log rolls over once 86,400 seconds have passed since startTime, checked only when a
      // write arrives; startTime is reset before CreateNextLog so the next write does not roll
      // again.
      if (ClearLogEvent == ClearLogfileEvent.Everyday)
      {
        if ((System.DateTime.Now - startTime).TotalSeconds >= SecondsPerDay)
        {
					startTime = System.DateTime.Now;
					CreateNextLog("Logfile has been closed at 23:59:59. Please find new \"everyday\" log in the same folder.");
				}
      }
		}

		protected virtual void AfterWriteText()
		{
			// Example: with the default SizeLimit, a write that brings the length to 16,777,300
			// bytes starts a rollover after that write completes.
			if (ClearLogEvent == ClearLogfileEvent.FileSizeLimitExceed)
				if (_file.Length >= SizeLimit)
					CreateNextLog($"Logfile size limit was exceeded! ({_file.Length} > {SizeLimit}). Please find new log in the same folder.");
		}

		/// <summary>
		/// Hook run before the rollover warning and footer are written to the old log.
		/// </summary>
		protected virtual void BeforeCloseLogByClearLogEvent()
		{
		}

		/// <summary>
		/// Hook run after the next log is opened and its header printed; receives the old log's
		/// final path, after any rename.
		/// </summary>
		protected virtual void AfterOpenNextLog(string prevLogFilepath)
		{
		}

		/// <summary>
		/// Closes the current log and opens the next, called from inside a write that already holds
		/// _writeLock. ClearLogEvent is None for the duration so the warning, footer and header
		/// writes below cannot start another rollover, and finally restores it even if a step
		/// throws.
		/// </summary>
		void CreateNextLog(string reason)
		{
			ClearLogfileEvent	oldClearLogEvent_ = ClearLogEvent;
			ClearLogEvent = ClearLogfileEvent.None;

			try
			{
				if (RemoveAtExit)
				{
					Close();
					return;
				}

				BeforeCloseLogByClearLogEvent();

				Warning(reason);

				PrintFooter();

				var  logPth_fm = Path;

				var  logPth_to = Path;

				Close();

				// The old file is renamed from RenameAfterClosingTemplate expanded against its
				// path, keeping its folder and extension; logPth_to then carries the new name to
				// AfterOpenNextLog.
				if (!RenameAfterClosingTemplate.IsNullOrEmpty())
				{
					var wrp  = new MacrosWrapper { srcFilepath = logPth_fm };
					string newNameTemplate = wrp.Expand(RenameAfterClosingTemplate);
					logPth_to = LongPath.Combine(LongPath.GetDirectoryName(logPth_fm), newNameTemplate + LongPath.GetExtension(logPth_fm));
					logPth_fm.RenameFile(logPth_to, ExistingFileMode.CreateNewFile);
				}

        string errorDetails1, errorFilepath1;
				// Reopening with the original argument lets default naming produce a freshly
				// timestamped file name.
				Open(_path_param, out errorDetails1, out errorFilepath1);
        // Stamps the new file with the current creation time; Rec.Write, GetPos,
        // TryOverwriteWithSpaces, TryGetPart and TryRenewLastRecord match positions to a log by
        // that time.
        ForceSetFileCreationTime();

				PrintHeader();

				AfterOpenNextLog(logPth_to);
			}
			finally
			{
				ClearLogEvent = oldClearLogEvent_;
			}
		}

		/// <summary>
		/// Only a FileStream is stamped, with zeros passed for the access and write times. Any
		/// other stream still returns true; false comes only from an exception.
		/// </summary>
		protected bool ForceSetFileCreationTime()
    {
      try 
      {
        var fstm = _file as System.IO.FileStream;
				if (fstm != null)
				{
					var t_cre = System.DateTime.Now.ToFileTimeUtc();  long  t_acc = 0, t_wri = 0;
					NativeMethods.SetFileTime(fstm.SafeFileHandle, ref t_cre, ref t_acc, ref t_wri);
				}
        return true;
      } catch { }
      return false;
    }

		/// <summary>
		/// Copies the whole stream from offset zero into filepath, overwriting it, then restores
		/// the position so later records continue where they were. Returns false when the log is
		/// closed or any step fails.
		/// </summary>
		public bool CopyTo(string filepath)
		{
      bool res = false;

      ThreadSafeFileIOAction( () =>
      {
        res = _CopyTo();
      });

      return res;

      bool _CopyTo()
				{
					long _file_Position = -1;
					try
					{
						_file_Position = this._file.Position;
						using ( var fs = new System.IO.FileStream(filepath, System.IO.FileMode.Create, System.IO.FileAccess.Write) )
						{
							this._file.Position = 0;
							this._file.CopyTo(fs);
						}
						return true;
					}
					catch {}
					finally { if (_file_Position != -1)  this._file.Position = _file_Position; }
					return false;
				}

			}

    /// <summary>
    /// Reports the current write position and the log's creation time as a FILETIME; logfile_ftime
    /// keeps its passed value if the creation time cannot be read.
    /// </summary>
    public override bool GetPos(ref long pos, ref long logfile_ftime)
    {
      if ( IsOpened)
      {
        try
        {
          pos = _file.Position;
          DateTime dt;
					if (Path.TryGetCreationTime(out dt))
            logfile_ftime = dt.ToFileTime();
          return true;
        } catch { }
      }
      return false;
    }

    /// <summary>
    /// Returns a copy of the written bytes only for the inMemory location, and null for files or a
    /// closed log. GetBuffer can be longer than the data, so only Length bytes are copied.
    /// </summary>
    public byte[] GetRawStreamBytes()
    {
			var ss = _file;
			if ( ss is MemoryStream ms )
			{
				try
				{
					byte[] ba = null;
					ThreadSafeFileIOAction(() =>
					{
						ba = new byte[ms.Length];
						Array.Copy(ms.GetBuffer(), ba, ms.Length);
					});
					return ba;
				}
				catch { }
				return null;
			}

      return null;
    }

    #endregion Public methods

    #region FileLogger 

    /// <summary>
    /// Builds the full log file path in path. The fixed-folder locations ignore the incoming value;
    /// customFolderLocation treats it as the folder, and customFileLocation as the complete file
    /// path, creating only its parent folder. Returns false with the creation error in
    /// errorDetails1.
    /// </summary>
    private bool ResolveLogPath(out string errorDetails1, ref string path)
    {
      errorDetails1 = null;
      Exception createError;
      switch (Loc)
      {
        case Location.appFolder:
          path = System.AppContext.BaseDirectory;
          break;
        case Location.tempFolder:
          path = LongPath.GetTempPath();
          break;
        case Location.commonDocuments:
          path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments);
          break;
        case Location.commonAppData:
          path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
          break;
        case Location.appData:
          path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
          break;
        case Location.customFolderLocation:
          if (!path.CreateFolder(out createError))
          {
            errorDetails1 += createError.ToString() + "\n";
            return false;
          }
          break;
        case Location.customFileLocation:
          if (!LongPath.GetDirectoryName(path).CreateFolder(out createError))
          {
            errorDetails1 += createError.ToString() + "\n";
            return false;
          }
          break;
        case Location.inMemory:
          path = "*mem";
          return true;

        default:
          throw new NotImplementedException();
      }

      // For every location but customFileLocation, Subfolders is appended, the folder created and
      // a file name added: FilenameTemplate as given, or the prefix, timestamp and extension, e.g.
      // "Log " followed by the time in fileDateFrm and ".xml".
      if (Loc != Location.customFileLocation) {

      if ( !Subfolders.IsNullOrEmpty() )
        path = LongPath.Combine(path, Subfolders);

      if ( !path.CreateFolder(out createError) )
      {
        errorDetails1 += createError.ToString() + "\n";
        return false;
      }

      string filename = null;
      if ( FilenameTemplate.IsNullOrEmpty() )
        filename = DefaultFilenamePrefix + System.DateTime.Now.ToString(fileDateFrm, System.Globalization.CultureInfo.InvariantCulture) + "." + DefaultExt;
      else
        filename = FilenameTemplate;
      path = LongPath.Combine(path, filename);
      }
			return true;
    }


		#endregion
		#region Logging implementations 

    /// <summary>
    /// Hyphens replace colons in the time because it goes into file names, where Windows does not
    /// allow colons.
    /// </summary>
    public const string fileDateFrm = "yyyy-MM-dd HH-mm-ss";
    public const string dateFrm = "yyyy-MM-dd HH:mm:ss";
    public const string dateFrmMs = "yyyy-MM-dd HH:mm:ss.fff";
    /// <summary>
    /// Path argument of the last Open call, reused by CreateNextLog.
    /// </summary>
    private string _path_param;
    #endregion Logging implementations 

  }
  public class XmlLogger : FileLogger
  {
		/// <summary>
		/// Values for the A attribute of each R element; when sublogs are merged, attributes
		/// starting with "r" count as trace records.
		/// </summary>
		public const string Sign_Trace       = "r";
		public const string Sign_Details     = "t";
		public const string Sign_Info        = "i";
		public const string Sign_Ok          = "io";
		public const string Sign_Warning     = "w";
		public const string Sign_Error       = "e";
		public const string Sign_Fatal       = "f";
		public const string Sign_Debug       = "d";
		public const string Sign_ExtrnOk     = "exo";
		public const string Sign_ExtrnErr    = "exe";
		public const string Sign_JobOk       = "iod";
		public const string Sign_JobSomeFailed = "epd";
		public const string Sign_JobErr      = "ed";
		public const string _obsolete_Sign_Raw = "raw";
    /// <summary>
    /// Suffixes appended to a sign, e.g. Sign_Info + ".p" gives "i.p"; Sign_Details + ".+" gives
    /// the "t.+" used for embedded raw XML.
    /// </summary>
    public const string Subattr_Details_PlainText = ".p";
    public const string Subattr_Details_Expandable = ".+";
    public const string Subattr_Details_T2C = ".dtl";
    /// <summary>
    /// Private-use code points; AddEmptyLine writes chr_NL as its text.
    /// </summary>
    public const char chr_Tab            = '\uE009';
		public const char chr_NL             = '\uE00A';

    /// <summary>
    /// Node of a record tree: text is already escaped XML, attr the A value, now the timestamp, and
    /// recs the children written nested inside it. prevRec links XmlLogger's redirect stack, and
    /// indent is set by the parent during _Write.
    /// </summary>
    public class Rec
    {
      public string text;
      public string attr;
      internal XmlLogger p;
      internal List<Rec> recs = new List<Rec>();
      /// <summary>
      /// Captured when the Rec is constructed, or replaced by a sublog element's timestamp in _Add.
      /// </summary>
      private System.DateTime now = System.DateTime.Now;
      internal Rec prevRec;
      private int indent;

      #region Rec Add, AddRaw, AddSub...

      public Rec Add(string text, string attr)
      {
        // Text is escaped here, so callers pass plain text.
        var rec = new Rec { p = this.p, text = text.ToSafeXmlElementString(), attr = attr };
        recs.Add(rec);
        return rec;
      }

      public Rec AddRaw(string text)
      {
        // Text goes in unescaped, and the child takes this record's attr.
        var rec = new Rec { p = this.p, text = text, attr = attr };
        recs.Add(rec);
        return rec;
      }

      public void AddRawXml(string rawXmlPath, string message = null)
      {
        try
        {
          if (!rawXmlPath.FileExists())
          {
            Add("RawXml sublog file not found: \"" + rawXmlPath.ShortenPathUsingMacros() + "\"", "w");
            return;
          }
          // File contents are inserted without escaping under "t.+"; a given message replaces the
          // default "RawXML (path): " prefix.
          var rec = new Rec { p = this.p, text = message.IsNullOrEmpty() ? "RawXML (" + rawXmlPath.ShortenPathUsingMacros().ToSafeXmlElementString() + "): " + LongFile.ReadAllText(rawXmlPath) : message + LongFile.ReadAllText(rawXmlPath), attr = "t.+" };
          recs.Add(rec);
        }
        catch (Exception e)
        {
          Add("Read raw logfile failed: " + e.ToString(), "e");
        }
      }

      /// <summary>
      /// FileShare.ReadWrite lets the sublog be opened while another handle still writes it; a
      /// missing file or a read error becomes a record in this Rec instead of an exception.
      /// </summary>
      public Rec AddSublogXml(string sublogXmlPath, IXLogger.Verbosity? verbosity = null)
      {
        FileStream fs = null;
        try
        {
          if (!sublogXmlPath.FileExists())
          {
            Add("Sublog file not found: \"" + sublogXmlPath.ShortenPathUsingMacros() + "\"", "w");
            return this;
          }
          fs = new FileStream(sublogXmlPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
          return AddSublogXml(fs, verbosity);
        }
        catch (Exception e)
        {
          Add("Read sublog file failed: " + e.ToString(), "e");
        }
        finally
        {
          fs?.Close();
        }
        return this;
      }

      /// <summary>
      /// Each top-level R element of the stream is copied under this Rec through _Add; other root
      /// elements are ignored. Returns this so calls can be chained.
      /// </summary>
      public Rec AddSublogXml(System.IO.Stream ins, IXLogger.Verbosity? verbosity = null)
      {
        try
        {
          if (ins == null)
            return this;
          var rxr = new RewindableXmlReader(ins);
          rxr.OnRootNode = node =>
                            {
                              if (node.Name == "R")
                                this._Add(node, verbosity);
                            };
          rxr.Parse();
        }
        catch (Exception e)
        {
          Add("Read sublog file failed: " + e.ToString(), "e");
        }
        return this;
      }

      /// <summary>
      /// Copies one R element and its descendants. Below Trace verbosity, an element whose
      /// attribute starts with "r" returns null before its children are read, so none of that
      /// subtree is copied. Text is unescaped and escaped again, and blank text becomes "*".
      /// </summary>
      private Rec _Add(RewindableXmlReader rxr, IXLogger.Verbosity? verbosity, Rec le = null)
      {
        string attr = rxr.GetAttribute("A");
        if ((verbosity ?? this.p.VerbosityLevel) < IXLogger.Verbosity.Trace)
          if (attr.StartsWith("r"))
            return null;

        var newNode = new Rec
        {
          p = this.p,
          text = rxr.Value.Trim('\n', '\r', ' ').FromSafeXmlElementString().ToSafeXmlElementString(),
          attr = attr,
          now = rxr.GetDateTimeAttribute()
        };

        if (string.IsNullOrWhiteSpace(newNode.text))
          newNode.text = "*";

        if (le == null)
          recs.Add(newNode);
        else
        {
          var _le = le;
          if (_le.recs == null)
            _le.recs = new List<Rec>();
          le.recs.Add(newNode);
        }
        // Children are parsed with OnRootNode pointing at newNode as parent, then the previous
        // handler is restored, so each nesting level attaches to the right Rec.
        if (rxr.HasChildren)
        {
          var cur_OnRootNode = rxr.OnRootNode;
          rxr.OnRootNode = (rxr2) => _Add(rxr2, verbosity, newNode);
          rxr.ParseChildren();
          rxr.OnRootNode = cur_OnRootNode;
        }
        return newNode;
      }
      #endregion Rec Add, AddRaw, AddSub...

      /// <summary>
      /// Writes the tree as one block under the logger's lock and returns its start position and
      /// byte size, the log's creation FILETIME and the length after the write. These are the
      /// values TryOverwriteWithSpaces and TryRenewLastRecord check later; they describe the log
      /// before any rollover this write triggers.
      /// </summary>
      public void Write(out long pos, out long size, out long logfileTime, out long logfileSize)
      {
        pos = 0;  size = 0;  logfileTime = 0;  logfileSize = 0;
        var sb = new StringBuilder();
        _Write(sb);
        var rawtext = StringExtensions.ToUtf8ByteArray(sb.ToString());
        if (rawtext == null)
          return;

        size = rawtext.Length;
        DateTime ft = DateTime.MinValue;
        bool ftOk = false;
        long pos2 = 0;
        long logfileSize2 = 0;
        p.RawPrintAction(() =>
        {
          ftOk = p.Path.TryGetCreationTime(out ft);
          pos2 = p._file.Position;
          p._file.Write(rawtext, 0, rawtext.Length);
          p._file.Flush();
          logfileSize2 = p._file.Length;
        });
        pos = pos2;
        logfileTime = ftOk ? ft.ToFileTime() : 0;
        logfileSize = logfileSize2;
      }

      public byte[] GetRawText()
      {
        StringBuilder sb = new StringBuilder();
        _Write(sb);
        return StringExtensions.ToUtf8ByteArray(sb.ToString());
      }

      /// <summary>
      /// Overwrites size bytes at pos with spaces, only while the open log still has the creation
      /// time recorded by Write, then restores the position. Spaces keep the file length and all
      /// later offsets unchanged.
      /// </summary>
      public static void TryOverwriteWithSpaces(XmlLogger p, long pos, long size, long logfileTime)
      {
        DateTime ft;
        if (!p.Path.TryGetCreationTime(out ft) || logfileTime != ft.ToFileTime())
          return;

        byte[] ba = Enumerable.Repeat((byte)' ', (int)size).ToArray();

        p.ThreadSafeFileIOAction(() =>
        {
          var curPos = p._file.Position;
          p._file.Position = pos;
          p._file.Write(ba, 0, ba.Length);
          p._file.Flush();
          p._file.Position = curPos;
        });
      }

      public void Write()
      {
        StringBuilder sb = new StringBuilder();
        _Write(sb);
        p.RawPrint(StringExtensions.ToUtf8ByteArray(sb.ToString()));
      }

      /// <summary>
      /// For a Rec with attr "i" and one child the output is an opening R tag with T (the
      /// timestamp's ToBinary value in URL-safe Base64) and A="i", a newline, the text, the child's
      /// whole element, then "&lt;/R&gt;" and a newline. Indentation is one space per level, only
      /// when EnableIndentation is set.
      /// </summary>
      private void _Write(StringBuilder sb)
      {
        string ind;
        if ( p.EnableIndentation )
        {
          ind = new string(' ', indent);
          sb.Append(ind + "<R T=\"" + Base64.ToBase64StringUrlSafe(now.ToBinary()) + "\" A=\"" + attr + "\">\n");
        }
        else
        {
          ind = "";
          sb.Append("<R T=\"" + Base64.ToBase64StringUrlSafe(now.ToBinary()) + "\" A=\"" + attr + "\">\n");
        }
        sb.Append(ind + text);

        foreach (var r in recs)
        {
          // Depth is assigned just before writing, so a Rec moved into another tree takes its
          // current parent's indent.
          r.indent = indent + 1;
          r._Write(sb);
        }

        sb.Append(ind + "</R>\n");
      }
    }

    #region Rec quick constructors 

    /// <summary>
    /// Creates a detached Rec bound to this logger; nothing is written until Write or
    /// RestoreOutput.
    /// </summary>
    public Rec NewRec(string text, string attr)
    {
      return new Rec { p = this, text = text.ToSafeXmlElementString(), attr = attr };
    }

    public Rec NewRec_Info(string text)
    {
      return NewRec(text, Sign_Info);
    }

    public Rec NewRec_Ok(string text)
    {
      return NewRec(text, Sign_Ok);
    }

    public Rec NewRec_Details(string text)
    {
      return NewRec(text, Sign_Details);
    }

    public Rec NewRec_Trace(string text)
    {
      return NewRec(text, Sign_Trace);
    }

    public Rec NewRec_Warning(string text)
    {
      return NewRec(text, Sign_Warning);
    }

    public Rec NewRec_Error(string text)
    {
      return NewRec(text, Sign_Error);
    }

    public Rec NewRec_Fatal(string text)
    {
      return NewRec(text, Sign_Fatal);
    }

    public Rec NewRec_Debug(string text)
    {
      return NewRec(text, Sign_Debug);
    }

    #endregion Rec quick constructors 

    #region Redirecting to custom subrecord 

    /// <summary>
    /// Guards currRec, the top of the redirect stack whose lower entries are chained through
    /// prevRec.
    /// </summary>
    readonly object currRecLock = new object();
    Rec currRec = null;

    /// <summary>
    /// Pushes rec onto the redirect stack; while it is on top, PrintRecord adds records under it
    /// instead of writing them. Passing null leaves no top, so output goes straight to the log
    /// again.
    /// </summary>
    public Rec RedirectOutputTo(Rec rec)
    {
      lock ( currRecLock )
      {
        if ( rec != null )
					rec.prevRec = currRec;
				currRec = rec;
      }
      return rec;
    }

    /// <summary>
    /// With null, unwinds the whole stack, nesting each Rec under the one below it, optionally sets
    /// the bottom Rec's attr and writes that tree. Example: after RedirectOutputTo(A) and
    /// RedirectOutputTo(B), RestoreOutput(B) moves B into A.recs and makes A the top;
    /// RestoreOutput(A) then writes A with B nested. A rec that is not on top is ignored.
    /// </summary>
    public void RestoreOutput(Rec rec, string rootRecAttr = null)
    {
      lock ( currRecLock )
      {
        if ( rec == null )
        {
          if (currRec != null)
          {
						while (currRec.prevRec != null)
						{
							currRec.prevRec.recs.Add(currRec);
							var tmp = currRec.prevRec;
							currRec.prevRec = null;
							currRec = tmp;
						}
            if (rootRecAttr != null)
              currRec.attr = rootRecAttr;
            // Writes while still holding currRecLock, taking _writeLock inside it; PrintRecord
            // releases currRecLock before its own write, so it never takes the two locks in the
            // opposite order.
            currRec.Write();
          }
          currRec = null;
          return;
        }

        if ( object.ReferenceEquals(rec, currRec) )
        {
          currRec = rec.prevRec;
          if ( currRec == null ) // if first record without loop, for perfomance optimisation
          {
            rec.Write();
            return;
          }
					currRec.recs.Add(rec);
					return;
        }
      }
    }

    #endregion Redirecting subrecord 

    /// <summary>
    /// Returns this only at Trace verbosity and null otherwise, so a call written as
    /// Traced?.Method(...) is skipped, arguments included, when tracing is off.
    /// </summary>
    public XmlLogger Traced
    {
      get { return VerbosityLevel >= IXLogger.Verbosity.Trace ? this : null; }
    }

    #region XmlLogger implementation of IXLogger interface 

    public void AddEmptyLine()
    {
      PrintRecord(chr_NL + "", Sign_Info + Subattr_Details_PlainText);
    }

    /// <summary>
    /// Info, Ok and Warning need Regular verbosity, Details needs Verbose and Trace needs Trace;
    /// Error, Fatal and Debug always reach PrintRecord.
    /// </summary>
    public override void Info(string text)
    {
      if (VerbosityLevel >= IXLogger.Verbosity.Regular)
        PrintRecord(text, Sign_Info);
    }

    public void Info(string text, string subattr)
    {
      if (VerbosityLevel >= IXLogger.Verbosity.Regular)
        PrintRecord(text, Sign_Info + subattr);
    }

    public override void Ok(string text)
    {
      if (VerbosityLevel >= IXLogger.Verbosity.Regular)
        PrintRecord(text, Sign_Ok);
    }

    public override void Details(string text)
    {
      if (VerbosityLevel >= IXLogger.Verbosity.Verbose)
        PrintRecord(text, Sign_Details);
    }

    public override void Trace(string text)
    {
      if (VerbosityLevel >= IXLogger.Verbosity.Trace)
        PrintRecord(text, Sign_Trace);
    }

    public override void Warning(string text)
    {
      if (VerbosityLevel >= IXLogger.Verbosity.Regular)
        PrintRecord(text, Sign_Warning);
    }

    public override void Error(string text)
    {
      PrintRecord(text, Sign_Error);
    }

    public override void Fatal(string text)
    {
      PrintRecord(text, Sign_Fatal);
    }

    public override void Debug(string text)
    {
      PrintRecord(text, Sign_Debug);
    }

    /// <summary>
    /// Adds the record under the redirect target when one is set; otherwise writes a single-line R
    /// element directly, with the text escaped and no newline between tag and text.
    /// </summary>
    public virtual void PrintRecord(string text, string attr)
    {
      bool added = false;
      lock ( currRecLock )
      {
        if ( currRec != null )
        {
          currRec.Add(text, attr);
          added = true;
        }
      }
      if ( !added )
      {
        string txt1 =
                  "<R T=\"" + Base64.ToBase64StringUrlSafe(System.DateTime.Now.ToBinary()) + "\" A=\"" + attr + "\">" +
                    text.ToSafeXmlElementString() +
                  "</R>\n";
        RawPrint(txt1);
      }
    }

    #endregion XmlLogger implementation of IXLogger interface 

    #region FileLogger

    /// <summary>
    /// After a successful open, an existing log is prepared for appending or a new one gets its
    /// header.
    /// </summary>
    public override bool Open(string path, out string errorDetails, out string errorFilepath)
    {
      bool ok = base.Open(path, out errorDetails, out errorFilepath);
      if (ok)
        WriteRawHeader();
      return ok;
    }
    
    public void WriteRawHeader()
  	{
      ThreadSafeFileIOAction(() =>
      {
        _WriteRawHeader();
      });
    }

    /// <summary>
    /// If the stream ends with "&lt;/Log&gt;", those six bytes are cut so new records land inside
    /// the root element; otherwise the read leaves the position at the end. A stream of six bytes
    /// or fewer is emptied. Only an empty stream gets the UTF-8 byte order mark, the XML
    /// declaration and the root opening tag, and only when WriteMLFormatHeaders is set.
    /// </summary>
    private void _WriteRawHeader()
    {
      if (_file.Length > 6)
      {
        byte[] buf = new byte[6];
        _file.Seek(-6, SeekOrigin.End);
        if (6 == _file.Read(buf, 0, 6))
          if (ArrayExtensions.ByteArrayEquals(buf, StringExtensions.ToUtf8ByteArray("</Log>")))
            _file.SetLength(_file.Length - 6);
      }
      else
      {
        _file.SetLength(0);
      }

      if (_file.Length == 0 && WriteMLFormatHeaders)
      {
        _file.WriteByte(0xEF);
        _file.WriteByte(0xBB);
        _file.WriteByte(0xBF);

        string strH = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                    + "<Log version=\"" + major + "." + minor + "\">\n";
        var hdr = StringExtensions.ToUtf8ByteArray(strH);
        _file.Write(hdr, 0, hdr.Length);
      }
    }

    /// <summary>
    /// Writes the closing root tag before the base close; if anything throws, the stream reference
    /// is dropped so the logger counts as closed.
    /// </summary>
    public override void Close()
    {
      try
      {
        if (IsOpened && WriteMLFormatHeaders)
          RawPrint("</Log>");

        base.Close();
      }
      catch
      {
        _file = null;
      }
    }

    /// <summary>
    /// Returns only the R elements of a saved log: a leading byte order mark, the declaration, the
    /// root opening tag, trailing line breaks and the closing tag are removed. Text without the
    /// declaration is returned unchanged. Read failures return false with a message.
    /// </summary>
    public static bool ReadXmlLogBody(string filepath, out string body, out string errorDetails)
    {
      body = null;
      errorDetails = null;
      try
      {
        body = LongFile.ReadAllText(filepath); // may generate IOException since at this moment we can be appending new data to logfile
        if (body.StartsWith('\xFEFF'))
          body = body.Substring(1);
        if (body.StartsWith("<?xml"))
        {
          int ind = body.IndexOf("<R ");
          if (ind != -1)
          {
            body = body.Substring(ind).TrimEnd('\r', '\n');
            if (body.EndsWith("</Log>"))
              body = body.Substring(0, body.Length - 6);
          }
        }
        return true;
      }
      catch (Exception e)
      {
        errorDetails = "Append from \"" + filepath + "\" failed: " + e.Message;
      }
      return false;
    }

    /// <summary>
    /// Writes bytes pos0 to pos1 of the open log to targetFilepath inside a new declaration and
    /// root element, or a notice if the log's creation time no longer equals ftime; the log's
    /// position is restored afterwards. Example: pos0 = 100 and pos1 = 2148 read 1024 bytes, 1024
    /// more, then ask for 0 and stop.
    /// </summary>
    public override bool TryGetPart(long pos0, long pos1, long ftime, string targetFilepath)
    {
      bool res = false;
      ThreadSafeFileIOAction(() => { res = _TryGetPart(); });
      return res;

      bool _TryGetPart()
      {
      StreamWriter sw = null;
      long _file_curPos = -1;
      try
      {
        _file_curPos = _file.Position;
        var strm = _file as System.IO.Stream;
        sw = new StreamWriter(targetFilepath, false, Encoding.UTF8);

        sw.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?><Log>\n");

        var logfileTime = System.IO.File.GetCreationTime(this.Path).ToFileTime();
        if (ftime != logfileTime)
          sw.Write("Specified logfile was removed/renamed\n");
        else
        {
          var buf = new byte[1024];
          strm.Position = pos0;
          var len = pos1 - pos0;
          while (true)
          {
            var len_to_read = (int)Math.Min(len, buf.Length);
            var len_read = strm.Read(buf, 0, len_to_read);
            if (len_read == 0)
              break;
            len -= len_to_read;
            sw.Write(Encoding.UTF8.GetString(buf, 0, len_read));
          }
        }
        sw.Write("</Log>");
        return true;
      }
      catch
      {
        return false;
      }
      finally
      {
        if (sw != null)
          sw.Close();
        if (_file_curPos != -1)
          this._file.Position = _file_curPos;
      }
      }
    }

    #endregion FileLogger

    #region IXLogger Impl for showing long macros 

    /// <summary>
    /// Replaces the record written last, using recordStartPos, logfileTime and logfileSize from
    /// Rec.Write. It refuses when the start is past the end, when the length changed because
    /// something was written since, or when the creation time shows another file; otherwise it
    /// truncates at the start, writes the new record and returns the new length for the next call.
    /// </summary>
    public bool TryRenewLastRecord(long recordStartPos, long logfileTime, long logfileSize, out long newLogfileSize, string msg, string attr)
    {
      newLogfileSize = 0;

      bool result = false;
      long newLogfileSize1 = 0;

      ThreadSafeFileIOAction(() => { result = _TryRenewLastRecord(); });

      if (result)
        newLogfileSize = newLogfileSize1;
      return result;

      bool _TryRenewLastRecord()
      {
        if (recordStartPos >= this._file.Length)
          return false;

        if (logfileSize != this._file.Length)
          return false;

        DateTime ft;
        if (!this.Path.TryGetCreationTime(out ft) || ft.ToFileTime() != logfileTime)
          return false;

        if (!this._file.TrySetLength(recordStartPos))
          return false;

        byte[] recText = NewRec(msg, attr).GetRawText();
        this._file.Write(recText, 0, recText.Length);
        this._file.Flush();
        
        newLogfileSize1 = this._file.Length;

        return true;
      }
    }

    #endregion IXLogger Impl for showing long msgs

    public XmlLogger()
    {
    }

  }
}
