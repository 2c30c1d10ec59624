/*
 * Runs one job of the task launcher: the job arrives as ini text, is parsed, and its [Query] Verb
 * selects a handler. If no task processor is loaded yet, the job is only used to initialise it. A
 * [Query] Job list instead runs several verbs as a chain, where each step's output files become
 * the next step's inputs. After any job that reaches the end, queued temporary folders are deleted
 * and memory growth and the job count are checked; when a limit is passed, the real return code is
 * stored in the result and a restart request is returned instead. Macro expansion adds barcode and
 * EXIF handlers to a MacrosWrapper for one Expand call, keeping recognition results in the
 * SplitInfo cache, and the HTTP verbs build WebClientEx requests from Tp_UploadToHttpSettings.
 */
using Utils;
using System;
using TaskProcessor.Communicator;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Text;
using FCTaskProc;
using ITaskProc = FCTaskProc.ITaskProc;
using TaskProcessor;

namespace TaskLauncher
{
internal partial class TLCore
{
	/// <summary>
	/// Обработчик команды.
	/// </summary>
	/// <param name="job">Ini-файл со всеми параметрами</param>
	/// <param name="result">Результат, который TL возвращает обратно. Включает все выходные параметры и информацию об ошибках (агументов овтета)</param>
	/// <param name="errorDetails">Это то, что пишется также в STDERROR в консоли</param>
	/// <param name="debugMsg">Это то, что пишется в CON и дублируется журналом TL: это сообщения, которых по идее не должно быть</param>
	/// <param name="closeTL">Признак, показывающий, что надо закрываться</param>
	Utils.RC Call_TaskProcessor(string job, ref string result, ref string errorDetails, ref string debugMsg, out bool closeTL)
	{
		// Outputs are reset first, so a job that fails to parse leaves currentJob null and never
		// asks to close.
		closeTL = false;
		this.currentJob = null;
		var ini = new Utils.IniFile();
		if (!ini.LoadFromString(job)) {
			errorDetails += "Read job-ini file failed";
			return Utils.RC.UndefinedError;
		}
		
		// currentJob is set only after the ini text parses.
		this.currentJob = job;
		
		// The first job after start (tpImpl still null) only initialises the task processor, and
		// its return code is the job's result; none of the steps below run for it.
		if (this.tpImpl == null)
			return Init_TaskProc(ini, ref errorDetails, ref debugMsg);
		
		// Отладка: запуск внешнего скрипта для отображения полученных параметров ini-файла задачи
		if (ini.GetBool("Interface", "DbgDumpScript", null) is var wb && wb != null)
		{
			// The flag is stored in a field, so it stays on for later jobs until a job sets
			// DbgDumpScript back to false.
			var b = wb.Value;
			this.dbgDumpScript = b;
		}
		if (dbgDumpScript)
		{
			try {
				// Each dump goes to a new unique temp file; any failure while writing it or
				// starting the editor is ignored, so debugging cannot fail the job.
				var scriptFilepath = LongPath.GetTempPath().GetUniqueFilepath("script", "tscript");
				System.IO.File.WriteAllText(scriptFilepath, job);
				System.Diagnostics.Process.Start("notepad.exe", scriptFilepath);
			} catch { }
		}
		
		
		//Загрузка основных настроек
		var success = 0;
		// success counts the settings sections that were applied; an unknown verb later returns Ok
		// only if this count is above zero.
		if (ini.SectionExists("LoadingSettings")) {
			this.SetLoadingSettings(ini);
			success++;
		}
		// A settings-only job returns right after the convert settings are applied, before the log
		// is set up, unless the same ini also has a [Query] section.
		if (ini.SectionExists("ConvertSettings")) {
			var r = SetConvertSettings(ini, ref result, ref errorDetails);
			if (!ini.SectionExists("Query")) {
				return r;
			}
		}
		// Nothing below runs without a working log; the failure details include the log path that
		// was tried.
		if (!log.Setup(out var errorType, out var filepathForDiag)) {
			errorDetails += errorType + "\nFilepath: " + filepathForDiag;
			return Utils.RC.CantCreateLogFile;
		}
		if (ini.SectionExists("Interface")) {
			this.Interface(ini);
			success++;
		}
		// closeTL is only ever set to true here, and it is set even if the job later fails.
		if (ini.GetBool("Query", "CloseAfterJob"))
			closeTL = true;
		// The ini integer is cast straight to the enum, so the value must match one of its
		// members.
		this.unresolvedMacros = (Utils.WhatToDoWithUnresolvedMacros)ini.GetInt("General", "UnresolvedMacros");

		//Если у COMBINE не указан выходной файл, определим его
		if (ini.GetInt("Query", "MultipageType", 2) == 3) {
			var filepath = ini.GetString("Query", "CombineFile");
			bool addedOut = true;
			// Example: with no CombineFile and an OutFormat whose extension is pdf, the entry
			// becomes "Combined.pdf"; "Report" becomes "Report.pdf", and ".tif" becomes
			// "Combined.tif".
			if (filepath.IsNullOrEmpty()) {
				filepath = "Combined";
				addedOut = false;
			}
			// When a part is filled in, only the name and the extension are written back, so any
			// folder part of the original value is not kept.
			var nmbr = LongPath.GetFileNameWithoutExtension(filepath);
			if (nmbr.IsNullOrEmpty()) {
				nmbr = "Combined";		// только если нет имени, но указаная расширение
				addedOut = false;
			}
			var extLower = LongPath.GetExtension(filepath);
			if (extLower.IsNullOrEmpty()) {
				var OutFormat = Utils.Func.GetFileType(ini, "Query", "OutFormat", fileInfo);
				extLower = "." + fileInfo.GetFileExtensionByType(OutFormat);
				addedOut = false;
			}
			// A value that already has both a name and an extension is left exactly as given.
			if (!addedOut) {
				ini.SetString("Query", "CombineFile", nmbr + extLower);
			}
		}
		//Additional external settings
		var ret = this.ExtractFromArchive(ref errorDetails, ini);
		// Archive extraction runs before the extension mapping and the verbs, and a failure stops
		// the job with its own code.
		if (ret != Utils.RC.Ok)
			return ret;

		//AdditionalExt
		ret = this.ApplyAdditionalExtension(ini);
		// ApplyAdditionalExtension runs before any verb; its mapping is used by GetFileType below.
		if (ret != Utils.RC.Ok) {
			errorDetails += "HandleAdditionalExt() failed";
			return ret;
		}

		// Chain mode: each name in [Query] Job is the name of a section that describes one step.
		if (ini.EntryExists("Query", "Job") == true)
		{
			var jobList = ini.GetStringList("Query", "Job");
			string UserOutFolder = ini.GetString("Query", "OutFolder");
			// The chain starts from the single file in [Query] Filepath; every later step takes
			// all the files the step before it produced.
			var LastConvFileList = new List<global::TaskProcessor.Communicator.Tp_ConvertedFile>() {
				new global::TaskProcessor.Communicator.Tp_ConvertedFile() { dstFilePath = ini.GetString("Query", "Filepath") } };
			var foldersToDelete = new List<string>();
			List<Archive.Entry> GetInfo = null;
			foreach (var jobItem in jobList) {
				// The step's own section is copied and renamed to Query so the verb handlers can
				// read it like a normal job, and MacrosInfo is carried over for macro expansion.
				var jobItemIni  = ini.Clone ( jobItem );
				jobItemIni.RenameSection ( jobItem, "Query" );
				jobItemIni.Add ( ini, "MacrosInfo" );
				var nextConvFileList = new List<global::TaskProcessor.Communicator.Tp_ConvertedFile>();
				// One step runs once per input file, and the output lists are concatenated; with 2
				// input files that each give 3 pages, the next step gets 6 files.
				foreach (var lastConvFile in LastConvFileList) {
					jobItemIni.SetString ( "Query", "Filepath", lastConvFile.dstFilePath );
					jobItemIni.CopyEntryFrom ( ini, "Query", "ExistingFileActions" );
					string tempWorkFolder;
					// Steps other than the last write into a fresh temp folder that is deleted
					// after the chain ends; the last step writes to the user's OutFolder. The test
					// compares names, so a step whose name equals the last one also writes to
					// OutFolder.
					if (jobItem != jobList.Last())
					{
						tempWorkFolder = tempFolderPath.GetUniqueFolder("job-" + jobItem);
						foldersToDelete.Add(tempWorkFolder);
					}
					else
						tempWorkFolder = UserOutFolder;
					jobItemIni.SetString ( "Query", "OutFolder", tempWorkFolder );
				    	var newConvFileList = new List<global::TaskProcessor.Communicator.Tp_ConvertedFile>();
					switch ( jobItemIni.GetString ( "Query", "Verb" ) ) {
						case "ConvertFile":
							// Edit operations are only passed to the first ConvertFile step, while
							// OutFormat_ sections go to the first ConvertFile step and to every
							// AddWatermark step.
							if (jobItem == jobList.First()) {
								jobItemIni.Add ( ini.Clone ( "EditOper_" ) );
								jobItemIni.Add ( ini.Clone ( "OutFormat_" ) );
							}
							jobItemIni.Add ( ini.Clone ( "Attachments" ) );
							jobItemIni.Add ( ini.Clone ( "FileInfo" ) );
							// GetInfo keeps the extraction info of the most recent ConvertFile
							// call, which is what GetDetailedInfo reports.
							ret = ConvertFile ( jobItemIni, newConvFileList, ref errorDetails, out GetInfo );
							break;
						case "AddWatermark":
							jobItemIni.Add ( ini.Clone ( "Watermark_" ) );
							jobItemIni.CopyEntryFrom ( ini, "Query", "MultipageType" );
							jobItemIni.CopyEntryFrom ( ini, "Query", "InsertTo" );
							jobItemIni.CopyEntryFrom ( ini, "Query", "CombineFile" );
							jobItemIni.Add ( ini.Clone ( "OutFormat_" ) );
							// AddWatermark also gets the full job ini, besides the step ini, as a
							// second source of settings.
							ret = this.AddWatermark ( jobItemIni, ini, newConvFileList, ref errorDetails );
							break;
						default:
							ret = Utils.RC.UndefinedAction;
							this.con.Warning ( "Illegal job item: " + jobItem + "\n" ); 
							break;
					}
					// A failure stops both the inner and the outer loop, and ret keeps that step's
					// code.
					if (ret != Utils.RC.Ok)
						break;
					nextConvFileList.AddRange(newConvFileList);
				}
				if (ret != Utils.RC.Ok)
					break;
				// Only after a step succeeds for every input file do its outputs replace the input
				// list.
				LastConvFileList = nextConvFileList;
			}
			// The result lists the files of the last step only; on failure result is left
			// unchanged.
			if (ret == Utils.RC.Ok) {
				result = this.GetOutFilesAsString_IfSuccess ( LastConvFileList );
				// The extracted files are listed as ExtractedFiles with one E_0, E_1, … entry
				// each; the first two characters of the serialised ini are dropped before it is
				// appended to the result.
				if (ini.GetBool("Query", "GetDetailedInfo") && !GetInfo.IsNullOrEmpty()) {
					var r1 = new IniFile();
					r1.SetInt("Result", "ExtractedFiles", GetInfo.Count);
					for (int i = 0; i < GetInfo.Count; ++i)
						r1.SetString("Result", "E_" + i.ToString(), GetInfo[i].path);
					result += "\n" + r1.ToString().Substring(2);
				}
			}
			// Temp folders are removed whether the chain succeeded or failed.
			foreach(var folder in foldersToDelete){
				((IXLogger)log).Trace("TL.Delete temp folder: \"" + folder.ShortenPathUsingMacros() + "\"\n");
				folder.DeleteFolder();
			}
		}
		else {	//	single command mode
			// Single command mode: exactly one verb handler runs and writes result and
			// errorDetails.
			switch ( ini.GetString ( "Query", "Verb" ) ) {
				case "PagesCount": ret = this.Fiwr.GetPageCount(ini, ref result, ref errorDetails); break;
				case "ColorBWPagesCount": ret = this.Fiwr.GetColorBWPageCount(ini, ref result, ref errorDetails); break;
				case "NotEmptyPages": ret = this.Fiwr.GetNotEmptyPages(ini, ref result, ref errorDetails); break;
				case "PagesWithBarcodes": ret = this.Fiwr.GetPagesWithBarcodes(ini, ref result, ref errorDetails); break;
				case "PageSizes": ret = this.Fiwr.GetPageSizes(ini, ref result, ref errorDetails); break;
				case "PageColors": ret = this.Fiwr.GetPageColors(ini, ref result, ref errorDetails); break;
				case "AttachmentsCount": ret = this.Fiwr.GetEmbeddedFileList(ini, ref result, ref errorDetails); break;
				case "ConvertExcelToIniFile": ret = this.ConvertExcelToIniFile(ini, ref result, ref errorDetails); break;
				case "ConvertFile": ret = this.ConvertFile(ini, ref result, ref errorDetails); break;
				case "CombineFiles": ret = this.CombineFiles(ini, ref result, ref errorDetails); break;
				case "CollageFiles": ret = this.CollageFiles(ini, ref result, ref errorDetails); break;
				case "ExtractContent": ret = this.ExtractContent(ini, ref result, ref errorDetails); break;
				case "GetConversionsForFormat": ret = this.GetConversionsForFormat(ini, ref result, ref errorDetails); break;
				case "AddWatermark": ret = this.AddWatermark(ini, ref result, ref errorDetails); break;
				case "GetWebFile": ret = this.GetWebFile(ini, ref result, ref errorDetails); break;
				case "GetDocumentPreview": ret = this.GetDocumentPreview(ini, ref result, ref errorDetails); break;
				case "GetFileMetadata": ret = this.GetFileMetadata(ini, ref result, ref errorDetails); break;
				case "GetFileBookmarkList": ret = this.GetFileBookmarkList(ini, ref result, ref errorDetails); break;
				case "GetFileType": ret = this.GetFileType(ini, ref result, ref errorDetails); break;
				case "GetEMailMessages": ret = this.GetEMailMessages(ini, ref result, ref errorDetails); break;
				case "CheckMailBoxSettings": ret = this.CheckMailBoxSettings(ini, ref result, ref errorDetails); break;
				case "CheckSmtpSettings": ret = this.CheckSmtpSettings(ini, ref result, ref errorDetails); break;
				case "SendEMail": ret = this.SendEMail(ini, ref result, ref errorDetails); break;
				case "DoEMailMessagesAction": ret = this.DoEMailMessagesAction(ini, ref result, ref errorDetails); break;
				case "GetFtpItemsList": ret = this.GetFtpItemsList(ini, ref result, ref errorDetails); break;
				case "GetFtpFiles": ret = this.GetFtpFiles(ini, ref result, ref errorDetails); break;
				case "UploadFilesToFtp": ret = this.UploadFilesToFtp(ini, ref result, ref errorDetails); break;
				case "CheckHttpConnection": ret = this.CheckHttpConnection(ini, ref result, ref errorDetails); break;
				case "UploadFilesToHttp": ret = this.UploadFilesToHttp(ini, ref result, ref errorDetails); break;	
				case "GetPrintFormats": ret = this.Pwr.GetPrintFormats(ini, ref result, ref errorDetails); break;
				case "GetResolvedPrintSettingsForFile": ret = this.Pwr.GetResolvedPrintSettingsForFile(ini, ref result, ref errorDetails); break;
				case "PrintFile": ret = this.Pwr.PrintFile(ini, ref result, ref errorDetails); break;
				case "PrintFileList": ret = this.Plwr.PrintFileList(ini, ref result, ref errorDetails); break;
				case "PrintFileListAsCollage": ret = this.Plwr.PrintFileListAsCollage(ini, ref result, ref errorDetails); break;
				case "ConvertToCmyk": ret = this.ConvertToCmyk(ini, ref result, ref errorDetails); break;
				case "AppendPDFToPDFViaAcrobat": ret = this.AppendPDFToPDFViaAcrobat(ini, ref result, ref errorDetails); break;
				// These two verbs return fixed codes without doing any work; Restart makes the
				// caller reload the launcher.
				case "CsScript": ret = RC.UnsupportedFeature; break;
				case "Restart": ret = RC.PluginRestartRequest; break;
				default:
					// A job with no known verb that only carried [LoadingSettings] or [Interface]
					// counts as a success.
					ret = (success > 0 ? Utils.RC.Ok : Utils.RC.UnsupportedFeature);
					break;
			}
		}
		
		// Folders queued by AddToGarbage are removed only here, so a job that returned early
		// leaves them queued for the next job that reaches this point.
		garbageFolders?.ForEach( f => f.DeleteFolder());
		garbageFolders?.Clear();

		// ручной сбор мусора и контроль памяти
		GC.Collect();
		// The collect, wait for finalizers, collect sequence also frees objects that finalizers
		// released, so the memory reading below measures what is still reachable.
		GC.WaitForPendingFinalizers();
		GC.Collect();
		var processMemory1 = GetProcessMemory();
		// Growth is measured against the baseline processMemory0; shrinkage gives a negative diff
		// and nothing is logged.
		long diff = processMemory1 - this.processMemory0;
		if (diff > this.leaksLimit) {
			((IXLogger)log).Warning($"TL.Memory leaks limit exceeded: {diff.ByteSize2ShortString()} > {leaksLimit.ByteSize2ShortString()}. TL will be reload");
			var r02 = new IniFile();
			if (!result.IsNullOrEmpty())
				r02.LoadFromString(result);
			// The real return code is stored as Result/Retcode inside the result, because ret
			// itself is replaced by the restart request.
			r02.SetInt("Result", "Retcode", (int)ret);
			result = r02.ToString();
			ret = Utils.RC.PluginRestartRequest;	// возвращаеь значение, что требуется перезагрузка
		} else if (diff > 0)
			((IXLogger)log).Info("TL.Memory overhead " + diff.ByteSize2ShortString());

		// The counter is increased on every job that reaches this line, but a job with
		// [LoadingSettings] never triggers the restart itself. Both checks can fire; the second
		// one then stores the restart code, already set by the first, as Retcode.
		if ( ++this.jobCount >= this.restartAfterJobs && !ini.SectionExists("LoadingSettings")) {
			// журнал еще доступен
			((IXLogger)log).Warning($"TL.Maximum job count ({jobCount}) exceeded. TL will be reload\n");
			var r02 = new IniFile();
			if (!result.IsNullOrEmpty())
				r02.LoadFromString(result);
			r02.SetInt("Result", "Retcode", (int)ret);
			result = r02.ToString();
			ret = Utils.RC.PluginRestartRequest;	// возвращаеь значение, что требуется перезагрузка
		}
		return ret;
	}

