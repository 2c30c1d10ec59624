using System;
using System.Collections.Generic;
using Utils;

namespace TaskProcessor.Communicator
{
	// Client side of the TaskLauncher (TL) connection: builds the [Settings]/[LoadingSettings] parts of a job INI,
	// sends the job through DataTransfer and merges the answer ([Result], F_n sections) back into the job INI
	public class Communicator : DataTransfer
	{
		public class FtpFileSource
		{
			public string filepath;
			public string subfolder;
		}

		public string TempFolderPath { get; protected set; }
		public bool IsInitialized { get; protected set; }
		public bool Busy => executorDoing;
		protected volatile bool executorDoing;

		// TL writes its own log here; it is attached to ours after each job
		protected string logTL_Filepath;

		public string exeFile = "TaskLauncher.exe";
		/// <summary>
		/// Milliseconds: 5 minutes of silence from TL, and 24 hours for a whole job.
		/// </summary>
		public long responseTimeout = 5 * 60 * 1000;
		public long taskProcessingTimeout = 24 * 60 * 60 * 1000;

		public List<HelperId> disabledHelpers = new List<HelperId>();
		public bool useABC;
		public bool useCopyOfTheSourceFile;

		// [FileInfo] thresholds, percent
		public decimal colorPage_PixelThreshold = 0.3m, colorPage_ChannelThreshold = 6m;
		public decimal emptyPage_PixelThreshold = 0.5m, emptyPage_ChannelThreshold = 4m;

		public bool Setup(string tempFolder, string ownerId, XmlLogger log, out string errorDetails, bool tlVisible)
		{
			this.ownerId = ownerId;
			TempFolderPath = tempFolder;
			logTL_Filepath = LongPath.Combine(tempFolder, $"tl_log_{ownerId}.xml");
			// pathIsAbsolute is false, so exeFile is resolved under the application base
			// directory.
			IsInitialized = Set(log, exeFile, false, responseTimeout, taskProcessingTimeout, tlVisible, out errorDetails);
			return IsInitialized;
		}

		public virtual void Cleanup()
		{
			Clear();
			IsInitialized = false;
		}

		protected RC SendCommand(IniFile ini)
		{
			// A second command while one runs gets RC.ProcessBusy and is not queued.
			if (executorDoing)
				return RC.ProcessBusy;

			executorDoing = true;
			try
			{
				OnFillGlobalSettings(ini);
				OnFillLoadingSettings(ini);

				// The answer is merged into the same ini even when rc is not Ok, so the caller
				// also sees partial results.
				var rc = Execute(ini.ToString(), out string result);
				if (!result.IsNullOrEmpty())
					ini.Add(IniFile.FromString(result), true);

				// Only these three codes reach OnAbnormalExit. The reason prefers TL's error
				// details over the code's description.
				if (rc == RC.PluginTerminatedUnexpectedly || rc == RC.PluginMayBeDamaged || rc == RC.PluginTimeout)
					OnAbnormalExit(rc, ErrorDetails.IsNullOrEmpty() ? rc.GetDescription() : ErrorDetails);
				return rc;
			}
			finally
			{
				// Reset in finally so an exception in a fill hook or in Execute does not leave
				// Busy stuck at true.
				executorDoing = false;
			}
		}

		protected virtual void OnAbnormalExit(RC rc, string reason) { }

		protected virtual void OnFillGlobalSettings(IniFile ini)
		{
			ini.SetString("Settings", "TempFolderPath", TempFolderPath);
			ini.SetString("Settings", "LogFilePath", logTL_Filepath);
			ini.SetBool("Settings", "UseABC", useABC);
			ini.SetBool("Settings", "UseCopyOfTheSourceFile", useCopyOfTheSourceFile);
		}

		protected virtual void OnFillLoadingSettings(IniFile ini)
		{
			ini.SetEnumList("LoadingSettings", "DisabledHelpers", disabledHelpers);
		}

		public virtual void LoadCommunicatorSetting(IniFile ini, string section, bool iniFileReadenOk)
		{
			disabledHelpers = ini.GetEnumList<HelperId>(section, "DisabledHelpers") ?? new List<HelperId>();
			useABC = ini.GetBool(section, "UseABC");
			useCopyOfTheSourceFile = ini.GetBool(section, "UseCopyOfTheSourceFile");
		}

		public virtual void SaveCommunicatorSetting(IniFile ini, string section)
		{
			ini.RemoveEntry(section, "DisabledHelpers");
			ini.SetEnumList(section, "DisabledHelpers", disabledHelpers);
			ini.SetBool(section, "UseABC", useABC);
			ini.SetBool(section, "UseCopyOfTheSourceFile", useCopyOfTheSourceFile);
		}

