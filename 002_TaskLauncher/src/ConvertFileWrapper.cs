/*
 * Builds multi-step file conversion pipelines from the conversion helpers the task processor
 * reports, runs them, and handles the attachments found inside converted documents. The
 * constructor registers one Codec per usable helper. Convert prepares the job INI, converts the
 * main document through Convert1, then copies, converts or re-embeds its attachments. Convert1
 * asks BuildCodecChain for a pipeline: a list of alternative chains whose steps each hold
 * candidate codecs tried in order. For every step it calls Fill_DE, SetOutput and ProcessFile in
 * that order, feeding each step's outputs to the next. State is shared through the job INI, whose
 * Query and FileReducingSettings entries are moved between sections so that only the right step
 * applies them, and through mainDocFilepath and metadataList, which codecs read back through
 * tlc.Cfw.
 */
using FCTaskProc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

using TaskProcessor.Communicator;
using Utils;
using static FCTaskProc.ITaskProc;
using static Utils.Archive;
using TaskLauncher.TaskProcessor.Communicator;

namespace TaskLauncher
{
    public partial class ConvertFileWrapper
    {
        public partial class Codec
        {
            /// <summary>
            /// Source and destination types the helper reported. HasConversion checks membership in
            /// each list separately. Copies made by the copy constructor share these same list
            /// objects with the registered codec.
            /// </summary>
            private readonly List<FileType> src;
            private readonly List<FileType> dst;
            /// <summary>
            /// The concrete pair this step performs, set by AddCodec. dstf selects the
            /// save-settings class in Fill_FormatSaveSettings and the default extension of a
            /// combined file.
            /// </summary>
            public FileType srcf;
            public FileType dstf;
            /// <summary>
            /// Helper that does the work. helperNull marks a codec built from a procId alone, such
            /// as the direct-copy step; GetDescription then prints its description instead of a
            /// helper name.
            /// </summary>
            public EHelperID helperId;

            /// <summary>
            /// Set only by BuildCodecChain on the added edit step. It makes Fill_Convert attach
            /// watermarks, and it makes Fill_FormatSaveSettings take page range, multipage mode and
            /// destination password from FileReducingSettings rather than converting all pages.
            /// </summary>
            public bool applyEditOpers;

            /// <summary>
            /// Copied from the helper info. GetConversionsForFormatList marks a source format as
            /// uploading when the first candidate of any step in its first chain has this set.
            /// </summary>
            public bool uploadingFileToInternet;

            /// <summary>
            /// Unique intermediate output folder that SetOutput creates for a step that is not
            /// last. The next step reads its files from there, so FreeResources deletes it only
            /// after the whole pipeline has run.
            /// </summary>
            private string _tempFolder;
            /// <summary>
            /// Extra folders created on demand while Fill_FormatSaveSettings collects attachments
            /// for a PDF main document. FreeResources deletes each one.
            /// </summary>
            private List<string> _additionalTempFolders;

            /// <summary>
            /// Chooses which Fill_ method and which processing path run. AddOCRStep switches its
            /// copy to procOCRFile. The copy constructor does not copy this field, so every copy
            /// starts as procConvertFile.
            /// </summary>
            public EProcID procId = EProcID.procConvertFile;
            /// <summary>
            /// Label for the log such as "Pdf -&gt; Tiff", or "direct copying" for copy steps.
            /// BuildCodecChain appends ". Reason: edit opers" to edit steps.
            /// </summary>
            public string convertDescription;

            /// <summary>
            /// Registration constructor, called once per helper by the ConvertFileWrapper
            /// constructor. ToList gives the codec lists of its own, so the CHelperInfo object that
            /// the caller reuses for the next helper cannot change them.
            /// </summary>
            public Codec(EHelperID helperId, CHelperInfo helperInfo)
            {
                this.helperId = helperId;
                this.src = helperInfo.srcFilesList.Cast<FileType>().ToList();
                this.dst = helperInfo.dstFilesList.Cast<FileType>().ToList();
                this.uploadingFileToInternet = helperInfo.uploadingFileToInternet;
            }
            /// <summary>
            /// Used for steps that need no registered helper, such as direct copy. This codec has
            /// no src or dst list, so HasConversion is not meant for it.
            /// </summary>
            public Codec(EProcID procId)
            {
                this.procId = procId;
                this.helperId = EHelperID.helperNull;
            }
            /// <summary>
            /// Makes a per-step working copy of a registered codec, taking only its capability
            /// data. procId, applyEditOpers, the exchange objects and the temp folders start fresh.
            /// AddCodec then sets srcf, dstf and the description.
            /// </summary>
            public Codec(Codec rhs)
            {
                this.src = rhs.src;
                this.dst = rhs.dst;
                this.helperId = rhs.helperId;
                this.uploadingFileToInternet = rhs.uploadingFileToInternet;
            }
            /// <summary>
            /// Convert1 calls this for every codec that ran, in its finally block, after the whole
            /// pipeline ends. The primary temp folder is cleared after deletion so a second call
            /// does not try to delete it again.
            /// </summary>
            public void FreeResources()
            {
                Action<string> Delete = delegate (string folderpath)
                {
                    tlc.log.Trace("TL.Delete temp folder: \"" + folderpath.ShortenPathUsingMacros() + "\"");
                    FSExtensions.DeleteFolder(folderpath);
                };
                if (!string.IsNullOrEmpty(this._tempFolder))
                {
                    Delete(this._tempFolder);
                    this._tempFolder = null;
                }
                if (!this._additionalTempFolders.IsNullOrEmpty())
                {
                    foreach (string folder in this._additionalTempFolders)
                        Delete(folder);
                }
            }

            /// <summary>
            /// Entry point for a step. It stores the job INI for the Fill_ methods and builds the
            /// exchange object that ProcessFile hands to the engine. A procId other than
            /// ConvertFile, Copy or OCRFile returns UnsupportedFeature and leaves cde and ocr
            /// untouched. This must succeed before SetOutput, which reads the save settings built
            /// here.
            /// </summary>
            public RC Fill_DE(CFileData fd, IniFile ini, bool lastStepInChain)
            {
                this.cini = ini;
                RC rc = RC.UnsupportedFeature;
                switch (this.procId)
                {
                    case EProcID.procConvertFile:
                        rc = Fill_Convert(fd, lastStepInChain);
                        break;
                    case EProcID.procCopy:
                        rc = Fill_Copy(fd);
                        break;
                    case EProcID.procOCRFile:
                        rc = Fill_OCR(fd);
                        break;
                    default:
                        break;
                }
                return rc;
            }
            /// <summary>
            /// Clearing cde first means a failed type lookup leaves no exchange object from an
            /// earlier file behind.
            /// </summary>
            RC Fill_Convert(CFileData fd, bool lastStepInChain)
            {
                this.cde = null;
                FileType srcFileType = default;
                // An unrecognised source fails here, before any settings are read. The detected
                // type is also passed on to Fill_FormatSaveSettings.
                RC rc = tlc.fileInfo.GetFileType(fd.m_sFileName, out srcFileType, false);
                if (rc != RC.Ok)
                    return rc;

                // The macros wrapper comes from the file entry, which Convert1 has prepared per
                // step, so output names expand with this file's macros. processFilesLocallyOnly
                // defaults to false.
                this.cde = new Convert_DataExchange
                {
                    processFilesLocallyOnly = this.cini.GetBool("Query", "ProcessFilesLocallyOnly", false),
                    sFile = fd.m_sFileName,
                    jobIniFile = cini,
                    mw = fd.m_MacrosWrapper,
                };
                // Every password listed under Query SrcPwd is offered for opening the source; a
                // missing list is accepted.
                cde.saPassword.UnionWithCheckNull(this.cini.GetStringList("Query", "SrcPwd", null));
                // Picks the destination-specific save settings. On an unsupported destination type
                // no SaveSettings are stored and the error is returned unchanged.
                rc = this.Fill_FormatSaveSettings(cde, lastStepInChain, fd.m_sFileName, srcFileType);
                if (rc != RC.Ok)
                    return rc;

                (cde.SaveSettings as CSaveSettings).nOverwriteExistingFile = (ExistingFileActions)this.cini.GetInt("Query", "ExistingFileActions", (int)ExistingFileActions.EFA_MakeUniqueName);

                // Watermarks are added only on the edit step that BuildCodecChain marks, so they
                // are applied once and not on every intermediate conversion.
                return this.applyEditOpers ? this.AddEditOpers(cde) : RC.Ok;
            }
            /// <summary>
            /// Walks every EditOper_ section of the job INI. Only data of a watermark type becomes
            /// a per-page watermark; image watermarks are prepared through
            /// tlc.PrepareImageWatermark with this file's macros. The callback always returns true.
            /// </summary>
            RC AddEditOpers(Convert_DataExchange cde)
            {
                // the job's watermarks (text, image, barcode) go to the engine as per-page actions;
                // it reads the other edit operations from the job INI (jobIniFile)
                EditOperationsHelper.EnumAllEditOperations(this.cini, delegate (Utils.ProcId pid, string section, int idx, Tp_Base data)
                {
                    // The ?. operator yields null for data that is not a watermark, and the check
                    // below then skips it.
                    CPerPageWatermark wm = (data as Tp_WatermarkBase)?.To_CPerPageWatermark((w, pr) => tlc.PrepareImageWatermark(w, pr), cde.mw);
                    if (wm != null)
                        cde.EditOperationsList.Add(wm);
                    return true;
                }, true, "EditOper_");
                return RC.Ok;
            }
            /// <summary>
            /// A copy step needs only the destination folder and an overwrite policy, so it skips
            /// Fill_FormatSaveSettings. The policy defaults to making a unique name, and SetOutput
            /// later replaces the folder read here.
            /// </summary>
            RC Fill_Copy(CFileData fd)
            {
                this.cde = new Convert_DataExchange
                {
                    processFilesLocallyOnly = this.cini.GetBool("Query", "ProcessFilesLocallyOnly", false),
                    sFile = fd.m_sFileName,
                    SaveSettings = new CCopySettings { sOutFolder = this.cini.GetString("Query", "OutFolder", "") },
                    jobIniFile = cini,
                    mw = fd.m_MacrosWrapper,
                };

                (cde.SaveSettings as CCopySettings).nOverwriteExistingFile = (ExistingFileActions)cini.GetInt("Query", "ExistingFileActions", (int)ExistingFileActions.EFA_MakeUniqueName);
                return RC.Ok;
            }
            /// <summary>
            /// Builds the OCR exchange object. Defaults are: every page, 300 dpi rasterisation, at
            /// most 10 tasks, noise removal off and SIMD on. Passwords come from SrcPwd as for
            /// conversion.
            /// </summary>
            RC Fill_OCR(CFileData fd)
            {
                this.ocr = null;
                FileType srcFileType = default;
                RC rc = tlc.fileInfo.GetFileType(fd.m_sFileName, out srcFileType, false);
                if (rc != RC.Ok)
                    return rc;

                this.ocr = new OCR_DataExchange()
                {
                    sFile = fd.m_sFileName,
                    // convert options
                    sPageRange = this.cini.GetString("Query", "OcrPageRange", "all"),
                    nOCRResolution = this.cini.GetInt("Query", "OCRRasterizationResolution", 300),
                    nOCRTaskNumberLimit = this.cini.GetInt("Query", "OCRTaskNumberLimit", 10),
                    // advanced
                    removeNoise = this.cini.GetBool("Query", "OCRRemoveNoise", false),
                    simdEnabled = this.cini.GetBool("Query", "OCRSimdEnabled", true),

                    jobIniFile = cini,
                    mw = fd.m_MacrosWrapper,
                };
                ocr.saPassword.UnionWithCheckNull(this.cini.GetStringList("Query", "SrcPwd", null));
                ocr.OCRLanguages = new HashSet<OCRLanguage>();
                // Language codes are stored as integers and cast one by one to OCRLanguage. A
                // missing list leaves the set empty.
                List<int> langs = this.cini.GetIntList("Query", "OcrLanguages");
                if (langs != null)
                    langs.ForEach(delegate (int lang) { ocr.OCRLanguages.Add((OCRLanguage)lang); });

                // OCR output is always a PDF with all pages, whatever the job's destination type.
                // BuildCodecChain adds OCR steps only at a point where PDF is the current format.
                ocr.SaveSettings = new CPDFSaveSettings
                {
                    sPageRange = "all",
                    sOutFolder = this.cini.GetString("Query", "OutFolder", ""),
                };
                ((CSaveSettings)ocr.SaveSettings).nOverwriteExistingFile = (ExistingFileActions)this.cini.GetInt("Query", "ExistingFileActions", (int)ExistingFileActions.EFA_MakeUniqueName);
                return RC.Ok;
            }
            /// <summary>
            /// Maps the step's destination type to its save-settings class, each loaded from the
            /// job INI through FormatSaveSettings.FromIni, then applies the settings shared by all
            /// formats. RTF, DXF, CSV and SVG use default settings. Any other type returns
            /// UnsupportedDocumentType before anything is stored on cde.
            /// </summary>
            RC Fill_FormatSaveSettings(Convert_DataExchange cde, bool lastStepInChain, string srcFilepath, FileType srcf)
            {
                CSaveSettings ss;
                switch (this.dstf)
                {
                    case FileType.DocX:
                        ss = new CDOCXSaveSettings
                        {
                            ds = FormatSaveSettings.FromIni<DocX_SaveSettings>(cini)
                        };
                        break;

                    case FileType.Ods:
                        ss = new CODSSaveSettings
                        {
                            os = FormatSaveSettings.FromIni<Ods_SaveSettings>(cini)
                        };
                        break;

                    case FileType.XlsX:
                        ss = new CXLSXSaveSettings
                        {
                            ds = FormatSaveSettings.FromIni<XlsX_SaveSettings>(cini)
                        };
                        break;

                    case FileType.Gif:
                        ss = new CGIFSaveSettings
                        {
                            gs = FormatSaveSettings.FromIni<Gif_SaveSettings>(cini)
                        };
                        break;

                    case FileType.Jpeg:
                        ss = new CJPEGSaveSettings
                        {
                            js = FormatSaveSettings.FromIni<Jpeg_SaveSettings>(cini)
                        };
                        break;

                    // PDF copies most values out of the PDF format section into the engine's
                    // fields, then applies the overrides that only the final step may use.
                    case FileType.Pdf:
                        {
                            CPDFSaveSettings pdfss = new CPDFSaveSettings
                            {
                                ps = FormatSaveSettings.FromIni<Pdf_SaveSettings>(cini),
                                bGrayScale = cini.GetBool("Query", "Grayscale", false),
                            };
                            pdfss.nPDFFileVersion = pdfss.ps.PdfFileVersion;
                            pdfss.pdfFormat = pdfss.ps.FileFormat;
                            // Set only on the last step, so in-engine conversion to a PDF/A-type
                            // format happens once, at the end of the chain.
                            pdfss.cnv2PDFA_InsidePatagamesPDFium = lastStepInChain;
                            // MinSize is nullable and read through .Value, so the loaded PDF
                            // settings must carry a value for it.
                            pdfss.bMinimumFileSize = ((FormatSaveSettings)pdfss.ps).MinSize.Value;
                            pdfss.bRasterize = pdfss.ps.Rasterize;
                            pdfss.bText2Curves = pdfss.ps.Text2Curves;
                            pdfss.pageCreationWidth = pdfss.ps.PageCreationWidth;
                            pdfss.pageCreationHeight = pdfss.ps.PageCreationHeight;
                            pdfss.bKeepBookmarks = pdfss.ps.KeepBookmarks;
                            pdfss.sNewFileBookmarksTitleTemplate = pdfss.ps.NewFileBookmarksTitleTemplate;

                            // PrepareIniForConvert moves MinSize and a non-regular FileFormat out
                            // of the PDF section into FileReducingSettings and resets them there.
                            // Intermediate PDFs therefore stay regular and full-size, and the last
                            // step applies the stored values here.
                            if (lastStepInChain)
                            {
                                if (cini.GetBool(sn_FileReducingSettings, "PDF_MinSize", false))
                                    pdfss.bMinimumFileSize = true;
                                // PDF_Regular in FileReducingSettings means no override, so the
                                // format from the PDF section stays.
                                Utils.FileFormat.PDF.Format pdff = (Utils.FileFormat.PDF.Format)cini.GetInt(sn_FileReducingSettings, "PDF_FileFormat", (int)Utils.FileFormat.PDF.Format.PDF_Regular);
                                if (pdff != Utils.FileFormat.PDF.Format.PDF_Regular)
                                    pdfss.pdfFormat = pdff;
                            }

                            // Attachments are handled only when the main document is converted
                            // (ThisIsMainDocument, set by Convert and
                            // ConvertDocumentWithOriginalAttachments) and only on the last step.
                            // The files to attach come from the PDF settings.
                            if (lastStepInChain && cini.GetBool("Query", "ThisIsMainDocument", false))
                            {
                                pdfss.filesForAttaching = pdfss.ps.filesForAttaching;
                                pdfss.whatToDoWithExistingAttachments = pdfss.ps.whatToDoWithExistingAttachments;
                                FileType mainDocType = default;
                                // With the Keep action, a non-PDF main document that can hold
                                // attachments and has at least one gets its originals extracted so
                                // they can be attached to the new PDF.
                                // ConsiderAttachmentsWhenSaving uses the same test to decide that
                                // an edit step is needed.
                                if (pdfss.whatToDoWithExistingAttachments.action == Tp_WhatToDoWithExistingAttachments.Action.Keep
                                    && tlc.fileInfo.GetFileType(tlc.Cfw.mainDocFilepath, out mainDocType, false) == RC.Ok && mainDocType != FileType.Pdf && FilesInfo.CanHasAttachments(mainDocType) && tlc.Fiwr.GetAttachmentsCount(tlc.Cfw.mainDocFilepath, cini) > 0)
                                {
                                    // The folder is registered before extraction, so FreeResources
                                    // removes it even when extraction fails or finds nothing.
                                    string tempAttFolder = FSExtensions.GetUniqueFolder(tlc.tempFolderPath, "att");
                                    (this._additionalTempFolders ?? (this._additionalTempFolders = new List<string>())).Add(tempAttFolder);
                                    // Extraction covers top-level content only, without nested
                                    // archives. Each extracted file is appended after any
                                    // attachments the settings already list.
                                    if (tlc.Cfw.ExtractAllTopContentToFolder(cini, tlc.Cfw.mainDocFilepath, mainDocType, tempAttFolder, out List<Entry> extractedFiles) == RC.Ok && !extractedFiles.IsNullOrEmpty())
                                    {
                                        if (pdfss.filesForAttaching == null)
                                            pdfss.filesForAttaching = new List<Tp_FileForAttachmentData>();
                                        foreach (Entry att in extractedFiles)
                                            pdfss.filesForAttaching.Add(new Tp_FileForAttachmentData { filePath = att.path });
                                    }
                                }
                            }

                            ss = pdfss;
                        }
                        break;

                    case FileType.Bmp:
                        ss = new CBMPSaveSettings
                        {
                            bs = FormatSaveSettings.FromIni<Bmp_SaveSettings>(cini)
                        };
                        break;

                    case FileType.Png:
                        ss = new CPNGSaveSettings
                        {
                            ps = FormatSaveSettings.FromIni<Png_SaveSettings>(cini)
                        };
                        break;
                    case FileType.Rtf:
                        ss = new CRTFSaveSettings();
                        break;
                    case FileType.Text:
                        ss = new CTEXTSaveSettings
                        {
                            ts = FormatSaveSettings.FromIni<Text_SaveSettings>(cini),
                        };
                        break;
                    case FileType.Tiff:
                        ss = new CTIFFSaveSettings
                        {
                            ts = FormatSaveSettings.FromIni<Tiff_SaveSettings>(cini)
                        };
                        break;
                    case FileType.Xps:
                        ss = new CXPSSaveSettings
                        {
                            xs = FormatSaveSettings.FromIni<Xps_SaveSettings>(cini),
                        };
                        break;
                    case FileType.Dxf:
                        ss = new CDXFSaveSettings();
                        break;
                    case FileType.Csv:
                        ss = new CCSVSaveSettings();
                        break;
                    case FileType.Svg:
                        ss = new CSVGSaveSettings();
                        break;

                    default:
                        return RC.UnsupportedDocumentType;
                }

                // Metadata that Convert1 collected for this conversion, already filtered to the
                // kinds requested; null when there is none.
                ss.metadataList = tlc.Cfw.metadataList;
                EMultipageMode nMultipageMode;
                // When FileReducingSettings exists, page range, multipage mode and destination
                // password belong to the edit step alone. That step reads them; every other step
                // converts all pages into the same file.
                if (cini.SectionExists(sn_FileReducingSettings))
                {
                    if (applyEditOpers)
                    {
                        ss.sPageRange = cini.GetString(sn_FileReducingSettings, "PageRange", "all");
                        nMultipageMode = (EMultipageMode)cini.GetInt(sn_FileReducingSettings, "MultipageType", (int)EMultipageMode.EMM_SAME_FILE);
                        if (ss is CPDFSaveSettings)
                            ((CPDFSaveSettings)ss).sDstPassword = cini.GetString(sn_FileReducingSettings, "DstPwd", "");
                    }
                    else
                    {
                        // A step that is not the edit step ignores the reduction settings, so
                        // intermediate files keep every page.
                        ss.sPageRange = "all";
                        nMultipageMode = EMultipageMode.EMM_SAME_FILE;
                    }
                }
                else
                {
                    // Without the section, the Query values are used and then removed from the
                    // INI. The INI object is shared by every step of the pipeline, so later steps
                    // read the defaults. Example: Query PageRange "2-4" is applied by the first
                    // step, which deletes it, and the next step reads "all".
                    ss.sPageRange = cini.GetString("Query", "PageRange", "all");
                    cini.RemoveEntry("Query", "PageRange");
                    nMultipageMode = (EMultipageMode)cini.GetInt("Query", "MultipageType", (int)EMultipageMode.EMM_SAME_FILE);
                    cini.RemoveEntry("Query", "MultipageType");
                }

                // SetOutput replaces this folder afterwards with the final or the temp folder.
                ss.sOutFolder = cini.GetString("Query", "OutFolder", "");

                // Only the last step may combine files. Earlier steps fall back to same-file mode,
                // and the final step combines their outputs. Split settings default to splitting
                // by pages with a step of 1 and no bookmark list.
                if (ss is CMultipageSaveSettings)
                {
                    var ss2 = (CMultipageSaveSettings)ss;
                    if (!lastStepInChain && nMultipageMode == EMultipageMode.EMM_COMBINE_TO_ONE_FILE)
                        nMultipageMode = EMultipageMode.EMM_SAME_FILE;
                    ss2.nMultipageMode = nMultipageMode;

                    ss2.splitMode = (ESplitMode)cini.GetInt("Query", "SplitMode", (int)ESplitMode.ESM_BY_PAGES);
                    ss2.bookmarkForSplit = cini.GetStringList("Query", "BookmarkForSplit", null);
                    ss2.splitStep = cini.GetInt("Query", "SplitStep", 1);

                    if (nMultipageMode == EMultipageMode.EMM_COMBINE_TO_ONE_FILE)
                    {
                        // The combined file is named from Query CombineFile. The default is
                        // "Combine." followed by the extension that GetFileExtensionByType gives
                        // for dstf. InsertTo defaults to -1; ConvertAttachments sets it when
                        // inserting before the main document.
                        cde.mw.outFileNameTemplate = cini.GetString("Query", "CombineFile", "Combine." + tlc.fileInfo.GetFileExtensionByType(this.dstf, "ext"));
                        ss2.insertTo = cini.GetInt("Query", "InsertTo", -1);
                    }
                }
                // Raster outputs default to 300 dpi with antialiasing on.
                if (ss is CRasterSaveSettings)
                {
                    var ss2 = (CRasterSaveSettings)ss;
                    ss2.nResolution = cini.GetInt("Query", "RasterizationResolution", 300);
                    ss2.bUseAntialiasing = cini.GetBool("Query", "UseAntialiasing", true);
                }

                // Stored on the codec's own cde, which is the object Fill_Convert passed in as the
                // parameter.
                this.cde.SaveSettings = ss;
                return RC.Ok;
            }
            /// <summary>
            /// Runs the prepared step. Only on success are its outputs appended to outFilesList,
            /// which Convert1 then uses as the input of the next step. Any other procId returns
            /// UnsupportedFeature and adds nothing.
            /// </summary>
            public RC ProcessFile(List<CFileData> outFilesList)
            {
                RC rc = RC.UnsupportedFeature;
                switch (this.procId)
                {
                    case EProcID.procConvertFile:
                        rc = Convert();
                        if (rc == RC.Ok)
                            outFilesList.AddRange(this.cde.saOutFilesList);
                        break;

                    case EProcID.procCopy:
                        rc = Copy();
                        if (rc == RC.Ok)
                            outFilesList.AddRange(this.cde.saOutFilesList);
                        break;

                    case EProcID.procOCRFile:
                        rc = OCR();
                        if (rc == RC.Ok)
                            outFilesList.AddRange(this.ocr.saOutFilesList);
                        break;
                }
                return rc;
            }
            /// <summary>
            /// Passes cde to the task processor by reference, so the engine may replace the object.
            /// An engine success with no output files becomes FileListIsEmpty.
            /// </summary>
            public RC Convert()
            {
                cde.helperID = this.helperId;
                RC rc = tlc.tpImpl.ConvertFile(ref cde);
                if (rc == RC.Ok && cde.saOutFilesList.IsEmpty())
                    rc = RC.FileListIsEmpty;
                if (rc == RC.Ok)
                {
                    // Each output is stamped with the source's file name, and Convert1 carries
                    // that name into the final Tp_ConvertedFile entries.
                    string srcFilename = LongPath.GetFileName(cde.sFile);
                    foreach (var outFile in cde.saOutFilesList)
                        outFile.srcFileName = srcFilename;

                    // The per-file summary string is built only at Trace verbosity.
                    if (tlc.log.VerbosityLevel >= IXLogger.Verbosity.Trace)
                    {
                        string msg = string.Format("Codec \"{0}\" converted {1} file(s):\n", this.helperId, this.cde.saOutFilesList.Count);
                        foreach (CFileData fd in cde.saOutFilesList)
                            msg += string.Format("\t\"{0}\", file size: {1}\n", LongPath.GetFileName(fd.m_sFileName), fd.m_nFileSize);

                        tlc.log.Trace(msg);
                    }
                }

                return rc;
            }
            /// <summary>
            /// Copies the source file into the configured folder under its own file name.
            /// EFA_Overwrite overwrites, EFA_GenerateException refuses to overwrite, and every
            /// other policy makes a unique name. Any exception leaves rc at CopyFileFailed.
            /// </summary>
            public RC Copy()
            {
                RC rc = RC.CopyFileFailed;
                try
                {
                    string outFolder = LongPath.GetFullPath(((CCopySettings)this.cde.SaveSettings).sOutFolder);
                    string fileOut = LongPath.Combine(outFolder, LongPath.GetFileName(cde.sFile));
                    FSExtensions.CopyFileMode mode;
                    switch (((CCopySettings)this.cde.SaveSettings).nOverwriteExistingFile)
                    {
                        case ExistingFileActions.EFA_Overwrite: mode = FSExtensions.CopyFileMode.CM_Overwrite; break;
                        case ExistingFileActions.EFA_GenerateException: mode = FSExtensions.CopyFileMode.CM_DontOverwrite; break;
                        default: mode = FSExtensions.CopyFileMode.CM_MakeUniqueName; break;
                    }
                    if (cde.sFile.CopyFile_Logged(fileOut, mode, tlc.log))
                    {
                        // On success exactly one output entry is added, pointing at the copy and
                        // naming the source file.
                        this.cde.saOutFilesList.Add(new CFileData { m_sFileName = fileOut, srcFileName = LongPath.GetFileName(cde.sFile) });
                        rc = RC.Ok;
                        tlc.log.Ok("\"" + cde.sFile + "\" -> \"" + fileOut.ShortenPathUsingMacros() + "\" copied");
                    }
                }
                catch {}
                return rc;
            }
            /// <summary>
            /// Same flow as Convert, but for the OCR exchange object: the engine may replace ocr,
            /// an empty output list becomes FileListIsEmpty, outputs get the source file name, and
            /// a summary is traced.
            /// </summary>
            public RC OCR()
            {
                ocr.helperID = this.helperId;
                RC rc = tlc.tpImpl.OCRFile(ref ocr);
                if (rc == RC.Ok && ocr.saOutFilesList.IsEmpty())
                    rc = RC.FileListIsEmpty;
                if (rc == RC.Ok)
                {
                    string srcFilename = LongPath.GetFileName(((OCR_DataExchange)ocr).sFile);
                    foreach (var outFile in ocr.saOutFilesList)
                        outFile.srcFileName = srcFilename;
                    if (tlc.log.VerbosityLevel >= IXLogger.Verbosity.Trace)
                    {
                        string msg = string.Format("Codec \"{0}\" OCRed {1} file(s):\n", this.helperId, this.ocr.saOutFilesList.Count);
                        foreach (CFileData fd in ocr.saOutFilesList)
                            msg += string.Format("\t\"{0}\", file size: {1}\n", LongPath.GetFileName(fd.m_sFileName), fd.m_nFileSize);

                        tlc.log.Trace(msg);
                    }
                }

                return rc;
            }
            /// <summary>
            /// Must follow a successful Fill_DE. The last step writes straight into the job's
            /// output folder. Any other step writes to a new unique "cvc" folder under tempFolder,
            /// remembered in _tempFolder so FreeResources can delete it. A missing save-settings
            /// object, or one that is not CSaveSettings, returns FileFormatNotSupported.
            /// </summary>
            public RC SetOutput(string tempFolder, string outFolder, bool lastStep)
            {
                CSaveSettings ss = null;
                switch (this.procId)
                {
                    case EProcID.procConvertFile:
                    case EProcID.procCopy:
                        ss = this.cde.SaveSettings as CSaveSettings;
                        break;

                    case EProcID.procOCRFile:
                        ss = this.ocr.SaveSettings as CSaveSettings;
                        break;
                }
                if (ss == null)
                    return RC.FileFormatNotSupported;

                if (lastStep)
                {
                    ss.sOutFolder = outFolder;
                }
                else
                {
                    this._tempFolder = FSExtensions.GetUniqueFolder(tempFolder, "cvc");
                    ss.sOutFolder = this._tempFolder;
                }
                return RC.Ok;
            }