	/// <summary>
	/// Добавить к списку папок, подлежащих удалению после формирования результата
	/// </summary>
	void AddToGarbage(string folder)
	{
		// The list is created on first use and emptied at the end of Call_TaskProcessor.
		if (this.garbageFolders == null)
			this.garbageFolders = new List<string>();
		this.garbageFolders.Add(folder);
	}

	/// <summary>
	/// Получить объем выделенной памяти
	/// </summary>
	long GetProcessMemory()
	{
		// Private bytes of the whole process, so any allocation in the process counts, not only
		// objects of this class.
		var proc = Process.GetCurrentProcess();
		return proc.PrivateMemorySize64;
	}


	/// <summary>
	/// Builds the success result: Retcode 0, the file count in Files, then the file list, all in
	/// the Result section.
	/// </summary>
	internal string GetOutFilesAsString_IfSuccess ( List < global::TaskProcessor.Communicator.Tp_ConvertedFile > commonOutFilesList ) {
			var r = new IniFile();
			r.SetInt("Result", "Retcode", 0);
			r.SetInt("Result", "Files", commonOutFilesList.Count);
			r.SetConvertedFileList(commonOutFilesList, "Result");
			return r.ToString();
	}

	internal bool DbgStop { get; set; }
	internal void DebugStop()
		{
			// Launch offers to attach a debugger; the break runs only when the launcher runs
			// standalone.
			if (this.DbgStop) {
				Debugger.Launch();
				if (IsStandalone)
					Debugger.Break();
			}
		}

