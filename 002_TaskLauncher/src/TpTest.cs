/*
 * Drives an automated smoke test of the task-processor helpers against sample documents and writes
 * the results to an XML report log. TestAllMethods reads optional helper, procedure, source-format
 * and destination-format filters from the argument list and loops over every matching helper and
 * procedure pair. For each pair, TestMethod asks the helper for its capabilities, narrows them to
 * the filters and hands off to one Test* method. Each Test* method clears the helper log, makes
 * the helper call, and copies that log's body into the report under an Ok or Error record. The
 * success, impossible-operation and error counters and the inactive-helper set are shared across
 * the whole run and summarised at the end.
 */
using static FCTaskProc.ITaskProc;
using Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaskProcessor.Communicator;
using BarcodeFormat = ZXing.BarcodeFormat;

namespace TaskLauncher
{
	// TaskProc helper autotest
	internal class TpTest
	{
		/// <summary>
		/// Root for the report file and for each test's output subfolder. Both folder fields are
		/// static, so every instance uses the same paths.
		/// </summary>
		internal static string OutFolder = @"c:\out\tp-test";
		/// <summary>
		/// Samples are found by the fixed name "file.&lt;extension&gt;" at the top level of this
		/// folder, and TestFilesList2INI also reads FileList.xlsx from it.
		/// </summary>
		internal static string SampleFolder = @"c:\jdoe\test files kit\_all-doc-formats";
		/// <summary>
		/// A helper lands here when it is not installed, has an unsupported version or is unknown
		/// or disabled. Because it is a set, the summary lists each helper once, however many
		/// procedures failed for it.
		/// </summary>
		private readonly HashSet<EHelperID> inactiveHelpers = new HashSet<EHelperID>();	// ensure not warn twice
		private TLCore tlc;
		private ConsoleBase con;
		private DbgLog dlog;
		/// <summary>
		/// Counts calls to Progress and is used to pump UI events only on every fifth call.
		/// </summary>
		private int progressPeriod;
		private int success;
		private int impossibleOperation;
		private int error;

		/// <summary>
		/// Entry point. Positions 1 to 4 of argv hold the helper, procedure, source-format and
		/// destination-format filters. A missing position counts as "*", which means all; position
		/// 0 is not read.
		/// </summary>
		internal void TestAllMethods(List<string> argv)
		{
			tlc = TLCore.Instance;
			con = tlc.con;
			dlog = new DbgLog();
			// If the report log cannot be set up there is nowhere to write errors, so the method
			// returns without any output.
			if (!dlog.Setup(LongPath.Combine(OutFolder, "report.fclog")))		return;

			dlog.Info2("Command line: \"" + string.Join(" ", argv) + "\"");

			if (!FSExtensions.CreateFolder(OutFolder))
			{
				dlog.Error2("Can not create output folder: \"" + OutFolder + "\"");
				return;
			}

			if (!FSExtensions.FolderExistsAndContainsFiles(SampleFolder))
			{
				dlog.Error2("Sample folder not found: \"" + SampleFolder + "\"");
				return;
			}

			// Clears the counters and the inactive set so a repeated call reports only its own
			// run.
			success = impossibleOperation = error = 0;
			inactiveHelpers.Clear();
			dlog.Info2("Integral test started. " + Win32.GetRunningNETVersionAsString() + "\n");
			con.Print("Output folder: " + OutFolder + "\n", 0xffffffff, 0xff000000);
			con.Print("Document sample folder: " + SampleFolder + "\n\n", 0xffffffff, 0xff000000);

			string s_helperID = argv.Count >= 2 ? argv[1] : "*";
			string s_procID = argv.Count >= 3 ? argv[2] : "*";
			string s_srcf = argv.Count >= 4 ? argv[3] : "*";
			string s_dstf = argv.Count >= 5 ? argv[4] : "*";

			List<EHelperID> lh = new List<EHelperID>();

			// The match ignores case, so "pdfhelper" and "PdfHelper" parse alike. Any name that
			// does not parse and is not "*" aborts the run.
			if (Enum.TryParse(s_helperID, true, out EHelperID hid))
			{
				lh.Add(hid);
				dlog.Info2($"Test \"{hid}\" helper");
			}
			else if (s_helperID != "*")
			{
				dlog.Error2("Invalid helper name: " + s_helperID);
				return;
			}
			else
			{
				// "*" expands to every helper except DefaultHelper.
				lh.AddRange(Enum.GetValues(typeof(EHelperID)).Cast<EHelperID>().Where(x => x != EHelperID.DefaultHelper));
				dlog.Info2("Test all helpers");
			}

			List<EProcID> lp = new List<EProcID>();

			if (Enum.TryParse(s_procID, true, out EProcID pid))
			{
				// The presence check runs only when a specific helper was named. With "*", hid
				// holds whatever TryParse left and is not used here.
				if (s_helperID != "*" && !tlc.IsHelperPresent(pid, hid))
				{
					dlog.Error2($"Helper \"{hid}\" is not active or not implements \"{pid}\"");
					return;
				}

				lp.Add(pid);
				dlog.Info2($"Test \"{pid}\"");
			}
			else if (s_procID != "*")
			{
				dlog.Error2("Invalid ProcID name: " + s_procID);
				return;
			}
			else
			{
				// "*" expands to every procedure except procDefault.
				lp.AddRange(Enum.GetValues(typeof(EProcID)).Cast<EProcID>().Where(x => x != EProcID.procDefault));
				dlog.Info2("Test all ProcID");
			}

			bool finished = false;
			foreach (EHelperID h in lh)
			{
				foreach (EProcID p in lp)
				{
					// Only edit operations and the eight listed procedures have a test. Any other
					// procedure is skipped silently, without a log line or a counter change.
					if (!IsEditOper(p) && p != EProcID.procGetDocInfo && p != EProcID.procConvertFile && p != EProcID.procExtractEmbeddedFiles
						&& p != EProcID.procOCRFile && p != EProcID.procPrintFile && p != EProcID.procCombineFileList
						&& p != EProcID.procPrintFileList && p != EProcID.procFileListToIni)
						continue;

					// InvalidParameter comes from a bad format name or an exception inside
					// TestMethod. It ends both loops at once, so no later helper is tried. All
					// other results just move on to the next pair.
					RC rc = TestMethod(h, p, s_srcf, s_dstf);
					if (rc == RC.InvalidParameter)
					{
						dlog.Fatal2("Test finished: " + rc.GetDescription());
						finished = true;
						break;
					}
				}
				// Exits the outer helper loop after the inner procedure loop was broken.
				if (finished)	break;
			}
			dlog.Info2("========= Total =========");
			dlog.Info2($"Successfully completed: {success}");
			if (impossibleOperation > 0)	dlog.Info2($"Impossible operation(s): {impossibleOperation}");
			dlog.Info2($"Error(s): {error}");
			// Lists the helpers TestMethod found inactive, one name per line, after the counter
			// totals.
			if (inactiveHelpers.Count > 0)
			{
				dlog.Warning2($"{inactiveHelpers.Count} inactive helper(s):");
				foreach (EHelperID h in inactiveHelpers)
					dlog.Info2($"{h}");
			}
			con.Print($"See report \"{dlog.Path}\"\n", 0xffffffff, 0xff000000);
			dlog.Close();
		}

