/*
 * Runs short converter operations synchronously on the calling thread, optionally capturing their
 * log in memory. The constructor stores a cancellation callback and a temp folder. Open sets up
 * the base converter once, and Close drops the memory log and calls the base cleanup. While
 * waiting on the converter, the overrides pump UI messages and poll the callback. The memory log
 * can be read back as text or cleared between operations.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Utils;

namespace TaskProcessor.Communicator
{
    using TL = Converter;
    public class ShortTimeOperations_TP : TL
    {
        private readonly Func<bool> isCancelling;
        private readonly string tempFolder;
        public MemLog memlog;

		public ShortTimeOperations_TP(Func<bool> isCancelling, string tempFolder)
        {
            this.isCancelling = isCancelling;
            this.tempFolder = tempFolder;
        }
        /// <summary>
        /// Returns true at once when the converter is already initialized, so createMemoryLog is
        /// then ignored and the existing memlog is kept.
        /// </summary>
        public bool Open(bool createMemoryLog = false)
        {
            if (IsInitialized)
                return true;
            if (createMemoryLog)
                memlog = new MemLog();
            else memlog = null;
            var rc = Setup(tempFolder, "S", memlog, out _, false);
            return rc;
        }

        public void Close()
        {
            memlog = null;
			Cleanup();
        }
        /// <summary>
        /// Pumps pending UI messages while waiting, so the calling thread's windows keep
        /// responding.
        /// </summary>
        protected override void OnWaitForTL()
        {
            Func.DoEvents();
            Win32.AppProcessMessages();
        }
        protected override bool IsCancelling()
        {
            // A null callback counts as not cancelling.
            if (isCancelling?.Invoke() == true)
                return true;
            return false;
        }
        protected override void OnAbnormalExit(RC rc, string reason) 
        {
            log?.Error("ShortTimeOperations_TP failed: " + reason);
        }

        /// <summary>
        /// Returns null when there is no memory log, when it is not opened, or when it has no raw
        /// bytes; otherwise it decodes the raw bytes as UTF-8.
        /// </summary>
        public string MemoryLogAsString()
        {
            string log = null;
            if (memlog?.IsOpened == true)
            {
                byte[] rb = memlog.GetRawStreamBytes();
                if (rb != null)
                    log = Utils.StringExtensions.FromUtf8ToUnicodeString(rb); 
            }

            return log;
        }

        public void ClearMemoryLog()
        {
            memlog?.Clear();
        }

        public class MemLog : XmlLogger
        {
            public MemLog()
            {
                Loc = FileLogger.Location.inMemory;
                Open("", out _, out _);// this dummy call is required for proper initialization of MemoryStream in the log
            }
            /// <summary>
            /// Empties the MemoryStream, releases its buffer and rewrites the header; it does
            /// nothing if the log is not opened or its stream is not a MemoryStream.
            /// </summary>
            public void Clear()
            {
                if (IsOpened)
                {
                    var ms = _file as MemoryStream;
                    if (ms != null)
                    {
                        ms.SetLength(0);
                        ms.Position = 0;
                        ms.Capacity = 0;
                        WriteRawHeader(); // Otherwise Save function does not work because no RootElement
                    }
                }
            }
        }
    }
}