            /// <summary>
            /// True when srcFileType is among the helper's sources and dstFileType is among its
            /// destinations. The two lists are checked independently, not as a pair.
            /// </summary>
            public bool HasConversion(FileType srcFileType, FileType dstFileType)
            {
                return this.src.Any(x => x == srcFileType) && this.dst.Any(x => x == dstFileType);
            }

            /// <summary>
            /// Builds the log label. With helper H: no description gives "procConvertFile (H)", a
            /// direct copy gives "procCopy (direct copying)", and a described step gives
            /// "procConvertFile (H, Pdf -&gt; Tiff)".
            /// </summary>
            internal string GetDescription()
            {
                string codecDescription;
                if (string.IsNullOrEmpty(this.convertDescription))
                    codecDescription = string.Format("{0} ({1})", this.procId, this.helperId);
                else if (this.helperId == EHelperID.helperNull)
                    codecDescription = string.Format("{0} ({1})", this.procId, this.convertDescription);
                else 
                    codecDescription = string.Format("{0} ({1}, {2})", this.procId, this.helperId, this.convertDescription);
                return codecDescription;
            }

            #region private
            /// <summary>
            /// Shared core singleton. It gives access to the engine, logging, file info, temp paths
            /// and, through tlc.Cfw, the wrapper itself.
            /// </summary>
            TLCore tlc = TLCore.Instance;
            /// <summary>
            /// Job INI of the current file. Fill_DE stores it and the Fill_ methods read it.
            /// </summary>
            IniFile cini;
            /// <summary>
            /// Exchange objects for the last prepared file; only the one matching procId is filled.
            /// Convert1 reads cde after processing for its save settings and its last error.
            /// </summary>
            public Convert_DataExchange cde;
            public OCR_DataExchange ocr;

            #endregion
        }

        /// <summary>
        /// Save-settings type used for copy steps. Copy and SetOutput read the output folder and
        /// overwrite policy from it.
        /// </summary>
        private class CCopySettings : CSaveSettings
        {
        }

        TPLog log;
        Utils.ConsoleBase con;

        /// <summary>
        /// Metadata Convert1 collects for the current conversion. Codecs read it through tlc.Cfw
        /// while building save settings, so it must be set before any codec is filled.
        /// </summary>
        List<FileMetadataBase> metadataList;
        /// <summary>
        /// Main document of the current Convert call. Codecs, ConsiderAttachmentsWhenSaving and the
        /// cover methods read it, and Convert1 derives the container name from it. Attachment
        /// conversions therefore still refer to the main document.
        /// </summary>
        string mainDocFilepath;
        readonly TLCore tlc = TLCore.Instance;

        /// <summary>
        /// Registers a Codec for every helper id except helperNull and the disabled ones. Each
        /// helper is asked first for its file-conversion info, then for OCR info if conversion is
        /// unsupported. Helpers that throw, return an error, report no source types or report a
        /// null destination list are reported on the console and skipped. The rest are added to
        /// codecs in enum order, which is the order GetConvertHelpers reports.
        /// </summary>
        public ConvertFileWrapper()
        {
            log = tlc.log;
            con = tlc.con;

            // Formats a type list for warnings. Example: [Pdf, Tiff] gives "(Pdf,Tiff)"; null
            // gives "null" and an empty list gives "empty".
            Func<List<EFileType>, string> FilesList2Str = delegate (List<EFileType> flist)
            {
                if (flist == null)
                    return "null";
                if (flist.Count == 0)
                    return "empty";
                string str = "(";
                foreach (var ft in flist)
                {
                    str += ft.ToString();
                    if (ft != flist.Last())
                        str += ",";
                }
                str += ")";
                return str;
            };

            // One info object is reused for every helper. procedureID and the upload flag are
            // reset before each query so the previous helper's values do not carry over.
            var cHelperInfo = new CHelperInfo { procedureID = EProcID.procConvertFile, };
            foreach (EHelperID hid in Enum.GetValues(typeof(EHelperID)))
            {
                if (hid == EHelperID.helperNull)
                    continue;

                if (tlc.disabledHelpers.Contains(hid))
                    continue;

                RC rc = RC.UndefinedError;
                try
                {
                    // try to get info
                    cHelperInfo.procedureID = EProcID.procConvertFile;
                    cHelperInfo.uploadingFileToInternet = false;
                    rc = tlc.tpImpl.GetHelperInfo(hid, ref cHelperInfo);

                    if (rc == RC.UnsupportedFeature)
                    {
                        // The same object is queried again for OCR, so an OCR-only helper becomes
                        // a codec whose lists describe its OCR types.
                        cHelperInfo.procedureID = EProcID.procOCRFile;
                        rc = tlc.tpImpl.GetHelperInfo(hid, ref cHelperInfo);
                    }
                }
                catch (Exception err)
                {
                    // A helper that throws is reported as an error and skipped; the loop goes on
                    // with the next id.
                    con.Error(string.Format("Helper {0} failed; {1}\n", hid, err.Message));
                    continue;
                }

                if (rc != RC.Ok)
                {
                    // In diagnose mode a non-Ok helper is skipped without a warning.
                    if (!tlc.diagnoseMode)
                        con.Warning(string.Format("Helper \"{0}\": rc={1}\n", hid, rc.GetDescription()));
                    continue;
                }

                Codec codec = null;
                // An empty destination list is accepted and only a null one is rejected; the
                // source list must be non-empty.
                if (cHelperInfo.srcFilesList.IsNullOrEmpty() || cHelperInfo.dstFilesList == null)
                    con.Warning(string.Format("Helper \"{0}\": src={1}, dst={2}\n", hid, FilesList2Str(cHelperInfo.srcFilesList), FilesList2Str(cHelperInfo.dstFilesList)));
                else
                    codec = new Codec(hid, cHelperInfo);

                if (codec != null)
                    this.codecs.Add(codec);
            }
        }