	internal List<ITaskProc.EHelperID> GetEnabledHelperIdList()
	{
		// Every enum value except Unknown and the ids in disabledHelpers, in the enum's declared
		// order.
		return Enum.GetValues(typeof(ITaskProc.EHelperID)).OfType<ITaskProc.EHelperID>()
			.Where(x => x != ITaskProc.EHelperID.Unknown && !this.disabledHelpers.Contains(x))
			.ToList();
	}

	internal static bool IsAspose(ITaskProc.EHelperID hid)
	{
		// Only helper ids whose numeric value is 100 or 101 count.
		return (int)hid >= 100 && (int)hid <= 101;
	}

	internal bool IsHelperPresent(ITaskProc.EProcID pid, ITaskProc.EHelperID hid)
	{
		// Any exception from the task processor is treated as the helper being absent.
		try {
			var helperInfo = new ITaskProc.CHelperInfo() { procedureID = pid, checkInstalledApps = true };
			return this.tpImpl.GetHelperInfo(hid, ref helperInfo) == Utils.RC.Ok;
		} catch { }
		return false;
	}

	internal Utils.RC GetFileType(string filepath, out Utils.FileType result, out bool wrongExtension)
	{
		result = Utils.FileType.Unknown;
		wrongExtension = false;
		// A path whose extension cannot be read fails at once with UndefinedError.
		var ext = filepath.GetExtLower();
		if (ext == null)
			return Utils.RC.UndefinedError;
		// An extension listed in additionalExts is looked up as the extension it maps to, and the
		// file is marked as having a wrong extension.
		if (this.additionalExts.ContainsKey(ext)) {
			ext = this.additionalExts[ext];
			wrongExtension = true;
		}
		// The lookup by extension comes first; if it fails, the whole path is checked again with
		// the third argument set to true.
		var rc = this.fileInfo.GetFileType(ext, out result);
		if (rc == Utils.RC.Ok)
			return rc;
		// A type found by this second lookup also sets wrongExtension, because the extension alone
		// did not give it.
		rc = this.fileInfo.GetFileType(filepath, out result, true);
		if (rc == Utils.RC.Ok) {
			wrongExtension = true;
			return rc;
		}
		return Utils.RC.UnknownFileFormat;
	}

