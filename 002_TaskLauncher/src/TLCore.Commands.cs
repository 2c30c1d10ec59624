/*
 * The code keeps console-mode state and implements two file-joining operations plus a developer
 * command console. CollageFiles turns non-raster inputs into TIFF files in a temporary folder
 * through ConvertFile. It then hands the raster list to tpImpl.CollageFilesList, either once per
 * file or once for all of them. CombineFiles keeps only the inputs the Merge_FreeImage helper
 * accepts and calls CombineFilesList. On success, both clear the caller's ini, write a Result
 * section into it and serialize it into result. RunCmd splits a typed line and dispatches it, and
 * most commands first call Init_Standalone, which sets up tpImpl once from in-memory settings.
 */
using Utils;
using FCTaskProc;
using System;
using Sys = System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TaskProcessor.Communicator;
using Path = System.IO.Path;

namespace TaskLauncher
{
	internal partial class TLCore
	{
		/// <summary>
		/// Switched by the "dbg-callback" console command; any nonzero integer argument turns it
		/// on.
		/// </summary>
		private bool dbgCallback = false;
		private bool disableConsoleCallback = false;
		/// <summary>
		/// Switched by the "dbg-dump-script" console command, using the same nonzero-means-on rule.
		/// </summary>
		private bool dbgDumpScript = false;
		/// <summary>
		/// Console position captured by SetupConsoleCallback; CleanupConsoleCallback erases text
		/// from one position before it.
		/// </summary>
		private int conPos = 0;
		private int procStageInProcess_Counter = 0;
		/// <summary>
		/// Reset to null by SetupConsoleCallback; if it is non-empty at cleanup, it is printed as a
		/// warning after the progress text is erased.
		/// </summary>
		private string postCallbackMessage = null;
		internal const string AppName = "TaskLauncher";
		internal Sys.DateTime tm2, tm3;
		internal bool isVisibleInSlaveMode = true;
		internal bool diagnoseMode = false;
		internal TPLog log = null;
		internal CTaskProc tpImpl = null;
		internal nint thisHWND = IntPtr.Zero;
		internal nint ownerHWND = IntPtr.Zero;
		internal bool terminating = false;
		private readonly string ownerId_param;
		internal ITLApp tlapp;
		internal Utils.ConsoleBase con = null;
		internal string userConfigError = null;
		internal string tempFolderPath = null;
		private int jobCount = 0;
		internal string currentJob;
		private List<string> garbageFolders = null;
		internal long processMemory0 = 0;
		private static TLCore _tlc = null;
		private Utils.WhatToDoWithUnresolvedMacros unresolvedMacros = Utils.WhatToDoWithUnresolvedMacros.LeaveTheMacroName;
		internal ConvertFileWrapper _cfw = null;
		internal ExtractContentWrapper _ecw = null;
		private FileInfoWrapper _fiwr = null;
		private PrintWrapper _pwr = null;
		private PrintListWrapper _plwr = null;

		//---------------------