        /// <summary>
        /// Registered codecs in registration order. AddCodec takes the first one with a matching
        /// helper id.
        /// </summary>
        internal List<Codec> codecs = new List<Codec>();

        /// <summary>
        /// Preferred helpers per (source, destination) pair, filled by SetConvertSettings.
        /// BuildCodecChain1 moves the listed helpers to the front of a step in this order and drops
        /// the others.
        /// </summary>
        internal Dictionary<Tuple<FileType, FileType>, List<EHelperID>> userPreferences = new Dictionary<Tuple<FileType, FileType>, List<EHelperID>>();

        /// <summary>
        /// Returns a macros wrapper for naming extracted attachments. It returns null when there is
        /// no file path, or when the template is missing or equal, ignoring case, to
        /// "{*SrcFilename}.{*DstFileExt}"; callers then keep the attachment's own name. The
        /// container name is the file name without extension.
        /// </summary>
        private MacrosWrapper FillContainerInfoMacros_ForExtract(string filepath, string attachedFilenameTemplate, List<string> srcPwd)
        {
            if (string.IsNullOrEmpty(filepath) || (attachedFilenameTemplate?.Equals("{*SrcFilename}.{*DstFileExt}", StringComparison.InvariantCultureIgnoreCase) ?? true))
                return null;
            var pr = new MacrosWrapper()
            {
                containerName = LongPath.GetFileNameWithoutExtension(filepath),
            };
            // E-mail macros are read from the container only when the template mentions a "{*Msg"
            // or "{Msg" macro.
            if (attachedFilenameTemplate.Contains("{*Msg", StringComparison.InvariantCultureIgnoreCase) || attachedFilenameTemplate.Contains("{Msg", StringComparison.InvariantCultureIgnoreCase))
                tlc.TryFillMacrosFromFile(pr, filepath, srcPwd);
            return pr;
        }

        /// <summary>
        /// Handles the save-as-is attachment mode. It extracts attachments, including nested
        /// archives, into a temp folder using the job's masks, passwords and sorting. It then
        /// copies each one, unconverted, into the job's output folder and adds it to
        /// commonOutFilesList. Nothing to extract counts as success. The temp folder is deleted in
        /// finally on every path.
        /// </summary>
        RC CopyAttachmentsAsIs(IniFile ini, string filepath, int attCount, List<Tp_ConvertedFile> commonOutFilesList, ref string errorDetails, out List<Entry> p_extractedFiles)
        {
            this.log.Info(string.Format("Found {0} attachment(s), CopyAttachmentsAsIs(). Extracting\n", attCount));
            p_extractedFiles = null;
            RC rc = RC.UndefinedError;
            string tempFolder = FSExtensions.GetUniqueFolder(this.tlc.tempFolderPath, "att");
            string outFolder = ini.GetString("Query", "OutFolder", "");
            try
            {
                // A separate INI for the extraction job, so only the listed Query entries from the
                // caller's INI affect it.
                var iniExtract = new IniFile();
                iniExtract.SetString("Query", "Filepath", filepath);
                iniExtract.SetString("Query", "OutFolder", tempFolder);
                iniExtract.CopyEntryFrom(ini, "Query", "ExtractIncludeMask");
                iniExtract.CopyEntryFrom(ini, "Query", "ExtractExcludeMask");
                iniExtract.CopyEntryFrom(ini, "Query", "SrcPwd");
                iniExtract.CopyEntryFrom(ini, "Query", "SortAttachments");
                iniExtract.CopyEntryFrom(ini, "Query", "PutMainDocFilenameBeforeItsAttachmentsInList");
                iniExtract.SetBool("Query", "ExtractNestedArchives", true);
                iniExtract.SetBool("Query", "ExtractAttachments", true);
                rc = tlc.ExtractContent(iniExtract, out List<Entry> attachments);
                if (rc == RC.NoErr_NothingToDo)
                    return RC.Ok;
                if (rc != RC.Ok)
                    return rc;
                if (attachments.IsNullOrEmpty())
                    return RC.Ok;
                // With the default template, mw is null and each attachment keeps its file name.
                // Otherwise the template is expanded per attachment with its path and extension.
                string attachTemplate = ini.GetString("Query", "AttachedFilenameTemplate", "{*SrcFilename}.{*DstFileExt}");
                MacrosWrapper mw = this.FillContainerInfoMacros_ForExtract(filepath, attachTemplate, ini.GetStringList("Query", "SrcPwd", null));
                for (int j = 0; j < attachments.Count; j++)
                {
                    Entry entry = attachments[j];
                    string outFilename;
                    if (mw != null)
                    {
                        mw.srcFilepath = entry.path;
                        mw.dstFileExt = entry.path.GetExt();
                        outFilename = mw.Expand(attachTemplate);
                    }
                    else
                        outFilename = LongPath.GetFileName(entry.path);
                    string outPath = LongPath.Combine(outFolder, outFilename);
                    // The overwrite policy is read as ExistingFileMode, default 0, and mapped to a
                    // copy mode. The first failed copy returns CopyFileFailed; earlier copies stay
                    // in commonOutFilesList.
                    if (!entry.path.CopyFile_Logged(outPath, ((ExistingFileMode)ini.GetInt("Query", "ExistingFileActions", 0)).ExistingFileMode2CopyFileMode(), this.log))
                        return RC.CopyFileFailed;
                    commonOutFilesList.Add(new Tp_ConvertedFile { dstFilePath = outPath, srcFileName = outFilename });
                }
                // The extracted list is returned only when every attachment was copied.
                p_extractedFiles = attachments;
            }
            catch (Exception err)
            {
                // An exception is logged and not rethrown; rc keeps the value it had when the
                // exception was thrown.
                log.Error(err.ToString());
            }
            finally
            {
                if (!string.IsNullOrEmpty(tempFolder))
                {
                    log.Trace("TL.Delete temp folder: \"" + tempFolder.ShortenPathUsingMacros() + "\"");
                    FSExtensions.DeleteFolder(tempFolder);
                }
            }
            return rc;
        }

        /// <summary>
        /// Converts the attachments of filepath to the job's output format, either separately or
        /// into combineFile. It extracts them into a temp folder. Unless UnknownAttachmentAction is
        /// TryToProcess, it then copies mask matches, swaps placeholder-mask matches for
        /// placeholders, and renames or drops the rest by convertibility. Each remaining attachment
        /// is converted through Convert1 with a cloned INI, and its outputs are appended to
        /// commonOutFilesList. The first failing attachment ends the method with its code; the temp
        /// folder is always deleted.
        /// </summary>
        public RC ConvertAttachments(IniFile ini, string filepath, string combineFile, TreatAttachments ta, int attCount, List<Tp_ConvertedFile> commonOutFilesList, ref string errorDetails, out List<Entry> p_extractedFiles)
        {
            this.log.Info(string.Format("Found {0} attachment(s), Action=\"{1}\". Try to convert:\n", attCount, ta));
            p_extractedFiles = null;

            // True when the stored ExistingFileActions value is 1. It is used only for the first
            // attachment in ConvertOnlyAttachments mode below.
            bool fileExists_convert1 = ini.GetInt("Query", "ExistingFileActions", 0) == 1;
            FileType ff = ini.GetFileType("Query", "OutFormat", tlc.fileInfo, 0, FileType.Unknown);
            string sn_OutFormat = "OutFormat_" + ff.ToString();
            // Combining follows either the format section's multipage setting, for PDF and TIFF
            // only, or any of the three Combine actions.
            bool combine = false; // all att
            if ((ff == FileType.Pdf || ff == FileType.Tiff) && ini.GetInt(sn_OutFormat, "MultipageType", (int)EMultipageMode.EMM_SAME_FILE) == (int)EMultipageMode.EMM_COMBINE_TO_ONE_FILE)
                combine = true;
            switch (ta)
            {
                case TreatAttachments.Combine:
                case TreatAttachments.Combine_BeforeMainDocument:
                case TreatAttachments.Combine_OnlyAttachments:
                    combine = true;
                    break;
            }


            string tempFolder = FSExtensions.GetUniqueFolder(this.tlc.tempFolderPath, "att");
            RC rc = RC.Ok;
            try
            {
                var iniExtract = new IniFile();
                iniExtract.SetString("Query", "Filepath", filepath);
                iniExtract.SetString("Query", "OutFolder", tempFolder);
                iniExtract.CopyEntryFrom(ini, "Query", "ExtractIncludeMask");
                iniExtract.CopyEntryFrom(ini, "Query", "ExtractExcludeMask");
                iniExtract.CopyEntryFrom(ini, "Query", "SrcPwd");
                iniExtract.CopyEntryFrom(ini, "Query", "SortAttachments");
                iniExtract.CopyEntryFrom(ini, "Query", "PutMainDocFilenameBeforeItsAttachmentsInList");
                iniExtract.CopyEntryFrom(ini, "Query", "AttachedFilenameTemplate");
                iniExtract.SetBool("Query", "ExtractNestedArchives", true);
                iniExtract.SetBool("Query", "ExtractAttachments", true);
                rc = tlc.ExtractContent(iniExtract, out List<Entry> attachments);
                if (rc == RC.NoErr_NothingToDo)
                    return RC.Ok;
                if (rc != RC.Ok)
                    return rc;
                if (attachments.IsNullOrEmpty())
                    return RC.Ok;

                // pick up placeholders out
                List<string> pickup_att_masks = ini.GetStringList("Attachments", "insertPlaceholderInsteadOfAttachmentByMask", null);
                // Copy-by-mask settings from the Attachments section. When set, the output folder
                // is created first and the masks are read one per line, skipping blank lines. The
                // macros wrapper may be null, in which case each match uses a fresh one.
                Tp_CopyAttachmentsByMask copyatts = Tp_CopyAttachmentsByMask.FromIni(ini, "Attachments");
                string[] copyMasks = null;
                MacrosWrapper copymw_extract = null;
                if (!copyatts.IsEmpty())
                {
                    if (!FSExtensions.CreateFolder_Logged(copyatts.outputFolder, this.log))
                        return RC.CantCreateOutputFolder;
                    copyMasks = copyatts.masks.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    copymw_extract = FillContainerInfoMacros_ForExtract(filepath, copyatts.outputFilenameTemplate, ini.GetStringList("Query", "SrcPwd", null));
                }

                // The default action is Ignore. TryToProcess skips the whole filtering pass below:
                // copy masks and placeholders are not applied, and every extracted file goes to
                // conversion.
                UnknownAttachmentAction unksa = (UnknownAttachmentAction)ini.GetInt("Query", "UnknownAttachmentAction", (int)UnknownAttachmentAction.Ignore);
                if (unksa != UnknownAttachmentAction.TryToProcess)
                {
                    var atts_ = new List<Entry>();
                    foreach (Entry att in attachments)
                    {
                        // copy matches
                        if (copyMasks != null)
                        {
                            foreach (string copyMask in copyMasks)
                            {
                                // Only the first matching copy mask is used. Copying does not
                                // remove the attachment from the later processing.
                                if (LongPath.GetFileName(att.path).IsMatchFilenameWithWildCards(copyMask, caseSensitive: false))
                                {
                                    MacrosWrapper copymw = copymw_extract ?? new MacrosWrapper();
                                    copymw.srcFilepath = att.path;
                                    copymw.dstFileExt = att.path.GetExt();
                                    string outputFilename = copymw.Expand(copyatts.outputFilenameTemplate);
                                    // Copies make unique names, so attachments whose names expand
                                    // to the same value are all kept.
                                    if (!att.path.CopyFile_Logged(LongPath.Combine(copyatts.outputFolder, outputFilename), FSExtensions.CopyFileMode.CM_MakeUniqueName, this.log))
                                        return RC.CopyFileFailed;
                                    log.Info("Attachment \"" + att.path.ShortenPathUsingMacros() + "\" copied to \"" + copyatts.outputFolder + "\"");
                                    break;
                                }
                            }
                        }

                        // replace with placeholder
                        if (!pickup_att_masks.IsNullOrEmpty())
                        {
                            bool found = false;
                            foreach (var pickup_att_mask in pickup_att_masks)
                            {
                                // A placeholder-mask match swaps the attachment for a generated
                                // placeholder file. The original is deleted, the entry points to
                                // the placeholder, and the conversion checks are skipped for it.
                                if (LongPath.GetFileName(att.path).IsMatchFilenameWithWildCards(pickup_att_mask, caseSensitive: false))
                                {
                                    if ((rc = CreatePlaceholder(att.path, out string ph)) != RC.Ok)
                                        return rc;
                                    FSExtensions.DeleteFile(att.path);
                                    att.path = ph;
                                    atts_.Add(att);
                                    found = true;
                                    this.log.Info("Attachment \"" + att.path.ShortenPathUsingMacros() + "\" will be replaced with placeholder");
                                    break;
                                }
                            }
                            if (found)
                                continue;
                        }

                        // conversion
                        if (tlc.CanConvert(att.path, ff, out string newExt))
                        {
                            if (!string.IsNullOrEmpty(newExt))
                            {
                                string newPath = att.path + "." + newExt;
                                if (!FSExtensions.RenameFile_Logged(att.path, newPath, ExistingFileMode.Overwrite, this.log))
                                    return RC.FileIOError;
                                att.path = newPath;
                            }
                            atts_.Add(att);
                        }
                        else
                        {
                            // An attachment that cannot be converted becomes a placeholder under
                            // ReplaceWithPlaceholder; otherwise it is only logged and left out.
                            if (unksa == UnknownAttachmentAction.ReplaceWithPlaceholder)
                            {
                                if ((rc = CreatePlaceholder(att.path, out string ph)) != RC.Ok)
                                    return rc;
                                FSExtensions.DeleteFile(att.path);
                                atts_.Add(new Entry { path = ph });
                                this.log.Warning("\"" + att.path.ShortenPathUsingMacros() + "\" unknown file format attachment will be replaced with placeholder");
                            }
                            else
                                this.log.Warning("\"" + att.path.ShortenPathUsingMacros() + "\" was ignored as unknown file format");
                        }
                    }
                    // When nothing survives filtering, the method ends with the current rc. That
                    // is Ok here, because every error above returns at once.
                    if (atts_.IsEmpty())
                        return rc;
                    attachments = atts_;
                }

                // For insertion before the main document, the combined file's page count is read
                // once, before any attachment is added. -1 means it could not be read.
                int pagesCount = -1;
                if (ta == TreatAttachments.Combine_BeforeMainDocument)
                    pagesCount = tlc.Fiwr.FastGetPagesCount(combineFile);

                // Attachment numbers start at 1 and feed the AttNo macro of each conversion.
                int j = 1;
                foreach (Entry attachment in attachments)
                {
                    // Each attachment gets its own clone of the job INI, so settings changed for
                    // one attachment do not reach the next one or the caller. Its output name
                    // template is the default pattern, whatever the job's template is.
                    var iniConv = ini.Clone();
                    iniConv.SetString("Query", "Filepath", attachment.path);
                    iniConv.SetString("Query", "OutFileNameTemplate", "{*SrcFilename}{*WorksheetName}{*SrcFileMPageNo}.{*DstFileExt}");
                    if (combine)
                        iniConv.SetInt("Query", "ExistingFileActions", (int)ExistingFileActions.EFA_MakeUniqueName);
                    switch (ta)
                    {
                        // The Combine actions write combine mode and the combined file's name into
                        // the format section. PrepareIniForConvert then moves them into Query and
                        // FileReducingSettings, as Convert does for the main job.
                        case TreatAttachments.Combine:
                        case TreatAttachments.Combine_BeforeMainDocument:
                        case TreatAttachments.Combine_OnlyAttachments:
                            iniConv.SetInt(sn_OutFormat, "MultipageType", (int)EMultipageMode.EMM_COMBINE_TO_ONE_FILE);
                            iniConv.SetString(sn_OutFormat, "CombineFile", LongPath.GetFileName(combineFile));
                            if (ta == TreatAttachments.Combine_BeforeMainDocument)
                            {
                                // Attachments go before the main document: the first at page 0,
                                // later ones after the pages already inserted. Example: with a
                                // 5-page main document, the first attachment (2 pages) goes to 0;
                                // the file now has 7 pages, so the second goes to 7 - 5 = 2.
                                iniConv.SetInt(sn_OutFormat, "InsertTo", 0);
                                if (attachment != attachments.First() && pagesCount != -1)
                                {
                                    int pagesCount1 = tlc.Fiwr.FastGetPagesCount(combineFile);
                                    if (pagesCount1 != -1)
                                        iniConv.SetInt(sn_OutFormat, "InsertTo", pagesCount1 - pagesCount);
                                }
                            }
                            PrepareIniForConvert(iniConv);
                            break;
                    }
                    // Applies only to the first attachment, in ConvertOnlyAttachments mode, with
                    // combining on and the stored policy value 1. That conversion overwrites an
                    // existing file; later attachments make unique names.
                    bool makeCallbackBeforeOpenNewFile = (j == 1 && fileExists_convert1 && combine && (ta == TreatAttachments.ConvertOnlyAttachments));
                    if (makeCallbackBeforeOpenNewFile)
                        iniConv.SetInt("Query", "ExistingFileActions", (int)ExistingFileActions.EFA_Overwrite);
                    iniConv.SetInt("MacrosInfo", "AttNo", j++);
                    var commonOutFilesList_Conv = new List<Tp_ConvertedFile>();
                    // Outputs are collected per attachment and added only after that conversion
                    // succeeds. A failure returns at once.
                    rc = Convert1(iniConv, attachment.path, ref errorDetails, commonOutFilesList_Conv);
                    if (rc != RC.Ok)
                        return rc;
                    if (makeCallbackBeforeOpenNewFile)
                        iniConv.SetInt("Query", "ExistingFileActions", (int)ExistingFileActions.EFA_MakeUniqueName);

                    commonOutFilesList.AddRange(commonOutFilesList_Conv);
                }

                // remove dups
                List<Tp_ConvertedFile> commonOutFilesList_NoDups = commonOutFilesList.Distinct().ToList();
                // Distinct keeps the first occurrence of each entry, in order. The list is
                // refilled in place because it belongs to the caller, and replacing the parameter
                // would not reach it.
                commonOutFilesList.Clear();
                commonOutFilesList.AddRange(commonOutFilesList_NoDups);

                // The list returned is the filtered one, whose entries may point at placeholders
                // or renamed files.
                p_extractedFiles = attachments;
            }
            catch (Exception err)
            {
                log.Error(err.ToString());
            }
            finally
            {
                if (!string.IsNullOrEmpty(tempFolder))
                {
                    log.Trace("TL.Delete temp folder: \"" + tempFolder.ShortenPathUsingMacros() + "\"");
                    FSExtensions.DeleteFolder(tempFolder);
                }
            }
            return rc;

            // Creates a placeholder PDF for an attachment. A PlaceholderPath with a leading "*" is
            // used as the path after the star. Any other value names a template resolved to
            // AttachmentPlaceholders\<name>.placeholder under the application's base directory. An
            // empty value is an error. The result is also written to the enclosing method's rc.
            RC CreatePlaceholder(string srcFilepath, out string placeholderPdfFilepath)
            {
                placeholderPdfFilepath = "";
                string ph = ini.GetString("Query", "PlaceholderPath", "");
                if (ph.IsNullOrEmpty())
                {
                    this.log.Error("Invalid placeholder");
                    return RC.FileFormatNotSupported;
                }
                if (ph.StartsWith("*"))
                    ph = ph.Substring(1);
                else
                    ph = LongPath.Combine(AppContext.BaseDirectory, "AttachmentPlaceholders\\" + ph + ".placeholder");
                string errMsg = null;
                rc = this.tlc.CreatePlaceholderThatReplacesAttachment(srcFilepath, ph, null, out placeholderPdfFilepath, ref errMsg);
                if (rc != RC.Ok)
                {
                    this.log.Error("Error creating placeholder for \"" + srcFilepath.ShortenPathUsingMacros() + "\"\n" + (errMsg ?? rc.GetDescription()));
                    return rc;
                }
                return RC.Ok;
            }
        }