		/// <summary>
		/// Returns InvalidParameter only for a bad format filter or a caught exception, which makes
		/// the caller stop the whole run. The capability-check results are returned as they are,
		/// and each Test* method returns its own code.
		/// </summary>
		private RC TestMethod(EHelperID hid, EProcID pid, string s_srcf, string s_dstf)
		{
			dlog.Info2($"======= Test \"{pid}\" for \"{hid}\" =======");

			// opid keeps the requested procedure for output file names, because pid is replaced by
			// procConvertFile for edit operations below.
			EProcID opid = pid;	// save original procID
			CHelperInfo de = new CHelperInfo()
			{
				procedureID = pid,
				checkInstalledApps = true
			};

			try
			{
				// Fills de with the source and destination types and info modes the helper
				// supports for pid. checkInstalledApps makes the call also report a missing or
				// wrong-version third-party application.
				RC rc = tlc.tpImpl.GetHelperInfo(hid, ref de);
				switch (rc)
				{
					case RC.Ok:
						break;
					case RC.ApplicationIsNotInstalled:
						dlog.Warning($"3-d party application for \"{hid}\" is not installed");
						inactiveHelpers.Add(hid);
						return rc;
					case RC.UnsupportedAppVersion:
						dlog.Warning($"3-d party application for \"{hid}\" has unsupported version");
						inactiveHelpers.Add(hid);
						return rc;
					case RC.UnknownOrDisabledHelper:
						dlog.Warning($"\"{hid}\": {rc.GetDescription()}");
						inactiveHelpers.Add(hid);
						return rc;
					// Any other result means the helper does not support this procedure. The
					// helper is not marked inactive, because it may still support other
					// procedures.
					default:
						dlog.Warning($"\"{hid}\" not implements \"{pid}\"");
						return rc;
				}

				// Workaround for Edit operaion: it's must be supported or not supported as a whole,
				// not for some input/output types. Check every Edit operation without any call-time data
				if (IsEditOper(pid))
				{
					pid = EProcID.procConvertFile;
					de.procedureID = EProcID.procConvertFile;
					rc = tlc.tpImpl.GetHelperInfo(hid, ref de);
					switch (rc)
					{
						case RC.Ok:
							break;
						case RC.ApplicationIsNotInstalled:
							dlog.Warning($"3-d party application for \"{hid}\" is not installed");
							inactiveHelpers.Add(hid);
							return rc;
						case RC.UnsupportedAppVersion:
							dlog.Warning($"3-d party application for \"{hid}\" has unsupported version");
							inactiveHelpers.Add(hid);
							return rc;
						case RC.UnknownOrDisabledHelper:
							dlog.Warning($"\"{hid}\": {rc.GetDescription()}");
							inactiveHelpers.Add(hid);
							return rc;
						default:
							dlog.Warning($"\"{hid}\" not implements \"{pid}\"");
							return rc;
					}
				}

				// ignore desirable source/destination format
				if (Enum.TryParse(s_srcf, true, out EFileType src_ft))
				{
					if (!de.srcFilesList.Contains(src_ft))
					{
						dlog.Warning2($"Source format \"{src_ft}\" does not support for \"{hid}\"");
						return 0;
					}
					de.srcFilesList = new List<EFileType>() { src_ft };
				}
				else if (s_srcf != "*")
				{
					dlog.Error2("Invalid file format name: " + s_srcf);
					return RC.InvalidParameter;
				}

				// The fourth argument is tried first as a destination file type and then as a
				// GetInfoMode. The same position therefore selects either the output format or the
				// info mode for GetDocInfo.
				if (Enum.TryParse(s_dstf, true, out EFileType dst_ft))
				{
					if (!de.dstFilesList.Contains(dst_ft))
					{
						dlog.Warning2($"Destination format \"{dst_ft}\" does not support for \"{hid}\"");
						return 0;
					}
					de.dstFilesList = new List<EFileType>() { dst_ft };
				}
				else
				{
					if (Enum.TryParse(s_dstf, true, out EGetInfoMode src_im))
					{
						if (!de.getInfoMode.Contains(src_im))
						{
							dlog.Warning2($"Get info mode \"{src_im}\" does not support for \"{hid}\"");
							return 0;
						}
						de.getInfoMode = new List<EGetInfoMode>() { src_im };
					}
					else if (s_dstf != "*")
					{
						dlog.Error2("Invalid file format or GetInfoMode name: " + s_dstf);
						return RC.InvalidParameter;
					}
				}

				// The dispatch uses pid, not opid, so every edit operation lands in TestConvert.
				switch (pid)
				{
					case EProcID.procGetDocInfo:		return GetDocInfo(hid, de);
					case EProcID.procConvertFile:		return TestConvert(hid, de, opid);
					case EProcID.procExtractEmbeddedFiles:	return TestExtractEmbeddedFiles(hid, de);
					case EProcID.procOCRFile:			return TestOCR(hid, de);
					case EProcID.procPrintFile:			return TestPrint(hid, de);
					case EProcID.procCombineFileList:	return TestCombineList(hid, de);
					case EProcID.procPrintFileList:		return TestPrintList(hid, de);
					case EProcID.procFileListToIni:		return TestFilesList2INI(hid, de);
					default:
						dlog.Warning2($"Test for \"{pid}\" not implemented yet");
						return RC.NotImplementedYet;
				}
			}
			catch (Exception e)
			{
				dlog.Error2(e.ToString());
				return RC.InvalidParameter;
			}
		}