		public Utils.RC CollageFiles(Utils.IniFile ini, ref string result, ref string errorDetails)
		{
			Utils.FileType ft = default;
			Utils.RC rc = Utils.RC.UndefinedError;
			string dstDir = null;
			try {
				con.Print("Collage files:\n");
				// The output format selects the collage helper: Pdf uses Collage_FreeImage and
				// Tiff uses Collage_FCImgLib. Any other format, including the Unknown default,
				// returns InvalidParameter before any file is touched.
				var outFormat = Utils.Func.GetFileType(ini, "Query", "OutFormat", fileInfo, 0, Utils.FileType.Unknown);
				ITaskProc.EHelperID helperId;
				switch(outFormat) {
					case Utils.FileType.Pdf:
						helperId = ITaskProc.EHelperID.Collage_FreeImage;
						break;
					case Utils.FileType.Tiff:
						helperId = ITaskProc.EHelperID.Collage_FCImgLib;
						break;
					default:
						return Utils.RC.InvalidParameter;
				}
				// Input paths are all Query entries whose names start with F_.
				var fileList = ini.GetStringEntriesList("Query", "F_");
				if(fileList.IsNullOrEmpty()) {
					return Utils.RC.FileListIsEmpty;
				}
				// Определить callback
				var _steps = new List<ITaskProc.CDataCallback.CGrain>();
				// A single progress grain covers the whole run, with nTotal equal to the number of
				// input files; cd is passed to CallbackImpl before each step, and a false return
				// aborts with Cancel.
				_steps.Add(new ITaskProc.CDataCallback.CGrain() {
					pid = ITaskProc.EProcID.procConvertFile,
					duration = 1.0,
					nActual = 0,
					nTotal = fileList.Count,
					bProgressIsValid = true
				});
				var cd = new ITaskProc.CDataCallback() {
					ps = ITaskProc.CDataCallback.EProcStage.Processing
				};
				int buildMode = ini.GetInt("Query", "BuildMode");
				// Intermediate conversions go into a unique folder under tempFolderPath, which the
				// finally block deletes on every exit path; the collage result itself is written
				// to the request's OutFolder.
				dstDir = tempFolderPath.GetUniqueFolder("collage");
				var __tempFpath = "";
				var convertedFileList = new List<Tp_ConvertedFile>();
				// One conversion request is reused for every input: it converts to TIFF in dstDir
				// with resolution and source password copied from the caller, and only Filepath
				// changes per iteration.
				var tmpIni = new Utils.IniFile();
				tmpIni.SetString("Query", "Verb", "ConvertFile");
				tmpIni.SetString("Query", "OutFolder", dstDir);
				Utils.Func.SetFileType(tmpIni, "Query", "OutFormat", fileInfo, Utils.FileType.Tiff);
				tmpIni.SetInt("Query", "ExistingFileActions", 0);
				tmpIni.SetInt("Query", "MultipageType", 2);
				tmpIni.CopyEntryFrom(ini, "Query", "RasterizationResolution");
				tmpIni.CopyEntryFrom(ini, "Query", "SrcPwd");
				foreach(string fpath in fileList) {
					if(!CallbackImpl(ref cd)) {
						return Utils.RC.Cancel;
					}
					fileInfo.GetFileType(fpath, out ft, false);
					// Raster inputs skip conversion and are passed to the collage under their
					// original paths.
					if(Utils.FilesInfo.IsRaster(ft)) {
						convertedFileList.Add(new Tp_ConvertedFile {
							dstFilePath = fpath,
						});
						continue;
					}
					tmpIni.SetString("Query", "Filepath", fpath);
					// ConvertFile appends whatever it produced to convertedFileList, and its
					// return value is not examined here. An input that yields no output simply
					// contributes nothing.
					ConvertFile(tmpIni, convertedFileList, ref __tempFpath, out var __allEntries);
				}
				// This happens when no input was raster and no conversion produced a file.
				if(convertedFileList.IsNullOrEmpty()) {
					return Utils.RC.FilesNotFound;
				}

                // Инициализировать запрос и запустить операцию
                var collageIni = ini.Clone("Query");
				collageIni.RenameSection("Query", "Collage");
				collageIni.EnumNames("Collage", "F_")?.ForEach(x => collageIni.RemoveEntry("Collage", x));
				var de = new ITaskProc.Collage_DataExchange() {
					saFilesList = convertedFileList.ConvertAll(x => x.dstFilePath).ToArray(),
					helperID = helperId,
					jobIniFile = collageIni,
					SaveSettings = new ITaskProc.CTIFFSaveSettings() {
						sOutFolder = ini.GetString("Query", "OutFolder"),
					},
				};
				de.mw.outFileNameTemplate = ini.GetString("Query", "OutFileNameTemplate", "Collaged.{*DstFileExt}");
				// BuildMode 0 makes one CollageFilesList call per converted file. Each call sets
				// F_0 to that file and names the output after it. The loop stops at the first
				// nonzero rc or empty output, and de is reused, so saOutFilesList afterwards
				// reflects only the last call.
				if(buildMode == 0) {
					// buildMode == 0: "Biulding per lines"
					foreach(var cfe in convertedFileList) {
						if(!CallbackImpl(ref cd)) {
							return Utils.RC.Cancel;
						}
						con.Print($"{cfe}\n");
						// ⏬ Настроить выходной файл
						de.mw.outFileNameTemplate = Path.GetFileName(cfe.dstFilePath);
						// The hex literal formats as "F_0", so each iteration overwrites the same
						// single entry.
						de.jobIniFile.SetString("Collage", $"F_{0x0}", cfe.dstFilePath);
						// ⏬ Запустить операцию
						rc = tpImpl.CollageFilesList(ref de);
						if(rc == 0 && de.saOutFilesList.IsEmpty()) {
							rc = Utils.RC.FileListIsEmpty;
						}
						if(rc != 0) {
							break;
						}
					}
				} else {
					if(!CallbackImpl(ref cd)) {
						return Utils.RC.Cancel;
					}
					// Any other BuildMode writes the whole converted list into the Collage section
					// and makes one call.
					de.jobIniFile.SetConvertedFileList(convertedFileList, "Collage");
					// ⏬ Запустить операцию
					rc = tpImpl.CollageFilesList(ref de);
				}
				// A call that reports success but produced no output files is treated as
				// FileListIsEmpty.
				if(rc == 0 && de.saOutFilesList.IsEmpty()) {
					rc = Utils.RC.FileListIsEmpty;
				}
				if(rc == 0) {
					con.Ok(" Ok \n");
					// The request ini is reused as the response: Retcode 0, Files count and
					// F_0..F_n-1; for example, two outputs give Files=2, F_0 and F_1.
					ini.Clear();
					ini.SetInt("Result", "Retcode", (int)0);
					ini.SetInt("Result", "Files", de.saOutFilesList.Count);
					for(int i = 0; i < de.saOutFilesList.Count; i++) {
						ini.SetString("Result", $"F_{i}", de.saOutFilesList[i].m_sFileName);
					}
					result = ini.ToString();
					tlapp.ForceRefreshUI();
				} else {
					con.Error($"TL.Error: {errorDetails}\n{rc.GetDescription()}\n");
				}
				return rc;
			} catch(Sys.Exception ex) {
				// Exceptions are appended to errorDetails and mapped to InternalError, with the
				// helper log added to the log.
				errorDetails += $"\n{ex.Message}";
				log.TryAppendFromTPHelperLog(Utils.RC.InternalError, true, "TP exception log:");
				return Utils.RC.InternalError;
			} finally {
				dstDir.DeleteFolder();
			}
		}