        /// <summary>
        /// Handles Convert_DocumentWithOriginalAttachments, for PDF output only. It extracts the
        /// original attachments of filepath, then runs mainDocument (the converted output that
        /// Convert passes in) through Convert1 again as a PDF main document with those files listed
        /// for attaching. The result is copied back over mainDocument. Nothing to attach counts as
        /// success. The temp folder, which holds both the extracted files and the new PDF, is
        /// deleted at the end.
        /// </summary>
        RC ConvertDocumentWithOriginalAttachments(IniFile ini, string filepath, string mainDocument, int attCount, List<Tp_ConvertedFile> commonOutFilesList, ref string errorDetails)
        {
            this.log.Info(string.Format("Found {0} attachment(s), Action=\"{1}\". Try to convert:\n", attCount, TreatAttachments.Convert_DocumentWithOriginalAttachments));

            FileType ff = ini.GetFileType("Query", "OutFormat", tlc.fileInfo, 0, FileType.Unknown);
            if (ff != FileType.Pdf)
                return RC.Ok;

            RC rc = RC.Ok;
            string tempFolder = FSExtensions.GetUniqueFolder(this.tlc.tempFolderPath, "att");
            try
            {
                var iniExtract = new IniFile();
                iniExtract.SetString("Query", "Filepath", filepath);
                iniExtract.SetString("Query", "OutFolder", tempFolder);
                iniExtract.CopyEntryFrom(ini, "Query", "ExtractIncludeMask");
                iniExtract.CopyEntryFrom(ini, "Query", "ExtractExcludeMask");
                iniExtract.CopyEntryFrom(ini, "Query", "SrcPwd");
                iniExtract.CopyEntryFrom(ini, "Query", "SortAttachments");
                iniExtract.CopyEntryFrom(ini, "Query", "PutMainDocFilenameBeforeItsAttachmentsInList");
                iniExtract.CopyEntryFrom(ini, "Query", "AttachedFilenameTemplate");
                iniExtract.SetBool("Query", "ExtractNestedArchives", true);
                iniExtract.SetBool("Query", "ExtractAttachments", true);
                rc = tlc.ExtractContent(iniExtract, out List<Entry> attachments);
                if (rc == RC.NoErr_NothingToDo)
                    return RC.Ok;
                if (rc != RC.Ok)
                    return rc;
                if (attachments.IsNullOrEmpty())
                    return RC.Ok;
                // Only the attach list is filled. The object is written into the new INI's PDF
                // section, where Fill_FormatSaveSettings picks up filesForAttaching, because
                // ThisIsMainDocument is set and the step is the last one.
                var fakeSaveSettings = new Pdf_SaveSettings
                {
                    filesForAttaching = new List<Tp_FileForAttachmentData>(),
                };
                foreach (Entry att in attachments)
                    fakeSaveSettings.filesForAttaching.Add(new Tp_FileForAttachmentData { filePath = att.path });
                // A fresh INI, so only the settings written here apply to this second pass. Its
                // output overwrites inside the temp folder.
                var ini1 = new IniFile();
                ini1.SetString("Query", "Job", "Query");
                ini1.SetString("Query", "Verb", "ConvertFile");
                ini1.SetString("Query", "Filepath", mainDocument);
                ini1.SetString("Query", "OutFolder", tempFolder);
                ini1.SetInt("Query", "ExistingFileActions", (int)ExistingFileActions.EFA_Overwrite);
                ini1.SetFileType("Query", "OutFormat", tlc.fileInfo, FileType.Pdf);
                ini1.SetBool("Query", "ThisIsMainDocument", true);
                ((FormatSaveSettings)fakeSaveSettings).Set(ini1, "OutFormat_" + ff.ToString());
                var commonOutFilesList_1 = new List<Tp_ConvertedFile>();
                rc = Convert1(ini1, mainDocument, ref errorDetails, commonOutFilesList_1);
                // A failed pass, or one with no output, is logged with the attachment count and
                // ends the method with rc. An empty result with rc Ok therefore returns Ok.
                if (rc != RC.Ok || commonOutFilesList_1.IsEmpty())
                {
                    this.log.Error(string.Format("Attach {0} attachment(s) failed: \"{1}\"", attachments.Count, rc.GetDescription()));
                    return rc;
                }
                // Only the first output is copied back, overwriting the main document's converted
                // file.
                if (!commonOutFilesList_1[0].dstFilePath.CopyFile_Logged(mainDocument, FSExtensions.CopyFileMode.CM_Overwrite, this.log))
                    return RC.CopyFileFailed;
            }
            catch (Exception err)
            {
                log.Error(err.ToString());
            }
            finally
            {
                if (!string.IsNullOrEmpty(tempFolder))
                {
                    log.Trace("TL.Delete temp folder: \"" + tempFolder.ShortenPathUsingMacros() + "\"");
                    FSExtensions.DeleteFolder(tempFolder);
                }
            }
            return rc;
        }

        /// <summary>
        /// Extracts the top-level attachments of a container into outFolder, including every file
        /// and skipping nested archives. Types that cannot have attachments return Ok with a null
        /// list, and an empty extraction also returns Ok. The method does not delete outFolder; the
        /// caller cleans it up. Exceptions are logged, and rc keeps the value it had before the
        /// exception was thrown.
        /// </summary>
        internal RC ExtractAllTopContentToFolder(
            IniFile ini,
            string filepath,
            FileType srcf,
            string outFolder,
            out List<Entry> extractedFiles
            )
        {
            extractedFiles = null;

            if (!FilesInfo.CanHasAttachments(srcf))
                return RC.Ok;

            RC rc = RC.Ok;
            try
            {
                var iniExtract = new IniFile();
                iniExtract.SetString("Query", "Filepath", filepath);
                iniExtract.SetString("Query", "OutFolder", outFolder);
                iniExtract.SetString("Query", "ExtractIncludeMask", "*.*");
                iniExtract.CopyEntryFrom(ini, "Query", "SrcPwd");
                iniExtract.CopyEntryFrom(ini, "Query", "SortAttachments");
                iniExtract.CopyEntryFrom(ini, "Query", "PutMainDocFilenameBeforeItsAttachmentsInList");
                iniExtract.SetBool("Query", "ExtractNestedArchives", false);
                iniExtract.SetBool("Query", "ExtractAttachments", true);
                rc = tlc.ExtractContent(iniExtract, out extractedFiles);
                if (rc == RC.NoErr_NothingToDo)
                    rc = RC.Ok;
            }
            catch (Exception err)
            {
                log.Error(err.ToString());
            }
            return rc;
        }

        /// <summary>
        /// Normalises a job INI before conversion by moving settings between sections. It clears
        /// any earlier FileReducingSettings and copies the format section's OCR, multipage, split,
        /// insert and combine entries into Query. Values that must be applied once, at the end, go
        /// into FileReducingSettings. Anything written there makes BuildCodecChain add an edit step
        /// that applies it, while the other steps read neutral defaults.
        /// </summary>
        void PrepareIniForConvert(IniFile ini)
        {
            ini.RemoveSection(sn_FileReducingSettings);

            FileType eft = ini.GetFileType("Query", "OutFormat", tlc.fileInfo, 0, FileType.Unknown);
            string sn_OutFormat = FormatSaveSettings.MakeSectionName(eft);
            // Text output takes only the multipage type and split step into Query; its page range
            // and password stay where they are.
            if (eft == FileType.Text)
            {
                ini.CopyEntryFrom(ini, sn_OutFormat, "Query", "MultipageType");
                ini.CopyEntryFrom(ini, sn_OutFormat, "Query", "SplitStep");
                return;
            }
            // A destination password moves to FileReducingSettings for the edit step and is also
            // added to SrcPwd, so it is offered when opening sources as well.
            string srcPassword = ini.GetString("Query", "DstPwd", "");
            if (!string.IsNullOrEmpty(srcPassword))
            {
                ini.SetString(sn_FileReducingSettings, "DstPwd", srcPassword);
                ini.RemoveEntry("Query", "DstPwd");
                ini.AddStringList("Query", "SrcPwd", new List<string> { srcPassword });
            }

            ini.CopyEntryFrom(ini, sn_OutFormat, "Query", "Ocr");
            ini.CopyEntryFrom(ini, sn_OutFormat, "Query", "MultipageType");
            ini.CopyEntryFrom(ini, sn_OutFormat, "Query", "SplitMode");
            ini.CopyEntryFrom(ini, sn_OutFormat, "Query", "SplitStep");
            ini.CopyEntryFrom(ini, sn_OutFormat, "Query", "BookmarkForSplit");
            ini.CopyEntryFrom(ini, sn_OutFormat, "Query", "InsertTo");
            ini.CopyEntryFrom(ini, sn_OutFormat, "Query", "CombineFile");

            // For multipage formats, a page range other than "all" and a multipage mode other than
            // same-file leave Query. Fill_FormatSaveSettings then reads them only on the edit
            // step.
            if (FilesInfo.CanBeMultipage(eft))
            {
                string pageRange = ini.GetString("Query", "PageRange", "all");
                if (pageRange != "all")
                {
                    ini.SetString(sn_FileReducingSettings, "PageRange", pageRange);
                    ini.RemoveEntry("Query", "PageRange");
                }

                EMultipageMode multipageType = (EMultipageMode)ini.GetInt("Query", "MultipageType", (int)EMultipageMode.EMM_SAME_FILE);
                if (multipageType != EMultipageMode.EMM_SAME_FILE)
                {
                    ini.SetInt(sn_FileReducingSettings, "MultipageType", (int)multipageType);
                    ini.RemoveEntry("Query", "MultipageType");
                }
            }

            // PDF minimum size and a non-regular file format are moved out and reset in the PDF
            // section. Intermediate PDFs are therefore regular and full-size, and the last PDF
            // step applies the stored values.
            if (eft == FileType.Pdf)
            {
                if (ini.GetBool(sn_OutFormat, "MinSize", false))
                {
                    ini.SetBool(sn_FileReducingSettings, "PDF_MinSize", true);
                    ini.SetBool(sn_OutFormat, "MinSize", false);
                }

                Utils.FileFormat.PDF.Format fileFormat = (Utils.FileFormat.PDF.Format)ini.GetInt(sn_OutFormat, "FileFormat", (int)Utils.FileFormat.PDF.Format.PDF_Regular);
                if (fileFormat != Utils.FileFormat.PDF.Format.PDF_Regular)
                {
                    ini.SetInt(sn_FileReducingSettings, "PDF_FileFormat", (int)fileFormat);
                    ini.SetInt(sn_OutFormat, "FileFormat", (int)Utils.FileFormat.PDF.Format.PDF_Regular);
                }
            }
        }

