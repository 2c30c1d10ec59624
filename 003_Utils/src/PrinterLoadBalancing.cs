/*
 * Chooses the next printer from a list of named printers by round robin, random pick or smallest
 * current queue load, and offers helpers that open print queues and wait for them to drain.
 * TryGetNextPrinter is the entry point; for the load-based choices it calls
 * TryGetPrintersPriorityList, which reads each queue through TryGetPrinterInfo and GetQueueInfo
 * and sorts the results. Details and ErrorDetails are reset on each call and collect a text trace
 * of the choice and of failures. After a successful choice among several printers, the chosen name
 * moves to the end of a recently-used list that breaks ties between equally loaded printers.
 */
using System;
using System.Collections.Generic;
using System.Printing;
using System.Threading;
using TaskProcessor.Communicator;

namespace Utils {
	public class PrinterLoadBalancing : Tp_PrinterLoadBalancing {
		public List<Tuple<string, byte[]>> Printers => printers;
		public Algorithm Algo { get => algorithm; set => algorithm = value; }

		public bool IsEmpty() => printers.IsNullOrEmpty();
		public string Details { get; protected set; }
		public string ErrorDetails { get; protected set; }
		/// <summary>
		/// Can be set from outside; a value past the end wraps to 0 on the next round-robin pick.
		/// </summary>
		public int RoundRobinIndex { get; set; }
		public List<string> LastSelectedPrinterList {
			get { return lastSelectedPrinterList; }
			// Copies the given names into the existing list rather than keeping the caller's list;
			// null or empty just clears it.
			set { lastSelectedPrinterList.Clear();
				if (!value.IsNullOrEmpty()) lastSelectedPrinterList.AddRange(value); }
		}
		private readonly List<string> lastSelectedPrinterList = new List<string>();

		public PrinterLoadBalancing() { }
		public PrinterLoadBalancing(List<Tuple<string, byte[]>> printers) => SetPrinters(printers);

		public override void Clear() {
			base.Clear();
			RoundRobinIndex = 0;
			lastSelectedPrinterList.Clear();
			Details = null;
			ErrorDetails = null;
		}

		public void SetPrinters(List<Tuple<string, byte[]>> printers) {
			this.printers.Clear();
			if (!printers.IsNullOrEmpty()) this.printers.AddRange(printers);
		}

		public bool TryGetNextPrinter(out Tuple<string, byte[]> printer) {
			printer = null;
			Details = null;
			ErrorDetails = null;
			if (IsEmpty()) {
				ErrorDetails = "The printer list must be non-null or empty";
				return false;
			}
			bool selected = false;
			try {
				// A single printer is returned directly; selected stays false, so the finally
				// block leaves the recently-used list unchanged.
				if (printers.Count == 1) {
					printer = printers[0];
					Details = "printers count = 1";
					return true;
				}
				switch (Algo) {
				case Algorithm.RoundRobin:
					// With 3 printers an index of 3 wraps to 0; the post-increment leaves the
					// index on the next printer.
					if (RoundRobinIndex >= printers.Count) RoundRobinIndex = 0;
					Details = $"Round robin: {RoundRobinIndex + 1} of {printers.Count}\n";
					printer = printers[RoundRobinIndex++];
					selected = true;
					break;
				case Algorithm.Random:
					// A new generator is seeded from the low 16 bits of the current tick count on
					// every call.
					var rnd = new System.Random((int)(System.DateTime.Now.Ticks & 0xFFFFL));
					printer = printers[rnd.Next(0, printers.Count)];
					selected = true;
					break;
				case Algorithm.LeastLoadedPrinter:
				case Algorithm.LeastLoadedPrinter_pjobs:
					// The head of the sorted list is the least loaded printer; its name is mapped
					// back to its entry in the printer list.
					if (TryGetPrintersPriorityList(out var list)) {
						string prnName = list[0].printer;
						printer = printers.Find(x => prnName == x.Item1);
						Details = "Priority list:\n";
						foreach (var pi in list) {
							Details += $"\"{pi.printer}\", MRUF-idx: {pi.indexInLastSelectedPrinterList}," +
								$" jobs: {pi.printJobs}, pages: {pi.totalPages}, size: {pi.totalSizeInBytes} bytes\n";
						}
						// Nothing is selected when the priority list cannot be built or the name
						// has no entry; an Algo value outside these cases also selects nothing.
						selected = printer != null;
					}
					break;
				}
			}
			finally {
				// update the most recently used list
				if (selected) {
					// Remove then Add moves the name to the end, so a lower index means the
					// printer was chosen longer ago.
					lastSelectedPrinterList.Remove(printer.Item1);
					lastSelectedPrinterList.Add(printer.Item1);
				}
			}
			return selected;
		}