		// Converts every sample source file to every destination format; an edit operation (opid) is tested as
		// a plain conversion without call-time data (see TestMethod)
		private RC TestConvert(EHelperID hid, CHelperInfo de, EProcID opid)
		{
			// Tries every source type against every destination type. For example, three sources
			// and two destinations make six ConvertFile calls, and each call adds one to exactly
			// one counter.
			foreach (EFileType ft in de.srcFilesList)
			{
				string file = GetSampleDocumentByType(ft);
				// A source type with no sample file is logged as an error and skipped, but the
				// error counter is not increased.
				if (file.IsNullOrEmpty())
				{
					dlog.Error($"Sample file for \"{ft}\" not found in \"{SampleFolder}\"");
					continue;
				}
				foreach (EFileType ftd in de.dstFilesList)
				{
					CSaveSettings ss = GetSaveSettings(ftd);
					if (ss == null)
					{
						dlog.Error($"Save settings for \"{ftd}\" missing");
						// A destination type with no save settings ends the inner loop, so the
						// remaining destination types for this source file are not tried.
						break;
					}

					Convert_DataExchange cnv = new Convert_DataExchange()
					{
						sFile = file,
						SaveSettings = ss,
						helperID = hid,
					};
					cnv.mw.srcFilepath = cnv.sFile;
					// For example, a DOCX-to-PDF conversion requested as procConvertFile gives a
					// name starting "<helper>.procConvertFile.FTDOCX-to-FTPDF". The brace tokens
					// are passed on as they stand in the template.
					cnv.mw.outFileNameTemplate = $"{hid}.{opid}.{U(ft)}-to-{U(ftd)}" + "{*SrcFileMPageNo}.{*DstFileExt}";

					ss.sPageRange = "all";
					ss.sOutFolder = LongPath.Combine(OutFolder, "TestConvert");
					ss.nOverwriteExistingFile = ExistingFileActions.Dot_Replace_File;
					// The helper log is deleted before each call, so the log read afterwards holds
					// only this call's records.
					FSExtensions.DeleteFile(tlc.log.HelperLogPath);

					RC rc = tlc.tpImpl.ConvertFile(ref cnv);

					switch (rc)
					{
						case RC.Ok:
							TryAppendFromTPHelperLog_Ok(U(ft) + $" -> " + U(ftd));
							success++;
							break;
						case RC.ImpossibleOperation:
							dlog.Warning($"{U(ft)} -> {U(ftd)}: {rc.GetDescription()}");
							impossibleOperation++;
							break;
						default:
							TryAppendFromTPHelperLog_Error($"{U(ft)} -> {U(ftd)}: {rc.GetDescription()}");
							error++;
							break;
					}
				}
				// Called once per source file, after all its destination formats.
				Progress();
			}
			return RC.Ok;
		}

