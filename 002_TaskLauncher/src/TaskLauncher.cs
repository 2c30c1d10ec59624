/*
 * Extracts files embedded in a PDF, mail message, ZIP/RAR archive or DWG file through the task
 * processor and returns them as archive entries, and prints nested entry trees for debugging.
 * ExtractAttachments picks a helper ID by file type, with PDF and mail IDs overridable from
 * loading settings. It fills an exchange object from the job ini and the extract parameters, calls
 * ExtractEmbeddedFiles and maps the files it reports back into entries. A separate helper reports
 * whether an assembly was built with JIT optimization.
 */
using FCTaskProc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Utils;

namespace TaskLauncher
{
	internal partial class TLCore
	{
		public partial class ExtractContentWrapper
		{
			/// <summary>Extracts attachments files.
			/// </summary>
			private RC ExtractAttachments(Archive.Entry file, string outFolder, FileType srcf, out List<Archive.Entry> filesList, Archive.ExtractFilesParam param)
			{
				// filesList stays null on unsupported types, failures, exceptions and successful
				// runs that found nothing, so callers must null-check it even when Ok is returned.
				filesList = null;

				RC ret = RC.UndefinedError;

				try
				{
					ITaskProc.EHelperID helperID;

					switch (srcf)
					{
						case FileType.Pdf:
							{
								var iniHelperID = tlc.tpImpl.LoadingSettings.GetValue("PDF.ExtractAttachmentsHelperId");
								// The setting is used only if it already holds an EHelperID value;
								// any other type or a missing key falls back to the default
								// helper.
								if (iniHelperID is ITaskProc.EHelperID idValue) helperID = idValue;
								else helperID = ITaskProc.EHelperID.ExtractAttachmentsPDFct2;
							}
							break;
						case FileType.Msg:
						case FileType.Eml:
							{
								var iniHelperID = tlc.tpImpl.LoadingSettings.GetValue("MsgExtractAttachmentsHelperId");
								if (iniHelperID is ITaskProc.EHelperID idValue) helperID = idValue;
								else helperID = ITaskProc.EHelperID.ExtractAttachmentsMSG;
							}
							break;
						case FileType.Zip:
						case FileType.Rar:
							helperID = ITaskProc.EHelperID.ExtractFromArchive;
							break;
						// DWG files are routed to the PDF metadata helper rather than an
						// attachment helper.
						case FileType.Dwg:
							helperID = ITaskProc.EHelperID.ExtractPDFMetaData;
							break;
						default:
							// Unsupported types return before anything is logged or the helper log
							// is touched.
							return RC.FileFormatNotSupported;
					}

					var dataExchange = new ITaskProc.Extract_DataExchange(null)
					{
						sFile = file.path,
						nFileDuplicateNo = file.duplicateIndex,
						helperID = helperID,
						saAttachmentFilesIncludeMasks = param.extractIncludeMask.ToHashSetDefaulted(),
						saAttachmentFilesExcludeMasks = param.extractExcludeMask.ToHashSetDefaulted(),
						sOutFolder = outFolder,
						jobIniFile = ini,
					};
					dataExchange.mw.srcFilepath = file.path;
					dataExchange.mw.outFileNameTemplate = ini.GetString("Query", "OutFileNameTemplate", "{*SrcFilename}{*WorksheetName}{*SrcFileMPageNo}.{*DstFileExt}");
					dataExchange.mw.attachmentFileNameTemplate = ini.GetString("Query", "AttachedFilenameTemplate", "{*SrcFilename}.{*DstFileExt}");
					dataExchange.saPassword.UnionWithCheckNull(param.srcPwd);

					// The helper log is cleared first so the lines appended afterwards belong only
					// to this extraction.
					log.ClearTPHelperLog();
					ret = tlc.tpImpl.ExtractEmbeddedFiles(ref dataExchange);
					log.TryAppendFromTPHelperLog(ret, true);

					if (ret == RC.Ok)
					{
						if (dataExchange.saExtractedFilesList.IsNullOrEmpty())
						{
							log.Info(file.path + ": has no attachments\n");
						}
						else
						{
							log.Ok(string.Format("Succesfully extracted {0} file(s)\n", dataExchange.saExtractedFilesList.Count));
							var filesList_ = new List<Archive.Entry>();
							// Only the file name and size are carried over; duplicateIndex and
							// extra keep their defaults.
							dataExchange.saExtractedFilesList.ForEach((x) => filesList_.Add(new Archive.Entry() { path = x.m_sFileName, size = x.m_nFileSize }));
							filesList = filesList_;
						}
					}
					else
					{
						log.Error("Extract error: " + ret.GetDescription() + "\n");
						return ret;
					}
				}
				catch (Exception ex)
				{
					log.Error(string.Format("Extract error: \"{0}\"\n", ex));
					// Any exception collapses into this one code, replacing whatever ret held.
					ret = RC.ExtractEmbeddedFileListError;
				}
				return ret;
			}

			/// <summary>
			/// cnt and level are shared across the recursion, so callers start both at 0; level is
			/// restored after each child list so siblings indent correctly. For a root list of 2
			/// entries, one holding 3 children, the outermost call prints "Total files=5".
			/// </summary>
			private void DbgPrintExtractedFiles(List<global::Utils.Archive.Entry> filesList, ref int cnt, ref int level)
			{
				foreach (var x in filesList)
				{
					if (level > 0)
						tlc.con.Debug(new string('\t', level));
					tlc.con.Debug(x.path + "\n");
					cnt += 1;
					if (x.extra != null)
					{
						level += 1;
						DbgPrintExtractedFiles(x.extra, ref cnt, ref level);
						level -= 1;
					}
				}

				if (level == 0)
				{
					tlc.con.Debug(string.Format("Total files={0}\n", cnt));
				}
			}
		}

		public static class OptimizationDetector
		{
			public static bool IsAssemblyOptimized(Assembly assembly)
			{
				var attributes = assembly.GetCustomAttributes(typeof(DebuggableAttribute), false);

				// A missing DebuggableAttribute is treated as optimized, so the method returns
				// true.
				if (attributes.Length == 0)
					return true; // if there is no info, assuming release version

				if (attributes[0] is DebuggableAttribute debuggableAttribute)
					return !debuggableAttribute.IsJITOptimizerDisabled;

				return false;
			}
		}
	}
}