		public Utils.RC CombineFiles(Utils.IniFile ini, ref string result, ref string errorDetails) {
			Utils.FileType t = default;
			Utils.RC rc = Utils.RC.UndefinedError;
			// The helper info for Merge_FreeImage, queried with installed-app checking, supplies
			// srcFilesList, which decides which inputs can be merged.
			ITaskProc.CHelperInfo hi = new ITaskProc.CHelperInfo() {
				procedureID = ITaskProc.EProcID.procConvertFile,
				checkInstalledApps = true,
			};
			try {
				tpImpl.GetHelperInfo(ITaskProc.EHelperID.Merge_FreeImage, ref hi);
			} catch(Sys.Exception ex) {
				log?.Error(ex.ToString());
				log.TryAppendFromTPHelperLog(Utils.RC.InternalError, true, "TP exception log:");
				return Utils.RC.InternalError;
			}
			var dontMergeFilepaths = new List<string>();
			var filesList = new List<ITaskProc.Combine_DataExchange.InputFileInfo>();
			// F_0, F_1, … are read until the first missing or empty entry. If only F_0 and F_2
			// exist, only F_0 is read.
			for(int i = 0; true; i++) {
				var fpath = ini.GetString("Query", $"F_{i}");
				if(fpath.IsNullOrEmpty()) {
					break;
				}
				fileInfo.GetFileType(fpath, out t, false);
				// Inputs whose type is not in srcFilesList, or all inputs when that list is null,
				// go to dontMergeFilepaths. They are returned to the caller as Result F_ entries.
				if(hi.srcFilesList?.Contains((ITaskProc.EFileType)t) == true) {
					filesList.Add(new ITaskProc.Combine_DataExchange.InputFileInfo() {
						filepath = fpath
					});
				} else {
					dontMergeFilepaths.Add(fpath);
				}
			}
			if(filesList.IsNullOrEmpty()) {
				return Utils.RC.FileListIsEmpty;
			}
			con.Print($"CombineFiles: {filesList.Count}\n");
			// The output is saved as a whole-range PDF, and overwrite behaviour is taken as the
			// integer ExistingFileActions cast to the enum.
			var de = new ITaskProc.Combine_DataExchange() {
				helperID = ITaskProc.EHelperID.Merge_FreeImage,
				saFilesList = filesList,
				SaveSettings = new ITaskProc.CPDFSaveSettings() {
					sPageRange = "all",
					sOutFolder = ini.GetString("Query", "OutFolder"),
					nOverwriteExistingFile = (ITaskProc.ExistingFileActions)ini.GetInt("Query", "ExistingFileActions"),
				}
			};
			de.mw.outFileNameTemplate = ini.GetString("Query", "OutFileNameTemplate", "Combined.{*DstFileExt}");
			// The helper log is cleared first, so the log appended afterwards covers only this
			// combine call.
			log.ClearTPHelperLog();
			// If the call throws, rc stays UndefinedError and the exception text becomes
			// errorDetails, so the failure is reported through the error branch below.
			try {
				rc = tpImpl.CombineFilesList(ref de);
			} catch(Sys.Exception ex) {
				errorDetails = $"{ex}\n";
			}
			if(rc == 0 && de.saOutFilesList.IsEmpty()) {
				rc = Utils.RC.FileListIsEmpty;
			}
			if(rc == 0) {
				con.Ok(" Ok \n");
				log.TryAppendFromTPHelperLog_IfVerbose(rc, true);
				ini.Clear();
				ini.SetInt("Result", "Retcode", (int)rc);
				// Only the first output file is reported, as OutFile.
				ini.SetString("Result", "OutFile", de.saOutFilesList[0].m_sFileName);
				ini.SetStringEntriesList(dontMergeFilepaths, "Result", "F_");
				result = ini.ToString();
			} else {
				con.Error($" Error: {rc.GetDescription()}\n{errorDetails}");
				log.TryAppendFromTPHelperLog(rc, true);
			}
			// The UI is refreshed on both success and failure.
			tlapp.ForceRefreshUI();
			return rc;
		}
		#region Консоль

