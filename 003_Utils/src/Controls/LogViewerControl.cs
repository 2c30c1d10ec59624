/*
 * Holds the log viewer's state: per-level record counters that fill while a log loads, level
 * filters that decide which root records are kept, optional callbacks that replace showing details
 * and clearing the log, and the LogEntries collection the list binds to. StatisticText,
 * VisibleIfEmpty and HasLogContent are computed from the counters and LogEntries and raise no
 * change notification of their own, so the loader calls OnPropertyChanged with a null or empty
 * name after loading to refresh every binding at once.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Annotations.Storage;
using System.Windows.Controls;
using System.Windows.Threading;

using Utils;


namespace Utils.Controls
{
	public partial class LogViewerControl : UserControl, INotifyPropertyChanged
	{
		#region Infrastructure

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// A null or empty property name tells WPF bindings that every property changed, which is
		/// how the computed properties below get refreshed.
		/// </summary>
		public virtual void OnPropertyChanged(string propertyName = null)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		public bool ShowRecordDuration { get; set; }
		/// <summary>
		/// When set, ShowDetails passes the selected entry through this function and displays
		/// whatever it returns instead.
		/// </summary>
		public Func<LogEntry, LogEntry> OnShowDetails { get; set; }
		/// <summary>
		/// When set, Remove calls this with the current log path and returns its result instead of
		/// deleting the file itself.
		/// </summary>
		public Func<string, bool> OnClearLog { get; set; }
		/// <summary>
		/// When non-empty, LoadXml keeps only root records whose message, or any descendant's
		/// message, contains this text ignoring case.
		/// </summary>
		public string FilterText { get; set; }
		/// <summary>
		/// Lets F5 pressed inside the details box rebuild the selected entry's details; when false,
		/// F5 there does nothing.
		/// </summary>
		public bool CanRefreshDetailedText { get; set; }
		#endregion

		#region Public properties

		/// <summary>
		/// Path set by LoadFromFile; Refresh, the filter box and Remove all reload or delete this
		/// same file.
		/// </summary>
		private string _logFilepath;
		/// <summary>
		/// Moves record timestamps into the display time zone, using an offset taken from the log
		/// header's LoggingStartTime.
		/// </summary>
		private readonly LocalDateTimeConverter dtc = new LocalDateTimeConverter();

		public bool IsLoading { get; protected set; }
		/// <summary>
		/// Log format version from the root tag's version attribute, reset to 1.0 at the start of
		/// each load.
		/// </summary>
		public int Major { get; protected set; }
		public int Minor { get; protected set; }

		/// <summary>
		/// Reset at the start of each LoadXml; totalRecords counts nested records too, rootRecords
		/// only top-level ones, and the level counters are raised by IsOk.
		/// </summary>
		private int totalRecords, rootRecords;
		private int infoRecords, successRecords, detailsRecords, traceRecords, warnRecords, errorRecords, fatalRecords, dbgRecords, jobOkRecords, jobErrorRecords, jobSomeFailedRecords;
		/// <summary>
		/// Longest kept root message, used by ResizeGridColumns to size the message column; LoadXml
		/// does not reset it, so the width only grows across reloads.
		/// </summary>
		private int maxMessageLen;
		/// <summary>
		/// Set by the cancel button; the parse callback checks it for each node, and LoadXml clears
		/// it when the load finishes.
		/// </summary>
		public volatile bool cancelLoading = false;

		public string StatisticText
		{
			// Assigned values are ignored; the text is always computed from the counters.
			set { }
			// Builds e.g. "Total: 5, Root: 3, Info: 2, Error: 1" when only info and error records
			// exist, leaving out every category whose count is zero.
			get
			{
				string text = string.Format("Total: {0}, Root: {1}", totalRecords, rootRecords);
				if (infoRecords > 0) text += string.Format(", Info: {0}", infoRecords);
				if (successRecords > 0) text += string.Format(", Success: {0}", successRecords);
				if (detailsRecords > 0) text += string.Format(", Detail: {0}", detailsRecords);
				if (traceRecords > 0) text += string.Format(", Trace: {0}", traceRecords);
				if (warnRecords > 0) text += string.Format(", Warning: {0}", warnRecords);
				if (errorRecords > 0) text += string.Format(", Error: {0}", errorRecords);
				if (fatalRecords > 0) text += string.Format(", Fatal: {0}", fatalRecords);
				if (dbgRecords > 0) text += string.Format(", Debug: {0}", dbgRecords);
				if (jobOkRecords > 0) text += string.Format(", Job ok: {0}", jobOkRecords);
				if (jobErrorRecords > 0) text += string.Format(", Job error: {0}", jobErrorRecords);
				if (jobSomeFailedRecords > 0) text += string.Format(", Job incomplete: {0}", jobSomeFailedRecords);
				return text;
			}
		}

		/// <summary>
		/// Level filters read by IsOk for root records only; a disabled level drops the record and
		/// leaves its counter alone, taking effect on the next load.
		/// </summary>
		public bool Enable_dbg { get; set; } = true;
		public bool Enable_succ { get; set; } = true;
		public bool Enable_err { get; set; } = true;
		public bool Enable_warn { get; set; } = true;
		public bool Enable_info { get; set; } = true;
		public bool Enable_fatal { get; set; } = true;
		public bool Enable_details { get; set; } = true;
		public bool Enable_trace { get; set; } = true;
		public bool Enable_jobok { get; set; } = true;
		public bool Enable_joberr { get; set; } = true;
		public bool Enable_jobSomeFailed { get; set; } = true;
		/// <summary>
		/// When false, the header still sets the time offset but is not added as an entry.
		/// </summary>
		public bool ShowHeader { get; set; } = true;

		public ObservableCollection<LogEntry> LogEntries { get; set; } = new ObservableCollection<LogEntry>();

		public Visibility VisibleIfEmpty
		{
			// Visible only while LogEntries is empty, such as after loading a missing file.
			get { return EnumerableExtensions.IsNullOrEmpty(LogEntries) ? Visibility.Visible : Visibility.Collapsed; }
			set { }
		}
		public bool HasLogContent
		{
			get { return !EnumerableExtensions.IsNullOrEmpty(LogEntries); }
			set { }
		}
		#endregion
	}
}