	/// <summary>
	/// Conditional("DEBUG") removes every call to X from builds that do not define DEBUG.
	/// </summary>
	[Conditional("DEBUG")]
	void X()
	{
		con.Print("it is DEBUG!\n", uint.MaxValue, 0xFF000000u);
	}

	void Test()
	{
		con.Print("Release build\n", uint.MaxValue, 0xFF000000u);
		// Reports whether the running assembly was built with optimisation, using
		// OptimizationDetector.
		var optimized = OptimizationDetector.IsAssemblyOptimized(Assembly.GetExecutingAssembly());
		con.Print($"Эта сборка оптимизирована: {optimized}\n", uint.MaxValue, 0xFF000000u);
	}

	void Tp_IntegralTestConf(List<string> argv)
	{
		// argv needs three entries, the command and two folders; with fewer, the current settings
		// are only printed.
		if (argv.Count < 3) {
			con.Print("itestconf: Out folder: \"" + TpTest.OutFolder + "\", Sample folder: \"" + TpTest.SampleFolder + "\"\n", uint.MaxValue, 0xFF000000u);
			return;
		}
		// Single quotes around each folder argument are trimmed.
		TpTest.OutFolder = argv[1].Trim("'", true, StringComparison.OrdinalIgnoreCase);
		TpTest.SampleFolder = argv[2].Trim("'", true, StringComparison.OrdinalIgnoreCase);
		con.Print("set itest config: Out folder: \"" + TpTest.OutFolder + "\", Sample folder: \"" + TpTest.SampleFolder + "\"\n", uint.MaxValue, 0xFF000000u);
	}

	void Tp_IntegralTest(List<string> argv)
	{
		// The test suite needs a standalone task processor and default loading settings; console
		// callbacks are off while it runs and are turned back on afterwards.
		if (!Init_Standalone())
			return;
		SetLoadingSettings(new IniFile());
		disableConsoleCallback = true;
		new TpTest().TestAllMethods(argv);
		disableConsoleCallback = false;
	}


