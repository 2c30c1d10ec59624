/*
 * Abstract base for loggers. It defines the verbosity levels, one output method per message kind,
 * raw output, and queries for the log position and parts of the log file. Subclasses supply
 * storage through RawPrint and report whether the log is open through IsOpened. The string
 * overload of RawPrint encodes the text as UTF-8 and forwards it only while the log is open.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace Utils
{
    public abstract class IXLogger
    {
        public enum Verbosity
        {
            Laconic = 1,
            Regular = 2,
            Verbose = 3,
            Trace = 4
        }

        public abstract bool IsOpened { get; }
        /// <summary>
        /// Starts at Verbose; nothing shown here raises it to Trace.
        /// </summary>
        public Verbosity VerbosityLevel { get; set; } = Verbosity.Verbose;

        public abstract void Close();
        /// <summary>
        /// Close also runs from the finalizer, so it may run again after an explicit Close.
        /// </summary>
        ~IXLogger() { Close(); } // finalizer

        public virtual void PrintHeader(string extra = null, string extraAppInfo = null) { }
        public virtual void PrintFooter() { }

        protected abstract void RawPrint(byte[] rawtext);
        protected abstract void RawPrintAction(Action routine);

        public abstract void Info(string text);
        public abstract void Ok(string text);
        public abstract void Details(string text);
        public abstract void Trace(string text);
        public abstract void Warning(string text);
        public abstract void Error(string text);
        public abstract void Fatal(string text);
        public abstract void Debug(string text);

        protected virtual void RawPrint(string text) { if (IsOpened) RawPrint(text.ToUtf8ByteArray()); }

        public abstract bool GetPos(ref long pos, ref long logfile_ftime);
        public abstract bool TryGetPart(long pos0, long pos1, long ftime, string targetFilepath);
    }
}