        /// <summary>
        /// Top-level conversion of one file. It prepares the INI, records the main document,
        /// converts it through Convert1 unless only attachments are wanted, then handles a
        /// container's attachments according to ConvertAttachments. On success the outputs may get
        /// the original file time. On failure, when KeepOutputFilesOnAnyError is false, every
        /// listed output is deleted and the list cleared.
        /// </summary>
        public RC Convert(IniFile ini, string filepath, ref string errorDetails, List<Tp_ConvertedFile> commonOutFilesList, out List<Entry> extractedFiles)
        {
            extractedFiles = null;
            RC rc = RC.UndefinedError;
            try
            {
                PrepareIniForConvert(ini);
                // Must be set before Convert1, which reads it for the container name, and before
                // any codec is filled.
                mainDocFilepath = filepath;
                // The attachment mode defaults to Separate.
                TreatAttachments ta = (TreatAttachments)ini.GetInt("Query", "ConvertAttachments", (int)TreatAttachments.Separate);
                FileType deff = ini.GetFileType("Query", "OutFormat", tlc.fileInfo, 0, FileType.Unknown);
                string combineFile = "";
                // In the attachments-only modes the main document is not converted. The combined
                // file is named from its base name plus the output type's enum name; for example,
                // "report" and Pdf give "report.Pdf".
                if (ta == TreatAttachments.ConvertOnlyAttachments || ta == TreatAttachments.Combine_OnlyAttachments)
                {
                    combineFile = LongPath.GetFileNameWithoutExtension(filepath) + "." + deff.ToString();
                    rc = RC.Ok;
                }
                else
                {
                    // ThisIsMainDocument is present only while the main document converts, so
                    // attachment conversions built from this INI are not treated as the main
                    // document.
                    ini.SetBool("Query", "ThisIsMainDocument", true);
                    rc = Convert1(ini, filepath, ref errorDetails, commonOutFilesList);
                    ini.RemoveEntry("Query", "ThisIsMainDocument");
                    if (rc != RC.Ok)
                        return rc;
                    // The first output of the main conversion becomes the file that attachments
                    // are combined into.
                    combineFile = commonOutFilesList[0].dstFilePath;
                }
                if (ta == TreatAttachments.Ignore)
                    return RC.Ok;
                switch (ta)
                {
                    case TreatAttachments.Combine:
                    case TreatAttachments.Combine_BeforeMainDocument:
                    case TreatAttachments.Combine_OnlyAttachments:
                        // Combining falls back to separate outputs when the main document produced
                        // more than one file, or when the output type is neither PDF nor TIFF.
                        if (commonOutFilesList.Count > 1 || (deff != FileType.Pdf && deff != FileType.Tiff))
                            ta = TreatAttachments.Separate;
                        break;
                }

                FileType filetype = default;
                tlc.fileInfo.GetFileType(filepath, out filetype, false);
                int numOfAttch = 0;
                // GetAttachmentsCount is called only for types that can hold attachments;
                // otherwise numOfAttch stays 0 and nothing more happens.
                if (FilesInfo.CanHasAttachments(filetype) && ((numOfAttch = tlc.Fiwr.GetAttachmentsCount(filepath, ini)) > 0))
                {
                    switch (ta)
                    {
                        case TreatAttachments.Separate_DocumentAndAttachments_SaveAttachmentsAsIs:
                            rc = this.CopyAttachmentsAsIs(ini, filepath, numOfAttch, commonOutFilesList, ref errorDetails, out extractedFiles);
                            break;
                        case TreatAttachments.Convert_DocumentWithOriginalAttachments:
                            rc = this.ConvertDocumentWithOriginalAttachments(ini, filepath, combineFile, numOfAttch, commonOutFilesList, ref errorDetails);
                            break;
                        default:
                            rc = this.ConvertAttachments(ini, filepath, combineFile, ta, numOfAttch, commonOutFilesList, ref errorDetails, out extractedFiles);
                            break;
                    }
                }
            }
            catch (Exception err)
            {
                log.Error(err.ToString() + "\n");
            }
            finally
            {
                // The finally block also runs after early returns, so a failed main conversion
                // still reaches the cleanup below.
                if (rc == RC.Ok)
                    TryToSetOriginalFileTime();

                if (rc != RC.Ok && !ini.GetBool("Query", "KeepOutputFilesOnAnyError", true) && !commonOutFilesList.IsEmpty())
                {
                    commonOutFilesList.ForEach(delegate (Tp_ConvertedFile f)
                    {
                        FSExtensions.DeleteFile(f.dstFilePath);
                    });
                    commonOutFilesList.Clear();
                    log.Warning("All output files removed");
                }
            }
            return rc;

            // When the job asks for it, sets each output's last write time from the original. The
            // source is either the main document's last write time or, for e-mail sources, the MSG
            // delivery time from metadata, parsed as a binary DateTime and converted to local
            // time. An unparsable or invalid value leaves the times unchanged. The metadata call
            // assigns the enclosing rc, so after a normal finish of the try block a metadata
            // failure becomes Convert's return value.
            void TryToSetOriginalFileTime()
            {
                Tp_KeepOriginalFileDateTime ko = Tp_KeepOriginalFileDateTime.FromIni(ini, "Query");
                if (!ko.enabled)
                    return;
                DateTime ot = DateTime.MinValue;
                bool otSet = false;
                switch (ko.dateTimeSource)
                {
                    case Tp_KeepOriginalFileDateTime.DateTimeSource.File:
                        {
                            if (LongFile.TryGetLastWriteTime(this.mainDocFilepath, ref ot))
                                otSet = true;
                            else
                                log.Error("Get original file time failed");
                        }
                        break;
                    case Tp_KeepOriginalFileDateTime.DateTimeSource.EMailDeliveredTime:
                        {
                            FileType srcf = default;
                            if (tlc.fileInfo.GetFileType(filepath, out srcf, false) != RC.Ok || !FilesInfo.IsEMail(srcf))
                                return;
                            string detail_ = "";
                            rc = tlc.GetFileMetadata(ini, out List<FileMetadataBase> mdlist, ref detail_);
                            if ((rc == RC.Ok) && !mdlist.IsNullOrEmpty())
                            {
                                FileMetadataMSG msg1 = mdlist.Find(x => x is FileMetadataMSG) as FileMetadataMSG;
                                if (msg1 != null && msg1.info.ContainsKey("MSG.MessageDeliveryTime"))
                                {
                                    if (long.TryParse(msg1.info["MSG.MessageDeliveryTime"], out long filetime))
                                    {
                                        try
                                        {
                                            ot = DateTime.FromBinary(filetime).ToLocalTime();
                                            otSet = true;
                                        }
                                        catch {}
                                    }
                                }
                            }
                        }
                        break;
                }
                if (otSet)
                {
                    foreach (Tp_ConvertedFile file in commonOutFilesList)
                        if (!LongFile.TrySetLastWriteTime(file.dstFilePath, ot))
                            log.Error($"Set file time failed: \"{file}\"");
                }
            }
        }
        /// <summary>
        /// Converts one file to Query OutFormat through a built pipeline and appends the final
        /// outputs to commonOutFilesList. Before building the pipeline it collects any requested
        /// metadata and, when asked, narrows the page range to non-blank pages. Each step feeds its
        /// outputs to the next, and within a step the candidates are tried in order until one
        /// succeeds. Every codec that ran frees its temp folders at the end, whatever the outcome.
        /// </summary>
        public RC Convert1(IniFile ini, string filepath, ref string errorDetails, List<Tp_ConvertedFile> commonOutFilesList)
        {
            FileType i_srcFile = default;
            RC rc = tlc.fileInfo.GetFileType(filepath, out i_srcFile, false);
            if (rc != RC.Ok)
                return rc;
            FileType i_dstFile = ini.GetFileType("Query", "OutFormat", tlc.fileInfo, 0, FileType.Unknown);
            // A missing or unrecognised OutFormat returns FileFormatNotSupported before anything
            // else is done.
            if (i_dstFile == FileType.Unknown)
                return RC.FileFormatNotSupported;

            // Reset on every call so the previous file's metadata is not written into this one.
            this.metadataList = null;
            var saveMetadata = ini.GetIntList("Query", "SaveMetadata")?.Cast<MetadataType>().ToList();
            bool saveIccProfile = ini.GetBool("Query", "SaveIccProfile", false);
            // Metadata is fetched only when some kind is requested and both the source and
            // destination types can carry it. Kinds not requested are dropped: EXIF, IPTC and XMP
            // unless SaveMetadata lists them, and the ICC profile unless SaveIccProfile is set. An
            // empty result leaves metadataList null.
            if ((!saveMetadata.IsNullOrEmpty() || saveIccProfile) && FilesInfo.CanHasMetadata(i_srcFile) && FilesInfo.CanHasMetadata(i_dstFile))
            {
                rc = tlc.GetFileMetadata(ini, out List<FileMetadataBase> mdList, ref errorDetails);
                if (rc == RC.Ok && !mdList.IsNullOrEmpty())
                {
                    FileMetadataBase mb;
                    if (saveMetadata?.Contains(MetadataType.EXIF) != true)
                    {
                        if ((mb = mdList.Find(x => x is FileMetadataExif)) != null)
                            mdList.Remove(mb);
                    }
                    if (saveMetadata?.Contains(MetadataType.IPTC) != true)
                    {
                        if ((mb = mdList.Find(x => x is FileMetadataIptc)) != null)
                            mdList.Remove(mb);
                    }
                    if (saveMetadata?.Contains(MetadataType.XMP) != true)
                    {
                        if ((mb = mdList.Find(x => x is FileMetadataXmp)) != null)
                            mdList.Remove(mb);
                    }
                    if (!saveIccProfile)
                    {
                        if ((mb = mdList.Find(x => x is FileMetadataIcc)) != null)
                            mdList.Remove(mb);
                    }

                    if (!mdList.IsNullOrEmpty())
                        metadataList = mdList;
                }
            }

            // Blank-page removal works on the effective range, with FileReducingSettings taking
            // precedence over Query. Thresholds default to 0.5 for pixels and 4 for channels. A
            // narrower range is written to FileReducingSettings, which makes BuildCodecChain add
            // an edit step, so this must run before the pipeline is built. A failed detection ends
            // the conversion.
            if (ini.GetBool("Query", "RemoveBlankPages", false) && FilesInfo.CanBeMultipage(i_srcFile))
            {
                string range;
                if (ini.EntryExists(sn_FileReducingSettings, "PageRange"))
                    range = ini.GetString(sn_FileReducingSettings, "PageRange", "all");
                else
                    range = ini.GetString("Query", "PageRange", "all");
                decimal pixelThreshold = ini.GetFloat("FileInfo", "EmptyPage_PixelThreshold", 0.5m);
                decimal chanelThreshold = ini.GetFloat("FileInfo", "EmptyPage_ChannelThreshold", 4m);
                rc = tlc.Fiwr.GetNotEmptyPages(ini, filepath, range, chanelThreshold, pixelThreshold, null, out string fileRange, out int gnpPagesCount, out string gnpAllRangeNotEmptyPages);
                if (rc == RC.Ok)
                {
                    if (!string.IsNullOrEmpty(fileRange) && fileRange != "all")
                    {
                        ini.SetString(sn_FileReducingSettings, "PageRange", fileRange);
                        ini.RemoveEntry("Query", "PageRange");
                    }
                }
                else
                {
                    this.log.Error("GetNotEmptyPages() failed");
                    return rc;
                }
            }

            // build process pipeline
            var pipelines = new List<List<List<Codec>>>();
            // The pipeline is a list of alternative chains; each chain is a list of steps, and
            // each step a list of candidate codecs.
            rc = BuildCodecChain(ini, pipelines, i_srcFile, i_dstFile);
            if (rc != RC.Ok)
                return rc;

            var actualCodecs = new List<Codec>();

            List<CFileData> inFilesList = null;
            rc = RC.UndefinedError;
            try
            {
                // Steps before the last use this wrapper, with the default output name pattern and
                // the original path when OriginalFilepath is given.
                MacrosWrapper mw_common = new MacrosWrapper
                {
                    srcFilepath = filepath,
                    outFileNameTemplate = "{*SrcFilename}{*WorksheetName}{*SrcFileMPageNo}.{*DstFileExt}",
                };
                if (ini.EntryExists("Query", "OriginalFilepath"))
                    mw_common.srcFilepath = ini.GetString("Query", "OriginalFilepath", "");
                // The last step uses mw1. It carries the job's name template, the main document's
                // name as container, and list, Bates and attachment numbers from MacrosInfo, which
                // default to -1, -1, 1 and -1.
                var mw1 = new MacrosWrapper
                {
                    srcFilepath = filepath,
                    containerName = LongPath.GetFileNameWithoutExtension(this.mainDocFilepath),
                    outFileNameTemplate = ini.GetString("Query", "OutFileNameTemplate", "{*SrcFilename}{*WorksheetName}{*SrcFileMPageNo}.{*DstFileExt}"),
                    listItemNo = ini.GetInt("MacrosInfo", "ListItemNo", -1),
                    listItems = ini.GetInt("MacrosInfo", "ListItems", -1),
                    bates1 = ini.GetInt("MacrosInfo", "Bates1", 1),
                    attNo = ini.GetInt("MacrosInfo", "AttNo", -1),
                };
                // When the first metadata entry is MSG data, its fields feed the e-mail macros of
                // the final names.
                if (!this.metadataList.IsNullOrEmpty() && this.metadataList[0] is FileMetadataMSG msg && !msg.info.IsNullOrEmpty())
                    mw1.FillEMailMacrosFromDict(msg.info);
                // Per-file macros saved from the latest step that produced more files than it
                // received. The last step uses them to keep per-output page and source
                // information.
                var mw_ExtraInfo = new List<MacrosWrapper>();

                bool firstStep = true;
                bool abort = false;
                foreach (var chain in pipelines)
                {
                    foreach (var cpl in chain)
                    {
                        // The first step reads the original file; later steps read the previous
                        // step's outputs. inFilesList is then replaced so it collects this step's
                        // outputs.
                        bool lastStepInChain = (cpl == chain.Last());
                        var sourceFilesList = cpl == chain.First()
                            ? new List<CFileData>(1) {
                                new CFileData()
                                {
                                    m_sFileName = filepath,
                                },
                            }
                            : inFilesList;
                        inFilesList = new List<CFileData>();
                        int fd_idx = -1;
                        foreach (var fd in sourceFilesList)
                        {
                            fd_idx++;
                            if (lastStepInChain)
                            {
                                fd.m_MacrosWrapper = mw1.Clone();
                                // The extra information is copied only when its count matches the
                                // files reaching the last step, matched by index. Example: a
                                // 3-page PDF split into 3 TIFFs saves 3 wrappers, and at a last
                                // step with 3 inputs the second file gets the second wrapper's
                                // source path and page numbers.
                                if (sourceFilesList.Count == mw_ExtraInfo.Count)
                                {
                                    fd.m_MacrosWrapper.srcFilepath = mw_ExtraInfo[fd_idx].srcFilepath;
                                    fd.m_MacrosWrapper.srcFilePage = mw_ExtraInfo[fd_idx].srcFilePage;
                                    fd.m_MacrosWrapper.srcFilePages = mw_ExtraInfo[fd_idx].srcFilePages;
                                }
                            }
                            else
                                fd.m_MacrosWrapper = mw_common.Clone();


                            foreach (var codec in cpl)
                            {
                                // A Fill_DE or SetOutput failure moves on to the next candidate in
                                // the step.
                                if ((rc = codec.Fill_DE(fd, ini, lastStepInChain)) != RC.Ok)
                                {
                                    this.log.Error($"Fill_DE error: {rc.GetDescription()}");
                                    continue;
                                }

                                if ((rc = codec.SetOutput(this.tlc.tempFolderPath, ini.GetString("Query", "OutFolder", ""), lastStepInChain)) != RC.Ok)
                                {
                                    this.log.Error($"SetOutput error: {rc.GetDescription()}");
                                    continue;
                                }

                                {
                                    string logMsg = codec.GetDescription();
                                    tlc.log.Info(firstStep ? logMsg : $"{'\uE00A'}{logMsg}");
                                }
                                firstStep = false;

                                // The console callback is active only while the engine runs. The
                                // helper log is cleared first, so the text appended below comes
                                // from this codec alone.
                                this.tlc.SetupConsoleCallback();
                                log.ClearTPHelperLog();
                                Stopwatch fileConvertTimer = Stopwatch.StartNew();
                                rc = codec.ProcessFile(inFilesList);
                                // Every codec that reached processing is recorded, whether it
                                // succeeded or not, so its temp folders are freed in finally.
                                actualCodecs.Add(codec);
                                fileConvertTimer.Stop();
                                string timeSpentStr = global::TaskProcessor.Communicator.Communicator.TimeSpanToShortString(fileConvertTimer.Elapsed);
                                this.tlc.CleanupConsoleCallback();

                                if (rc == RC.Ok)
                                {
                                    if (codec.procId == EProcID.procCopy)
                                        tlc.log.Info("Done. Time spent " + timeSpentStr);
                                    else
                                        log.TryAppendFromTPHelperLog_IfVerbose_Expandable(rc, "Done. Time spent " + timeSpentStr, true);
                                    log.AddEmptyLine();
                                    // When a step returns more files than it received, for
                                    // instance a document split into pages, each output's macros
                                    // are saved in mw_ExtraInfo. For sources that can have
                                    // worksheets and are not split one file per worksheet, each
                                    // wrapper's source path is first set to the output file's own
                                    // name.
                                    if (inFilesList.Count > sourceFilesList.Count)
                                    {
                                        mw_ExtraInfo.Clear();
                                        if (FilesInfo.CanHasWorksheets(i_srcFile))
                                        {
                                            var cpdfss = codec.cde.SaveSettings as CMultipageSaveSettings;
                                            if ((cpdfss != null) && (cpdfss.nMultipageMode != EMultipageMode.EMM_ONE_NEW_FILE_BY_WORKSHEET))
                                            {
                                                inFilesList.ForEach(delegate (CFileData x)
                                                {
                                                    x.m_MacrosWrapper.srcFilepath = x.m_sFileName;
                                                    mw_ExtraInfo.Add(x.m_MacrosWrapper);
                                                });
                                                break;
                                            }
                                        }
                                        inFilesList.ForEach(delegate (CFileData x) { mw_ExtraInfo.Add(x.m_MacrosWrapper); });
                                        break;
                                    }
                                    else
                                    {
                                        // A single output keeps its wrapper as the first
                                        // extra-info entry, and a page count above 1 is carried
                                        // into that entry.
                                        if (inFilesList.Count == 1 && inFilesList[0].m_MacrosWrapper != null)
                                        {
                                            if (mw_ExtraInfo.IsEmpty())
                                                mw_ExtraInfo.Add(inFilesList[0].m_MacrosWrapper);
                                            if (inFilesList[0].m_MacrosWrapper.srcFilePages > 1)
                                                mw_ExtraInfo[0].srcFilePages = inFilesList[0].m_MacrosWrapper.srcFilePages;
                                        }
                                    }
                                    // Success ends the candidate loop for this file.
                                    break;
                                }
                                log.TryAppendFromTPHelperLog_Expandable(rc, true, "Failed: '" + rc.GetDescription() + "'. Time spent " + timeSpentStr);
                                // The failing candidate is logged as "i of n" with its helper and
                                // code. Only the last candidate's failure is an error; earlier
                                // ones still have a fallback and are warnings.
                                string errorLog = string.Format("{0}: Codec {1} of {2}, Helper: \"{3}\" rc: {4}", codec.procId, cpl.IndexOf(codec) + 1, cpl.Count, codec.helperId, rc.GetDescription());
                                if (codec == cpl.Last())
                                    tlc.log.Error(errorLog);
                                else
                                    tlc.log.Warning(errorLog);
                                // The engine's last error is appended to errorDetails and cleared
                                // on the codec.
                                if (codec.cde != null && !string.IsNullOrEmpty(codec.cde.lastError))
                                {
                                    errorDetails += "\n" + codec.cde.lastError;
                                    codec.cde.lastError = null;
                                }


                                // License and free-version errors stop trying further candidates.
                                if ((rc == RC.LicenseError) || (rc == RC.FreeVersionLimit))
                                    break;
                            }
                            // When no candidate succeeded for a file, abort breaks out of the
                            // file, step and chain loops in turn.
                            if (rc != RC.Ok)
                            {
                                abort = true;
                                break;
                            }
                        }
                        if (abort)
                            break;
                    }

                    // A chain that finishes with success also ends the chain loop. Later
                    // alternative chains are reached only when neither abort nor success happened.
                    if (abort || rc == RC.Ok)
                        break;
                }
            }
            catch (Exception err)
            {
                // An exception becomes UndefinedError, with its message added to errorDetails and
                // the helper's log appended.
                errorDetails += "\n" + err.Message;
                rc = RC.UndefinedError;
                this.log.TryAppendFromTPHelperLog(rc, true, "TP exception log:");
            }
            finally
            {
                actualCodecs.ForEach(delegate (Codec codec)
                {
                    codec.FreeResources();
                });
            }

            // At this point inFilesList holds the last step's outputs.
            if (rc == RC.Ok)
                inFilesList.ForEach(delegate (CFileData x) { commonOutFilesList.Add(new Tp_ConvertedFile { dstFilePath = x.m_sFileName, srcFileName = x.srcFileName }); });
            return rc;
        }