		internal void SetupConsoleCallback()
		{
			// The position and counters are only captured when the main window is visible;
			// otherwise the previous values are left as they were.
			if (tlapp.IsMainWindowVisible)
			{
				conPos = con.GetConsolePos();
				procStageInProcess_Counter = 0;
				postCallbackMessage = null;
			}
		}

		/// <summary>
		/// Подчистить остатки от консольного прогрессбара
		/// </summary>
		internal void CleanupConsoleCallback()
		{
			if (tlapp.IsMainWindowVisible)
			{
				// Everything from one position before the captured conPos is erased, removing the
				// progress text printed since setup.
				con.ClearTextFromPos(conPos - 1);
				if(!postCallbackMessage.IsNullOrEmpty()) {
					con.Warning(postCallbackMessage);
				}
			}
		}

		#endregion

		internal void RunCmd(string cmdLine)
		{
			// Splitting on double quotes gives quoted segments at odd indexes, which stay whole,
			// and unquoted segments at even indexes, which are split on spaces. For example, run
			// "my script.txt" 3 gives run, my script.txt and 3.
			var argv = cmdLine.Split('"').Select((element, index) => index % 2 == 0 ? element.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) : new[] { element }).SelectMany(element => element).ToList();
			if(!argv.IsEmpty()) {
				RunCmd(argv);
			}
		}