		public void SaveFileInfoSetting(IniFile ini, string section)
		{
			ini.SetFloat(section, "ColorPage_PixelThreshold", colorPage_PixelThreshold);
			ini.SetFloat(section, "ColorPage_ChannelThreshold", colorPage_ChannelThreshold);
			ini.SetFloat(section, "EmptyPage_PixelThreshold", emptyPage_PixelThreshold);
			ini.SetFloat(section, "EmptyPage_ChannelThreshold", emptyPage_ChannelThreshold);
		}

		// by extension, else by the file's signature
		public static RC GetFileType(string filepath, FilesInfo fileInfo, out FileType fileType)
		{
			var rc = fileInfo.GetFileType(filepath, out fileType, false);
			if (rc != RC.Ok)
				rc = fileInfo.GetFileType(filepath, out fileType, true);
			return rc;
		}

		public RC GetPagesCount(string filepath, string archive, out int pagesCount, bool exactButSlowly)
		{
			pagesCount = -1;
			var ini = NewQuery("PagesCount", filepath, archive);
			ini.SetBool("Query", "PagesNumber_ExactButSlowly", exactButSlowly);
			var rc = SendCommand(ini);
			if (rc == RC.Ok)
				pagesCount = ini.GetInt("Result", "PagesCount", -1);
			return rc;
		}

		public RC GetNotEmptyPages(string filepath, string archive, string pageRange, out string notEmptyPages, out int pagesCount, List<string> srcPwd)
		{
			notEmptyPages = null;
			pagesCount = -1;
			var ini = NewQuery("NotEmptyPages", filepath, archive);
			// An empty page range is sent as "all".
			ini.SetString("Query", "PageRange", pageRange.IsNullOrEmpty() ? "all" : pageRange);
			ini.SetStringList("Query", "SrcPwd", srcPwd);
			SaveFileInfoSetting(ini, "FileInfo");
			var rc = SendCommand(ini);
			if (rc == RC.Ok)
			{
				notEmptyPages = ini.GetString("Result", "NotEmptyPages", null);
				pagesCount = ini.GetInt("Result", "PagesCount", -1);
			}
			return rc;
		}

		// sends a test e-mail with the SMTP settings (the SMTP settings picker's "Send" button)
		public RC SendEMail(in Tp_SMTPServerSettings smtp, out List<string> failedAttachments)
		{
			var ini = new IniFile();
			ini.SetString("Query", "Verb", "SendEMail");
			smtp.Set(ini, "Query");
			failedAttachments = new List<string>();
			return SendCommand(ini);
		}

		static IniFile NewQuery(string verb, string filepath, string archive)
		{
			var ini = new IniFile();
			ini.SetString("Query", "Verb", verb);
			ini.SetString("Query", "Filepath", filepath);
			if (!archive.IsNullOrEmpty())
				ini.SetString("Query", "Archive", archive);
			return ini;
		}

		#region Log records

		protected XmlLogger.Rec CreateLogRecord(string title)
		{
			// Gives null when there is no logger. The other log helpers accept a null record.
			return log?.RedirectOutputTo(log?.NewRec(title, "?"));
		}

		// TL's own log of the job goes into the record, then is deleted
		protected void AttachLogFromTL(XmlLogger.Rec rec, RC rc, DateTime started)
		{
			if (rec == null)
				return;
			rec.AddRawXml(logTL_Filepath);
			rec.Add($"Done in {TimeSpanToShortString(DateTime.Now - started)}", XmlLogger.Sign_Details);
			rec.Set(rc);
			// The TL log file is deleted after it is attached, so the next job's record holds only
			// that job.
			logTL_Filepath.DeleteFile();
		}

		protected void CloseLogRecord(XmlLogger.Rec rec, RC rc)
		{
			log?.RestoreOutput(rec?.Set(rc));
		}

		#endregion

		/// <summary>
		/// Examples: 1 hour 5 minutes 3 seconds gives "1h 05m 03s", 90 seconds gives "1m 30s", 2.5
		/// seconds gives "2.5s". 26 hours stays "26h …".
		/// </summary>
		public static string TimeSpanToShortString(TimeSpan ts)
		{
			if (ts.TotalHours >= 1)
				return $"{(int)ts.TotalHours}h {ts.Minutes:D2}m {ts.Seconds:D2}s";
			if (ts.TotalMinutes >= 1)
				return $"{ts.Minutes}m {ts.Seconds:D2}s";
			return $"{ts.TotalSeconds:0.###}s";
		}
	}
}
