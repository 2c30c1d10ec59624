// Stand-in for the document engine FCTaskProc (not part of this project): printing without a device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils;
using static FCTaskProc.ITaskProc;

namespace FCTaskProc
{
	// A print job counts the pages that would print; print-to-file writes those pages in the format the printout file's extension names.
	public partial class CTaskProc
	{
		/// <summary>The pages of a file that the settings select: page range, then odd/even pages.</summary>
		RC PrintedPages(string file, CPrintSettings ps, IEnumerable<string> passwords, out List<Page> pages)
		{
			pages = null;
			RC rc = ReadPages(file, TypeOf(file), passwords, out List<Page> all);
			if (rc != RC.Ok)
				return rc;
			pages = PageIndexes(ps.sPageRange, all.Count).Select(i => all[i])
				.Where(p => ps.nPageRangeSelection == EPageRangeSelection.All || (p.index % 2 == 0) == (ps.nPageRangeSelection == EPageRangeSelection.Odd)).ToList();
			if (ps.nReverseOrder == EPrintOrder.OrderReverse)
				pages.Reverse();
			return pages.Count == 0 ? RC.NoPagesInRange : RC.Ok;
		}

		static RC PrintToFile(CPrintSettings ps, List<Page> pages, IEnumerable<string> passwords)
		{
			if (!ps.bPrintToFile || string.IsNullOrEmpty(ps.sPrintoutFilePath))
				return RC.Ok;
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ps.sPrintoutFilePath)));
			return WritePages(ps.sPrintoutFilePath, TypeOf(ps.sPrintoutFilePath), pages, "", ps.rasterizationResolution, passwords);
		}

		public RC PrintFile(ref Print_DataExchange de) => Logged(de, PrintFile(de));

		RC PrintFile(Print_DataExchange de)
		{
			CPrintSettings ps = de.PrintSettings;
			if (ps == null || string.IsNullOrEmpty(ps.sPrinterName))
				return RC.InvalidPrinterName;
			if (!File.Exists(de.sFile ?? ""))
				return RC.FileNotFound;
			RC rc = CheckHelper(de.helperID, EProcID.procPrintFile, TypeOf(de.sFile));
			de.bCanTryAnotherHelper = rc != RC.Ok;
			if (rc != RC.Ok)
				return rc;
			if (!Progress(CDataCallback.EProcStage.PS_Begin, EProcID.procPrintFile))
				return RC.UserAbort;
			try
			{
				if ((rc = PrintedPages(de.sFile, ps, de.saPassword, out List<Page> pages)) != RC.Ok)
					return rc;
				if ((rc = PrintToFile(ps, pages, de.saPassword)) != RC.Ok)
					return rc;
				de.nPrintedPages = pages.Count * Math.Max(1, ps.nCopies);
				return RC.Ok;
			}
			finally
			{
				Progress(CDataCallback.EProcStage.PS_Finish, EProcID.procPrintFile);
			}
		}

		public RC PrintFiles(ref PrintList_DataExchange de) => Logged(de, PrintList(de, de.CommonPrintSettings, de.itemsList));

		public RC PrintFiles(ref CombineAndPrintList_DataExchange de) => Logged(de, PrintList(de, de.PrintSettings, de.itemsList));

		/// <summary>One print job of the list's items; print-to-file writes them all to one file.</summary>
		RC PrintList(CDataExchange de, CPrintSettings common, List<CListItemData> items)
		{
			if (common == null || string.IsNullOrEmpty(common.sPrinterName))
				return RC.InvalidPrinterName;
			if (items == null || items.Count == 0)
				return RC.FileListIsEmpty;
			var job = new List<Page>();
			int failed = 0, n = 0;
			foreach (CListItemData item in items)
			{
				if (!Progress(CDataCallback.EProcStage.PS_GrainInProcess, EProcID.procPrintFileList, n++, items.Count))
					return RC.UserAbort;
				CPrintSettings ps = item.PrintSettings ?? common;
				List<Page> pages = null;
				item.printRetcode = !File.Exists(item.sFilePath ?? "") ? RC.FileNotFound : CheckHelper(de.helperID, EProcID.procPrintFileList, TypeOf(item.sFilePath));
				if (item.printRetcode == RC.Ok)
					item.printRetcode = PrintedPages(item.sFilePath, ps, de.saPassword, out pages);
				if (item.printRetcode != RC.Ok)
				{
					failed++;
					continue;
				}
				int copies = Math.Max(1, ps.nCopies) * Math.Max(1, common.nCopies);
				item.nPrintedPages = pages.Count * copies;
				for (int c = 0; c < copies; c++)
					job.AddRange(pages);
			}
			if (failed == items.Count)
				return RC.AllDocumentsPrintError;
			RC rc = PrintToFile(common, job, de.saPassword);
			return rc != RC.Ok ? rc : failed > 0 ? RC.SomeDocumentsPrintError : RC.Ok;
		}
	}
}