		internal void RunCmd(List<string> argv)
		{
			// The first token selects the command. Commands given too few arguments do nothing and
			// print nothing.
			switch(argv[0]) {
			case "?":
			case "help":
				con.Print("=== Commands: ===\n");
				con.Print("cls - clear console\n");
				con.Print("run <script path> [N] - N is repeat count\n");
				con.Print("show-cnv-helpers <from> <to>\n");
				con.Print("show-cnv-helpers-for-format\n");
				con.Print("show-cnv-chains-for-format <to> [from]: from == null -> from all formats\n");
				con.Print("show-prn-helpers-for-format - format OR all\n");
				con.Print("show-getinfo-helpers-for-format - format OR all\n");
				con.Print("hl show helpers list\n");
				con.Print("dh <HelperName> - disable helper\n");
				con.Print("dbg-callback <0/1> - on/off callback debug mode\n");
				con.Print("dbg-dump-script <0/1> - on/off get current script\n");
				con.Print("dbg-stop <0/1> - 1: load debugger\n");
				con.Print("who-is-locking <filepath> - detect who is locking a file\n");
				con.Print("sinfo - print settings info\n");
				con.Print("force-load-asm\n");

				// The itest commands appear in the help text only in standalone mode, but the
				// switch below dispatches them in every mode.
				if(IsStandalone) {
					con.Print("itestconf <outfolder> <samplefolder>\n");
					con.Print("itest [<hid:HELPER-ID/*> <pid:PROC-ID/*> [<srcf/*>] [<dstf/*>]] - integral test TaskProc\n");
				}
				con.Print("\n");
				break;

			case "cls":
				con.Cls();
				con.Print("");
				break;

			case "run":
				if(argv.Count >= 2)
				{
					RunScript(argv[1], argv.Count >= 3 ? argv[2] : "1");
				}
				break;

			case "show-cnv-helpers":
				if(argv.Count >= 3)
				{
					ShowCnvHelpers(argv[1], argv[2]);
				}
				break;

			case "show-cnv-helpers-for-format":
				if(argv.Count >= 2)
				{
					ShowCnvHelpersForFormat(argv[1]);
				}
				break;
			case "show-cnv-chains-for-format":
				if(argv.Count >= 2)
				{
					ShowConversionsForFormat(argv[1], argv.Count >= 3 ? argv[2] : null);
				}
				break;
			case "show-prn-helpers-for-format":
				if(argv.Count >= 2)
				{
					ShowPrnHelpersForFormat(argv[1]);
				}
				break;
			case "show-getinfo-helpers-for-format":
				if(argv.Count >= 2)
				{
					ShowGetInfoHelpersForFormat(argv[1]);
				}
				break;
			case "hl":
				HelpersList();
				break;

			case "dh":
				if(argv.Count >= 2)
				{
					DisableHelper(argv[1]);
				}
				break;

			case "dbg-callback":
				if(argv.Count >= 2)
				{
					if(int.TryParse(argv[1], out int __out))
					{
						dbgCallback = __out != 0;
						con.Print($"{nameof(dbgCallback)}={dbgCallback}\n");
					}
					else
					{
						con.Warning($"Invalid param: {argv[1]}\n");
					}
				}
				break;

			case "dbg-dump-script":
				if(argv.Count >= 2)
				{
					if(int.TryParse(argv[1], out int __out))
					{
						dbgDumpScript = __out != 0;
						con.Print($"{nameof(dbgDumpScript)}={dbgDumpScript}\n");
					}
					else
					{
						con.Warning($"Invalid param: {argv[1]}\n");
					}
				}
				break;

			case "dbg-stop":
				if(argv.Count >= 2)
				{
					if(int.TryParse(argv[1], out int __out))
					{
						DbgStop = __out != 0;
						con.Print($"{nameof(DbgStop)}={DbgStop}\n");
					}
					else
					{
						con.Warning($"Invalid param: {argv[1]}\n");
					}
				}
				break;

			case "sinfo":
				Sinfo();
				break;

			case "who-is-locking":
				if(argv.Count >= 2)
				{
					WhoIsLocking(argv[1]);
				}
				break;

			case "force-load-asm":
				ForceLoadAllAssemblies();
				break;

			case "test":
				Test();
				break;

			case "itestconf":
				Tp_IntegralTestConf(argv);
				break;

			case "itest":
				Tp_IntegralTest(argv);
				break;

			default:
				con.Warning($"Illegal: {argv[0]}\n");
				break;

			}
		}