	/// <summary>
	/// Parses a GPS coordinate in DMS format (e.g., "51°31'23.76\"", "0°7'39.72\"") 
	/// and converts it to a decimal degree value using an InvariantCulture.
	/// It handles comma/period replacement for decimal values and applies the correct sign.
	/// </summary>
	/// <returns>True if conversion was successful, otherwise false.</returns>
	static bool TryConvertGpdDmsToDecimal(string dmsString, string direction, out decimal result, XmlLogger log)
	{
		// result is -1 whenever false is returned.
		result = -1;
		try {
			if (string.IsNullOrEmpty(dmsString) || string.IsNullOrEmpty(direction)) {
				((IXLogger)log).Warning("GPS latitude/logitude (latituderef/logituderef) missing: \"" + dmsString + "\" \"" + direction + "\"");
				return false;
			}
			// A decimal comma is changed to a period before parsing, so "23,76" is read as 23.76
			// under the invariant culture.
			dmsString = dmsString.Trim().Replace(",", ".");
			// Splitting on the degree, minute and second marks turns "51°31'23.76\"" into "51",
			// "31" and "23.76"; fewer than three parts fails.
			var parts = dmsString.Split(new[] { '°', '\'', '\"' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length < 3)
				return false;

			double degrees = double.Parse(parts[0], CultureInfo.InvariantCulture);
			double minutes = double.Parse(parts[1], CultureInfo.InvariantCulture);
			double seconds = double.Parse(parts[2], CultureInfo.InvariantCulture);

			// Example: 51 + 31/60 + 23.76/3600 = 51.5232667 degrees.
			double decimalDegrees = degrees + (minutes / 60) + (seconds / 3600);
			direction = direction.ToUpperInvariant();
			// Only the first letter of the reference counts; S and W give negative values, so "W"
			// with "0°7'39.72\"" gives -0.1277.
			if (direction[0] == 'S' || direction[0] == 'W') {
				decimalDegrees = -decimalDegrees;
			}
			// Parse errors are caught below, logged, and make the method return false.
			result = (decimal)decimalDegrees;
			return true;
		} catch (Exception ex) {
			((IXLogger)log).Error("GPS coordinate conversion failed: " + ex.Message);
		}
		return false;
	}


	static string GetExifValue(Dictionary<ExifTagEnum, string> exif, ExifTagEnum tag)
	{
		// A missing tag gives null instead of an exception.
		return exif.TryGetValue(tag, out var value) ? value : null;
	}


	string ExpandMacro(string template, Utils.MacrosWrapper mwr)
	{
		// The EXIF cache and the e-mail flag live only for this call, so each Expand call reads
		// them at most once per distinct argument list.
		var exifDict = null as Dictionary<ExifTagEnum, string>;
		var exifArgs = null as string;
		var emailMetadataWasRead = false;
		var isAdditionalMacroshandler = mwr.AdditionalMacroshandler != null;
		var isOnCustomProcessMacro = mwr.OnCustomProcessMacro != null;
		Func<string, string[], string> additionalMacrosHandler = null;
		Func<string, string[], string> customProcessMacroHandler = null;
		// mInp and mOutFileExtension are fields because SplitInfo and the handlers below read them
		// while Expand runs.
		this.mInp = mwr.DataSource;
		// Example: a dstFileExt of "PDF" or ".Pdf" gives ".pdf"; a null extension gives ".".
		this.mOutFileExtension = "." + mwr.dstFileExt?.TrimStart('.').ToLowerInvariant();
		try {
			// The handler is added to any handler the wrapper already has and is removed again in
			// finally.
			mwr.AdditionalMacroshandler += additionalMacrosHandler = (s, a) => {
				// The macro name is compared without its first character.
				string str = s.Substring(1);
				if (str != "DetectedSplitBarcodes") {
					// This reads or reuses the barcode cache for every name except
					// DetectedSplitBarcodes, including the listing names below, so recognition can
					// run even for those.
					this.spia.NumberOfBarcodesAndsplitAndQrPresent(str, out bool hasBarcode, out int SplitMacro, out bool hasAnyQrBarcode);
					var i = 0;
					switch (str) {
					case "HasAnyBarcode":
						return hasBarcode ? "1" : "0";
					case "SplitMacro":
						return SplitMacro > 0 ? "1" : "0";
					case "PagesWithBarcodesCnt":
						return SplitMacro.ToString();
					case "HasQrBarcode":
						return hasAnyQrBarcode ? "1" : "0";
					default:
						if (str.StartsWith("Barcode")) {
							// "Barcode3" is parsed to 3 and returns the third distinct barcode of
							// the file in page order; a name that does not end in a number gives
							// an empty string.
							if (!int.TryParse(str.Substring(7), out i)) {
								((IXLogger)log).Error("Barcode incorrect number: " + str + " is macro: " + s);
								return "";
							}
							if (!this.spia.DetailedBarcodesAndSplit(str, out var sameBarcodes, out var endPage, out var docBarcodesCount, out var fblocks)) {
								((IXLogger)log).Error("Method with error: " + str + " of macro: " + s);
								return "";
							}
							// The range checks run after the barcode data is read; an out of range
							// number gives an empty string, never an exception.
							if (i < 1) {
								((IXLogger)log).Error("Barcode number less than 1: " + str + " is macro: " + s);
								return "";
							}
							if (i > docBarcodesCount) {
								((IXLogger)log).Warning("Barcode number more than amount: " + i + "/" + docBarcodesCount +
									". TL use empty string [" + str + "] for macro: " + s);
								return "";
							}
							// For these output extensions the barcode is lowercased before it is
							// made filename-safe; for any other extension its case is kept.
							var withLower = ".pdf .docx .doc .tif .tiff .png .jpg .jpeg .jp2".Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
							if (withLower.Contains(this.mOutFileExtension))
								return (sameBarcodes?[i - 1] ?? "").ToLowerInvariant().MakeSafeFilename();

							return (sameBarcodes?[i - 1] ?? "").MakeSafeFilename()	;
						} else {
							((IXLogger)log).Warning("Barcode macro not fond: " + s);
							return "";
						}
					// The listing names only log the wrapper's macros and expand to an empty
					// string.
					case "AllMacros":
						((IXLogger)log).Warning(s + " = AllMacros = " + string.Join(", ", mwr.GetKnownMacros()));
						return "";
					case "AllNotEmptyMacros":
						((IXLogger)log).Warning(s + " = AllNotEmptyMacros = " + string.Join(", ", mwr.GetNonEmptyMacros().AddCnt().Select((kvp) => kvp.Key + "=" + kvp.Value)));
						return "";
					case "AllEMailMsgMacros":
						((IXLogger)log).Warning(s + " = AllNotEmptyMacros = " + string.Join(", ", mwr.GetEMailMsgMacros().Select((kvp) => kvp.Key + "=" + kvp.Value)));
						return "";
					case "AllEMailAttMacros":
						((IXLogger)log).Warning(s + " = AllNotEmptyMacros = " + string.Join(", ", mwr.GetEMailAttMacros().Select((kvp) =>
							kvp.Key + ".Name=" + kvp.Value.Name +
							(kvp.Value.ReceiveDate == DateTime.MinValue ? "" : ", ReceiveDate=" + kvp.Value.ReceiveDate.ToString("s")) +
							(kvp.Value.Size == -1 ? "" : ", Size=" + kvp.Value.Size.ToString()) +
							(kvp.Value.Checksum == 0u ? "" : ", Checksum=CRC" + CRC.CRCUpdate(0, kvp.Value.FileData).ToString("x8")) +
							(string.IsNullOrWhiteSpace(kvp.Value.ContentId) ? "" : ", ContentId=" + kvp.Value.ContentId) +
							", Data=" + kvp.Value.FileData.LongLength.ByteSize2ShortString())));
						return "";
					}
				} else {
					// DetectedSplitBarcodes recognises the whole file once per macro name and
					// stores the answer in TemporaryMacro, so later uses in the same wrapper reuse
					// it.
					if (!mwr.TemporaryMacro.ContainsKey(s)) {
						var targetfile = mwr.DataSource ?? "";
						var fblocks = LaunchRecognForFile(ref targetfile, out var pagesWithBarcodesCnt,
							pwd: this.Fiwr.GetArchivePwd(),
							splitBarcodes: true);
						// On failure the literal "(DetectedSplitBarcodes)" is returned, with a
						// Call_Recognition marker stored under that key.
						if (string.IsNullOrEmpty(targetfile)) {
							((IXLogger)log).Error("Recognition call failed for: \"" + mwr.DataSource + "\"");
							mwr.TemporaryMacro["(DetectedSplitBarcodes)"] = "Call_Recognition";
							return "(DetectedSplitBarcodes)";
						}
						this.CountBarcodesAndCacheStampInfo(targetfile, fblocks, pagesWithBarcodesCnt,
							out int docBarcodesCount, out int trueDocBarcodesCount, out var _, out var _,
							out var stampBlocksAreFound, out string[] SplitSameBarcodes, out int[] SplitSameBarcodes_EndPage);
						// Besides the list of document barcodes, the last page of each document is
						// stored as "(SplitEndPage)", in the form "1=3, 2=5".
						mwr.TemporaryMacro[s] = string.Join(", ", SplitSameBarcodes.AddCnt());
						int j = 0;
						mwr.TemporaryMacro["(SplitEndPage)"] = string.Join(", ", SplitSameBarcodes_EndPage.Select((i) => (++j) + "=" + i));
					}
					// A stored Call_Recognition marker makes the macro expand to null.
					var val = mwr.TemporaryMacro[s];
					if (val != null && val.StartsWith("Call_Recognition")) {
						((IXLogger)log).Error("1Macro not fond: " + s);
						return null;
					}
					return val;
				}
			};
			// Only the EXIF template is handled; any other custom macro gives null.
			mwr.OnCustomProcessMacro += customProcessMacroHandler = (template1, args) => {
				if (template1 == "EXIF") {
					// E-mail metadata is loaded into the wrapper's macros at most once per call,
					// and only when the file is an e-mail.
					if (!emailMetadataWasRead && this.TryFillMacrosFromFile(mwr, mwr.DataSource, this.Fiwr.GetArchivePwd())) {
						emailMetadataWasRead = true;
					}
					// The tag values are read again only when the argument list differs from the
					// last one; the same arguments reuse the cached values.
					if (exifDict == null || exifArgs != string.Join(",", args)) {
						exifDict = new Dictionary<ExifTagEnum, string>();
						exifArgs = string.Join(",", args);

						// startIndex equal to args.Length skips the loop for one or two arguments;
						// with three or more, every argument is checked against the map.
						var startIndex = args.Length <= 2 ? args.Length : 0;
						var data = "";

						// Two arguments are joined into one key, e.g. "GPS" and "LatLong" give
						// "GPS_LatLong".
						if (args.Length == 1) {
							data = args[0];
						} else if (args.Length == 2) {
							data = args[0] + "_" + args[1];
						}

						for (var i = startIndex; i < args.Length; i++) {
							if (ExifEx.ExifFromDataMap.ContainsKey(args[i])) {
								data += "_" + args[i];
							} else {
								((IXLogger)log).Warning("Invalid exif macro arg: " + args[i]);
							}
						}

						// With one argument only its own tag is read.
						if (args.Length == 0 || startIndex == 1) {
							exifDict = this.Fiwr.GetExif(this.mInp, ExifEx.ExifFromDataMap[data]);
						} else {
							// With two or more arguments the date and GPS tags are always read as
							// well, and keys not in the map are filtered out; this is how
							// GPS,LatLong gets the coordinate tags it needs.
							exifDict = this.Fiwr.GetExif(this.mInp, (args.Length == 2 ? new[] { data } : args).Where(a => ExifEx.ExifFromDataMap.ContainsKey(a)).Select(a => ExifEx.ExifFromDataMap[a])
							.Concat(new[] { ExifTagEnum.DateTimeOriginal, ExifTagEnum.CreateDate, ExifTagEnum.GPSLatitude, ExifTagEnum.GPSLatitudeRef,
							ExifTagEnum.GPSLongitude, ExifTagEnum.GPSLongitudeRef }).Distinct().ToArray());
						}
					}

					// A file with none of the requested tags expands to null.
					if (exifDict.Count == 0) {
						return null;
					}

					// One argument returns its tag's value directly.
					if (args.Length == 1) {
						return GetExifValue(exifDict, ExifEx.ExifFromDataMap[args[0]]);
					} else if (args.Length == 2) {
						// GPS,LatLong needs latitude, longitude and the latitude reference; the
						// longitude reference may be missing, and then the conversion fails and
						// gives null.
						if (args[0] == "GPS" && args[1] == "LatLong" && exifDict.ContainsKey(ExifTagEnum.GPSLatitude) && exifDict.ContainsKey(ExifTagEnum.GPSLongitude) && exifDict.ContainsKey(ExifTagEnum.GPSLatitudeRef)) {
							if (!TryConvertGpdDmsToDecimal(exifDict[ExifTagEnum.GPSLatitude], exifDict[ExifTagEnum.GPSLatitudeRef], out var latitudeValue, this.log))
								return null;
							if (!TryConvertGpdDmsToDecimal(exifDict[ExifTagEnum.GPSLongitude], GetExifValue(exifDict, ExifTagEnum.GPSLongitudeRef), out var longitudeValue, this.log))
								return null;
							// Example: 51°31'23.76" N and 0°7'39.72" W give "51.52326667;-0.1277",
							// with up to eight decimals and no trailing zeros.
							return $"{latitudeValue:0.########};{longitudeValue:0.########}";
						}
						// Any other pair is looked up by its joined key.
						return GetExifValue(exifDict, ExifEx.ExifFromDataMap[args[0] + "_" + args[1]]);
					} else {
						// With three or more arguments only the first three tags are used, and the
						// first of them that has a value wins.
						var data = "";
						for (var i = 0; i < args.Length; i++) {
							data += args[i];
						}
						return this.ExpandTextMacros(data, GetExifValue(exifDict, ExifEx.ExifFromDataMap[args[0]]), GetExifValue(exifDict, ExifEx.ExifFromDataMap[args[1]]), GetExifValue(exifDict, ExifEx.ExifFromDataMap[args[2]]));
					}
				}
				return null;
			};
			// Any exception during expansion is swallowed and the method returns null.
			return mwr.Expand(template);
		} catch {
		} finally {
			// If the wrapper had no handler before the call, it is set back to null instead of
			// only removing this one.
			if (isAdditionalMacroshandler) {
				mwr.AdditionalMacroshandler -= additionalMacrosHandler;
			} else {
				mwr.AdditionalMacroshandler = null;
			}
			if (isOnCustomProcessMacro) {
				mwr.OnCustomProcessMacro -= customProcessMacroHandler;
			} else {
				mwr.OnCustomProcessMacro = null;
			}
		}
		// Reached only when Expand threw.
		return null;
	}


	public bool TryFillMacrosFromFile(Utils.MacrosWrapper mrs, string filepath, List<string> srcPwd)
	{
		// True only for an e-mail file whose metadata has a non-empty MSG entry; every other case
		// leaves the macros unchanged.
		if (filepath.IsNullOrEmpty())
			return false;
		Utils.FileType fileType = default;
		// The type is taken from the path with the third argument false, without the
		// additionalExts mapping used by GetFileType above.
		if (this.fileInfo.GetFileType(filepath, out fileType, false) != Utils.RC.Ok)
			return false;
		if (FilesInfo.IsEMail(fileType) && this.GetFileMetadata(filepath, in srcPwd, true, out var metadata) == Utils.RC.Ok
			&& !metadata.IsNullOrEmpty() && metadata.Find((x) => x is ITaskProc.FileMetadataMSG) is ITaskProc.FileMetadataMSG msg && !msg.info.IsNullOrEmpty()) {
			mrs.FillEMailMacrosFromDict(msg.info);
			return true;
		}
		return false;
	}


	Utils.RC AddWatermark(Utils.IniFile ini, ref string result, ref string errorDetails)
	{
		var TheOriginalOutFilesList = new List<global::TaskProcessor.Communicator.Tp_ConvertedFile>();
		// The job ini is passed both as the step ini and as the source ini.
		var ret = AddWatermark(ini, ini, TheOriginalOutFilesList, ref errorDetails);
		if (ret == Utils.RC.Ok)
			result = this.GetOutFilesAsString_IfSuccess(TheOriginalOutFilesList);
		return ret;
	}

	/// <summary>
	/// Checks that the http server of [Query] Url (Tp_UploadToHttpSettings) answers, with its authentication and headers
	/// </summary>
	Utils.RC CheckHttpConnection(Utils.IniFile ini, ref string result, ref string errorDetails)
	{
		// Settings come from [Query]; incomplete settings fail before any connection is made.
		var s = Tp_UploadToHttpSettings.FromIni(ini, "Query");
		if (!s.IsDataFilled)
			return Utils.RC.InvalidParameter;

		con.Print("Connecting: " + s.url + "\n", uint.MaxValue, 0xFF000000u);
		var rc = Utils.RC.UndefinedError;
		try {
			// Downloading the URL is the whole check, and the response body is discarded.
			using (var wc = NewHttpClient(s, ini))
				wc.DownloadData(s.url);
			rc = Utils.RC.Ok;
		} catch (Exception e) {
			// A WebException that carries a response means the server answered with an error,
			// giving HttpError; any other failure gives ConnectFailed.
			rc = e is System.Net.WebException we && we.Response != null ? Utils.RC.HttpError : Utils.RC.ConnectFailed;
			errorDetails += "\n" + e.Message;
		}

		if (rc == Utils.RC.Ok) {
			con.Ok("Ok\n");
			var r = new IniFile();
			r.SetInt("Result", "Retcode", (int)rc);
			result = r.ToString();
		} else
			con.Error(" Error: " + rc.GetDescription() + "\n" + errorDetails + "\n");
		// The UI is refreshed after both success and failure.
		tlapp.ForceRefreshUI();
		return rc;
	}

	/// <summary>
	/// Posts the files of [Query] F_n (entry name, mime type, filepath) as multipart/form-data to [Query] Url
	/// </summary>
	Utils.RC UploadFilesToHttp(Utils.IniFile ini, ref string result, ref string errorDetails)
	{
		// Validation order: the settings must be complete, then at least one file is needed.
		var s = Tp_UploadToHttpSettings.FromIni(ini, "Query");
		if (!s.IsDataFilled)
			return Utils.RC.InvalidParameter;
		if (s.filesToUpload.IsNullOrEmpty())
			return Utils.RC.FileListIsEmpty;

		var rc = Utils.RC.UndefinedError;
		try {
			// A new GUID without dashes is used as the boundary for each request.
			var boundary = "----" + Guid.NewGuid().ToString("N");
			// The whole request body, including every file, is built in memory before anything is
			// sent.
			using (var body = new MemoryStream()) {
				foreach (var f in s.filesToUpload) {
					var name = f.Item1.IsNullOrEmpty() ? "file" : f.Item1;
					var mime = f.Item2.IsNullOrEmpty() ? "application/octet-stream" : f.Item2;
					// Each part uses the entry name (default "file"), the file name without its
					// folder, and the mime type (default application/octet-stream).
					var head = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"; filename=\"" + LongPath.GetFileName(f.Item3) +
						"\"\r\nContent-Type: " + mime + "\r\n\r\n";
					var bytes = Encoding.UTF8.GetBytes(head);
					body.Write(bytes, 0, bytes.Length);
					// A file that cannot be read ends with FileIOError before the request is sent.
					bytes = System.IO.File.ReadAllBytes(f.Item3);
					body.Write(bytes, 0, bytes.Length);
					// CRLF ends each part's data, before the next boundary.
					body.Write(new byte[] { 13, 10 }, 0, 2);
				}
				// The closing boundary adds "--" after the boundary text.
				var tail = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
				body.Write(tail, 0, tail.Length);

				con.Print("Uploading " + s.filesToUpload.Count + " file(s) to: " + s.url + "\n", uint.MaxValue, 0xFF000000u);
				using (var wc = NewHttpClient(s, ini)) {
					// The content type must carry the same boundary as the body so the server can
					// split the parts.
					wc.Headers[System.Net.HttpRequestHeader.ContentType] = "multipart/form-data; boundary=" + boundary;
					wc.UploadData(s.url, "POST", body.ToArray());
				}
			}
			rc = Utils.RC.Ok;
		} catch (IOException e) {
			// IOException is caught before the general handler, so read errors are reported
			// separately from network errors.
			rc = Utils.RC.FileIOError;
			errorDetails += "\n" + e.Message;
		} catch (Exception e) {
			// A server response with an error status gives HttpError; any other failure gives
			// UploadFailed.
			rc = e is System.Net.WebException we && we.Response != null ? Utils.RC.HttpError : Utils.RC.UploadFailed;
			errorDetails += "\n" + e.Message;
		}

		if (rc == Utils.RC.Ok) {
			con.Ok("Ok\n");
			var r = new IniFile();
			r.SetInt("Result", "Retcode", (int)rc);
			r.SetInt("Result", "Files", s.filesToUpload.Count);
			result = r.ToString();
		} else
			con.Error(" Error: " + rc.GetDescription() + "\n" + errorDetails + "\n");
		tlapp.ForceRefreshUI();
		return rc;
	}

	/// <summary>
	/// WebClientEx with the timeout ([Query] Timeout), basic authentication and headers of the settings
	/// </summary>
	static WebClientEx NewHttpClient(Tp_UploadToHttpSettings s, Utils.IniFile ini)
	{
		// The timeout is [Query] Timeout, 300000 when the entry is missing.
		var wc = new WebClientEx { timeout = ini.GetInt("Query", "Timeout", 300000) };
		// Basic authentication sends Base64 of UTF-8 "user:password".
		if (s.basicAuthentication)
			wc.Headers[System.Net.HttpRequestHeader.Authorization] = "Basic " + System.Convert.ToBase64String(Encoding.UTF8.GetBytes(s.userName + ":" + s.password));
		// Custom headers are applied last, so a pair with the Authorization name replaces the
		// basic header.
		s.nameValuePairs?.ForEach(p => wc.Headers[p.Item1] = p.Item2);
		return wc;
	}

	// the file whose macros ExpandMacro expands now (MacrosWrapper.DataSource) and the extension of the output file (".pdf")
	string mInp;
	string mOutFileExtension;

	/// <summary>
	/// Created on first use and kept for the life of this TLCore; Cache and Ensure decide when its
	/// data is replaced.
	/// </summary>
	SplitInfo _spia;
	/// <summary>Barcodes of the file whose macros are expanded (mInp), read when first asked</summary>
	SplitInfo spia => _spia ?? (_spia = new SplitInfo(this));

	/// <summary>
	/// Barcodes found on the pages of a file and the documents the file splits into: a document begins at a page whose
	/// barcode differs from the barcode of the document before
	/// </summary>
	internal class SplitInfo
	{
		/// <summary>
		/// The owning TLCore supplies mInp, the task processor and the log.
		/// </summary>
		readonly TLCore tlc;
		string file;											// the file the info is for
		List<Tuple<int, List<string>>> blocks;					// page no, barcodes on it
		string[] docBarcodes;									// every barcode value of the file, in page order
		string[] splitBarcodes;									// the barcode of each document
		int[] splitEndPages;									// the last page of each document
		bool? hasQr;

		internal SplitInfo(TLCore tlc) { this.tlc = tlc; }

		internal void Cache(string file, List<Tuple<int, List<string>>> blocks, string[] docBarcodes, string[] splitBarcodes, int[] splitEndPages)
		{
			this.file = file;
			this.blocks = blocks;
			this.docBarcodes = docBarcodes;
			this.splitBarcodes = splitBarcodes;
			this.splitEndPages = splitEndPages;
			this.hasQr = null;
		}

		// reads the barcodes of mInp unless they are known
		bool Ensure(string macro)
		{
			// The cache is reused while it holds blocks for the same file as mInp.
			if (blocks != null && file == tlc.mInp)
				return true;
			// Recognition reads every page; CountBarcodesAndCacheStampInfo then fills this
			// instance through Cache.
			var targetfile = tlc.mInp ?? "";
			var fblocks = tlc.LaunchRecognForFile(ref targetfile, out int pagesWithBarcodesCnt, pwd: tlc.Fiwr.GetArchivePwd(), splitBarcodes: true);
			if (string.IsNullOrEmpty(targetfile)) {
				((IXLogger)tlc.log).Error("Recognition call failed for: \"" + tlc.mInp + "\" (" + macro + ")");
				return false;
			}
			tlc.CountBarcodesAndCacheStampInfo(targetfile, fblocks, pagesWithBarcodesCnt, out int _, out int _, out var _, out var _, out var _, out var _, out var _);
			// file is set to mInp itself, so a null mInp (read as "") still matches on the next
			// call.
			file = tlc.mInp;
			return true;
		}

		/// <summary>Whether the file has barcodes, the number of its pages with barcodes, whether one of them is a QR code</summary>
		internal void NumberOfBarcodesAndsplitAndQrPresent(string macro, out bool hasBarcode, out int pagesWithBarcodesCnt, out bool hasAnyQrBarcode)
		{
			hasBarcode = false;
			pagesWithBarcodesCnt = 0;
			hasAnyQrBarcode = false;
			// If the file cannot be read, all outputs stay false or zero.
			if (!Ensure(macro))
				return;
			// blocks has one entry per page that has barcodes, so its count is the number of such
			// pages.
			pagesWithBarcodesCnt = blocks.Count;
			hasBarcode = pagesWithBarcodesCnt > 0;
			// QR codes are checked by a second recognition pass limited to QR_CODE, run only for
			// the HasQrBarcode macro and at most once per cached file, since Cache resets hasQr.
			if (hasBarcode && macro == "HasQrBarcode" && hasQr == null) {
				var targetfile = file;
				tlc.LaunchRecognForFile(ref targetfile, out int qrPages, pwd: tlc.Fiwr.GetArchivePwd(), splitBarcodes: true,
					formats: new List<int> { (int)ZXing.BarcodeFormat.QR_CODE });
				// A failed QR pass counts as no QR code.
				hasQr = !string.IsNullOrEmpty(targetfile) && qrPages > 0;
			}
			hasAnyQrBarcode = hasQr == true;
		}

		/// <summary>The barcodes of the file (page order), the barcode and last page of each document it splits into</summary>
		internal bool DetailedBarcodesAndSplit(string macro, out string[] sameBarcodes, out int[] endPage, out int docBarcodesCount, out List<Tuple<int, List<string>>> fblocks)
		{
			sameBarcodes = null;
			endPage = null;
			docBarcodesCount = 0;
			fblocks = null;
			if (!Ensure(macro))
				return false;
			// The arrays are the cached ones, so callers must not change them.
			sameBarcodes = docBarcodes;
			endPage = splitEndPages;
			docBarcodesCount = docBarcodes.Length;
			fblocks = blocks;
			return true;
		}
	}

	/// <summary>
	/// Reads the barcodes of the pages of targetfile (every page if splitBarcodes, else the first one) of the given formats (all if
	/// null); targetfile becomes null if the reading failed
	/// </summary>
	/// <returns>Page no and the barcodes on it, for the pages that have barcodes</returns>
	List<Tuple<int, List<string>>> LaunchRecognForFile(ref string targetfile, out int pagesWithBarcodesCnt, List<string> pwd, bool splitBarcodes, List<int> formats = null)
	{
		pagesWithBarcodesCnt = 0;
		// Page range "all" when splitting, else only page "1"; null formats accept every barcode
		// format.
		var de = new ITaskProc.GetInfo_DataExchange() {
			sFile = targetfile,
			nMode = ITaskProc.EGetInfoMode.GetPagesWithBarcodes,
			sPageRange = splitBarcodes ? "all" : "1",
			naAcceptableBarcodeFormats = formats,
		};
		// Every known password is passed on, for protected files.
		pwd?.ForEach(p => de.saPassword.Add(p));
		RC rc;
		// An exception is logged and handled like a failed return code.
		try {
			rc = this.tpImpl.GetFileInfo(ref de);
		} catch (Exception ex) {
			((IXLogger)log).Error("Barcode recognition failed: " + ex.Message);
			rc = Utils.RC.InternalError;
		}
		// A null targetfile is how callers learn that recognition failed.
		if (rc != Utils.RC.Ok) {
			((IXLogger)log).Error("Barcode recognition of \"" + targetfile + "\": " + rc.GetDescription());
			targetfile = null;
			return null;
		}
		// The count equals the number of returned entries.
		pagesWithBarcodesCnt = de.saPagesWithBarcodes.Count;
		return de.saPagesWithBarcodes;
	}

	/// <summary>
	/// Counts the barcodes that recognition found (fblocks) and splits the file into documents: a document begins at a page
	/// whose first barcode differs from the barcode of the document before. Caches the result for the barcode macros (spia).
	/// </summary>
	void CountBarcodesAndCacheStampInfo(string targetfile, List<Tuple<int, List<string>>> fblocks, int pagesWithBarcodesCnt,
		out int docBarcodesCount, out int trueDocBarcodesCount, out string[] docBarcodes, out int pagesCount,
		out bool stampBlocksAreFound, out string[] SplitSameBarcodes, out int[] SplitSameBarcodes_EndPage)
	{
		// Null blocks are treated as no barcodes.
		fblocks = fblocks ?? new List<Tuple<int, List<string>>>();
		// docBarcodes holds each non-empty value once, in the order of first appearance.
		docBarcodes = fblocks.SelectMany(b => b.Item2).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray();
		docBarcodesCount = docBarcodes.Length;
		stampBlocksAreFound = pagesWithBarcodesCnt > 0;

		var de = new ITaskProc.GetInfo_DataExchange() { sFile = targetfile, nMode = ITaskProc.EGetInfoMode.GetPagesCount };
		// If the page count cannot be read, the highest page with a barcode is used instead, or 0
		// when there are none.
		pagesCount = this.tpImpl.GetDocInfo(ref de) == Utils.RC.Ok ? de.nPages : (fblocks.Count == 0 ? 0 : fblocks.Max(b => b.Item1));

		var barcodes = new List<string>();
		var endPages = new List<int>();
		// Pages are taken in ascending order and only their first barcode is compared.
		foreach (var b in fblocks.Where(b => !b.Item2.IsNullOrEmpty()).OrderBy(b => b.Item1)) {
			// A page whose first barcode equals the current document's barcode continues that
			// document.
			if (barcodes.Count > 0 && barcodes[barcodes.Count - 1] == b.Item2[0])
				continue;
			// A new document closes the previous one on the page before. Example: A on pages 1 and
			// 2, B on page 4, 5 pages in all, gives barcodes A and B with last pages 3 and 5.
			if (endPages.Count > 0)
				endPages[endPages.Count - 1] = b.Item1 - 1;
			barcodes.Add(b.Item2[0]);
			endPages.Add(pagesCount);
		}
		SplitSameBarcodes = barcodes.ToArray();
		SplitSameBarcodes_EndPage = endPages.ToArray();
		trueDocBarcodesCount = SplitSameBarcodes.Length;
		// Caching here lets the barcode macros reuse this result for the same file without running
		// recognition again.
		this.spia.Cache(targetfile, fblocks, docBarcodes, SplitSameBarcodes, SplitSameBarcodes_EndPage);
	}

	/// <summary>
	/// {EXIF(tag1,tag2,tag3…)}: the value of the first of the tags that the file has (e.g. DateTimeOriginal, else CreateDate)
	/// </summary>
	string ExpandTextMacros(string macro, params string[] values)
	{
		// Values are tried in order; an empty string counts as no value, and null is returned when
		// every value is missing.
		var value = values.FirstOrDefault(v => !string.IsNullOrEmpty(v));
		if (value == null)
			((IXLogger)log).Warning("EXIF macro has no value: " + macro);
		return value;
	}

}
}