        /// <summary>
        /// Builds the full pipeline. It starts from the routing in BuildCodecChain1, then applies
        /// an optional reordering and adds an OCR step, an edit step and a final combine step, each
        /// added to every chain.
        /// </summary>
        RC BuildCodecChain(IniFile ini, List<List<List<Codec>>> chainList, FileType src, FileType dst)
        {
            RC rc = BuildCodecChain1(ini, chainList, src, dst, true);
            if (rc != RC.Ok)
                return rc;

            // With UseInternalEnginesWheneverPossible, if the first chain does not start with a
            // helper for which TLCore.IsAspose is true, the first later chain that does is moved
            // to the front.
            if (ini.GetBool("Query", "UseInternalEnginesWheneverPossible", false) && !TLCore.IsAspose(chainList[0][0][0].helperId))
            {
                for (int i = 1; i < chainList.Count; i++)
                {
                    if (TLCore.IsAspose(chainList[i][0][0].helperId))
                    {
                        var lst = chainList[i];
                        chainList.RemoveAt(i);
                        chainList.Insert(0, lst);
                        break;
                    }
                }
            }

            // OCR
            if (dst == FileType.Pdf && ini.GetBool("Query", "Ocr", false))
                chainList.ForEach(lst => AddOCRStep(lst));

            // An edit step is needed for edit operations, for anything PrepareIniForConvert or
            // blank-page removal put into FileReducingSettings, and for attachment handling on a
            // main PDF.
            List<string> ed = ini.EnumSections("EditOper_");
            if (ed != null || ini.SectionExists(sn_FileReducingSettings) || ConsiderAttachmentsWhenSaving(ini, dst))
            {
                var clist = new List<Codec>();
                switch (dst)
                {
                    case FileType.Pdf:
                        {
                            // The PDF edit helper comes from loading settings and defaults to the
                            // render helper; it switches to the PDF editor when m_bUseABC is off.
                            // The render helper is used only when every edit section is a page
                            // resize. Any other case, including no edit sections at all, uses the
                            // preferred PDF editor. Example: two EditOper_ sections, both
                            // PageResize, give qc = 2 = ed.Count.
                            object obj = this.tlc.tpImpl.LoadingSettings.GetValue("PDF.PdfPageResizeHelperId");
                            EHelperID resizeHelperId = obj is EHelperID ? (EHelperID)obj : EHelperID.BEX_HELPER_ID_wasPdfRender;
                            if (!this.tlc.tpImpl.m_DIHelper.m_gs.m_bUseABC)
                                resizeHelperId = EHelperID.BEX_HELPER_ID_avlaPdfEditor;
                            if (ed != null && resizeHelperId == EHelperID.BEX_HELPER_ID_wasPdfRender)
                            {
                                int qc = 0;
                                Utils.ProcId pid = default;
                                foreach (string ek in ed)
                                {
                                    if (EditOperationsHelper.TryGetProcId(ek, out pid) && pid == Utils.ProcId.PageResize)
                                        qc++;
                                }
                                if (ed.Count == qc)
                                {
                                    this.AddCodec(clist, EHelperID.BEX_HELPER_ID_wasPdfRender, FileType.Pdf, FileType.Pdf);
                                    break;
                                }
                            }
                            AddPdfEditor(clist);
                        }
                        break;

                    case FileType.Text:
                        // Text output gets an editor only when there are edit operations.
                        if (ed != null)
                            this.AddCodec(clist, EHelperID.helperTextEditor, dst, dst);
                        break;

                    case FileType.Jpeg:
                    case FileType.Tiff:
                    case FileType.Png:
                    case FileType.Gif:
                    case FileType.Bmp:
                        // Raster outputs always get the image editor step.
                        this.AddCodec(clist, EHelperID.helperAW_TiffEditor, dst, dst);
                        break;

                    case FileType.Xps:
                    case FileType.DocX:
                    case FileType.Rtf:
                    case FileType.Dxf:
                        // These formats have no edit codec. With a single chain, the
                        // FileReducingSettings entries are merged into Query and the section is
                        // removed. The conversion step then reads page range and multipage mode
                        // through the no-section branch of Fill_FormatSaveSettings.
                        if (chainList.Count == 1 && ini.SectionExists(sn_FileReducingSettings))
                        {
                            var csvss = ini.Clone(sn_FileReducingSettings);
                            csvss.RenameSection(sn_FileReducingSettings, "Query");
                            ini.Add(csvss, true);
                            ini.RemoveSection(sn_FileReducingSettings);
                        }
                        break;
                }
                if (!clist.IsNullOrEmpty())
                {
                    // Edit codecs are flagged so Fill_Convert applies watermarks and page
                    // reduction. The same list object is appended to every chain.
                    clist.ForEach(delegate (Codec x)
                    {
                        x.applyEditOpers = true;
                        x.convertDescription += ". Reason: edit opers";
                    });
                    chainList.ForEach(lst => lst.Add(clist));
                }
            }

            // final step for combined output
            if (ini.GetInt("Query", "MultipageType", (int)EMultipageMode.EMM_SAME_FILE) == (int)EMultipageMode.EMM_COMBINE_TO_ONE_FILE)
            {
                // Applies only to PDF and TIFF. The step uses the PDF editor or the TIFF editor
                // helper, and nothing is added when that helper is not registered.
                if (dst == FileType.Pdf || dst == FileType.Tiff)
                {
                    var clist = new List<Codec>();
                    if (dst == FileType.Pdf)
                        this.AddCodec(clist, EHelperID.BEX_HELPER_ID_avlaPdfEditor, FileType.Pdf, FileType.Pdf);
                    else
                        this.AddCodec(clist, EHelperID.helperAW_TiffEditor, FileType.Tiff, FileType.Tiff);
                    if (!clist.IsNullOrEmpty())
                        chainList.ForEach(lst => lst.Add(clist));
                }
            }

            return RC.Ok;

            // Adds the PDF-to-PDF editor named in loading settings, defaulting to avlaPdfEditor.
            void AddPdfEditor(List<Codec> lst)
            {
                object obj = this.tlc.tpImpl.LoadingSettings.GetValue("PDF_Pdf2PdfEditingHelperId");
                EHelperID preferedHelperForPdf2PdfEditing = obj is EHelperID ? (EHelperID)obj : EHelperID.BEX_HELPER_ID_avlaPdfEditor;
                this.AddCodec(lst, preferedHelperForPdf2PdfEditing, FileType.Pdf, FileType.Pdf);
            }
        }