		/// <summary>
		/// Только для standalone
		/// </summary>
		/// <returns></returns>
		internal bool Init_Standalone()
		{
			// Once tpImpl exists, this returns true at once, so each console command can call it
			// freely and initialization runs only once.
			if(tpImpl is not null) {
				return true;
			}
			tlapp.SetMainWindowTitle("TaskLauncher (Standalone mode)");
			var errorDetails = "";
			var userConfigErrors = "";
			// The TaskProc settings come from an in-memory ini rather than a file.
			var iniMem = Utils.IniFile.FromString("[Settings]\nUseABC=0\nUseOCR=1\nLogVerbosity=\"Verbose\"\n");
			// A failure is printed, but userConfigErrors is not shown.
			var rc = Init_TaskProc(iniMem, ref errorDetails, ref userConfigErrors);
			if(rc != Utils.RC.Ok) {
				con.Error("Init-TP failed: " + rc.GetDescription() + "\n" + errorDetails + "\n");
			}
			// The Cfw property is read and its value discarded, so only its getter runs.
			_ = Cfw;
			return rc == Utils.RC.Ok;
		}

		/// <summary>
		/// Выдать список доступных хелперов
		/// </summary>
		private void HelpersList()
		{
			if (!Init_Standalone())
			{
				return;
			}
			var hi = new ITaskProc.CHelperInfo();
			foreach (ITaskProc.EHelperID hid in Enum.GetValues(typeof(ITaskProc.EHelperID)))
			{
				// The enum value -1 is skipped.
				if (hid != (ITaskProc.EHelperID)(-1))
				{
					bool __helperIsAvailable = false;
					try
					{
						hi.procedureID = ITaskProc.EProcID.procConvertFile;
						hi.checkInstalledApps = true;
						// The first query asks about conversion with installed-app checking; its
						// result decides whether the helper name is printed with Ok or Info
						// styling.
						if(Utils.RC.Ok == tpImpl.GetHelperInfo(hid, ref hi)) {
							__helperIsAvailable = true;
						}
					}
					catch (Exception ex)
					{
						con.Error($"{ex}\n");
					}
					if (__helperIsAvailable)
					{
						con.Ok($"\"{hid}\"\t");
					}
					else
					{
						con.Info($"\"{hid}\"\t");
					}

					try
					{
						// Every procedure ID is then tried without the installed-app check, and
						// the ones the helper reports Ok for are printed on the same line; hi is
						// reused across these queries.
						foreach (ITaskProc.EProcID pid in Enum.GetValues(typeof(ITaskProc.EProcID)))
						{
							hi.procedureID = pid;
							hi.checkInstalledApps = false;
							if (Utils.RC.Ok == tpImpl.GetHelperInfo(hid, ref hi))
							{
								con.Print($" {pid}");
							}
						}
					}
					catch (Exception ex)
					{
						con.Error($"{ex}\n");
					}
					con.Print("\n");
				}
			}
		}

		/// <summary>
		/// Отключить хелпер
		/// </summary>
		private void DisableHelper(string helperName)
		{
			if (Init_Standalone())
			{
				// A name that does not parse maps to -1. Matching codecs are removed from Cfw and
				// the message says whether any were found; the id is added to disabledHelpers in
				// both cases.
				var hid = helperName.TryEnumParse((ITaskProc.EHelperID)(-1), true);
				con.Print($"dh {hid}: {(Cfw.codecs.RemoveAll(x => x.helperId == hid) > 0 ? "Helper disabled" : "Helper not found")}\n");
				disabledHelpers.Add(hid);
			}
		}