		/// <summary>
		/// Runs every supported info mode on every sample file and logs a one-line summary of the
		/// result for each success.
		/// </summary>
		private RC GetDocInfo(EHelperID hid, CHelperInfo de)
		{
			foreach (EFileType ft in de.srcFilesList)
			{
				string file = GetSampleDocumentByType(ft);
				if (file.IsNullOrEmpty())
				{
					dlog.Error($"Sample file for \"{ft}\" not found in \"{SampleFolder}\"");
					continue;
				}

				foreach (EGetInfoMode mode in de.getInfoMode)
				{
					GetInfo_DataExchange info = new GetInfo_DataExchange()
					{ 
						sFile = file,
						helperID = hid,
						nMode = mode,
						sPageRange = "all",
						naAcceptableBarcodeFormats = new List<int>()
						{
							(int) BarcodeFormat.QR_CODE,
							(int) BarcodeFormat.DATA_MATRIX,
							(int) BarcodeFormat.PDF_417,
						},
					};
					dlog.Info($"Try to get info: {U(ft)}, mode: {mode}");
					FSExtensions.DeleteFile(tlc.log.HelperLogPath);

					RC rc = RC.NotImplementedYet;
					// The page image-integrity and per-page barcode modes go through GetFileInfo;
					// every other mode goes through GetDocInfo.
					if (mode == EGetInfoMode.gimGetEveryPageImageIntegrity || mode == EGetInfoMode.gimGetEveryPageBarcodes)
						rc = tlc.tpImpl.GetFileInfo(ref info);
					else
					{
						rc = tlc.tpImpl.GetDocInfo(ref info);
						// For the complex metadata mode, InternalError is counted as success and
						// NotImplementedYet as impossible. For the embedded-file list mode, only
						// NotImplementedYet is remapped, to impossible.
						if (mode == EGetInfoMode.gimGetMetadataList_Complex)		
						{
							if (rc == RC.InternalError)					rc = RC.Ok;
							else if (rc == RC.NotImplementedYet)				rc = RC.ImpossibleOperation;
						}
						else if (mode == EGetInfoMode.gimGetEmbeddedFilesList && rc == RC.NotImplementedYet)
							rc = RC.ImpossibleOperation;
					}

					switch (rc)
					{
						case RC.Ok:
							string logs = "";
							switch (mode)
							{
								case EGetInfoMode.gimGetFilePagesCount:					logs = $"{U(ft)}. Pages: {info.nPages}"; break;
								case EGetInfoMode.gimGetFileColorSpaceAnalyze:			logs = $"{U(ft)}. Color pages: {info.nColorPages}, gray pages: {info.nGrayPages}"; break;
								case EGetInfoMode.gimGetEveryPageDimensions:			logs = $"{U(ft)}. Page sizes list: {info.pageSizesList.Count}"; break;
								case EGetInfoMode.gimGetEveryPageImageIntegrity:		logs = $"{U(ft)}. Not empty pages: {info.sNotEmptyPages}"; break;
								case EGetInfoMode.gimGetEveryPageBarcodes:				logs = $"{U(ft)}. Get barcodes: {info.saPagesWithBarcodes.Count}, acceptable formats: {info.naAcceptableBarcodeFormats.Count}"; break;
								case EGetInfoMode.gimGetEmbeddedFilesList:				logs = $"{U(ft)}. Get embedded files list: {info.saEmbeddedFilesList.Count}"; break;
								case EGetInfoMode.gimGetMetadataList:
								case EGetInfoMode.gimGetMetadataList_Complex:
									// With two entries the line ends in something like "Metadata
									// list: A, B". The comma is left out after the item that is
									// the last one in the list.
									if (info.metadataList.IsNullOrEmpty())				logs = $"{U(ft)}. Metadata list is empty";
									else
									{
										logs = $"{U(ft)}. Metadata list: ";
										foreach (FileMetadataBase metadata in info.metadataList)
										{
											logs += metadata.GetType().Name;
											if (metadata != info.metadataList.Last())	logs += ", ";
										}
									}
									break;
								default: logs = $"{U(ft)}"; break;
							}
							TryAppendFromTPHelperLog_Ok(logs);
							success++;
							break;
						case RC.ImpossibleOperation:
							dlog.Warning($"{U(ft)}: {rc.GetDescription()}");
							impossibleOperation++;
							break;
						default:
							TryAppendFromTPHelperLog_Error($"{U(ft)}: {rc.GetDescription()}");
							error++;
							break;
					}
				}
				Progress();
			}
			return RC.Ok;
		}

