/*
 * Handles several launcher request verbs: stamping image or text watermarks onto PNG, TIFF, JPEG
 * or PDF files, downloading a web file, unpacking archives and mail-like containers with their
 * attachments, and preparing the input path before conversion. Requests arrive as IniFile data,
 * mostly in the "Query" section, and results go back through ref or out parameters, a shared
 * output list or an answer INI string. Non-raster image watermarks are turned into PNG by a nested
 * ConvertFile run inside a unique temp folder registered with AddToGarbage. ExtractFromArchive and
 * ApplyAdditionalExtension rewrite Query/Filepath in place, so later steps read the new path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Utils;
using FCTaskProc;
using TaskProcessor.Communicator;

namespace TaskLauncher {
	internal partial class TLCore {
		/// <summary>
		/// Builds one conversion request that re-saves the source in its own format with each
		/// Watermark_N section applied as a per-page edit, runs it through tpImpl.ConvertFile, and
		/// appends the produced files to commonOutFilesList. An unsupported source type is only
		/// logged and returns Ok with no output, so it counts as skipped rather than failed.
		/// </summary>
		private RC AddWatermark(IniFile ini, IniFile jobIniFile,
			List<Tp_ConvertedFile> commonOutFilesList, ref string errorDetails) {

			string filepath = ini.GetString("Query", "Filepath");
			if(filepath.IsNullOrEmpty())
				return RC.InternalError;

			FileType filetype = default(FileType);
			fileInfo.GetFileType(filepath, out filetype, false);
			if(filetype != FileType.Png && filetype != FileType.Tiff && filetype != FileType.Jpeg &&
			   filetype != FileType.Pdf) {
				((IXLogger)log).Warning($"Watermark on {filetype} not supported yet");
				return RC.Ok;
			}

			// The output format is set to the input type, so the watermark step keeps the file's
			// format.
			ini.SetFileType("Query", "OutFormat", fileInfo, filetype);

			// PDF sources go to the PDF helper and the three raster types go to the default image
			// helper.
			ITaskProc.Convert_DataExchange dEx = new ITaskProc.Convert_DataExchange {
				sFile = filepath,
				jobIniFile = jobIniFile,
				helperID = filetype == FileType.Pdf ? ITaskProc.EHelperID.ecPDFHelper32 : ITaskProc.EHelperID.ec_Def_ImageHelper32
			};

			dEx.mw.srcFilepath = filepath;
			// This default template may be replaced further down when all pages are combined into
			// one file.
			dEx.mw.outFileNameTemplate = ini.GetString("Query", "OutFileNameTemplate", "{*SrcFilename}{*WorksheetName}{*SrcFileMPageNo}.{*DstFileExt}");
			dEx.saPassword.UnionWithCheckNull(ini.GetStringList("Query", "SrcPwd"));

			// Each case fills format-specific settings from the INI. PNG and TIFF also take a
			// rasterization resolution that defaults to 300; JPEG and PDF get none here.
			switch(filetype) {
				case FileType.Png:
					dEx.SaveSettings = new ITaskProc.CPNGSaveSettings {
						ps = FormatSaveSettings.FromIni<Png_SaveSettings>(ini)
					};
					(dEx.SaveSettings as ITaskProc.CPNGSaveSettings).nResolution = ini.GetInt("Query", "RasterizationResolution", 300);
					break;
				case FileType.Tiff:
					dEx.SaveSettings = new ITaskProc.CTIFFSaveSettings {
						ts = FormatSaveSettings.FromIni<Tiff_SaveSettings>(ini)
					};
					(dEx.SaveSettings as ITaskProc.CTIFFSaveSettings).nResolution = ini.GetInt("Query", "RasterizationResolution", 300);
					break;
				case FileType.Jpeg:
					dEx.SaveSettings = new ITaskProc.CJPEGSaveSettings {
						js = FormatSaveSettings.FromIni<Jpeg_SaveSettings>(ini)
					};
					break;
				case FileType.Pdf:
					dEx.SaveSettings = new ITaskProc.CPDFSaveSettings {
						ps = FormatSaveSettings.FromIni<Pdf_SaveSettings>(ini)
					};
					break;
			}
			// The shared settings are applied only when the format settings derive from
			// CSaveSettings; otherwise the cast yields null and the block is skipped.
			var psSaveCommon = dEx.SaveSettings as ITaskProc.CSaveSettings;

			if(psSaveCommon != null) {
				psSaveCommon.sOutFolder = ini.GetString("Query", "OutFolder");
				psSaveCommon.sPageRange = ini.GetString("Query", "PageRange", "all");
				psSaveCommon.nOverwriteExistingFile = (ITaskProc.ExistingFileActions)ini.GetInt("Query", "ExistingFileActions", 0);

				var multipageSaveSettings = psSaveCommon as ITaskProc.CMultipageSaveSettings;
				if(multipageSaveSettings != null) {
					// MultipageType defaults to 2. In combined multipage mode the single output
					// name comes from CombineFile, which defaults to "Combine." followed by the
					// extension fileInfo reports for the type.
					var multipageMode = (ITaskProc.EMultipageMode)ini.GetInt("Query", "MultipageType", 2);
					multipageSaveSettings.nMultipageMode = multipageMode;
					if(multipageMode == ITaskProc.EMultipageMode.ecmpMultipage) {
						dEx.mw.outFileNameTemplate = ini.GetString("Query", "CombineFile", "Combine." + fileInfo.GetFileExtensionByType(filetype));
					}
				}
			}

			// Sections are read as Watermark_1, Watermark_2 and so on until the first missing one,
			// so a gap ends the scan. With no sections at all the conversion still runs, with no
			// edit operations.
			for(int wn = 0; ; wn++) {
				string wmSec = $"Watermark_{wn + 1}";
				if(!ini.SectionExists(wmSec))
					break;

				ITaskProc.CPerPageWatermark wmr = null;
				// A non-empty ImagePath selects an image watermark; any other section, including
				// one without ImagePath, becomes a text watermark.
				if(!ini.GetString(wmSec, "ImagePath").IsNullOrEmpty()) { // NB: Image watermark
					wmr = new ITaskProc.CImageFileOnPageWatermark();
					// PrepareImageWatermark is passed as a callback so the image path can be
					// expanded, written out and converted to PNG while the watermark is mapped.
					TaskProcessor.Communicator.Tp_Data_Extensions.To_CImageFileOnPageWatermark(Tp_ImageWatermark.FromIni(ini, wmSec), wmr as ITaskProc.CImageFileOnPageWatermark,
						(w, pr) => PrepareImageWatermark(w, pr));
				}
				else { // NB: Text watermark
					wmr = new ITaskProc.CTextOnPageWatermark();
					TaskProcessor.Communicator.Tp_Data_Extensions.To_CTextOnPageWatermark(Tp_TextWatermark.FromIni(ini, wmSec), wmr as ITaskProc.CTextOnPageWatermark);
				}
				dEx.EditOperationsList.Add(wmr);
			}

			// NB: Now try to convert
			con.Print($"Adding watermark: {dEx.sFile}\n", ConsoleBase.White, ConsoleBase.Black);

			RC rc = RC.UndefinedError; 
			try {
				// The helper log is cleared first so that the log appended after the call holds
				// only this conversion's output.
				log.ClearTPHelperLog();	
				rc = tpImpl.ConvertFile(ref dEx);
				log.TryAppendFromTPHelperLog(rc, true);
				// A conversion that reports Ok but yields no files is turned into FileListIsEmpty.
				if(rc == RC.Ok && dEx.saOutFilesList.IsEmpty())
					rc = RC.FileListIsEmpty;
			}
			catch(Exception ex) {
				// On an exception the message is appended to errorDetails and the method returns
				// early, skipping the UI refresh below.
				errorDetails += "\n" + ex.Message;
				log.TryAppendFromTPHelperLog(RC.InternalError, true, "TP exception log:");
				return RC.InternalError;
			}

			if(rc == RC.Ok) {
				con.Ok(" Ok \n");
				for(int i = 0; i < dEx.saOutFilesList.Count; i++)
					commonOutFilesList.Add(new Tp_ConvertedFile() { dstFilePath = dEx.saOutFilesList[i].m_sFileName });
			}
			else
				con.Error($" Error: {rc.GetDescription()}\n");

			tlapp.ForceRefreshUI();
			return rc;
		}

		/// <summary>
		/// Returns true when the watermark image can be used. Raster images are kept as they are.
		/// Other types have their embedded bytes written to a temp file first and are then
		/// converted to PNG. On any failure the path and embedded data are cleared and false is
		/// returned.
		/// </summary>
		internal bool PrepareImageWatermark(ITaskProc.CImageFileOnPageWatermarkBase wmr, MacrosWrapper pathResolver) {
			// NB: Expand filepath string using macros, if needed
			if(pathResolver != null && wmr.sImageFilePath.Contains("{"))
				wmr.sImageFilePath = pathResolver.Expand(wmr.sImageFilePath, null, true);

			((IXLogger)log).Info($"Watermark file: \"{wmr.sImageFilePath}\", embedded file data: " +
				((wmr.embedImage && !wmr.embeddedImageData.IsNullOrEmpty()) ? ((long)wmr.embeddedImageData.Length).ByteSize2ShortString() : "No"));

			FileType filetype = default(FileType);
			if(fileInfo.GetFileType(wmr.sImageFilePath, out filetype, false) != RC.Ok) {
				((IXLogger)log).Error($"Unknown file type: \"{wmr.sImageFilePath}\"");
				ClearWatermarkImage(wmr);
				return false;
			}
			// Raster files keep both their path and their embedded data unchanged.
			if(FilesInfo.IsRaster(filetype))
				return true;

			if(wmr.embedImage && !wmr.embeddedImageData.IsNullOrEmpty()) {
				// The original extension is kept in the temp name so that the conversion below can
				// detect the file type.
				wmr.sImageFilePath = LongPath.Combine(tempFolderPath, "EmbeddedImage" + LongPath.GetExtension(wmr.sImageFilePath));
				try {
					LongFile.WriteAllBytes(wmr.sImageFilePath, wmr.embeddedImageData);
				}
				catch {
					((IXLogger)log).Error($"Can not write \"{wmr.sImageFilePath}\"");
					ClearWatermarkImage(wmr);
					return false;
				}
				// Embedding is switched off because the image now lives on disk and is about to be
				// replaced by a PNG.
				wmr.embedImage = false;
				wmr.embeddedImageData = null;
			}

			string result;
			if(ConvertWatermarkImageToPng(wmr.sImageFilePath, out result) != RC.Ok) {
				ClearWatermarkImage(wmr);
				return false;
			}
			// From here on the watermark points at the converted PNG in its garbage-registered
			// temp folder.
			wmr.sImageFilePath = result;
			return true;
		}

		/// <summary>
		/// Downloads Query/Url into Query/OutFolder with an optional UserAgent. On success, result
		/// becomes INI text holding Result/Retcode and F_0, the saved path. A missing Url or
		/// OutFolder returns InvalidParameter before anything is printed. The Timeout key,
		/// defaulting to 300000, is passed to WebClientEx.
		/// </summary>
		internal RC GetWebFile(IniFile ini, ref string result, ref string errorDetails) {
			string strUrl = ini.GetString("Query", "Url");
			string strOutFolder = ini.GetString("Query", "OutFolder");
			string strUseragent = ini.GetString("Query", "UserAgent");

			if(strUrl.IsNullOrEmpty() || strOutFolder.IsNullOrEmpty())
				return RC.InvalidParameter;

			WebClientEx wc = new WebClientEx {
				timeout = ini.GetInt("Query", "Timeout", 300000)
			};

			con.Print("Downloading: " + strUrl + "\n", ConsoleBase.White, ConsoleBase.Black);

			RC rc = RC.UndefinedError;
			string outfile;
			if(wc.SaveFileToFolder(strOutFolder, strUrl, strUseragent, out outfile)) {
				rc = RC.Ok;
				var answ = new IniFile();
				answ.SetInt("Result", "Retcode", (int)rc);
				answ.SetString("Result", "F_0", outfile);
				result = answ.ToString();
				con.Ok(" Ok \n");
			}
			else {
				// Any download failure is reported as FileIOError, with the client's errorMsg
				// appended to errorDetails.
				rc = RC.FileIOError;
				errorDetails += "\n" + wc.errorMsg;
				con.Error(" Error: " + rc.GetDescription() + "\n" + errorDetails + "\n");
			}

			tlapp.ForceRefreshUI();
			return rc;
		}

		public partial class ExtractContentWrapper {
			private TLCore tlc = TLCore.Instance;

			private TPLog log;
			private IniFile ini;
			/// <summary>
			/// Set by each ExtractContent call and read by all the sorting in the recursion, so
			/// ExtractContent must run before RecursiveExtractContent.
			/// </summary>
			private SortAttachments sortAttachments;

			public ExtractContentWrapper() {
				log = tlc.log;
			}

			/// <summary>
			/// Validates the source and creates the output folder. A container that can carry
			/// attachments is then copied into that folder and unpacked recursively; an archive is
			/// instead extracted by include and exclude masks. An empty result deletes the output
			/// folder and turns Ok into FileFormatNotSupported, while an earlier error code is
			/// kept.
			/// </summary>
			public RC ExtractContent(IniFile ini, ref List<Archive.Entry> extractedFiles) {
				this.ini = ini;
				
				string filepath = ini.GetString("Query", "Filepath");
				if(filepath.IsNullOrEmpty())
					return RC.InvalidParameter;

				if(!FSExtensions.FileExists(filepath))
					return RC.FileNotFound;

				FileType filetype = default(FileType);
				tlc.fileInfo.GetFileType(filepath, out filetype, false);
				// Only archives and types that can carry attachments are accepted.
				if(filetype == FileType.Unknown || (!FilesInfo.IsArchive(filetype) && !FilesInfo.CanHasAttachments(filetype)))
					return RC.FileFormatNotSupported;

				string strOutFolder = ini.GetString("Query", "OutFolder");
				if(strOutFolder.IsNullOrEmpty())
					return RC.InvalidParameter;

				if(!strOutFolder.CreateFolder())
					return RC.CantCreateOutputFolder;
			
				sortAttachments = (SortAttachments)ini.GetInt("Query", "SortAttachments", 1);
				Archive.ExtractFilesParam extParams = new Archive.ExtractFilesParam {
					extractIncludeMask = ini.GetStringList("Query", "ExtractIncludeMask"),
					extractExcludeMask = ini.GetStringList("Query", "ExtractExcludeMask"),
					extractNestedArchives = ini.GetBool("Query", "ExtractNestedArchives", true),
					srcPwd = ini.GetStringList("Query", "SrcPwd"),
					OnExtractFile = ini.GetBool("Query", "ExtractAttachments", true) ? OnExtractFile : (Archive.OnExtractFile)null,
					putMainDocFilenameBeforeItsAttachmentsInList = ini.GetBool("Query", "PutMainDocFilenameBeforeItsAttachmentsInList", true),
					log = log
				};

				RC rc;
				if(FilesInfo.CanHasAttachments(filetype)) { // vCards, EMLs, MSGs
					// copy file to outFolder
					string fileInOutDir = LongPath.Combine(strOutFolder, LongPath.GetFileName(filepath));
					// The copy puts the container where its attachments will land, because
					// RecursiveExtractContent extracts into the directory of file.path.
					if(!FSExtensions.CopyFile(filepath, fileInOutDir))
						return RC.FileIOError;
					
					Archive.Entry fileInOutDirEntry = new Archive.Entry {
						path = fileInOutDir,
						duplicateIndex = ini.GetInt("Query", "DuplicateIndex", -1)
					};

					rc = RecursiveExtractContent(fileInOutDirEntry, extParams);
					// The result is the entry's flattened extra list; the copied container itself
					// is not part of it.
					if(rc == RC.Ok)
						extractedFiles = fileInOutDirEntry.extra;
				}
				else
					rc = Archive.ExtractFilesByMaskTo(filepath, strOutFolder, out extractedFiles, extParams);

				if(extractedFiles.IsNullOrEmpty()) {
					FSExtensions.DeleteFolder(strOutFolder);
					if(rc == RC.Ok)
						rc = RC.FileFormatNotSupported;
				}

				return rc; // returns the first error
			}

			/// <summary>
			/// Leaves non-container files untouched and returns Ok. A container has its attachments
			/// extracted into its own folder, sorted, and flattened into file.extra, opening nested
			/// archives and containers when extractNestedArchives is set. The first error stops the
			/// walk and is returned.
			/// </summary>
			RC RecursiveExtractContent(Archive.Entry file, Archive.ExtractFilesParam param) {
				RC rc = RC.Ok;
				FileType filetype = default(FileType);

				tlc.fileInfo.GetFileType(file.path, out filetype, false);

				if(FilesInfo.CanHasAttachments(filetype)) {
					List<Archive.Entry> filesList;
					rc = ExtractAttachments(file, LongPath.GetDirectoryName(file.path), filetype, out filesList, param);
					// A null list with Ok returns Ok and leaves extra untouched.
					if(rc != RC.Ok || filesList == null)
						return rc;

					filesList = Archive.SortBy(filesList, sortAttachments);

					if(!param.extractNestedArchives) { // then act in simpe mode and add all files to 'extra' list only
						if(file.extra == null)
							file.extra = new List<Archive.Entry>();
						file.extra.AddRange(filesList);
						return rc; // done!
					}

					List<Archive.Entry> extractedFiles = null;
					foreach(Archive.Entry af in filesList) {
						if(file.extra == null)
							file.extra = new List<Archive.Entry>();

						tlc.fileInfo.GetFileType(af.path, out filetype, false);
						// A nested archive is unpacked next to itself, its entries are sorted and
						// flattened in, and the archive file is deleted so only its contents
						// remain.
						if(FilesInfo.IsArchive(filetype)) { // and extract archives inside
							rc = Archive.ExtractFilesByMaskTo(af.path, LongPath.GetDirectoryName(af.path),
								out extractedFiles, param);
							if(rc != RC.Ok)
								return rc;

							extractedFiles = Archive.SortBy(extractedFiles, sortAttachments);
							MergeChildFilesList(file.extra, extractedFiles);
							
							FSExtensions.DeleteFile(af.path);
						}
						else if(FilesInfo.CanHasAttachments(filetype)) { // and also extract attachments from eml/vcf/msg inside
							// ContainerButNotArchive types are deleted after extraction and never
							// listed. Other containers are listed before or after their own
							// attachments, depending on the flag. For example, a document M with
							// attachment c gives M, c when the flag is true and c, M when it is
							// false.
							bool childHasAttachmentsButIsNotArchive = FilesInfo.ContainerButNotArchive(filetype);

							// add mainDocument to files list FIRST for sorting
							if(!childHasAttachmentsButIsNotArchive && param.putMainDocFilenameBeforeItsAttachmentsInList)
								file.extra.Add(af);

							// extract attachments
							rc = RecursiveExtractContent(af, param);
							if(rc != RC.Ok)
								return rc;
							
							// merge ALL children files with 'file' results
							if(af.extra != null) {
								af.extra = Archive.SortBy(af.extra, sortAttachments);
								MergeChildFilesList(file.extra, af.extra);
								// Cleared after merging so the same entries are not flattened a
								// second time.
								af.extra = null;
							}

							if(childHasAttachmentsButIsNotArchive) // then remove vCard/EML/MSG file from hard drive !
								FSExtensions.DeleteFile(af.path);
							else if(!param.putMainDocFilenameBeforeItsAttachmentsInList)
								// add mainDocument to files list SECOND for sorting
								file.extra.Add(af);
						}
						else // other files just add to files list
							file.extra.Add(af);
					}
				}
				return rc;
			}

			// Archive.OnExtractFile
			RC OnExtractFile(Archive.Entry file, Archive.ExtractFilesParam param, out bool addToResultList) {
				// Archive callback: each extracted entry is kept in the result and recursed into,
				// so mail containers inside archives also have their attachments extracted.
				addToResultList = true;
				return RecursiveExtractContent(file, param);
			}

			/// <summary>
			/// Depth-first flattening: each entry is followed by all of its descendants, and each
			/// extra list is nulled after it has been copied.
			/// </summary>
			private void MergeChildFilesList(List<Archive.Entry> mainList, List<Archive.Entry> subList) {
				foreach(var f in subList) {
					mainList.Add(f);
					if(f.extra != null) {
						MergeChildFilesList(mainList, f.extra);
						f.extra = null;
					}
				}
			}
		} // ExtractContentWrapper

		/// <summary>
		/// Walks an FTP item tree, joining subfolder names onto path1 and adding only file items.
		/// For example, root with folder a holding file b.txt yields the combination of root, a and
		/// b.txt. A subfolder with a null subitemsList, or an item of another type, adds nothing.
		/// </summary>
		static void CollectFtpFilePaths(ITaskProc.CFTPItemData fid, string path1, List<string> filesList) {
			if(fid.nType == ITaskProc.EFTPItemType.ecSubFolder) {
				if(fid.subitemsList != null) {
					path1 = LongPath.Combine(path1, fid.sName);
					foreach(var item in fid.subitemsList)
						CollectFtpFilePaths(item, path1, filesList);
				}
			}
			else if(fid.nType == ITaskProc.EFTPItemType.ecFile) {
				path1 = LongPath.Combine(path1, fid.sName);
				filesList.Add(path1);
			}
		}

		/// <summary>
		/// Consumes the next argument only if it parses as a long, moving i past it. For args
		/// {"-n","5"} with i=0 it returns 5 and leaves i=1. For {"-n","-x"} it returns def and
		/// leaves i unchanged, so "-x" is still handled as its own argument.
		/// </summary>
		private static long GetNextLongArg(int def, string[] args, ref int i) {
			long value;
			if(i + 1 < args.Length && long.TryParse(args[i + 1], out value)) {
				i++;
				return value;
			}

			return (long)def;
		}

		/// <summary>
		/// When Query/Archive is set, extracts Query/Filepath from it into the temp folder and
		/// rewrites Filepath to the extracted copy. A '*' in the archive value starts a chain of
		/// inner paths separated by slashes; for example, "outer.zip*inner.zip" first pulls
		/// inner.zip out of outer.zip and then reads Filepath from that. Intermediate folders are
		/// deleted in finally, and the final folder is handed to AddToGarbage.
		/// </summary>
		private RC ExtractFromArchive(ref string errorDetails, IniFile ini) {
			string filepathInArchive = null;
			string strArchive = ini.GetString("Query", "Archive");
			if(strArchive.IsNullOrEmpty())
				return RC.Ok;

			RC rc = RC.Ok;
			List<string> foldersToDelete = null;
			try {
				var archiveSrcPwd = ini.GetStringList("Query", "SrcPwd");

				List<string> inFolders = null;
				int offs = strArchive.IndexOf('*');
				if(offs != -1) {
					inFolders = strArchive.Substring(offs + 1).Split('/', '\\').ToList();
					strArchive = strArchive.Remove(offs);
				}
				if(!inFolders.IsNullOrEmpty()) {
					string src = strArchive, tmp = "";
					foreach(var ext in inFolders) {
						rc = Archive.ExtractFileToTemp(src, ext, tempFolderPath, out tmp, 
							new Archive.ExtractFileParam {
								srcPwd = archiveSrcPwd
							});
						if(foldersToDelete == null)
							foldersToDelete = new List<string>();
						// The folder is recorded before rc is checked, so a failed step's folder
						// is still removed in finally.
						foldersToDelete.Add(LongPath.GetDirectoryName(tmp));
						if(rc != RC.Ok)
							return rc;
						src = tmp;
					}
					strArchive = tmp;
				}

				var extractParam = new Archive.ExtractFileParam {
					srcPwd = archiveSrcPwd,
					duplicateIndex = ini.GetInt("Query", "Archive", -1, 1)
				};

				// Non-archive containers go through ExtractFile, and real archives go through
				// Archive.ExtractFileToTemp.
				rc = !FilesInfo.IsArchive(strArchive) ?
					ExtractFile(strArchive, ini.GetString("Query", "Filepath"), tempFolderPath, out filepathInArchive, extractParam) :
					Archive.ExtractFileToTemp(strArchive, ini.GetString("Query", "Filepath"), tempFolderPath, out filepathInArchive, extractParam);

				if(!filepathInArchive.IsNullOrEmpty())
					AddToGarbage(LongPath.GetDirectoryName(filepathInArchive));

				if(rc == RC.Ok)
					ini.SetString("Query", "Filepath", filepathInArchive);
				else if(!extractParam.errorDetails.IsNullOrEmpty())
					errorDetails = extractParam.errorDetails;
			}
			catch {
				// Any exception becomes FileIOError; finally still removes the intermediate
				// folders.
				return RC.FileIOError;
			}
			finally {
				foldersToDelete?.ForEach(f => f.DeleteFolder());
			}

			return rc;
		}

		/// <summary>
		/// Unless DisableAdditionalExts is set, copies Filepath into a unique temp folder under a
		/// name with an extra extension appended, then points Filepath at the copy and stores the
		/// old path in OriginalFilepath. The extension comes from the additionalExts map or,
		/// failing that, from the detected type. The original extension stays inside the new name.
		/// </summary>
		private RC ApplyAdditionalExtension(IniFile ini) {
			if(ini.GetBool("Query", "DisableAdditionalExts", false))
				return RC.Ok;
			string filepath = ini.GetString("Query", "Filepath");
			if(!filepath.IsNullOrEmpty()) {
				string ext = FSExtensions.GetExtLower(filepath);
				if(additionalExts.ContainsKey(ext)) {
					string dir = FSExtensions.GetUniqueFolder(tempFolderPath, "addext");
					AddToGarbage(dir);
					if(!FSExtensions.CopyFile(filepath, dir = LongPath.Combine(dir, LongPath.GetFileName(filepath) + "." + additionalExts[ext])))
						return RC.CopyFileFailed;
					ini.SetString("Query", "Filepath", dir);
					ini.SetString("Query", "OriginalFilepath", filepath);
					return RC.Ok;
				}
				FileType ft = default(FileType);
				// Reached only when the extension is not in additionalExts. The copy is made when
				// the extension alone gives no known type but a second lookup on the whole path
				// does.
				if(fileInfo.GetFileType(ext, out ft) != RC.Ok
				   && fileInfo.GetFileType(filepath, out ft, true) == RC.Ok) {
					string dir = FSExtensions.GetUniqueFolder(tempFolderPath, "defext");
					AddToGarbage(dir);
					if(!FSExtensions.CopyFile(filepath, dir = LongPath.Combine(dir, LongPath.GetFileName(filepath) + "." + fileInfo.GetFileExtensionByType(ft))))
						return RC.CopyFileFailed;
					ini.SetString("Query", "Filepath", dir);
					ini.SetString("Query", "OriginalFilepath", filepath);
				}
			}
			return RC.Ok;
		}

		/// <summary>
		/// Leaves embedImage as it is, but with no path and no data the watermark carries no image.
		/// </summary>
		private void ClearWatermarkImage(ITaskProc.CImageFileOnPageWatermarkBase wmr) {
			wmr.sImageFilePath = null;
			wmr.embeddedImageData = null;
		}

		/// <summary>
		/// Runs a nested ConvertFile request that renders only page 1 to PNG at resolution 200,
		/// with attachments off and internal engines preferred, into a unique temp folder
		/// registered for cleanup. outFile receives the first output path and stays null on any
		/// failure.
		/// </summary>
		private RC ConvertWatermarkImageToPng(string filepath, out string outFile) {
			outFile = null;
			
			string outFolder = FSExtensions.GetUniqueFolder(tempFolderPath, "iwmr");
			AddToGarbage(outFolder);

			IniFile ini = new IniFile();
			ini.SetString("Query", "Verb", "ConvertFile");
			ini.SetString("Query", "Filepath", filepath);
			ini.SetString("Query", "OutFolder", outFolder);
			ini.SetFileType("Query", "OutFormat", fileInfo, FileType.Png);
			ini.SetInt("Query", "ExistingFileActions", 1);
			ini.SetInt("Query", "RasterizationResolution", 200);
			ini.SetString("Query", "PageRange", "1");
			ini.SetInt("Query", "ConvertAttachments", 0);
			ini.SetBool("Query", "UseInternalEnginesWheneverPossible", true);

			List<Tp_ConvertedFile> outFilesList = new List<Tp_ConvertedFile>();
			((IXLogger)log).Info($"ImageWatermark-Convert2PNG \"{filepath.ShortenPathUsingMacros()}\", out folder: \"{outFolder.ShortenPathUsingMacros()}\"");
			string original1 = "";
			List<Archive.Entry> extractedFiles;
			RC rc = ConvertFile(ini, outFilesList, ref original1, out extractedFiles);
			if(rc != RC.Ok) {
				((IXLogger)log).Error("Watermark convert failed: " + rc.GetDescription());
				return rc;
			}

			// A run that reports Ok but produces no file still fails here.
			if(outFilesList.IsNullOrEmpty())
				return RC.FileListIsEmpty;

			outFile = outFilesList[0].dstFilePath;
			return RC.Ok;
		}
	}
}