		/// <summary>
		/// Исполнить сценарий.
		/// </summary>
		/// <param name="scriptFilepath">Путь к файлу сценария.</param>
		/// <param name="repeat">Количество повторов.</param>
		private void RunScript(string scriptFilepath, string repeat)
		{
			if (!Init_Standalone())
			{
				return;
			}
			string script;
			try
			{
				script = File.ReadAllText(scriptFilepath);
			}
			catch (Exception ex)
			{
				con.Error($"Read error: {scriptFilepath}, {ex.Message}\n");
				return;
			}
			con.Print($"Run script: {scriptFilepath}\n");
			tlapp.ForceRefreshUI();
			int __rep;
			// If repeat does not parse, __rep stays 0 and the script does not run; RunCmd passes
			// "1" when no count is given.
			int.TryParse(repeat, out __rep);
			for (int i = 0; i < __rep; i++)
			{
				if(__rep > 1) {
					con.Print($"Run script {i + 1} of {__rep}\n");
				}
				// Each repetition runs the same script text; a failing run is reported but does
				// not stop the remaining repetitions.
				var rc = RunJob(script, out var errorDetails);
				if (rc != Utils.RC.Ok)
				{
					con.Error($"RunScript-rc={rc.GetDescription()}\n{errorDetails}\n");
				}
				tlapp.ForceRefreshUI();
			}
		}

		/// <summary>
		/// Показать список хелперов которые реализуют конвертацию
		/// </summary>
		/// <param name="from">Расширение исходного файла</param>
		/// <param name="to">Расширение результирующего файла</param>
		private void ShowCnvHelpers(string from, string to)
		{
			if (!Init_Standalone())
			{
				return;
			}
			Utils.FileType ft_src = default, ft_dst = default;
			fileInfo.GetFileType(from, out ft_src);
			fileInfo.GetFileType(to, out ft_dst);
			if (ft_src == Utils.FileType.Unknown)
			{
				con.Error($"Unknown file type \"{from}\"\n");
				return;
			}
			if (ft_dst == Utils.FileType.Unknown)
			{
				con.Error($"Unknown file type \"{to}\"\n");
				return;
			}
			con.Print($"{ft_src}->{ft_dst}\n");
			// A settings line is built in the form SetHelper_<src>_<dst>="A","B". A comma is added
			// before every helper that differs from the first, and the helpers are listed in the
			// order returned, not by priority.
			var s = $"SetHelper_{ft_src}_{ft_dst}=";
			var hs = Cfw.GetConvertHelpers(ft_src, ft_dst);
			con.Print($"Found {hs.Count} helpers:\n");
			foreach (var h in hs)
			{
				con.Print($"\t{h}\n");
				if (h != hs.First())
				{
					s += ",";
				}
				s += $"\"{h}\"";
			}
			con.Info(s + "\nUnsorted by priority!\n");
		}

		private void ShowCnvHelpersForFormat(string to)
		{
			if (!Init_Standalone())
			{
				return;
			}
			Utils.FileType ft_dst = default;
			fileInfo.GetFileType(to, out ft_dst);
			con.Print($"dst: {ft_dst}\n");
			if (ft_dst == Utils.FileType.Unknown)
			{
				con.Error($"Unknown file type!\n");
				return;
			}
			var rc = Cfw.GetConversionsForFormat(ft_dst, out var hs);
			if (rc == Utils.RC.Ok)
			{
				// Сортировка по количеству (1)-priority (2)
				hs.Sort(delegate (Tuple<Utils.FileType, List<ITaskProc.EHelperID>> a, Tuple<Utils.FileType, List<ITaskProc.EHelperID>> b)
				{
					if (a.Item2.Count < b.Item2.Count)
					{
						return -1;
					}
					if (a.Item2.Count == b.Item2.Count)
					{
						if (a.Item2.SequenceEqual(b.Item2))
						{
							return 0;
						}
						return (int)a.Item2[0] - (int)b.Item2[0];
					}
					return 1;
				});
				foreach (var h in hs)
				{
					string s = "";
					// Helper names are joined with " / ", and the separator is skipped after any
					// element equal to the last one.
					foreach (var e in h.Item2)
					{
						s += Enum.GetName(typeof(ITaskProc.EHelperID), e);
						if (e != h.Item2.Last())
						{
							s += " / ";
						}
					};
					con.Print($"\t{h.Item1} -> {ft_dst}; Helpers={s}\n");
				}
				// An empty result prints EMPTY and is still followed by Ok, because only a non-Ok
				// rc counts as an error.
				if (hs.Count == 0)
				{
					con.Print($"\tEMPTY\n");
				}
				con.Ok($" Ok \n");
			}
			else
			{
				con.Error($"Error: {rc.GetDescription()}\n");
			}
		}
	}
}