		/// <summary>
		/// Extracts attachments from each sample file into the TestExtractAttachments folder. The
		/// include and exclude mask sets are empty, and success is logged with the extracted-file
		/// count, including zero.
		/// </summary>
		private RC TestExtractEmbeddedFiles(EHelperID hid, CHelperInfo de)
		{
			foreach (EFileType ft in de.srcFilesList)
			{
				string file = GetSampleDocumentByType(ft);
				if (file.IsNullOrEmpty())
				{
					dlog.Error($"Sample file for \"{ft}\" not found in \"{SampleFolder}\"");
					continue;
				}

				Extract_DataExchange ext = new Extract_DataExchange()
				{
					sFile = file,
					helperID = hid,
					saAttachmentFilesIncludeMasks = new HashSet<string>(),
					saAttachmentFilesExcludeMasks = new HashSet<string>(),
					sOutFolder = LongPath.Combine(OutFolder, "TestExtractAttachments"),
				};
				ext.mw.srcFilepath = ext.sFile;
				ext.mw.outFileNameTemplate = "{*SrcFilename}{*WorksheetName}{*SrcFileMPageNo}.{*DstFileExt}";

				dlog.Info($"Try to extracr embedded files: " + U(ft));
				FSExtensions.DeleteFile(tlc.log.HelperLogPath);
				RC rc = tlc.tpImpl.ExtractEmbeddedFiles(ref ext);

				switch (rc)
				{
					case RC.Ok:
						string logs = "";
						if (ext.saExtractedFilesList.IsNullOrEmpty())	logs = $"{U(ft)} -> has no attachments for extract";
						else logs = $"{U(ft)} -> successfully extracted {ext.saExtractedFilesList.Count} attachments";
						TryAppendFromTPHelperLog_Ok(logs);
						success++;
						break;
					case RC.ImpossibleOperation:
						dlog.Warning($"{U(ft)}: {rc.GetDescription()}");
						impossibleOperation++;
						break;
					default:
						TryAppendFromTPHelperLog_Error($"{U(ft)}: {rc.GetDescription()}");
						error++;
						break;
				}

				Progress();
			}
			return RC.Ok;
		}

		/// <summary>
		/// Works like TestConvert, but each call runs OCR with English as the only language and
		/// writes into the TestOCR folder.
		/// </summary>
		private RC TestOCR(EHelperID hid, CHelperInfo de)
		{
			foreach (EFileType ft in de.srcFilesList)
			{
				string file = GetSampleDocumentByType(ft);
				if (file.IsNullOrEmpty())
				{
					dlog.Error($"Sample file for \"{ft}\" not found in \"{SampleFolder}\"");
					continue;
				}
				foreach (EFileType ftd in de.dstFilesList)
				{
					CSaveSettings ss = GetSaveSettings(ftd);
					if (ss == null)
					{
						dlog.Error($"Save settings for \"{ftd}\" missing");
						break;
					}

					OCR_DataExchange ocr = new OCR_DataExchange()
					{
						sFile = file,
						SaveSettings = ss,
						helperID = hid,
						OCRLanguages = new HashSet<OCRLanguage>() { OCRLanguage.English }
					};
					ocr.mw.srcFilepath = ocr.sFile;
					ocr.mw.outFileNameTemplate = $"{hid}.{U(ft)}-to-{U(ftd)}" + "{*SrcFileMPageNo}.{*DstFileExt}";

					ss.sPageRange = "all";
					ss.sOutFolder = LongPath.Combine(OutFolder, "TestOCR");
					ss.nOverwriteExistingFile = ExistingFileActions.Dot_Replace_File;		// Override is not ideal (but safest) because of {SrcFileMPageNo} in output filename formatter
					FSExtensions.DeleteFile(tlc.log.HelperLogPath);

					RC rc = tlc.tpImpl.OCRFile(ref ocr);

					switch (rc)
					{
						case RC.Ok:
							TryAppendFromTPHelperLog_Ok(U(ft) + $" -> " + U(ftd));
							success++;
							break;
						case RC.ImpossibleOperation:
							dlog.Warning($"{U(ft)} -> {U(ftd)}: {rc.GetDescription()}");
							impossibleOperation++;
							break;
						default:
							TryAppendFromTPHelperLog_Error($"{U(ft)} -> {U(ftd)}: {rc.GetDescription()}");
							error++;
							break;
					}
				}
				Progress();
			}
			return RC.Ok;
		}