        /// <summary>
        /// Routing table. For a destination and source type it adds the candidate helpers for a
        /// single step in order of preference, skipping helpers that are not registered or do not
        /// claim the pair. Pairs without a direct route recurse to an intermediate type and append
        /// a second step; some also add a separate one-step alternative chain. An unknown
        /// destination returns UnsupportedDocumentType, and a pair with no candidates returns
        /// InvalidConversion.
        /// </summary>
        RC BuildCodecChain1(IniFile ini, List<List<List<Codec>>> chainList, FileType src, FileType dst, bool logDetails)
        {
            // chain is the chain for a direct route and clist the candidates of its single step.
            // missingCodecs collects the helpers the table wanted but could not add.
            var chain = new List<List<Codec>>();
            var clist = new List<Codec>();
            var missingCodecs = new List<EHelperID>();
            RC result = RC.InvalidConversion;
            switch (dst)
            {
                case FileType.DocX:
                    switch (src)
                    {
                        case FileType.Doc:
                        case FileType.DocX:
                        case FileType.Odt:
                        case FileType.Html:
                        case FileType.Xml:
                        case FileType.Mht:
                            AddHelper(EHelperID.helperAW_ImageConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireTextConverter, src, dst);
                            break;
                        case FileType.Wpd:
                            // WPD to DOCX goes through RTF: the recursion builds the WPD-to-RTF
                            // chain, and an RTF-to-DOCX step is appended to it.
                            result = BuildCodecChain1(ini, chainList, src, FileType.Rtf, logDetails);
                            if (result != RC.Ok)
                                return result;
                            AppendToLastChain(new[] { Tuple.Create(EHelperID.helperAW_ImageConverter, FileType.Rtf, dst) });
                            break;
                        case FileType.Msg:
                        case FileType.Eml:
                        case FileType.EmlX:
                            AddHelper(EHelperID.BEX_HELPER_ID_pdfmEmail2PdfConverter, src, dst);
                            AddHelper(EHelperID.helperQA_EmailEditor, src, dst);
                            break;
                        case FileType.Mbox:
                            AddHelper(EHelperID.helperQA_EmailEditor, src, dst);
                            break;
                        case FileType.Md:
                            AddHelper(EHelperID.BEX_HELPER_ID_apireTextConverter, src, dst);
                            break;
                        case FileType.WordMl:
                            AddHelper(EHelperID.helperAW_ImageConverter, src, dst);
                            break;
                        case FileType.Pdf:
                        case FileType.Jpeg:
                        case FileType.Tiff:
                        case FileType.Png:
                        case FileType.Gif:
                        case FileType.Bmp:
                            AddHelper(EHelperID.helperQA_ImageConverter, src, dst);
                            break;
                        case FileType.Rtf:
                        case FileType.Text:
                            AddHelper(EHelperID.helperAW_ImageConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireTextConverter, src, dst);
                            AddHelper(EHelperID.helperQA_ImageConverter, src, dst);
                            break;
                    }
                    break;

                case FileType.Rtf:
                    switch (src)
                    {
                        case FileType.Wpd:
                            AddHelper(EHelperID.helperWordPerfectConverter, src, dst);
                            break;
                        case FileType.Odt:
                            AddHelper(EHelperID.BEX_HELPER_ID_apireMSOConverter, src, dst);
                            break;
                    }
                    break;

                case FileType.Pdf:
                    switch (src)
                    {
                        case FileType.Cgm:
                        case FileType.Wpg:
                        case FileType.Pct:
                            AddHelper(EHelperID.helperVectorImageConverter, src, dst);
                            break;
                        case FileType.Tex:
                            AddHelper(EHelperID.helperTexConverter, src, dst);
                            break;
                        case FileType.Doc:
                        case FileType.DocX:
                        case FileType.Odt:
                        case FileType.Rtf:
                            AddHelper(EHelperID.helperAW_ImageConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireTextConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireMSOConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            break;
                        case FileType.WordMl:
                            AddHelper(EHelperID.helperAW_ImageConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireMSOConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            break;
                        case FileType.Pub:
                            AddHelper(EHelperID.BEX_HELPER_ID_apireMSOConverter, src, dst);
                            break;
                        case FileType.Text:
                            AddHelper(EHelperID.helperAW_ImageConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireMSOConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            AddHelper(EHelperID.helperTextEditor, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireTextConverter, src, dst);
                            break;
                        case FileType.Csv:
                            AddHelper(EHelperID.BEX_HELPER_ID_wasCellsConverter, src, dst);
                            AddHelper(EHelperID.helperAsposeCellsConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            break;
                        case FileType.Xls:
                        case FileType.XlsX:
                        case FileType.Ods:
                            AddHelper(EHelperID.BEX_HELPER_ID_wasCellsConverter, src, dst);
                            AddHelper(EHelperID.helperAsposeCellsConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireMSOConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            break;
                        case FileType.XlsB:
                            AddHelper(EHelperID.BEX_HELPER_ID_wasCellsConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireMSOConverter, src, dst);
                            break;
                        case FileType.Ppt:
                        case FileType.PptX:
                            AddHelper(EHelperID.helperAsposeSlidesConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireMSOConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            break;
                        case FileType.Pdf:
                            AddHelper(EHelperID.BEX_HELPER_ID_avlaPdfEditor, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_pdfmPdf2PdfConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            AddHelper(EHelperID.helperQA_ImageConverter, src, dst);
                            break;
                        case FileType.DjVu:
                            AddHelper(EHelperID.helperDjvuConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_pdfmPdf2PdfConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            break;
                        case FileType.Jpeg:
                        case FileType.Tiff:
                        case FileType.Png:
                        case FileType.Gif:
                        case FileType.Bmp:
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_avlaPdfEditor, src, dst);
                            AddHelper(EHelperID.helperQA_ImageConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireMSOConverter, src, dst);
                            break;
                        case FileType.Dwg:
                        case FileType.Dxf:
                            AddHelper(EHelperID.helperCadVectorizer, src, dst);
                            AddHelper(EHelperID.helperDwg2DxfConverter, src, dst);
                            AddHelper(EHelperID.helperQAPDF_CadConverter, src, dst);
                            AddHelper(EHelperID.helperPostScriptConverter, src, dst);
                            AddHelper(EHelperID.helperAsposeCadConverter, src, dst);
                            break;
                        case FileType.Plt:
                        case FileType.Hpgl:
                            AddHelper(EHelperID.helperCadVectorizer, src, dst);
                            break;
                        case FileType.Ps:
                        case FileType.Eps:
                        case FileType.Ai:
                        case FileType.Prn:
                            AddHelper(EHelperID.helperPostScriptConverter, src, dst);
                            break;
                        case FileType.Html:
                            AddHelper(EHelperID.BEX_HELPER_ID_aspHTML2Renderer, src, dst);
                            AddHelper(EHelperID.helperHtmlConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            AddHelper(EHelperID.helperAW_ImageConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_pdfmPdf2PdfConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireTextConverter, src, dst);
                            break;
                        case FileType.Odp:
                        case FileType.Odg:
                        case FileType.Odf:
                            AddHelper(EHelperID.BEX_HELPER_ID_apireMSOConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            break;
                        case FileType.Sxw:
                            AddHelper(EHelperID.BEX_HELPER_ID_apireMSOConverter, src, dst);
                            break;
                        case FileType.Pcl:
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            break;
                        case FileType.OXps:
                            AddHelper(EHelperID.BEX_HELPER_ID_pdfmPdf2PdfConverter, src, dst);
                            AddHelper(EHelperID.helperXpsRenderer, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            AddHelper(EHelperID.helperXps2PdfConverter, src, dst);
                            break;
                        case FileType.Xps:
                            AddHelper(EHelperID.BEX_HELPER_ID_pdfmPdf2PdfConverter, src, dst);
                            AddHelper(EHelperID.helperXpsRenderer, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            AddHelper(EHelperID.helperXps2PdfConverter, src, dst);
                            AddHelper(EHelperID.helperXpsConverter, src, dst);
                            break;
                        case FileType.Jbig2:
                            // JBIG2 to PDF adds a one-step render chain first, then a chain
                            // through TIFF that ends in one of three TIFF-to-PDF helpers. The
                            // alternative is added before the recursion, so it becomes chainList's
                            // first chain.
                            AddAlternativeChain(src, dst, new[] { EHelperID.BEX_HELPER_ID_wasPdfRender });
                            result = BuildCodecChain1(ini, chainList, src, FileType.Tiff, logDetails);
                            if (result != RC.Ok)
                                return result;
                            AppendToLastChain(new[]
                            {
                                Tuple.Create(EHelperID.BEX_HELPER_ID_avlaPdfEditor, FileType.Tiff, dst),
                                Tuple.Create(EHelperID.helperQA_ImageConverter, FileType.Tiff, dst),
                                Tuple.Create(EHelperID.BEX_HELPER_ID_apireMSOConverter, FileType.Tiff, dst),
                            });
                            break;
                        case FileType.Dwfx:
                        case FileType.Xaml:
                            // DWFX and XAML reach PDF by way of XPS, with three XPS-to-PDF
                            // candidates for the appended step.
                            result = BuildCodecChain1(ini, chainList, src, FileType.Xps, logDetails);
                            if (result != RC.Ok)
                                return result;
                            AppendToLastChain(new[]
                            {
                                Tuple.Create(EHelperID.BEX_HELPER_ID_wasPdfRender, FileType.Xps, dst),
                                Tuple.Create(EHelperID.helperXps2PdfConverter, FileType.Xps, dst),
                                Tuple.Create(EHelperID.helperXpsConverter, FileType.Xps, dst),
                            });
                            break;
                        case FileType.Chm:
                            AddHelper(EHelperID.helperChmConverter, src, dst);
                            break;
                        case FileType.Mobi:
                        case FileType.Azw3:
                        case FileType.Fb2:
                            AddHelper(EHelperID.helperEbookConverter, src, dst);
                            break;
                        case FileType.Msg:
                        case FileType.Eml:
                        case FileType.EmlX:
                            AddHelper(EHelperID.BEX_HELPER_ID_pdfmEmail2PdfConverter, src, dst);
                            AddHelper(EHelperID.helperQA_EmailEditor, src, dst);
                            break;
                        case FileType.Mbox:
                            AddHelper(EHelperID.helperQA_EmailEditor, src, dst);
                            AddHelper(EHelperID.helperMailboxConverter, src, dst);
                            break;
                        case FileType.Epub:
                            AddHelper(EHelperID.helperEpubConverter, src, dst);
                            break;
                        case FileType.Mht:
                            AddHelper(EHelperID.helperAW_ImageConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireTextConverter, src, dst);
                            break;
                        case FileType.Dwt:
                        case FileType.Dwf:
                        case FileType.Dgn:
                        case FileType.Ifc:
                        case FileType.Stl:
                        case FileType.Iges:
                        case FileType.Stp:
                        case FileType.Obj:
                        case FileType.Fbx:
                        case FileType.ThreeDs:
                        case FileType.Dae:
                        case FileType.Glb:
                        case FileType.Gltf:
                        case FileType.U3d:
                        case FileType.Ply:
                        case FileType.Drc:
                        case FileType.Cf2:
                        case FileType.Rvt:
                        case FileType.Rfa:
                        case FileType.Sat:
                            AddHelper(EHelperID.helperQAPDF_CadConverter, src, dst);
                            AddHelper(EHelperID.helperAsposeCadConverter, src, dst);
                            break;
                        case FileType.Svg:
                            AddHelper(EHelperID.BEX_HELPER_ID_aspHTML2Renderer, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireMSOConverter, src, dst);
                            AddHelper(EHelperID.helperVectorImageConverter, src, dst);
                            break;
                        case FileType.Emf:
                        case FileType.Wmf:
                            // EMF and WMF get a direct alternative chain first, then a chain
                            // through TIFF ending in the PDF editor.
                            AddAlternativeChain(src, dst, new[] { EHelperID.BEX_HELPER_ID_apireMSOConverter });
                            result = BuildCodecChain1(ini, chainList, src, FileType.Tiff, logDetails);
                            if (result != RC.Ok)
                                return result;
                            AppendToLastChain(new[] { Tuple.Create(EHelperID.BEX_HELPER_ID_avlaPdfEditor, FileType.Tiff, dst) });
                            break;
                        case FileType.Psd:
                        case FileType.Ico:
                        case FileType.Tga:
                        case FileType.Pcx:
                        case FileType.WebP:
                        case FileType.Pbm:
                        case FileType.Avif:
                        case FileType.Dds:
                            // These raster types have no direct PDF route; they go through TIFF,
                            // and the PDF editor turns the TIFF into PDF.
                            result = BuildCodecChain1(ini, chainList, src, FileType.Tiff, logDetails);
                            if (result != RC.Ok)
                                return result;
                            AppendToLastChain(new[] { Tuple.Create(EHelperID.BEX_HELPER_ID_avlaPdfEditor, FileType.Tiff, dst) });
                            break;
                        case FileType.Dicom:
                        case FileType.DicomDir:
                            AddHelper(EHelperID.helperDicomConverter, src, dst);
                            break;
                        case FileType.Heif:
                            // HEIF routing depends on OSVersionInfo.VersionNumber. From 19 up it
                            // goes through TIFF, with the WIC converter added as an extra chain
                            // after it; below that, the WIC converter converts directly.
                            if ((int)OSVersionInfo.VersionNumber >= 19)
                            {
                                result = BuildCodecChain1(ini, chainList, src, FileType.Tiff, logDetails);
                                if (result != RC.Ok)
                                    return result;
                                AppendToLastChain(new[] { Tuple.Create(EHelperID.BEX_HELPER_ID_avlaPdfEditor, FileType.Tiff, dst) });
                                AddAlternativeChain(src, dst, new[] { EHelperID.helperWicConverter });
                            }
                            else
                                AddHelper(EHelperID.helperWicConverter, src, dst);
                            break;
                        case FileType.One:
                            AddHelper(EHelperID.helperAsposeNoteConverter, src, dst);
                            break;
                        case FileType.Wpd:
                            AddHelper(EHelperID.helperWordPerfectConverter, src, dst);
                            break;
                        case FileType.Vsd:
                        case FileType.VsdX:
                            AddHelper(EHelperID.helperAsposeDiagramConverter, src, dst);
                            break;
                        case FileType.Jp2:
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_avlaPdfEditor, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireMSOConverter, src, dst);
                            break;
                        case FileType.Xml:
                            AddHelper(EHelperID.helperAW_ImageConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_apireTextConverter, src, dst);
                            AddHelper(EHelperID.helperTextEditor, src, dst);
                            break;
                        case FileType.Md:
                        case FileType.Wps:
                            AddHelper(EHelperID.BEX_HELPER_ID_apireTextConverter, src, dst);
                            break;
                        case FileType.Mpp:
                            AddHelper(EHelperID.helperQA_Project2Raster, src, dst);
                            break;
                        case FileType.Cdr:
                            AddHelper(EHelperID.helperCdrConverter, src, dst);
                            break;
                    }
                    break;

                case FileType.Text:
                    // Text output goes through PDF and OCR when the Text format section asks for
                    // OCR or the source is raster: convert to PDF, add an OCR step, then extract
                    // text with the PDF editor. With a null INI, as from CanConvert, only raster
                    // sources take this route.
                    if (ini?.GetBool(string.Format("OutFormat_{0}", FileType.Text), "Ocr", false) == true || FilesInfo.IsRaster(src))
                    {
                        result = BuildCodecChain1(ini, chainList, src, FileType.Pdf, logDetails);
                        if (result != RC.Ok)
                            return result;
                        result = AddOCRStep(chainList.Last());
                        if (result != RC.Ok)
                            return result;
                        AppendToLastChain(new[] { Tuple.Create(EHelperID.BEX_HELPER_ID_avlaPdfEditor, FileType.Pdf, dst) });
                    }
                    else
                    {
                        switch (src)
                        {
                            case FileType.Doc:
                            case FileType.DocX:
                            case FileType.Odt:
                            case FileType.Rtf:
                                AddHelper(EHelperID.helperAW_ImageConverter, src, dst);
                                AddHelper(EHelperID.BEX_HELPER_ID_apireTextConverter, src, dst);
                                AddHelper(EHelperID.BEX_HELPER_ID_apireMSOConverter, src, dst);
                                AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                                break;
                            case FileType.WordMl:
                                AddHelper(EHelperID.helperAW_ImageConverter, src, dst);
                                AddHelper(EHelperID.BEX_HELPER_ID_apireMSOConverter, src, dst);
                                AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                                break;
                            case FileType.Pdf:
                                AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                                AddHelper(EHelperID.BEX_HELPER_ID_avlaPdfEditor, src, dst);
                                break;
                            case FileType.Xml:
                                AddHelper(EHelperID.helperXml2TextConverter, src, dst);
                                AddHelper(EHelperID.helperAW_ImageConverter, src, dst);
                                AddHelper(EHelperID.BEX_HELPER_ID_apireTextConverter, src, dst);
                                break;
                            case FileType.Md:
                                AddHelper(EHelperID.BEX_HELPER_ID_apireTextConverter, src, dst);
                                break;
                            case FileType.Xps:
                            case FileType.OXps:
                                AddAlternativeChain(src, dst, new[] { EHelperID.BEX_HELPER_ID_wasPdfRender });
                                result = BuildCodecChain1(ini, chainList, src, FileType.Pdf, logDetails);
                                if (result != RC.Ok)
                                    return result;
                                AppendToLastChain(new[]
                                {
                                    Tuple.Create(EHelperID.BEX_HELPER_ID_wasPdfRender, FileType.Pdf, dst),
                                    Tuple.Create(EHelperID.BEX_HELPER_ID_avlaPdfEditor, FileType.Pdf, dst),
                                });
                                break;
                            case FileType.Wpd:
                                AddHelper(EHelperID.helperWordPerfectConverter, src, dst);
                                break;
                            case FileType.Html:
                            case FileType.Mht:
                                AddHelper(EHelperID.helperAW_ImageConverter, src, dst);
                                AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                                break;
                            case FileType.Text:
                                // Text to text uses the text editor only when FileReducingSettings
                                // asks for one new file per worksheet; otherwise the file is
                                // copied unchanged. A null INI counts as same-file.
                                if ((int)EMultipageMode.EMM_ONE_NEW_FILE_BY_WORKSHEET == (ini?.GetInt(sn_FileReducingSettings, "MultipageType", (int)EMultipageMode.EMM_SAME_FILE) ?? (int)EMultipageMode.EMM_SAME_FILE))
                                    AddHelper(EHelperID.helperTextEditor, src, dst);
                                else
                                    AddDirectCopy();
                                break;
                            case FileType.Xls:
                            case FileType.Ppt:
                            case FileType.Msg:
                            case FileType.Eml:
                            case FileType.XlsX:
                            case FileType.PptX:
                            case FileType.EmlX:
                            case FileType.Ods:
                            case FileType.Odp:
                            case FileType.Odg:
                            case FileType.Odf:
                            case FileType.Dwg:
                            case FileType.Dxf:
                            case FileType.Stp:
                            case FileType.Obj:
                            case FileType.Fbx:
                            case FileType.Svg:
                            case FileType.DjVu:
                            case FileType.Dwfx:
                            case FileType.Xaml:
                            case FileType.Epub:
                                // These sources reach text by converting to PDF first, then
                                // extracting text from that PDF.
                                result = BuildCodecChain1(ini, chainList, src, FileType.Pdf, logDetails);
                                if (result != RC.Ok)
                                    return result;
                                AppendToLastChain(new[]
                                {
                                    Tuple.Create(EHelperID.BEX_HELPER_ID_wasPdfRender, FileType.Pdf, dst),
                                    Tuple.Create(EHelperID.BEX_HELPER_ID_avlaPdfEditor, FileType.Pdf, dst),
                                });
                                break;
                        }
                    }
                    break;

                case FileType.Xps:
                    switch (src)
                    {
                        case FileType.Jp2:
                        case FileType.Jpeg:
                        case FileType.Tiff:
                        case FileType.Png:
                        case FileType.Gif:
                        case FileType.Bmp:
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            break;
                        case FileType.Xml:
                            AddHelper(EHelperID.helperAW_ImageConverter, src, dst);
                            break;
                        case FileType.Dwfx:
                        case FileType.Xaml:
                            AddHelper(EHelperID.helperXpsPackageConverter, src, dst);
                            break;
                        case FileType.Doc:
                        case FileType.DocX:
                        case FileType.Odt:
                        case FileType.Html:
                        case FileType.Mht:
                        case FileType.Rtf:
                        case FileType.WordMl:
                        case FileType.Text:
                            AddHelper(EHelperID.helperAW_ImageConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            break;
                        case FileType.Xls:
                        case FileType.XlsX:
                        case FileType.Ods:
                        case FileType.Csv:
                            AddHelper(EHelperID.helperAsposeCellsConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            break;
                        case FileType.Ppt:
                        case FileType.PptX:
                            AddHelper(EHelperID.helperAsposeSlidesConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            break;
                        case FileType.Wpd:
                            AddHelper(EHelperID.helperWordPerfectConverter, src, dst);
                            break;
                        case FileType.Msg:
                        case FileType.Eml:
                        case FileType.EmlX:
                            AddHelper(EHelperID.BEX_HELPER_ID_pdfmEmail2PdfConverter, src, dst);
                            AddHelper(EHelperID.helperQA_EmailEditor, src, dst);
                            break;
                        case FileType.Mbox:
                            // MBOX to XPS: the e-mail editor and mailbox converter form a direct
                            // alternative chain, and the main chain converts to PDF and renders
                            // that to XPS.
                            AddAlternativeChain(src, dst, new[] { EHelperID.helperQA_EmailEditor, EHelperID.helperMailboxConverter });
                            result = BuildCodecChain1(ini, chainList, src, FileType.Pdf, logDetails);
                            if (result != RC.Ok)
                                return result;
                            AppendToLastChain(new[] { Tuple.Create(EHelperID.BEX_HELPER_ID_wasPdfRender, FileType.Pdf, dst) });
                            break;
                        case FileType.Xps:
                            AddDirectCopy();
                            break;
                        case FileType.Odp:
                        case FileType.Odg:
                        case FileType.Odf:
                        case FileType.Pdf:
                        case FileType.DjVu:
                        case FileType.Jbig2:
                        case FileType.Pcl:
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            break;
                    }
                    break;

                case FileType.Gif:
                case FileType.Bmp:
                    // For GIF and BMP output, common raster sources use the image editor directly,
                    // HEIF depends on the OS version, and everything else goes through TIFF.
                    if (src == FileType.Jp2 || src == FileType.Jpeg || src == FileType.Tiff || src == FileType.Png || src == FileType.Gif || src == FileType.Bmp)
                    {
                        AddHelper(EHelperID.helperAW_TiffEditor, src, dst);
                    }
                    else if (src == FileType.Heif)
                    {
                        if ((int)OSVersionInfo.VersionNumber >= 19)
                            AddHelper(EHelperID.helperAW_TiffEditor, src, dst);
                        AddHelper(EHelperID.helperWicConverter, src, dst);
                    }
                    else
                    {
                        result = BuildCodecChain1(ini, chainList, src, FileType.Tiff, logDetails);
                        if (result != RC.Ok)
                            return result;
                        AppendToLastChain(new[] { Tuple.Create(EHelperID.helperAW_TiffEditor, FileType.Tiff, dst) });
                    }
                    break;

                case FileType.Jpeg:
                case FileType.Tiff:
                case FileType.Png:
                    switch (src)
                    {
                        case FileType.Doc:
                        case FileType.Xls:
                        case FileType.Ppt:
                        case FileType.OXps:
                        case FileType.DocX:
                        case FileType.XlsX:
                        case FileType.PptX:
                        case FileType.Odt:
                        case FileType.Ods:
                        case FileType.Odp:
                        case FileType.Odg:
                        case FileType.Odf:
                        case FileType.Html:
                        case FileType.Mht:
                        case FileType.Rtf:
                        case FileType.WordMl:
                        case FileType.Text:
                        case FileType.Csv:
                        case FileType.DjVu:
                        case FileType.Pcl:
                            // Office-type sources get a one-step render chain first, then a chain
                            // through PDF ending in a PDF-to-raster step.
                            AddAlternativeChain(src, dst, new[] { EHelperID.BEX_HELPER_ID_wasPdfRender });
                            result = BuildCodecChain1(ini, chainList, src, FileType.Pdf, logDetails);
                            if (result != RC.Ok)
                                return result;
                            AppendToLastChain(new[]
                            {
                                Tuple.Create(EHelperID.BEX_HELPER_ID_wasPdfRender, FileType.Pdf, dst),
                                Tuple.Create(EHelperID.BEX_HELPER_ID_avlaPdfEditor, FileType.Pdf, dst),
                            });
                            break;
                        case FileType.Xps:
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            AddHelper(EHelperID.helperXpsConverter, src, dst);
                            break;
                        case FileType.Pdf:
                            AddHelper(EHelperID.BEX_HELPER_ID_avlaPdfEditor, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_pdfmPdf2PdfConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            AddHelper(EHelperID.helperWicConverter, src, dst);
                            break;
                        case FileType.Jp2:
                        case FileType.Jpeg:
                        case FileType.Tiff:
                        case FileType.Png:
                        case FileType.Gif:
                        case FileType.Bmp:
                            AddHelper(EHelperID.helperAW_TiffEditor, src, dst);
                            AddHelper(EHelperID.helperRasterImageConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_avlaPdfEditor, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasPdfRender, src, dst);
                            break;
                        case FileType.Psd:
                        case FileType.Ico:
                        case FileType.Emf:
                        case FileType.Wmf:
                        case FileType.Tga:
                        case FileType.Pcx:
                        case FileType.WebP:
                        case FileType.Pbm:
                        case FileType.Dds:
                            AddHelper(EHelperID.helperAW_TiffEditor, src, dst);
                            break;
                        case FileType.Heif:
                            if ((int)OSVersionInfo.VersionNumber >= 19)
                                AddHelper(EHelperID.helperAW_TiffEditor, src, dst);
                            AddHelper(EHelperID.helperWicConverter, src, dst);
                            break;
                        case FileType.Avif:
                            AddHelper(EHelperID.helperWicConverter, src, dst);
                            break;
                        case FileType.Jbig2:
                            AddHelper(EHelperID.helperAW_TiffEditor, src, dst);
                            // JBIG2 to raster lists the image editor as the direct candidate; the
                            // render helper is added as a separate one-step chain placed before
                            // it.
                            AddAlternativeChain(src, dst, new[] { EHelperID.BEX_HELPER_ID_wasPdfRender });
                            break;
                        case FileType.Wpd:
                        case FileType.Vsd:
                        case FileType.Msg:
                        case FileType.Eml:
                        case FileType.Mbox:
                        case FileType.VsdX:
                        case FileType.EmlX:
                        case FileType.Xml:
                        case FileType.Md:
                        case FileType.Dwg:
                        case FileType.Dxf:
                        case FileType.Stp:
                        case FileType.Obj:
                        case FileType.Fbx:
                        case FileType.Svg:
                        case FileType.Mpp:
                        case FileType.Dwfx:
                        case FileType.Xaml:
                        case FileType.Epub:
                            result = BuildCodecChain1(ini, chainList, src, FileType.Pdf, logDetails);
                            if (result != RC.Ok)
                                return result;
                            AppendToLastChain(new[]
                            {
                                Tuple.Create(EHelperID.BEX_HELPER_ID_avlaPdfEditor, FileType.Pdf, dst),
                                Tuple.Create(EHelperID.BEX_HELPER_ID_wasPdfRender, FileType.Pdf, dst),
                            });
                            break;
                        case FileType.Cdr:
                        case FileType.Pct:
                            result = BuildCodecChain1(ini, chainList, src, FileType.Pdf, logDetails);
                            if (result != RC.Ok)
                                return result;
                            AppendToLastChain(new[] { Tuple.Create(EHelperID.BEX_HELPER_ID_avlaPdfEditor, FileType.Pdf, dst) });
                            break;
                        case FileType.Dicom:
                        case FileType.DicomDir:
                            AddHelper(EHelperID.helperDicomConverter, src, dst);
                            break;
                    }
                    break;

                case FileType.XlsX:
                    switch (src)
                    {
                        case FileType.Xls:
                            AddHelper(EHelperID.helperAsposeCellsConverter, src, dst);
                            AddHelper(EHelperID.BEX_HELPER_ID_wasCellsConverter, src, dst);
                            break;
                        case FileType.XlsX:
                        case FileType.Ods:
                            AddHelper(EHelperID.BEX_HELPER_ID_wasCellsConverter, src, dst);
                            break;
                        case FileType.Csv:
                            AddHelper(EHelperID.BEX_HELPER_ID_wasCellsConverter, src, dst);
                            AddHelper(EHelperID.helperAsposeCellsConverter, src, dst);
                            break;
                    }
                    break;

                case FileType.Ods:
                case FileType.Csv:
                    switch (src)
                    {
                        case FileType.Xls:
                        case FileType.XlsX:
                        case FileType.Ods:
                        case FileType.Csv:
                            AddHelper(EHelperID.BEX_HELPER_ID_wasCellsConverter, src, dst);
                            break;
                    }
                    break;

                case FileType.Dxf:
                    if (src == FileType.Dwg)
                        AddHelper(EHelperID.helperDwg2DxfConverter, src, dst);
                    break;

                case FileType.Svg:
                    switch (src)
                    {
                        case FileType.Dwg:
                        case FileType.Dxf:
                        case FileType.Plt:
                        case FileType.Hpgl:
                            AddHelper(EHelperID.helperCadVectorizer, src, dst);
                            break;
                    }
                    break;

                // Any destination type not listed above is rejected, with no logging.
                default:
                    return RC.UnsupportedDocumentType;
            }

            // Only a direct route reaches this block. Recursive routes leave clist empty and
            // return the recursion's result below.
            if (clist.Count > 0)
            {
                // With UseInternalEnginesWheneverPossible, except for HTML to PDF and any XLSX
                // output, the first IsAspose helper after position 0 moves to the front.
                if (ini?.GetBool("Query", "UseInternalEnginesWheneverPossible", false) == true)
                {
                    if (src != FileType.Html || dst != FileType.Pdf)
                    {
                        if (dst != FileType.XlsX)
                        {
                            for (int i = 1; i < clist.Count; i++)
                            {
                                if (TLCore.IsAspose(clist[i].helperId))
                                {
                                    Codec c = clist[i];
                                    clist.RemoveAt(i);
                                    clist.Insert(0, c);
                                    break;
                                }
                            }
                        }
                    }
                }


                // The preference key is the first candidate's pair, which is the requested pair.
                // Listed helpers move to the front in preference order, and when any were found
                // the rest are dropped. Example: candidates [A, B, C] with preferences [C, X, A]
                // become [C, A]; X is skipped because it is not a candidate.
                Tuple<FileType, FileType> cnv = new Tuple<FileType, FileType>(clist[0].srcf, clist[0].dstf);
                if (userPreferences.ContainsKey(cnv))
                {
                    var preferences = userPreferences[cnv];
                    int idx = 0;
                    foreach (var h in preferences)
                    {
                        var codec = clist.Find(x => (x.helperId == h));
                        if (codec != null)
                        {
                            clist.Remove(codec);
                            clist.Insert(idx++, codec);
                        }
                    }
                    if (idx > 0)
                        clist.RemoveRange(idx, clist.Count - idx);
                }

                // A direct route becomes a new one-step chain, appended after any alternative
                // chains added above.
                chain.Add(clist);
                chainList.Add(chain);
                return RC.Ok;
            }

            // Errors are logged only while building a real pipeline, never from CanConvert. With
            // no missing helper, the pair is reported as unsupported; otherwise the applications
            // the missing helpers need are listed.
            if ((result == RC.InvalidConversion) && logDetails)
            {
                if (missingCodecs.IsNullOrEmpty())
                {
                    this.tlc.log.Error("Conversion from " + src.ToString().ToUpperInvariant() + " to " + dst.ToString().ToUpperInvariant() + " is not supported");
                    this.tlc.log.Warning("Please contact support for assistance");
                }
                else
                {
                    string str = "";
                    foreach (EHelperID helperID in missingCodecs)
                        AppendRequiredApps(helperID, ref str);
                    this.tlc.log.Error("Conversion from " + src.ToString().ToUpperInvariant() + " to " + dst.ToString().ToUpperInvariant() + " failed");
                    this.tlc.log.Warning("You need to install: " + str);
                }
            }

            return result;

            // Adds a candidate to the direct step, and records the helper as missing when it could
            // not be added.
            bool AddHelper(EHelperID hid, FileType src1, FileType dst1)
            {
                bool added = this.AddCodec(clist, hid, src1, dst1);
                if (!added)
                    missingCodecs.Add(hid);
                return added;
            }
            // Direct copy needs no registered helper.
            void AddDirectCopy()
            {
                clist.Add(new Codec(EProcID.procCopy) { convertDescription = "direct copying" });
            }
            // Adds a separate one-step chain made of the listed helpers that are available;
            // nothing is added when none of them are.
            void AddAlternativeChain(FileType src1, FileType dst1, EHelperID[] hids)
            {
                var lst1 = new List<Codec>();
                foreach (EHelperID h in hids)
                    AddCodec(lst1, h, src1, dst1);
                if (!lst1.IsNullOrEmpty())
                    chainList.Add(new List<List<Codec>>(1) { lst1 });
            }
            // Adds one step to the most recent chain, normally the one a recursion just built. A
            // step whose helpers are all unavailable is not added.
            void AppendToLastChain(Tuple<EHelperID, FileType, FileType>[] cnvs)
            {
                var lst1 = new List<Codec>();
                foreach (var step in cnvs)
                    AddCodec(lst1, step.Item1, step.Item2, step.Item3);
                if (lst1.Count > 0)
                    chainList.Last().Add(lst1);
            }
            // Appends the full names of the external applications a helper reports, joined by " or
            // "; for example, two apps give "\"App A\" or \"App B\"". The installed-apps check is
            // switched off for this query, and any exception is ignored.
            void AppendRequiredApps(EHelperID hid, ref string str)
            {
                try
                {
                    var helperInfo = new CHelperInfo { procedureID = EProcID.procConvertFile, checkInstalledApps = false };
                    if ((this.tlc.tpImpl.GetHelperInfo(hid, ref helperInfo) == RC.Ok) && !helperInfo.externalAppsIDs.IsNullOrEmpty())
                    {
                        foreach (AppId appid in helperInfo.externalAppsIDs)
                        {
                            AppsInfo.AppItemInfo appInfo = this.tlc.appInfo.GetAppInfo(appid);
                            if (appInfo != null)
                            {
                                if (!str.IsEmpty())
                                    str += " or ";
                                str = str + "\"" + appInfo.fullname + "\"";
                            }
                        }
                    }
                }
                catch {}
            }
        }
        /// <summary>
        /// Adds a per-step copy of the first registered codec with this helper id, when that codec
        /// claims both types, labelled "Src -&gt; Dst". An unregistered helper returns false
        /// without logging; a registered one that lacks the pair is logged at debug level.
        /// </summary>
        bool AddCodec(List<Codec> clist, EHelperID hid, FileType src, FileType dst)
        {
            Codec codec = codecs.Find(x => (x.helperId == hid));
            if (codec != null)
            {
                if (codec.HasConversion(src, dst))
                {
                    clist.Add(new Codec(codec) { srcf = src, dstf = dst, convertDescription = string.Format("{0} -> {1}", src, dst) });
                    return true;
                }
                else
                    this.con.Debug(string.Format("{0}->{1}: Invalid conversion for helper {2}\n", src, dst, codec.helperId));
            }
            return false;
        }
        /// <summary>
        /// Appends a PDF-to-PDF OCR step to the given chain. The helper defaults to aspOCRAuto;
        /// when loading settings prefer QA_ImageConverter and it is present for conversion, that
        /// helper is used. Any other preference value is ignored. Returns InvalidConversion when
        /// the helper could not be added.
        /// </summary>
        RC AddOCRStep(List<List<Codec>> chain)
        {
            var lst_OCR = new List<Codec>();
            var ocr_id =  EHelperID.BEX_HELPER_ID_aspOCRAuto;
            object obj = this.tlc.tpImpl.LoadingSettings.GetValue("OcrHelperId");
            if (obj is EHelperID preferedOcrId)
            {
                switch (preferedOcrId)
                {
                    case EHelperID.BEX_HELPER_ID_aspOCRAuto:
                    case EHelperID.helperQA_ImageConverter:
                        ocr_id = this.tlc.IsHelperPresent(EProcID.procConvertFile, EHelperID.helperQA_ImageConverter) && (preferedOcrId == EHelperID.helperQA_ImageConverter) ? EHelperID.helperQA_ImageConverter : EHelperID.BEX_HELPER_ID_aspOCRAuto;
                        break;
                }
            }
            if (this.AddCodec(lst_OCR, ocr_id, FileType.Pdf,FileType.Pdf))
            {
                // Switching to procOCRFile makes Fill_DE and ProcessFile take the OCR path for
                // this step.
                lst_OCR.ForEach(delegate (Codec x) { x.procId = EProcID.procOCRFile; });
                chain.Add(lst_OCR);
            }

            if (lst_OCR.Count <= 0)
            {
                return RC.InvalidConversion;
            }

            return RC.Ok;
        }
        /// <summary>
        /// Lists every registered helper that claims the pair directly, in registration order;
        /// routes through other formats are not considered.
        /// </summary>
        public List<EHelperID> GetConvertHelpers(FileType src, FileType dst)
        {
            var helpers = new List<EHelperID>();
            foreach (var codec in codecs)
            {
                if (codec.HasConversion(src, dst))
                    helpers.Add(codec.helperId);
            }
            return helpers;
        }
        public bool HasConversion(FileType src, FileType dst)
        {
            foreach (var codec in codecs)
            {
                if (codec.HasConversion(src, dst))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Checks routing with no INI and no logging. INI-dependent branches therefore use their
        /// defaults, and the steps BuildCodecChain adds are left out. chainList holds the routing
        /// result.
        /// </summary>
        public bool CanConvert(FileType src, FileType dst, out List<List<List<Codec>>> chainList)
        {
            chainList = new List<List<List<Codec>>>();
            var rc = this.BuildCodecChain1(null, chainList, src, dst, false);
            if (rc != RC.Ok)
                return false;
            return true;
        }
        /// <summary>
        /// For each destination type, lists every source type that CanConvert accepts. A source is
        /// flagged as uploading when the first candidate of any step in its first chain uploads.
        /// Each destination adds a list, even an empty one, so the result is Ok whenever dstFormats
        /// is not empty.
        /// </summary>
        public RC GetConversionsForFormatList(
            List<FileType> dstFormats,
            out List<List<Tp_SourceFileFormatSettings>> srcFormats
            )
        {
            srcFormats = new List<List<Tp_SourceFileFormatSettings>>();
            foreach (FileType dstf in dstFormats)
            {
                var lst1 = new List<Tp_SourceFileFormatSettings>();
                srcFormats.Add(lst1);
                foreach (FileType srcf in Enum.GetValues(typeof(FileType)))
                {
                    if (this.CanConvert(srcf, dstf, out List<List<List<Codec>>> clist))
                    {
                        var srf = new Tp_SourceFileFormatSettings
                        {
                            format = srcf,
                            uploadingFileToInternet = false,
                        };
                        List<List<Codec>> clist1 = clist[0];
                        if (clist1 != null)
                        {
                            foreach (List<Codec> cds in clist1)
                            {
                                if (cds[0].uploadingFileToInternet)
                                {
                                    srf.uploadingFileToInternet = true;
                                    break;
                                }
                            }
                        }
                        lst1.Add(srf);
                    }
                }
            }
            if (srcFormats.IsEmpty() == false)
                return RC.Ok;
            return RC.FileFormatNotSupported;
        }
        /// <summary>
        /// Maps each source type to the helpers that claim it directly for dst. With none at all,
        /// srcFormats stays null and FileFormatNotSupported is returned.
        /// </summary>
        public RC GetConversionsForFormat(
            FileType dst,
            out List<Tuple<FileType, List<EHelperID>>> srcFormats
            )
        {
            srcFormats = null;
            foreach (FileType srcf in Enum.GetValues(typeof(FileType)))
            {
                List<EHelperID> helperIDList = new List<EHelperID>();
                foreach (Codec codec in this.codecs)
                {
                    if (codec.HasConversion(srcf, dst))
                        helperIDList.Add(codec.helperId);
                }
                if (helperIDList.Count > 0)
                {
                    if (srcFormats == null)
                        srcFormats = new List<Tuple<FileType, List<EHelperID>>>();
                    srcFormats.Add(new Tuple<FileType, List<EHelperID>>(srcf, helperIDList));
                }
            }

            if (srcFormats == null)
                return RC.FileFormatNotSupported;
            return RC.Ok;
        }
        /// <summary>
        /// The same search through routing: every source type for which CanConvert succeeds is
        /// returned with its chains.
        /// </summary>
        public RC GetConversionsForFormat(out List<Tuple<FileType, List<List<List<Codec>>>>> cnv, FileType dst)
        {
            cnv = null;
            foreach (FileType srcf in Enum.GetValues(typeof(FileType)))
            {
                if (this.CanConvert(srcf, dst, out var clist))
                {
                    if (cnv == null)
                        cnv = new List<Tuple<FileType, List<List<List<Codec>>>>>();
                    cnv.Add(new Tuple<FileType, List<List<List<Codec>>>>(srcf, clist));
                }
            }

            if (cnv == null)
                return RC.FileFormatNotSupported;
            return RC.Ok;
        }

        /// <summary>
        /// Section for settings applied once, by the edit step: page range, multipage mode,
        /// destination password, and the PDF min-size and file-format overrides. The section's
        /// existence alone makes BuildCodecChain add an edit step.
        /// </summary>
        const string sn_FileReducingSettings = "FileReducingSettings";

        /// <summary>
        /// Rebuilds userPreferences from ConvertSettings keys named
        /// SetHelper_&lt;srcExt&gt;_&lt;dstExt&gt;. Types are resolved from dummy file names
        /// "A.&lt;ext&gt;". Helpers are read from the key's values by index until an empty one, and
        /// unknown names are skipped. Example: "SetHelper_pdf_tiff" gives "pdf_tiff" after the
        /// 10-character prefix, then "A.pdf" and "A.tiff". Names of 13 characters or fewer are
        /// ignored, and the first key for a pair wins.
        /// </summary>
        internal void SetConvertSettings(IniFile ini, ref string result, ref string errorDetails)
        {
            this.userPreferences.Clear();
            List<string> preferences = ini.EnumNames("ConvertSettings", "SetHelper_");
            if (preferences != null)
            {
                foreach (string preference in preferences)
                {
                    if (preference.Length > 13)
                    {
                        string[] types = preference.Substring(10).Split('_');
                        FileType src = default;
                        FileType dst = default;
                        if (types.Length >= 2)
                        {
                            if (tlc.fileInfo.GetFileType("A." + types[0], out src, false) == RC.Ok && tlc.fileInfo.GetFileType("A." + types[1], out dst, false) == RC.Ok)
                            {
                                List<EHelperID> hids = new List<EHelperID>();
                                int idx = 0;
                                while (true)
                                {
                                    string h_str = ini.GetString("ConvertSettings", preference, "", idx);
                                    if (string.IsNullOrEmpty(h_str))
                                        break;
                                    EHelperID hid = h_str.TryEnumParse(EHelperID.helperNull, true);
                                    if (hid != EHelperID.helperNull)
                                        hids.Add(hid);
                                    idx++;
                                }
                                if (hids.Count > 0)
                                {
                                    var cnv = new Tuple<FileType, FileType>(src, dst);
                                    if (!this.userPreferences.ContainsKey(cnv))
                                        this.userPreferences.Add(cnv, hids);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True for a PDF main document when existing attachments are deleted, or when they are
        /// kept and the main document is a non-PDF with attachments. BuildCodecChain then adds an
        /// edit step so the last step handles the attachment settings.
        /// </summary>
        private bool ConsiderAttachmentsWhenSaving(IniFile ini, FileType dstf)
        {
            if (dstf == FileType.Pdf && ini.GetBool("Query", "ThisIsMainDocument", false))
            {
                Tp_WhatToDoWithExistingAttachments.Action a = FormatSaveSettings.FromIni<Pdf_SaveSettings>(ini).whatToDoWithExistingAttachments.action;
                FileType mainDocType = default;
                switch (a)
                {
                    case Tp_WhatToDoWithExistingAttachments.Action.Keep:
                        if (this.tlc.fileInfo.GetFileType(mainDocFilepath, out mainDocType, false) == RC.Ok && mainDocType != FileType.Pdf && FilesInfo.CanHasAttachments(mainDocType) && tlc.Fiwr.GetAttachmentsCount(mainDocFilepath, ini) > 0)
                            return true;
                        break;
                    case Tp_WhatToDoWithExistingAttachments.Action.DeleteAll:
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Creates a cover-page PDF in outFolder for the main document from the template at
        /// filepath. On failure it logs the message and returns the code with a null result.
        /// </summary>
        private RC TryGenerateCover(string filepath, string outFolder, string bookmarkName, out string result)
        {
            result = null;
            string errMsg = "";
            RC rc = this.tlc.CreatePlaceholderThatReplacesAttachment(mainDocFilepath, filepath, outFolder, out string placeholderPdfFilepath, ref errMsg);
            if (rc != RC.Ok)
            {
                this.log.Error("TGC.Create cover file failed(1): \"" + errMsg + "\"");
                return rc;
            }

            result = placeholderPdfFilepath;
            return RC.Ok;
        }

        /// <summary>
        /// Returns a PDF for filepath. A ".cover" template whose text or barcode watermark uses
        /// {BookmarkName} is returned unchanged, and other cover templates become a service page.
        /// PDF files are returned as they are. Anything else is converted to PDF in outFolder by a
        /// nested ConvertFile job with attachments ignored, and the first output is returned.
        /// </summary>
        private RC TryConvert2PDF(string filepath, IniFile cini, string outFolder, out string result)
        {
            result = null;
            if (FSExtensions.GetExtLower(filepath) == "cover") // no need to call helper - it is already PDF at least
            {
                IniFile coverCfg = IniFile.FromFile(filepath);
                if (!coverCfg.IsNullOrEmpty())
                {
                    bool hasBookmarkMacro = false;
                    EditOperationsHelper.EnumAllEditOperations(coverCfg, delegate (Utils.ProcId pid, string section, int idx, Tp_Base data)
                    {
                        switch (pid)
                        {
                            case Utils.ProcId.AddTextWatermark:
                                Tp_TextWatermark watTemplate = data as Tp_TextWatermark;
                                if (watTemplate != null && watTemplate.template.Contains("{BookmarkName}", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    hasBookmarkMacro = true;
                                    // On a match the callback returns false, and hasBookmarkMacro
                                    // carries the result out of the callback.
                                    return false;
                                }
                                break;
                            case Utils.ProcId.AddBarcode:
                                Tp_BarcodeWatermark wat = data as Tp_BarcodeWatermark;
                                if (wat != null && wat.contents.Contains("{BookmarkName}", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    hasBookmarkMacro = true;
                                    return false;
                                }
                                break;
                        }
                        return true;

                    }, false, "EditOper_");
                    if (hasBookmarkMacro)
                    {
                        result = filepath;
                        return RC.Ok;
                    }
                }

                string errMsg = "";
                RC rc = this.tlc.CreateServicePage(mainDocFilepath, filepath, outFolder, null, out var pdfPath, out errMsg);
                if (rc != RC.Ok)
                {
                    this.log.Error("TC2P.Create cover file failed(1): \"" + errMsg + "\"");
                    return rc;
                }

                result = pdfPath;
                return RC.Ok;
            }

            FileType dstf_ext = default;
            // A file already recognised as PDF is returned without conversion.
            if (FilesInfo.TryGetFileType(filepath, out dstf_ext, false) && (dstf_ext == FileType.Pdf))
            {
                result = filepath;
                return RC.Ok;
            }
            var iniConv = new IniFile();
            iniConv.SetString("Query", "Verb", "ConvertFile");
            iniConv.SetString("Query", "OutFolder", outFolder);
            iniConv.SetFileType("Query", "OutFormat", tlc.fileInfo, FileType.Pdf);
            // The nested job makes unique names and takes only resolution and passwords from the
            // caller's INI.
            iniConv.SetInt("Query", "ExistingFileActions", (int)ExistingFileActions.EFA_MakeUniqueName);
            iniConv.CopyEntryFrom(cini, "Query", "RasterizationResolution");
            iniConv.CopyEntryFrom(cini, "Query", "SrcPwd");
            iniConv.SetInt("Query", "ConvertAttachments", (int)TreatAttachments.Ignore);
            iniConv.SetString("Query", "Filepath", filepath);     // ->Query/Filepath should appear after other keys!
            var commonOutFilesList = new List<Tp_ConvertedFile>();
            this.log.Info("TC2P.Convert2PDF \"" + filepath.ShortenPathUsingMacros() + "\"");
            string str = "";
            RC rc2 = tlc.ConvertFile(iniConv, commonOutFilesList, ref str, out List<Entry> attachments);
            if (rc2 != RC.Ok)
            {
                this.log.Error("TC2P.Create cover file failed(2): \"" + str + "\"");
                return rc2;
            }
            // A successful job with no outputs returns FileListIsEmpty.
            if (commonOutFilesList.IsNullOrEmpty())
                return RC.FileListIsEmpty;
            result = commonOutFilesList[0].dstFilePath;
            return RC.Ok;
        }
    }
}