		/// <summary>
		/// Load figures for one printer as read from its queue; the recently-used index is looked
		/// up lazily during sorting and cached here.
		/// </summary>
		private class PrnQueueListItem {
			public PrnQueueListItem() { }
			internal string printer;
			internal int printJobs;
			internal int totalPages;
			internal int totalSizeInBytes;
			internal int indexInLastSelectedPrinterList = -2; // -2 == not checked, -1 == not found
		}

		// return printers sorted by totalPages, totalSizeInBytes, indexInLastSelectedPrinterList
		private bool TryGetPrintersPriorityList(out List<PrnQueueListItem> priorityList) {
			priorityList = null;
			if (IsEmpty()) {
				return false;
			}
			priorityList = new List<PrnQueueListItem>();
			// A failure on any one printer abandons the whole list, so the load-based choice then
			// selects nothing.
			for (int i = 0; i < printers.Count; ++i) {
				if (TryGetPrinterInfo(printers[i].Item1, out var item)) {
					priorityList.Add(item);
				}
				else {
					ErrorDetails += "Get printer info failed\n";
					return false;
				}
			}
			// LeastLoadedPrinter orders by remaining pages, then by job bytes;
			// LeastLoadedPrinter_pjobs orders by job count.
			priorityList.Sort((a, b) => {
				int result = 0;
				switch (Algo) {
				case Algorithm.LeastLoadedPrinter:
					result = a.totalPages == b.totalPages
						? a.totalSizeInBytes - b.totalSizeInBytes : a.totalPages - b.totalPages;
					break;
				case Algorithm.LeastLoadedPrinter_pjobs:
					result = a.printJobs - b.printJobs;
					break;
				}
				// Ties go to the printer used longest ago: a never-chosen printer (-1) sorts
				// before any chosen one, and index 0 before index 2.
				if (result == 0) {
					if (a.indexInLastSelectedPrinterList == -2) {
						a.indexInLastSelectedPrinterList = lastSelectedPrinterList.IndexOf(a.printer);
					}
					if (b.indexInLastSelectedPrinterList == -2) {
						b.indexInLastSelectedPrinterList = lastSelectedPrinterList.IndexOf(b.printer);
					}
					result = a.indexInLastSelectedPrinterList - b.indexInLastSelectedPrinterList;
				}
				return result;
			});
			return true;
		}

		private bool TryGetPrinterInfo(string printer, out PrnQueueListItem item) {
			item = new PrnQueueListItem { printer = printer };
			if (printer.IsNullOrEmpty()) {
				return false;
			}
			bool result = false;
			try {
				if (!PrinterWrapper.TryGetPrinterInfo(printer, out var pi, out var errorDetails)) {
					ErrorDetails += errorDetails + "\n";
					return false;
				}
				// Local printers are opened by the full given name, remote ones by the server and
				// printer names returned in pi.
				if (pi.IsLocal) {
					using (var server = new LocalPrintServer()) {
						using (var queue = server.GetPrintQueue(printer)) {
							GetQueueInfo(queue, item);
							result = true;
						}
					}
				}
				else {
					using (var server = new PrintServer(pi.serverName)) {
						using (var queue = server.GetPrintQueue(pi.printerName)) {
							GetQueueInfo(queue, item);
							result = true;
						}
					}
				}
			}
			catch (Exception exc) {
				ErrorDetails += exc.ToString() + "\n";
			}
			return result;
		}