		/// <summary>
		/// Prints each sample file once, using print settings built from a new IniFile and a fixed
		/// printer name.
		/// </summary>
		private RC TestPrint(EHelperID hid, CHelperInfo de)
		{
			foreach (EFileType ft in de.srcFilesList)
			{
				string file = GetSampleDocumentByType(ft);
				if (file.IsNullOrEmpty())
				{
					dlog.Error($"Sample file for \"{ft}\" not found in \"{SampleFolder}\"");
					continue;
				}

				string printer = "Universal Document Converter";		// no matter what
				Print_DataExchange print = new Print_DataExchange()
				{
					sFile = file,
					helperID = hid, 
					PrintSettings = PrintWrapper.GetPrintSettingsFromIni(new IniFile())
				};
				print.PrintSettings.sPrinterName = printer;
				print.mw.srcFilepath = print.sFile;

				dlog.Info($"Try to print: " + U(ft) + $" -> \"{printer}\"");
				FSExtensions.DeleteFile(tlc.log.HelperLogPath);

				RC rc = tlc.tpImpl.PrintFile(ref print);

				switch (rc)
				{
					case RC.Ok:
						TryAppendFromTPHelperLog_Ok(U(ft) + $" -> \"{printer}\"");
						success++;
						break;
					case RC.ImpossibleOperation:
						dlog.Warning($"{U(ft)} -> \"{printer}\": {rc.GetDescription()}");
						impossibleOperation++;
						break;
					default:
						TryAppendFromTPHelperLog_Error($"{U(ft)} -> \"{printer}\": {rc.GetDescription()}");
						error++;
						break;
				}

				Progress();
			}
			return RC.Ok;
		}

		/// <summary>
		/// Gathers every sample file into one list and prints it with a single PrintFiles call, so
		/// the whole list adds one to exactly one counter.
		/// </summary>
		private RC TestPrintList(EHelperID hid, CHelperInfo de)
		{
			List<CListItemData> l = new List<CListItemData>();
			foreach (EFileType ft in de.srcFilesList)
			{
				string file = GetSampleDocumentByType(ft);
				if (file.IsNullOrEmpty())
				{
					dlog.Error($"Sample file for \"{ft}\" not found in \"{SampleFolder}\"");
					continue;
				}
				l.Add(new CListItemData()
						{
							sFilePath = file,
							PrintSettings = PrintWrapper.GetPrintSettingsFromIni(new IniFile())
							}
					);

			}
			// When no sample file was found for any source type, the method returns
			// FileListIsEmpty without calling the helper or changing any counter.
			if (l.IsNullOrEmpty())
			{
				dlog.Error2("Empty file list");
				return RC.FileListIsEmpty;
			}

			string printer = "Universal Document Converter";        // no matter what
			PrintList_DataExchange print = new PrintList_DataExchange()
			{
				itemsList = l,
				helperID = hid, 
				CommonPrintSettings = PrintWrapper.GetPrintSettingsFromIni(new IniFile())
			};
			print.CommonPrintSettings.sPrinterName = printer;

			dlog.Info($"Try to print file list of {l.Count} item(s) on \"{printer}\"");
			FSExtensions.DeleteFile(tlc.log.HelperLogPath);

			RC rc = tlc.tpImpl.PrintFiles(ref print);

			switch (rc) 
			{
				case RC.Ok:
					TryAppendFromTPHelperLog_Ok("File list printed successfully " + $"\"{printer}\"");
					success++;
					break;
				case RC.ImpossibleOperation:
					dlog.Warning("File list" + $" -> \"{printer}\": {rc.GetDescription()}");
					impossibleOperation++;
					break;
				default:
					TryAppendFromTPHelperLog_Error("File list print failed: " + $"{rc.GetDescription()}");
					error++;
					break;
			}

			Progress();
			return RC.Ok;
		}

