/*
 * Drives an external task-launcher executable over window messages. Set creates a hidden message
 * window whose handle is passed to the child on its command line; AttachProcess starts the child
 * and polls until WndProc receives the child's own window handle. Execute then checks the
 * connection, sends the query with WM_COPYDATA and polls in QUANTUM steps until WndProc flags the
 * job ended, applying an inactivity timeout, a total timeout and cancellation. A thread-pool wait
 * on the process handle detects exits, and WaitProcessClosing or ForceCloseProcess reset the
 * attachment so the next Execute starts a fresh child.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Utils;

namespace TaskProcessor.Communicator
{
    public class DataTransfer : IDisposable
    {
        public string ownerId;
        public string extraCmdLineParams;

        /// <summary>
        /// Polling step in milliseconds; the retry counters in Execute add this value, so they
        /// measure roughly elapsed milliseconds.
        /// </summary>
        private const int QUANTUM = 10;
        private const int WM_EXECUTORHWND = 1124;
        private const int WM_NOTIFYCLOSE = 1125;
        private const int WM_CHECKCONNECTION = 1126;
        private const int WM_KILLYOURSELF = 1127;
        private const int EXECUTOR_CONNCHECK_OK = 2018;
        private string exeFile;
        private string jobResult;
        protected long responseTimeout_msec, taskProcessingTimeout_msec;
        private bool tlVisible;

        /// <summary>
        /// Counts queries sent since the last orderly close; WaitCallback reports an unexpected end
        /// only when this is above zero.
        /// </summary>
        private volatile int queryCount = 0;
        /// <summary>
        /// Set true only after the handshake in AttachProcess1, and cleared by ForceCloseProcess.
        /// </summary>
        private volatile bool attached = false;
        /// <summary>
        /// Raised by WndProc for interim callback payloads and consumed by the Execute polling
        /// loop.
        /// </summary>
        private volatile bool callbackDataRecieved = false;
        private volatile RC jobResultRc;

        private FakeWindow msgQueueWindow;

        private Process process;
        private RegisteredWaitHandle hWaitHandle;
        private ManualResetEvent waitObject;

        protected XmlLogger log;

        /// <summary>
        /// True only after the handshake stored the child's window handle and attachment was
        /// confirmed.
        /// </summary>
        public bool ReadyForWork { get { return attached && executorHWND != IntPtr.Zero; } }
        public IntPtr HWND { get { return msgQueueWindow?.HWND ?? IntPtr.Zero; } }
        public string ErrorDetails { get; set; } = "";

        protected volatile IntPtr masterHWND = IntPtr.Zero;
        private volatile IntPtr executorHWND = IntPtr.Zero;
        /// <summary>
        /// Starts true so no wait loop runs before the first query; Execute clears it and WndProc
        /// or ForceCloseProcess sets it again.
        /// </summary>
        private volatile Boolean jobEnded = true;
        /// <summary>
        /// Cleared during a deliberate close so WaitCallback does not treat the resulting exit as a
        /// crash.
        /// </summary>
        private volatile Boolean unexpectedEnd = true;
        

        public DataTransfer()
        {
        }

        public void Dispose()
        {
            Clear();
            process?.Dispose();
            msgQueueWindow?.Dispose();
        }

        /// <summary>
        /// The message window is created once and reused; Clear first shuts down any attached
        /// child. Settings are stored even when window creation fails, in which case the window's
        /// error text is returned and the result is false.
        /// </summary>
        public bool Set(XmlLogger log, string exeFile, bool pathIsAbsolute, long responseTimeout_msec, long taskProcessingTimeout_msec, bool tlVisible, out string errorDetails)
        {
            errorDetails = null;
            if (msgQueueWindow == null) msgQueueWindow = new FakeWindow();

            Clear();
            masterHWND = msgQueueWindow.Create();
            msgQueueWindow.Hook = WndProc;

            this.log = log;
            // A relative path is resolved against the application base directory.
            this.exeFile = pathIsAbsolute ? exeFile : LongPath.Combine(AppContext.BaseDirectory, exeFile);
            this.responseTimeout_msec = responseTimeout_msec;
            this.taskProcessingTimeout_msec = taskProcessingTimeout_msec;
            this.tlVisible = tlVisible;
            if (masterHWND == IntPtr.Zero)
            {
                errorDetails = msgQueueWindow.errorDetails;
                return false;
            }
            return true;
        }

        public void Clear()
        {
            WaitProcessClosing("Clear");

            if (masterHWND != IntPtr.Zero)
            {
                masterHWND = IntPtr.Zero;
                msgQueueWindow?.Clear();
            }
        }

        /// <summary>
        /// Attaches on first use, verifies the child answers WM_CHECKCONNECTION, sends the query
        /// and blocks until a final result, timeout or cancel. The returned RC comes from the
        /// message that ended the job, adjusted by the checks at the end.
        /// </summary>
        public RC Execute(string queryData, out string result)
        {
            result = "";

            if (!attached)
            {
                var rc = AttachProcess();

                if (rc != RC.Ok)
                {
                    log?.Error($"TLC.Loading failed: \"{rc.GetDescription()}\"");
                    return rc;
                }

                if (!attached)
                {
                    log?.Error($"TLC.Loading failed: TaskLauncher not attached");
                    return RC.ConnectFailed;
                }
            }
            if (!ReadyForWork)
            {
                log?.Error($"TLC.No connection!");
                return RC.ConnectFailed;
            }

            int retries = 0;
            // Any reply other than EXECUTOR_CONNCHECK_OK starts a retry loop of about 2000 ms (200
            // steps of 10 ms) before the child is killed.
            if ((int)NativeMethods.SendMessage(executorHWND, WM_CHECKCONNECTION, masterHWND, IntPtr.Zero)
                != EXECUTOR_CONNCHECK_OK)
            {
                log?.Warning($"TLC.Plugin not responding");

                retries = 0;
                do
                {
                    Thread.Sleep(QUANTUM);
                    OnWaitForTL();
                    retries += QUANTUM;
                    if (retries > 2000)
                    {
                        log?.Warning($"TLC.-> force to reload!");
                        ForceCloseProcess("Execute0");
                        return RC.ConnectFailed;
                    }
                } while ((int)NativeMethods.SendMessage(executorHWND, WM_CHECKCONNECTION, masterHWND, IntPtr.Zero)
                    != EXECUTOR_CONNCHECK_OK);
                log?.Ok($"TLC.Reload");
            }

            queryCount++;
            jobEnded = false;
            jobResultRc = RC.PluginTerminatedUnexpectedly;
            callbackDataRecieved = false;
            ErrorDetails = "";
            var allocatedData = IntPtr.Zero;
            try
            {
                // Encoding.Unicode yields UTF-16 bytes, two per character, so "abc" becomes 6
                // bytes; the receiving side divides cbData by 2 the same way.
                var asciiData = System.Text.Encoding.Unicode.GetBytes(queryData);
                allocatedData = Marshal.AllocHGlobal(asciiData.Length);
                Marshal.Copy(asciiData, 0, allocatedData, asciiData.Length);
                var cds = new NativeMethods.COPYDATASTRUCT {
                    dwData = IntPtr.Zero, cbData = asciiData.Length, lpData = allocatedData };
                // Clearing the last error first keeps a stale code from being reported as a
                // failure of this send.
                NativeMethods.SetLastError(0);
                var rok = NativeMethods.SendMessage(executorHWND, NativeMethods.WM_COPYDATA, masterHWND, ref cds);
                var err = OsError.GetLastError();

                if (rok == IntPtr.Zero) log?.Warning($"TLC.send data failed");
                if (err != 0)
                {
                    log?.Error($"TLC.WM_COPYDATA send failed w/err 0x{err:X8} ({OsError.GetErrorMessage(err)}); bufsize={asciiData.Length}");
                }
            }
            catch (Exception ex)
            {
                log?.Error($"TLC.send data failed w/err {ex}");
            }
            finally
            {
                // SendMessage returns only after the receiver handled WM_COPYDATA, so the buffer
                // is released once the call is done.
                if (allocatedData != IntPtr.Zero) Marshal.FreeHGlobal(allocatedData);
            }

            // callBackStartTime is reset on each callback, making responseTimeout an inactivity
            // limit, while jobStartTime bounds the whole job. With 5000 and 60000 ms, callbacks
            // every 3 s keep the job alive until the 60 s total limit.
            var callBackStartTime = DateTime.Now.Ticks;
            var jobStartTime = callBackStartTime;

            // Ends when WndProc receives a final result or ForceCloseProcess runs, for example
            // after the child exited.
            while (!jobEnded)
            {
                Thread.Sleep(QUANTUM);
                OnWaitForTL();

                if (TimeSpan.FromTicks(DateTime.Now.Ticks - callBackStartTime).TotalMilliseconds > responseTimeout_msec)
                {
                    ForceCloseProcess("Execute1");
                    log?.Warning($"TLC.No response from TL for {TimeSpan.FromMilliseconds(responseTimeout_msec)}. Plugin timed out after {TimeSpan.FromTicks(DateTime.Now.Ticks - jobStartTime)}");
                    return RC.PluginTimeout;
                }

                if (TimeSpan.FromTicks(DateTime.Now.Ticks - jobStartTime).TotalMilliseconds > taskProcessingTimeout_msec)
                {
                    ForceCloseProcess("Execute2");
                    log?.Warning($"TLC.Plugin timed out after {TimeSpan.FromMilliseconds(taskProcessingTimeout_msec)}");
                    return RC.PluginTimeout;
                }

                // Cancellation kills the child instead of waiting, so the next Execute reattaches.
                if (IsCancelling())
                {
                    ForceCloseProcess("Execute3");
                    log?.Warning($"TLC.Plugin canceled");
                    return RC.Cancel;
                }

                // The flag is cleared before the handler runs so a callback arriving meanwhile is
                // seen on the next step.
                if (callbackDataRecieved)
                {
                    callbackDataRecieved = false;
                    callBackStartTime = DateTime.Now.Ticks;
                    OnCallback(jobResult);
                }
            }

            // The payload is parsed as INI text; Result/Retcode supplies the plugin's own code,
            // and optional DebugMsg and ErrorDetails blobs are logged.
            var res = RC.UndefinedError;
            if (!jobResult.IsNullOrEmpty())
            {
                var xRes = new IniFile();
                if (xRes.LoadFromString(jobResult))
                {
                    res = (RC)xRes.GetInt("Result", "Retcode", (int)RC.UndefinedError);

                    var ERR_DbgMsg = xRes.GetBlobRef("Result", "DebugMsg")?.ToUnicodeString();
                    if (ERR_DbgMsg == null) ERR_DbgMsg = "";
                    if (!ERR_DbgMsg.IsNullOrEmpty()) log?.Error("TLC.Debug message: " + ERR_DbgMsg);

                    var ERR_Details = xRes.GetBlobRef("Result", "ErrorDetails")?.ToUnicodeString();
                    if (ERR_Details == null) ERR_Details = "";
                    if (!ERR_Details.IsNullOrEmpty())
                    {
                        ErrorDetails = ERR_Details;
                        log?.Error("TLC.Error details: " + ERR_Details);
                    }
                }
            }

            result = jobResult;

            // After a crash or possible damage the child is closed so the next Execute starts a
            // new one.
            if (jobResultRc == RC.PluginTerminatedUnexpectedly || jobResultRc == RC.PluginMayBeDamaged)
            {
                log?.Error("TLC.Failed: " + jobResultRc.GetDescription());
                WaitProcessClosing("Execute-1");
            }
            else if (jobResultRc == RC.PluginRestartRequest)
            {
                log?.Warning("TLC.Plugin restart request");
                // A restart request returns the code from the payload when one was parsed,
                // otherwise the request code itself.
                if (res != RC.UndefinedError) jobResultRc = res;
                WaitProcessClosing("Execute-2");
            }
            else if (jobResultRc == RC.Ok && result.IsNullOrEmpty())
            {
                log?.Warning("TLC.Result is empty");
                jobResultRc = RC.InternalError;
            }

            return jobResultRc;
        }

        ~DataTransfer()
        {
            Clear();
        }

        /// <summary>
        /// Asks the child to quit, then waits up to 10 s for attached to drop, which happens when
        /// WM_NOTIFYCLOSE reaches WndProc; ForceCloseProcess then runs regardless. Does nothing
        /// when not attached.
        /// </summary>
        private void WaitProcessClosing(string from)
        {
            if (!attached) return;

            log?.Info($"TLC.Closing… (From: \"{from}\")");
            unexpectedEnd = false;
            NativeMethods.SendMessage(executorHWND, WM_KILLYOURSELF, masterHWND, (IntPtr)0);

            var closingStartTime = DateTime.Now.Ticks;
            while (attached)
            {
                Thread.Sleep(QUANTUM);
                OnWaitForTL();
                if (TimeSpan.FromTicks(DateTime.Now.Ticks - closingStartTime).TotalMilliseconds > 10000)
                {
                    log?.Info($"TLC.TL-close timed out after {TimeSpan.FromTicks(DateTime.Now.Ticks - closingStartTime)}");
                    break;
                }
            }
            var span = TimeSpan.FromTicks(DateTime.Now.Ticks - closingStartTime);
            if (span > TimeSpan.FromSeconds(3))
            {
                log?.Warning($"TLC.Waited: {span}");
            }
            // Cleans up a child that did not quit in time; after a clean quit attached is already
            // false, but a leftover process object is still released.
            ForceCloseProcess("WaitProcessClosing");

            // Restored afterwards so later exits are again treated as unexpected.
            unexpectedEnd = true;
            queryCount = 0;
        }

        /// <summary>
        /// Unregisters the exit wait before killing, so the kill is not reported again through
        /// WaitCallback, then resets all connection state and marks the job ended so Execute's wait
        /// loop stops.
        /// </summary>
        public void ForceCloseProcess(string from)
        {
            if (attached || process != null)
            {
                log?.Info($"TLC.Cleanup; ForceClose. From: \"{from}\"; attached: \"{attached}\" process: \"{(process == null ? "null" : "present")}\"");
                if (hWaitHandle != null)
                {
                    hWaitHandle.Unregister(waitObject);
                    hWaitHandle = null;
                    waitObject.Dispose();
                    waitObject = null;
                }

                if (process.KillProcess(out var err, out var retcode, true))
                    log?.Info($"TLC.TL Immediately closed");
                else if (retcode)
                    log?.Info($"TLC.TL closed");
                else
                    log?.Warning(err.IsNullOrEmpty() ? $"TLC.Close TL failed" : $"TLC.Close TL failed: \"{err}\"");

                process = null;
                executorHWND = IntPtr.Zero;
                attached = false;
                jobEnded = true;
            }
        }

        /// <summary>
        /// Up to three attempts, pausing 1 s after process-creation, connection or early-exit
        /// failures; any other code, including Ok, is returned at once.
        /// </summary>
        private RC AttachProcess()
        {
            RC rc = RC.CreateProcessFailed;
            for (var i = 0; i < 3; i++)
            {
                rc = AttachProcess1();
                if (rc == RC.CreateProcessFailed || rc == RC.ConnectFailed || rc == RC.ProcessUnexpectedlyExited)
                {
                    log?.Warning($"Try to restart TL#{i + 2}");
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    continue;
                }
                return rc;
            }
            return rc;
        }

        private RC AttachProcess1()
        {
            if (attached) return RC.Ok;

            var logR = log?.RedirectOutputTo(log?.NewRec_Error($"TLC.Load TaskProc \"{exeFile}\""));
            RC retcode = RC.UndefinedError;
            try
            {
                process = null;
                try
                {
                    // IntPtr formats as a decimal number, so a window handle of 0x1234 yields
                    // "--standalone 0 --hwnd 4660 --visible 0" when hidden.
                    var args = $"--standalone 0 --hwnd {masterHWND} --visible {(tlVisible ? 1 : 0)}";
                    if (!ownerId.IsNullOrEmpty()) args += $" --ownerId:{ownerId}";
                    if (!extraCmdLineParams.IsNullOrEmpty())
                        args += " " + extraCmdLineParams;

                    if (tlVisible)
                        process = Process.Start(exeFile, args);
                    else
                        process = Win32.StartProcessSilent(exeFile, args);
                    if (process == null)
                    {
                        log?.Error($"TLC.Сan't create process (null)");
                        return retcode = RC.CreateProcessFailed;
                    }
                    if (process.HasExited)
                    {
                        log?.Error($"TLC.process unexpectedly exited");
                        return retcode = RC.ProcessUnexpectedlyExited;
                    }
                }
                catch (Exception ex)
                {
                    log?.Error($"TLC.\"{exeFile}\" creation process throws an exception");
                    log?.Error(ex.ToString());
                    return retcode = RC.CreateProcessFailed;
                }
                log?.Info($"TLC.TL Started");
                // The event's handle is replaced by the process handle (not owned), so the
                // one-shot thread-pool wait fires when the child exits.
                waitObject = new ManualResetEvent(true) {
                    SafeWaitHandle = new SafeWaitHandle(process.Handle, false)
                };
                hWaitHandle = ThreadPool.RegisterWaitForSingleObject(
                    waitObject, WaitCallback, this, Timeout.Infinite, true);

                log?.Info($"TLC.TL Wait connection");
                var startTime = DateTime.Now;

                int retries = 0;
                // Polls in 4 ms steps for up to 40000 ms, about 10000 steps; process becomes null
                // if ForceCloseProcess ran meanwhile, for example from WaitCallback on an early
                // exit.
                while (executorHWND == IntPtr.Zero)          // то есть пока в WndProc не пришел ExecutorHWND, который затем присваевается переменной executorHWND
                {
                    Thread.Sleep(4);
                    OnWaitForTL();

                    if (process == null)
                    {
                        log?.Error($"TLC.Severe error loading \"{exeFile}\"");
                        return retcode = RC.ProcessUnexpectedlyExited;
                    }

                    retries += 4;
                    if (retries > 40 * 1000)
                    {
                        log?.Error($"TLC. <-> TL 1-st connection timeout: {40 * 1000} msec");
                        ForceCloseProcess("AttachProcess1");
                        return retcode = RC.ConnectFailed;
                    }
                }
                attached = true;
                var span = DateTime.Now - startTime;
                log?.Ok($"TLC.Attached. Connection: {span.TotalSeconds} sec");
                // The OnLoad hook's code becomes the result, so a subclass can reject a freshly
                // attached child.
                retcode = OnLoad();
            }
            catch (Exception ex)
            {
                log?.Error(ex.ToString());
            }
            finally
            {
                log?.RestoreOutput(logR?.Set(retcode));
            }
            return retcode;
        }

        /// <summary>
        /// Runs on a thread-pool thread when the child process exits.
        /// </summary>
        private void WaitCallback(Object state, Boolean timedOut)
        {
            log?.Info($"TLC.WaitCallback: TL ended. Unexpectedly: {unexpectedEnd}");
            if (unexpectedEnd)
            {
                ForceCloseProcess("WaitCallback");
                if (queryCount > 0)
                {
                    OnExecutorUnexpectedEnd();
                    queryCount = 0;
                }
            }
        }

        protected virtual void OnExecutorUnexpectedEnd() { }

        /// <summary>
        /// The handshake is accepted only when lParam equals this side's window handle; every other
        /// message must carry the child's handle in wParam or is left unhandled.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_EXECUTORHWND && lParam == masterHWND)
            {
                handled = true;
                executorHWND = wParam;
                return IntPtr.Zero;
            }
            else if (wParam != executorHWND)
            {
                return IntPtr.Zero;
            }
            else
            {
                handled = true;
                switch (msg)
                {
                    case NativeMethods.WM_COPYDATA:
                        try
                        {
                            var cds = (NativeMethods.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(NativeMethods.COPYDATASTRUCT));
                            // dwData carries an RC: NoErr_CallbackData marks an interim payload,
                            // and any other value ends the job with that code.
                            var rc = (RC)(int)cds.dwData;
                            if (rc == RC.NoErr_CallbackData)
                                callbackDataRecieved = true;
                            else
                            {
                                jobEnded = true;
                                jobResultRc = rc;
                            }
                            // cbData counts bytes, so halving it gives the number of UTF-16
                            // characters.
                            jobResult = Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2);
                        }
                        catch (Exception ex)
                        {
                            log?.Error($"TLC.WM_COPYDATA recieve failed w/err {ex}");
                        }
                        // Returning 1 tells the sender the data was accepted, even when decoding
                        // threw.
                        return (IntPtr)1;

                    case WM_NOTIFYCLOSE:
                        ForceCloseProcess("NotifyOwner");
                        return IntPtr.Zero;

                    default:
                        return IntPtr.Zero;
                }
            }
        }

        public Boolean Cancel { get; set; }

        /// <summary>
        /// Checked on every step of Execute's wait loop; subclasses can override it to add other
        /// cancel sources.
        /// </summary>
        virtual protected Boolean IsCancelling()
        {
            return this.Cancel;
        }

        virtual protected RC OnLoad() { return RC.Ok; }
        virtual protected void OnCallback(String clbData) { }

        /// <summary>
        /// Called on every polling step of every wait loop in this class; subclasses can use it to
        /// do work while blocked.
        /// </summary>
        virtual protected void OnWaitForTL() { }
    }
}