		private void GetQueueInfo(PrintQueue queue, PrnQueueListItem item) {
			try {
				queue.Refresh();
				item.printJobs = queue.NumberOfJobs;
				foreach (var job in queue.GetPrintJobInfoCollection()) {
					// Remaining pages per job are those not yet printed; e.g. a 10-page job with 4
					// printed adds 6.
					item.totalPages += job.NumberOfPages - job.NumberOfPagesPrinted;
					item.totalSizeInBytes += job.JobSize;
				}
			}
			catch (Exception exc) {
				// Errors are only recorded; the item keeps whatever counts were read, and the
				// caller still treats the read as successful.
				ErrorDetails += exc.ToString() + "\n";
			}
		}
	}

	public static class PrinterUtils {
		/// <summary>
		/// An empty name opens the default queue. Trace for \\srv\prn: the last backslash splits it
		/// into printer "prn" and server \\srv; a name with no backslash after position 0 opens a
		/// local queue by the full name. Any exception yields null with its text in errorDetails.
		/// </summary>
		public static PrintQueue GetPrinterQueue(string printer, out string errorDetails) {
			errorDetails = null;
			try {
				if (printer.IsNullOrEmpty()) {
					return LocalPrintServer.GetDefaultPrintQueue();
				}
				string printerName = null;
				string serverName = "";
				int p = printer.LastIndexOf('\\');
				if (p > 0) {
					printerName = printer.Substring(p).Trim('\\');
					serverName = printer.Substring(0, p).TrimEnd('\\');
				}
				if (serverName.IsNullOrEmpty()) {
					var server = new LocalPrintServer();
					return server.GetPrintQueue(printer);
				}
				var pserver = new PrintServer(serverName);
				return pserver.GetPrintQueue(printerName);
			}
			catch (Exception exc) {
				errorDetails = exc.ToString();
			}
			return null;
		}

		public static int? GetPrinterQueueCount(string printer, out string errorDetails) {
			var pq = GetPrinterQueue(printer, out errorDetails);
			// Null when the queue could not be opened.
			return pq?.NumberOfJobs;
		}

		// minimal sleep time == 500 msec
		// return true, if queue is empty
		public static bool? WaitUntilPrinterQueueIsEmpty(string printer, Func<bool> IsProcessing, Action DoEvents, out string errorDetails) {
			// check queue
			var pq = GetPrinterQueue(printer, out errorDetails);
			if (pq == null)
				return null;
			try {
				// The count is checked before any sleep, so an already empty queue returns true
				// without calling DoEvents; Refresh is needed because the queue's job count is a
				// snapshot.
				while (pq.NumberOfJobs > 0) {
					DoEvents();
					Thread.Sleep(500);
					// Stopping is noticed only after each sleep and returns false.
					if (!IsProcessing()) return false;
					pq.Refresh(); // update
				}
				return true;
			}
			catch (Exception exc) {
				errorDetails = exc.ToString();
			}
			return null;
		}

		// wait until number of the jobs in printer queue is less then or equal to specified value
		// return true == OK, false == processing stopped, null == fatal error
		// minimal sleep time == 500 msec
		public static bool? WaitUntilPrinterQueueSizeIsLessThenOrEqualTo(string printer, int jobNumber,
			out int queueSize, Func<bool> IsProcessing, Action DoEvents, out string errorDetails) {
			queueSize = 0;
			// check queue
			var pq = GetPrinterQueue(printer, out errorDetails);
			if (pq == null)
				return null;
			try {
				// Same polling as WaitUntilPrinterQueueIsEmpty with jobNumber as the limit; e.g.
				// jobNumber 2 returns once at most two jobs remain, and queueSize stays 0 unless
				// true is returned.
				while (pq.NumberOfJobs > jobNumber) {
					DoEvents();
					Thread.Sleep(500);
					if (!IsProcessing()) return false;
					pq.Refresh(); // update
				}
				queueSize = pq.NumberOfJobs;
				return true;
			}
			catch (Exception exc) {
				errorDetails = exc.ToString();
			}
			return null;
		}
	}
}