		/// <summary>
		/// Combines four copies of the same sample file into one output under TestCombineFileList,
		/// once for each source type.
		/// </summary>
		private RC TestCombineList(EHelperID hid, CHelperInfo de)
		{
			foreach (EFileType ft in de.srcFilesList)
			{
				string file = GetSampleDocumentByType(ft);
				if (file.IsNullOrEmpty())
				{
					dlog.Error($"Sample file for \"{ft}\" not found in \"{SampleFolder}\"");
					continue;
				}

				Combine_DataExchange comb = new Combine_DataExchange()
				{
					saFilesList = new List<Combine_DataExchange.InputFileInfo>(4) 
					{
						new Combine_DataExchange.InputFileInfo() { filepath = file },
						new Combine_DataExchange.InputFileInfo() { filepath = file },
						new Combine_DataExchange.InputFileInfo() { filepath = file },
						new Combine_DataExchange.InputFileInfo() { filepath = file },
					},
					helperID = hid,
					SaveSettings = new CPDFSaveSettings() 
					{ 
						sPageRange = "all",
						sOutFolder = LongPath.Combine(OutFolder, "TestCombineFileList"),
						sNewFileBookmarksTitleTemplate = "{SrcFileName}.{SrcFileExt}",
					}
				};
				comb.mw.srcFilepath = file;
				comb.mw.outFileNameTemplate = "{*SrcFilename}{*WorksheetName}{*SrcFileMPageNo}.{*DstFileExt}";

				dlog.Info($"Try to combine files list: " + U(ft));
				FSExtensions.DeleteFile(tlc.log.HelperLogPath);
				RC rc = tlc.tpImpl.CombineFilesList(ref comb);

				// No results as valid fact
				if (comb.saOutFilesList.IsNullOrEmpty())		rc = RC.FileListIsEmpty;

				switch (rc)
				{
					case RC.Ok:
						TryAppendFromTPHelperLog_Ok($"{U(ft)} -> successfully combined {comb.saOutFilesList.Count}");
						success++;
						break;
					case RC.ImpossibleOperation:
						dlog.Warning($"{U(ft)}: {rc.GetDescription()}");
						impossibleOperation++;
						break;
					default:
						TryAppendFromTPHelperLog_Error($"{U(ft)}: {rc.GetDescription()}");
						error++;
						break;
				}

				Progress();
			}
			return RC.Ok;
		}

		/// <summary>
		/// Runs once per helper and does not use de's format lists. It turns FileList.xlsx from the
		/// sample folder into an INI file, keeping only the listed column headers.
		/// </summary>
		private RC TestFilesList2INI(EHelperID hid, CHelperInfo de)
		{
			string folder = LongPath.Combine(OutFolder, "TestFilesList2INI");
			// If the output folder cannot be created, the method returns without changing any
			// counter.
			if (!FSExtensions.CreateFolder_Logged(folder, dlog, null))	return RC.CantCreateFolder;

			GetList_DataExchange list = new GetList_DataExchange()
			{
				helperID = hid,
				sFile = LongPath.Combine(SampleFolder, "FileList.xlsx"),
				sINIFilePath = FSExtensions.MakeFilenameUnique(LongPath.Combine(folder, $"FileList.{hid}.ini")),
			};
			list.headers = new HashSet<string>();
			list.headers.UnionWithCheckNull(new List<string>()
			{
				"#file",
				"#copies",
				"#trayname",
				"#duplex",

				"#pages",
				"#orientation",
				"#papersize",
				"#color",

				"#customtext", "#customtext(*)", "#customtext_*",
			});

			dlog.Info($"Try to get file list of {list.sFile}");
			FSExtensions.DeleteFile(tlc.log.HelperLogPath);

			RC rc = tlc.tpImpl.GetFilesList(ref list);

			switch (rc)
			{
				case RC.Ok:
					TryAppendFromTPHelperLog_Ok("File list 2 INI created successfully " + $"\"{list.sINIFilePath}\"");
					success++;
					break;
				case RC.ImpossibleOperation:
					dlog.Warning("File files list 2 INI" + $": {rc.GetDescription()}");
					impossibleOperation++;
					break;
				default:
					TryAppendFromTPHelperLog_Error("File list 2 INI " + $"\"{list.sFile}\" failed: {rc.GetDescription()}");
					error++;
					break;
			}

			Progress();
			return RC.Ok;
		}

		private void Progress()
		{
			// The counter is checked before it is incremented, so DoEvents runs on the 1st, 6th
			// and 11th calls, keeping the UI responsive during long runs.
			if (progressPeriod++ % 5 == 0)
				tlc.tlapp.DoEvents();
		}

		private string U(EFileType ft)
		{
			// For example, ftPdf becomes "FTPDF".
			return ft.ToString().ToUpperInvariant();
		}

		/// <summary>
		/// Returns the first top-level file named "file." plus the extension for the type, or null
		/// if there is none. Callers log a missing sample and skip that type.
		/// </summary>
		private string GetSampleDocumentByType(EFileType ft)
		{
			string ext = tlc.fileInfo.GetFileExtensionByType((FileType)ft);
			string[] a = LongDirectory.GetFiles(SampleFolder, "file." + ext, SearchOption.TopDirectoryOnly);
			if (a.Length == 0)				return null;
			return a[0];
		}

