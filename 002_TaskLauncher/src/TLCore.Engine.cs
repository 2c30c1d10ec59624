/*
 * Prepares a task processor from INI settings, runs jobs through it, and reports to an owner
 * window. Results, progress callbacks and crash notices are built as INI text and sent as UTF-16
 * in WM_COPYDATA messages by SendResultToOwner. Init_TaskProc creates and configures tpImpl and
 * the log only once and records which step it was on, so failures can be reported. RunJob and the
 * crash handler send a final message, which also cleans up the log. CallbackImpl sends non-final
 * progress messages during a job.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Security;
using System.Security.Permissions;
using Utils;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using FCTaskProc;
using System.Linq;

namespace TaskLauncher
{
  partial class TLCore
  {
    /// <summary>
    /// The attributes let this handler also run for corrupted-state exceptions such as access
    /// violations. The outer catch-all keeps a second failure during crash reporting from escaping
    /// the handler.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    [System.Security.SecurityCritical]
    private void UnhandledException_Handler(Object sender, UnhandledExceptionEventArgs args)
    {
      try
      {
        // Output goes into one fatal record until RestoreOutput, so the helper's crash log and the
        // exception text are grouped under it.
        var logRec = log.RedirectOutputTo(
          log.NewRec_Fatal("TL.An unhandled exception occurred. TaskLauncher crashed"));

        log.TryAppendFromTPHelperLog(RC.PluginTerminatedUnexpectedly, true, "TP Crash log:");

        var ex = args.ExceptionObject as Exception;
        if (ex != null)
          log.Error(ex.ToString());

        log.RestoreOutput(logRec);

        // In hosted mode the owner gets a final answer whose Retcode is also carried numerically
        // in dwData. The processor is released only after this notice is sent.
        if (!IsStandalone)
        {
          var answer = new IniFile();
          answer.SetInt("Result", "Retcode", (int)RC.PluginTerminatedUnexpectedly);
          SendResultToOwner(answer.ToString(), RC.PluginTerminatedUnexpectedly, true);
        }
        if (tpImpl != null)
          tpImpl.Release();
      }
      catch { }
    }
    /// <summary>
    /// Fails softly: errors are logged, never thrown. SendMessage is synchronous, so the unmanaged
    /// buffer holding the text can be freed in finally once the owner has handled the message. A
    /// final send cleans up the log first.
    /// </summary>
    internal void SendResultToOwner(string result, RC resultRc, bool final)
    {
      IntPtr pinnedMem = IntPtr.Zero;
      try
      {
        if (final)
          log.Cleanup();

        // No terminating null is added, so cbData is exactly the encoded length; for example, an
        // 8-character text gives 16 bytes.
        var resultData = Encoding.Unicode.GetBytes(result);
        pinnedMem = Marshal.AllocHGlobal(resultData.Length);
        Marshal.Copy(resultData, 0, pinnedMem, resultData.Length);
        // dwData carries the return code as a number, so the owner can read the status without
        // parsing the text.
        var cpdata = new NativeMethods.COPYDATASTRUCT()
        {
          dwData = (IntPtr)(uint)resultRc,
          cbData = resultData.Length,
          lpData = pinnedMem
        };
        // Clearing the last error first means a nonzero value read afterwards comes from this
        // send.
        NativeMethods.SetLastError(0);
        var r = NativeMethods.SendMessage(ownerHWND, NativeMethods.WM_COPYDATA, thisHWND, ref cpdata);
        var err = OsError.GetLastError();
        // A zero reply and a nonzero error code are checked separately, so both may be logged for
        // one send.
        if (r == IntPtr.Zero)
          log.Warning("TL.send data failed\n");
        if (err != 0)
          log.Error(string.Format("TL.WM_COPYDATA send failed w/err 0x{0:X8}, {1}\n", err, OsError.GetErrorMessage(err)));
      }
      catch (Exception ex)
      {
        log.Error(string.Format("TL.SendResultToOwner err: {0}\n", ex));
      }
      finally
      {
        if (pinnedMem != IntPtr.Zero)
          Marshal.FreeHGlobal(pinnedMem);
      }
    }

    /// <summary>
    /// Whatever Call_TaskProcessor does, the finally block builds the owner's answer, sets the out
    /// parameter and cleans up the log. An exception is turned into UndefinedError, with its text
    /// appended to the error details.
    /// </summary>
    private RC RunJob(string job, out string p_errorDetails)
    {
      var retcode = RC.UndefinedError;
      string errorDetails = "";
      string retmsg = "";
      string debugMsg = "";
      bool shutdownMsg = false;

      try
      {
        retcode = Call_TaskProcessor(job, ref retmsg, ref errorDetails, ref debugMsg, out shutdownMsg);
      }
      catch (Exception ex)
      {
        errorDetails += "\n" + ex;
        retcode = RC.UndefinedError;
      }
      finally
      {
        if (!IsStandalone)
        {
          // When the processor gave no message, a new INI is built holding Retcode plus
          // ErrorDetails and DebugMsg blobs when they are non-empty.
          if (retmsg.IsNullOrEmpty())
          {
            var answ = new IniFile();
            answ.SetInt("Result", "Retcode", (int)retcode);
            if (!errorDetails.IsNullOrEmpty())
              answ.SetBlob("Result", "ErrorDetails", errorDetails.ToUtf16ByteArray());
            if (!debugMsg.IsNullOrEmpty())
              answ.SetBlob("Result", "DebugMsg", debugMsg.ToUtf16ByteArray());
            retmsg = answ.ToString();
          }
          else if ((retcode != RC.Ok) && !errorDetails.IsNullOrEmpty())
          {
            // If the returned message does not parse, a fresh INI is used, so the rebuilt message
            // then holds only ErrorDetails.
            var answ = IniFile.FromString(retmsg) ?? new IniFile();
            if (answ.EntryExists("Result", "ErrorDetails"))
            {
              var s = answ.GetBlobRef("Result", "ErrorDetails")?.ToUnicodeString() ?? "";
              // Existing details are kept and the new ones follow a newline; for example, "A" plus
              // "B" becomes "A\nB".
              answ.SetBlob("Result", "ErrorDetails", (s + "\n" + errorDetails).ToUtf16ByteArray());
            }
            else
              answ.SetBlob("Result", "ErrorDetails", errorDetails.ToUtf16ByteArray());
            retmsg = answ.ToString();
          }

          if (shutdownMsg)
            log.Warning("TL.Сlose on command");
          SendResultToOwner(retmsg, retcode, true);
        }
        p_errorDetails = errorDetails;
        log.Cleanup();
        // The app quits only after the final answer has been sent and the log cleaned up, so the
        // owner gets the result before exit.
        if (shutdownMsg && !IsStandalone)
          tlapp.QuitApp();
      }
      return retcode;
    }

    /// <summary>
    /// Returns false once terminating is set. While the main window is visible, progress goes only
    /// to the console and nothing is sent to the owner.
    /// </summary>
    private bool CallbackImpl(ref ITaskProc.CDataCallback cbData)
    {
      if (terminating)
        return false;
      if (tlapp.IsMainWindowVisible)
      {
        ConsoleCallback(cbData);
        return true;
      }

      if (!IsStandalone)
      {
        IniFile cbdata = new IniFile();
        cbdata.SetBool("Callback", "Alive", true);
        var grain = cbData.nActualGrain;
        // An out-of-range index falls back to 0. For example, nActualGrain 5 with 3 grains gives
        // 0, and an empty list also gives 0. This is why Progress checks for emptiness before
        // indexing.
        if (grain < 0 || grain >= cbData.grains.Count)
          grain = 0;
        cbdata.SetInt("Callback", "Grain", grain);
        cbdata.SetInt("Callback", "Grain", cbData.grains.Count, 1);

        switch (cbData.ps)
        {
          case ITaskProc.CDataCallback.EProcStage.Begin:
            cbdata.SetBool("Callback", "BeginDoc", true);
            break;
          case ITaskProc.CDataCallback.EProcStage.End:
            cbdata.SetBool("Callback", "EndDoc", true);
            break;
          case ITaskProc.CDataCallback.EProcStage.Progress:
            if (cbData.grains.IsNullOrEmpty())
            {
              // A Pos and Pid of -1 mark that there is no progress data.
              cbdata.SetFloat("Callback", "Pos", -1m);
              cbdata.SetInt("Callback", "Pid", -1);
            }
            else
            {
              var activeGraint = cbData.grains[grain];
              // A zero total is replaced by 1 to avoid dividing by zero. For example, nActual 30
              // of nTotal 120 gives Pos 0.25, and invalid progress gives -1.
              var tmp = (decimal)(activeGraint.nTotal == 0 ? 1 : activeGraint.nTotal);
              var pos = activeGraint.bProgressIsValid ? (activeGraint.nActual / tmp) : -1m;
              cbdata.SetFloat("Callback", "Pos", pos);
              cbdata.SetInt("Callback", "Pid", (int)activeGraint.pid);
            }
            break;
          case ITaskProc.CDataCallback.EProcStage.BeginGrain:
            cbdata.SetFloat("Callback", "Pos", 0);
            break;
        }
        // A non-final send, so the log is not cleaned up between callbacks.
        SendResultToOwner(cbdata.ToString(), RC.NoErr_CallbackData, false);
      }
      return (!terminating);
    }

    /// <summary>
    /// Only acts while tpImpl is null; later calls return Ok without reading ini. A null ini gives
    /// the default for each setting. The state string names the current step for the error report.
    /// </summary>
    private RC Init_TaskProc(IniFile ini, ref string errorDetails, ref string debugMsg)
    {
      var state = "";
      if (tpImpl == null)
      {
        ITaskProc.CGlobalSettings gs;
        string setupError, logPath;
        List<string> l;

        state = "Get settings";
        try
        {
          // The value is in megabytes; the default of 512 becomes 536870912 bytes.
          leaksLimit = (ini?.GetLong("Settings", "LeaksLimitMb", 512) ?? 512) * 1024 * 1024;
          restartAfterJobs = ini?.GetInt("Settings", "RestartAfterJobs", 4096) ?? 4096;
          // Zero or negative values fall back to 4096.
          if (restartAfterJobs < 1)
            restartAfterJobs = 4096;
          tempFolderPath = ini?.GetString("Settings", "TempFolderPath", "");
          if (tempFolderPath.IsNullOrEmpty())
            tempFolderPath = LongPath.GetTempPath().GetUniqueFolder(AppName, true);

          log.TPPath = ini?.GetString("Settings", "LogFilePath", "");
          // Without a configured path, both logs go to the temp folder as tp_log.xml and
          // tp_log.xml.2.xml. Otherwise the helper log path is read separately and may be empty.
          if (log.TPPath.IsNullOrEmpty())
          {
            log.TPPath = LongPath.Combine(tempFolderPath, "tp_log.xml");
            log.HelperLogPath = log.TPPath + ".2.xml";
          }
          else
            log.HelperLogPath = ini?.GetString("Settings", "LogFilePath_TP", "");
          // Verbose is the default only when ini exists; a null ini gives Laconic.
          log.VerbosityLevel = ini?.GetEnum<IXLogger.Verbosity>("Settings", "LogVerbosity", IXLogger.Verbosity.Verbose) ?? IXLogger.Verbosity.Laconic;

          gs = new ITaskProc.CGlobalSettings()
          {
            log = this.log,

            // обратные вызовы, для индикации прогресса
            Callback = null,

            // параметры для выполнения задач
            m_sTempFolderPath = tempFolderPath,
            m_sLogFilePath = log.HelperLogPath,
            nTimeoutInMilliseconds = (int)(ini?.GetLong("Settings", "Timeout", 300000) ?? 300000L),
            m_bUseABC = ini?.GetBool("Settings", "UseABC", false) ?? false,
            m_bUseTesseract = ini?.GetBool("Settings", "UseOCR", false) ?? false,
            m_bUseCopyOfTheSourceFile = ini?.GetBool("Settings", "UseCopyOfTheSourceFile", false) ?? false,
            m_bTryUseActiveComInstance = ini?.GetBool("Settings", "TryUseActiveComInstance", false) ?? false
          };
          // The progress callback is attached only when EnableCallback is true or missing.
          if (ini?.GetBool("Settings", "EnableCallback", true) ?? true)
            gs.Callback = CallbackImpl;

          state = "Create CTaskProc";
          tpImpl = new CTaskProc()
          {
            ExpandMacro = ExpandMacro,
            TryFillMacrosFromFile = TryFillMacrosFromFile
          };

          // готовим
          state = "Init() CTaskProc";
          // Init runs before any LoadingSettings values are set.
          tpImpl.Init(gs);
          tpImpl.LoadingSettings.SetValue("PCL.GhostPCLPath", appInfo.GetAppInfo(AppId.GhostPCL)?.exePath);
          tpImpl.LoadingSettings.SetValue("XPS.GhostXPSPath", appInfo.GetAppInfo(AppId.GhostXPS)?.exePath);

          // получим настройки инициализации
          state = "Get settings part2";
          if (ini?.GetBool("Settings", "TryUseSHXFonts", true) ?? true)
          {
            l = new List<string>();
            // Discovered CAD font folders come first and INI-listed ones follow; an empty combined
            // list is stored as null.
            var l4 = appInfo.CollectCADFontFolders();
            if (l4 != null)
              l.AddRange(l4);
            var l3 = ini?.GetStringList("Settings", "SHXFontFolders", null);
            if (l3 != null)
              l.AddRange(l3);

            tpImpl.LoadingSettings.SetValue("CAD.FontsFolders", l.IsNullOrEmpty() ? null : l.ToArray());
          }
          else
            tpImpl.LoadingSettings.SetValue("CAD.FontsFolders", null);
          tpImpl.LoadingSettings.SetValue("CAD.IVHelperPath", LongPath.Combine(AppContext.BaseDirectory, "IVHelper.exe"));
          tpImpl.LoadingSettings.SetValue("KOMPAS.ExecutablePath", appInfo.GetAppInfo(AppId.KOMPAS)?.exePath);
          tpImpl.LoadingSettings.SetValue("CAD.DRHelperPath", LongPath.Combine(AppContext.BaseDirectory, "DRHelper.exe"));
          state = "PostSetup";
          tlapp.SetBuildInfoText($"Config: {Win32.GetAssemblyTargetFramework()} {(IntPtr.Size == 8 ? "x64" : "x32")}, " +
            $"ABC: {gs.m_bUseABC}, OCR: {gs.m_bUseTesseract}, Run as admin: {Win32.IsRunAsAdmin()}");

          con.Ok("Init Ok\n");

          processMemory0 = GetProcessMemory();

          // On failure, if the log file exists, the code tries to delete the locked file and lists
          // the locking processes and whether each was terminated. Setup is then retried once, and
          // only a second failure returns CantCreateLogFile with the collected text.
          if (!log.Setup(out setupError, out logPath))
          {
            var txt = setupError.IsNullOrEmpty() ?
                "TL.Can't create logfile: \"" + logPath + "\"" :
                "TL.Can't create logfile\n" + setupError + "\nFilepath: \"" + logPath + "\"";
            if (logPath.FileExists())
            {
              txt += "\n\nTry to delete locked logfile\n";
              List<Tuple<string, bool, string>> kill_result = null;
              var deleted = logPath.TryDeleteLockedFile(ref kill_result);
              if (!kill_result.IsNullOrEmpty())
              {
                txt += $"({kill_result.Count}) locking process(es) found:\n";
                foreach (var t in kill_result)
                  txt += "\t" + t.Item1 + "\t" + (t.Item2 ? "Terminated" : "Can't terminate") + "\t" + t.Item3 + "\n";
              }
              if (deleted)
                txt += "Delete successfully";
              else
                txt += "Delete failed";
            }
            if (!log.Setup(out setupError, out logPath))
            {
              errorDetails += txt;
              return RC.CantCreateLogFile;
            }
          }

          log.Trace(string.Concat("TL.Started=", tm1.ToString(@"yyyy-MM-dd HH:mm:ss.fff"),
            "\nTL.ctor-exit=", tm2.ToString(@"yyyy-MM-dd HH:mm:ss.fff"), "\nTL.SendMsg=", tm3.ToString(@"yyyy-MM-dd HH:mm:ss.fff")));

          log.TryAppendFromTPHelperLog(RC.Ok, true, "TL.TaskProc initialized! ");
        }
        catch (Exception ex)
        {
          // Any exception becomes TaskProcInitFailed, with the failing step and the three
          // timestamps added to errorDetails.
          errorDetails += "\n" + state + ": " + ex + "\n";
          errorDetails += "TL.Started=" + tm1.ToString(@"yyyy-MM-dd HH:mm:ss.fff") +
              "\nTL.ctor-exit=" + tm2.ToString(@"yyyy-MM-dd HH:mm:ss.fff") +
              "\nTL.SendMsg=" + tm3.ToString(@"yyyy-MM-dd HH:mm:ss.fff");
          con.Error(errorDetails + "\n");
          return RC.TaskProcInitFailed;
        }
      }
      return RC.Ok;
    }

    /// <summary>
    /// Rounds half up for non-negative inputs: 2.345 inches gives 234.5 + 0.5 = 235. The int cast
    /// truncates toward zero.
    /// </summary>
    private int InchToHundredthsOfInchI(decimal inches) => (int)(100 * inches + 0.5m);
    private decimal MMToHundredthsOfInch(decimal mm) => 100 * Utils.Measurement.Convert(96, Utils.Measurement.Unit.Inch, mm, Utils.Measurement.Unit.Millimeter);
    /// <summary>
    /// 25.4 mm per inch, so 8.5 inches gives 215.9 mm.
    /// </summary>
    private decimal Inch2MM(decimal inch) => inch * 25.4m;

  }
}