		/// <summary>
		/// Lists the edit procedures that TestMethod checks as a whole through procConvertFile
		/// instead of calling them with call-time data.
		/// </summary>
		private bool IsEditOper(EProcID pid)
		{
			// procConvertFile is supported without any call-time data
			switch (pid)
			{
				case EProcID.procAddFileMetadata:
				case EProcID.procAddListMetadata:
				case EProcID.procAddFileWatermark:
				case EProcID.procAddListWatermarks:
				case EProcID.procAppendFilesList:
				case EProcID.procPrependFilesList:
				case EProcID.procDeleteFileMetadata:
				case EProcID.procDeleteListMetadata:
				case EProcID.procExcludeFilePages:
				case EProcID.procExcludeListPages:
				case EProcID.procExtractFilePages:
				case EProcID.procExtractListPages:
				case EProcID.procInsertFilesList:
				case EProcID.procModifyFileMetadata:
				case EProcID.procModifyListMetadata:
				case EProcID.procDeleteFileWatermark:
				case EProcID.procDeleteListWatermarks:
				case EProcID.procModifyFileWatermark:
				case EProcID.procModifyListWatermarks:
				case EProcID.procRotateFilePages:
				case EProcID.procRotateListPages:
				case EProcID.procReplaceFilePages:
				case EProcID.procReplaceListPages:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Reads the body of the helper's own log and nests it under a new Error record in the
		/// report. If the log cannot be read, only the reader's error text is written, as a
		/// warning, and the title is lost.
		/// </summary>
		private bool TryAppendFromTPHelperLog_Error(string title)
		{
			string path = tlc.log.HelperLogPath;
			bool ok = XmlLogger.ReadXmlLogBody(path, out string body, out string error);
			if (ok)
			{
				// RedirectOutputTo makes later writes go into the new record, and RestoreOutput
				// must follow so that later entries return to the report's top level.
				XmlLogger.Rec screc = dlog.RedirectOutputTo(dlog.NewRec_Error(title + ". From: \"" + FSExtensions.ShortenPathUsingMacros(path) + "\""));
				screc.AddRaw(body);
				dlog.RestoreOutput(screc);
			}
			else dlog.Warning(error);
			return ok;
		}

		/// <summary>
		/// Same as the error variant, but the helper log body goes under an Ok record and the title
		/// does not include the log path.
		/// </summary>
		private bool TryAppendFromTPHelperLog_Ok(string title)
		{
			bool ok = XmlLogger.ReadXmlLogBody(tlc.log.HelperLogPath, out string body, out string error);
			if (ok)
			{
				XmlLogger.Rec screc = dlog.RedirectOutputTo(dlog.NewRec_Ok(title));
				screc.AddRaw(body);
				dlog.RestoreOutput(screc);
			}
			else dlog.Warning(error);
			return ok;
		}

		/// <summary>
		/// Builds save settings for a destination type. Some formats load their options from a new
		/// IniFile and others use defaults. It returns null for any type not listed, and callers
		/// then stop trying destinations for that source file.
		/// </summary>
		private CSaveSettings GetSaveSettings(EFileType ft)
		{
			switch (ft)
			{
				case EFileType.ftBmp:			return new CBMPSaveSettings() { bs = FormatSaveSettings.FromIni<Bmp_SaveSettings>(new IniFile()) };
				case EFileType.ftDocx:			return new CDOCXSaveSettings() { ds = FormatSaveSettings.FromIni<DocX_SaveSettings>(new IniFile()) };
				case EFileType.ftGif:			return new CGIFSaveSettings() { gs = FormatSaveSettings.FromIni<Gif_SaveSettings>(new IniFile()) };
				case EFileType.ftJpeg:			return new CJPEGSaveSettings() { js = FormatSaveSettings.FromIni<Jpeg_SaveSettings>(new IniFile()) };
				case EFileType.ftPptx:			return new CPPTXSaveSettings();
				case EFileType.ftXlsx:			return new CXLSXSaveSettings();
				case EFileType.ftMsg:			return new CMSGSaveSettings();
				case EFileType.ftPdf:			return new CPDFSaveSettings() { ps = FormatSaveSettings.FromIni<Pdf_SaveSettings>(new IniFile()) };
				case EFileType.ftPng:			return new CPNGSaveSettings() { ps = FormatSaveSettings.FromIni<Png_SaveSettings>(new IniFile()) };
				case EFileType.ftRtf:			return new CRTFSaveSettings();
				case EFileType.ftTiff:			return new CTIFFSaveSettings() { ts = FormatSaveSettings.FromIni<Tiff_SaveSettings>(new IniFile()) };
				case EFileType.ftTxt:			return new CTEXTSaveSettings();
				case EFileType.ftXml:			return new CXMLSaveSettings();
				case EFileType.ftXps:			return new CXPSSaveSettings() { xs = FormatSaveSettings.FromIni<Xps_SaveSettings>(new IniFile()) };
				default:						return null;
			}
		}
	}
}
