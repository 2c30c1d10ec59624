/*
 * Wraps SharpCompress to list, extract, create and edit archives, and reports each outcome as an
 * RC code instead of throwing. Listing goes through GetFiles, which can recurse into archives
 * stored inside archives by extracting each one to a temp folder. Extraction comes in four forms:
 * single file (ExtractFileTo), by mask (ExtractFilesByMaskTo), whole archive (ExtractAll) and to
 * memory. Every reading operation opens its own archive with the same reader options, forcing code
 * page 866 for names in .zip files, and disposes it before returning, so calls share no state.
 * Password lists are tried in order, and most methods map exceptions through Exception2Retcode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32.SafeHandles;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Common.Tar;
using SharpCompress.Compressors.Xz;
using SharpCompress.Readers;
using SharpCompress.Readers.Tar;
using SharpCompress.Writers;
using System.Xml.Linq;
using SharpCompress.Common.SevenZip;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Crypto;
using SharpCompress.Common.Zip;
using ReaderOptions = SharpCompress.Readers.ReaderOptions;

namespace Utils
{
    public static class Archive
    {
        /// <summary>
        /// Describes one file, either listed inside an archive or already extracted to disk. For
        /// GetFiles, path is the entry key inside the archive. For the mask-extraction methods,
        /// path is the full path of the written file.
        /// </summary>
        public class Entry
        {
            public string path;

            public string archive; // set if file is in some nested archive. Example: file abc.rar\\file2\\file12\\filename.ext ==> archive = "abc.rar\\file2\\file12"

            public long size;

            /// <summary>
            /// GetFiles and the reader path of the mask extraction store DateTime.MinValue when the
            /// archive carries no time. The fallback extraction path stores the written file's
            /// last-write time.
            /// </summary>
            public DateTime? lastModifiedTime;

            public List<Entry> extra;

            public DateTime? mailDeliveryTime;

            public Dictionary<string, object> data;

            /// <summary>
            /// Entries built by the extraction methods leave this at -1. GetFiles sets it to 0 for
            /// the first occurrence of a key and counts up for each later entry with the same key.
            /// </summary>
            public int duplicateIndex = -1; // entries with the same path: if there are duplicates in archive then duplicateIndex will be in range 0,1,...,n
        }

        public class ExtractFilesParam
        {
            /// <summary>
            /// Both mask lists are matched against the file name only, not the folder part, by
            /// IsMatchWithWildCards. An exclude match overrides an include match.
            /// </summary>
            public List<string> extractIncludeMask;
            public List<string> extractExcludeMask;

            public string startFolder;  // root the start search folder, all of subfolders of this folder will be matching too.

            public bool ignoreAnyError;

            public List<string> srcPwd = null;

            /// <summary>
            /// When true, any extracted file with an archive extension is unpacked recursively into
            /// its own folder and then deleted from disk, so only its contents appear in the result
            /// list.
            /// </summary>
            public bool extractNestedArchives = true;

            /// <summary>
            /// If set, the callback is called for each extracted non-archive file. It decides
            /// whether the file goes into the result list, and a non-Ok return aborts the whole
            /// extraction.
            /// </summary>
            public OnExtractFile OnExtractFile = null;

            public object extraParam = null;

            /// <summary>
            /// Used only by _ExtractFilesByMaskTo2, which logs the full exception text here when an
            /// extraction attempt fails; may be null.
            /// </summary>
            public XmlLogger log;

            public bool putMainDocFilenameBeforeItsAttachmentsInList = true;
        }

        public class ExtractFileParam
        {
            /// <summary>
            /// Passwords tried in order until one attempt returns Ok. A null or empty list means a
            /// single attempt without a password.
            /// </summary>
            public List<string> srcPwd = null;

            public ExistingFileMode efm = ExistingFileMode.Overwrite;       // if target file already exists then it will be overwriten

            /// <summary>
            /// Filled with a message when the entry is not found or an exception is caught. Only
            /// written when the caller passed this object.
            /// </summary>
            public string errorDetails = null;

            /// <summary>
            /// DeleteFile overwrites this with the number of non-directory entries left after
            /// removal, whenever an ExtractFileParam is passed.
            /// </summary>
            public int filesCount = 0; // if specified then function will calculate number of files in archive.

            public int duplicateIndex = -1; // <= 0: unpack 1-st file entry with given name; 1: unpack 2-nd file entry... For example: there are a few file entries with name abc\xyz\aba.txt (duplicates)
        }

        /// <summary>
        /// Returning anything but RC.Ok stops the mask extraction and that code is passed back.
        /// addToResultList must be set on every path, as with any out parameter.
        /// </summary>
        public delegate RC OnExtractFile(Utils.Archive.Entry file, ExtractFilesParam param, out bool addToResultList);

        /// <summary>
        /// Lists the non-directory entries of a single archive without extracting anything or
        /// recursing. duplicateIndex is numbered per exact key: if "a/x.txt" appears three times,
        /// the entries get 0, 1 and 2 in archive order. On an exception, result may hold the
        /// entries gathered so far, together with the mapped error code.
        /// </summary>
        public static RC GetFiles(string arcFilepath, out List<Entry> result)
        {
            result = new List<Entry>();

            IArchive archive = null;
            try
            {
                var readerOptions = new ReaderOptions
                {
                    LookForHeader = true
                };
                // Whether the archive is a .zip is decided by file extension only. Only then are
                // entry names decoded with code page 866; other formats use the library's default
                // decoding. The same choice is repeated in every reader below.
                if (arcFilepath.ToLowerInvariant().EndsWith(".zip"))
                    readerOptions.ArchiveEncoding = new ArchiveEncoding
                    {
                        Forced = Encoding.GetEncoding(866)
                    };

                archive = ArchiveFactory.Open(arcFilepath, readerOptions);

                var counters = new Dictionary<string, int>();

                // This count includes directory entries. An archive holding only folders passes
                // this check but ends with an empty result, and the check at the end then returns
                // ArchiveFileIsCorruptOrEmpty.
                if (archive.Entries.Count() == 0)
                    return RC.ArchiveFileIsCorruptOrEmpty;

                foreach (var f in archive.Entries.Where(e => e.IsDirectory == false))
                {
                    int duplicateIndex = 0;

                    // The first occurrence of a key stores 0 in counters. Each later occurrence
                    // pre-increments it, so the second copy gets 1, the third 2, and so on.
                    if (counters.ContainsKey(f.Key))
                    {
                        int n = ++counters[f.Key];
                        duplicateIndex = n;
                    }
                    else
                        counters.Add(f.Key, 0);

                    result.Add(new Entry { path = f.Key, size = f.Size, lastModifiedTime = f.LastModifiedTime ?? DateTime.MinValue, duplicateIndex = duplicateIndex });
                }
            }
            catch (Exception exc)
            {
                // Listing errors such as a wrong password or an unknown format are mapped to RC
                // codes here. The archive is still disposed by the finally block.
                return Exception2Retcode(exc);
            }
            finally
            {
                if (archive != null)
                    archive.Dispose();
            }

            if (result.IsNullOrEmpty())
                return RC.ArchiveFileIsCorruptOrEmpty;

            return RC.Ok;
        }

        /// <summary>
        /// Lists the archive and all nested archives, then prefixes each entry's archive chain with
        /// the outer archive path, joined by "*". Example: x.zip holding a.rar holding doc.txt
        /// gives doc.txt with archive "x.zip*a.rar". Entries directly in x.zip get archive "x.zip".
        /// path always stays relative to the innermost archive.
        /// </summary>
        public static RC GetFiles(string p_arcFilepath, out List<Entry> p_result, string p_tempFolderPath, List<string> p_srcPwd = null)
        {
            RC rc = GetFilesWithNested(p_arcFilepath, out p_result, p_tempFolderPath, p_srcPwd);
            if (rc == RC.Ok)
            {
                p_result.ForEach(e => { e.archive = e.archive.IsNullOrEmpty() ? p_arcFilepath : p_arcFilepath + "*" + e.archive; });
            }
            return rc;
        }

        // tempFolderPath: if tempFolderPath == "" or tempFolderPath == null then current temp folder will be used.
        // If tempFolderPath starts from "%temp%" then '%temp%' will be replaced with current temp folder. This is needed for recursive calls.
        // Example: tempFolderPath == "c:\\mydata\\attachs\\%temp%"
        internal static RC GetFilesWithNested(string arcFilepath, out List<Entry> result, string tempFolderPath, List<string> srcPwd)
        {
            // A failure to list the top-level archive is the only failure passed back. A nested
            // archive that cannot be extracted or listed is left out of the result, and the method
            // still returns Ok.
            RC rc = GetFiles(arcFilepath, out result);
            if (rc != RC.Ok)
                return rc;

            // Nested entries are gathered here and appended after the loop, because result cannot
            // be changed while it is being enumerated.
            List<Entry> extra = new List<Entry>();

            foreach (var f in result)
            {
                // The test uses only the file extension (zip, rar, 7z, tar, gzip), so the entry's
                // real content is not checked before it is extracted.
                if (Utils.Archive.IsArchivePath(f.path)) // case: we have inside archive other archives like test.exe, bbb.rar, ccc.7z
                {
                    if (string.IsNullOrEmpty(tempFolderPath))
                        tempFolderPath = "%temp%";

                    string resultFilepath;
                    // Each nested archive is extracted alone to a temp location, with the same
                    // password list as the outer archive. Entries with duplicate names are not
                    // told apart here, so the first entry with that name is used.
                    rc = Utils.Archive.ExtractFileToTemp(arcFilepath, f.path, tempFolderPath, out resultFilepath, new ExtractFileParam { srcPwd = srcPwd });
                    if (rc == RC.Ok)
                    {
                        List<Entry> entries;

                        // Recursion goes one level deeper per nested archive, passing on the
                        // "%temp%" marker. The chain builds from the inside out: with x.zip >
                        // a.rar > b.7z > c.txt, the b.7z level sets "b.7z" and the x.zip level
                        // turns it into "a.rar\b.7z".
                        rc = Archive.GetFilesWithNested(resultFilepath, out entries, tempFolderPath, srcPwd);
                        if (rc == RC.Ok)
                        {
                            foreach (var e2 in entries)
                            {
                                e2.archive = f.path + (string.IsNullOrEmpty(e2.archive) ? "" : "\\" + e2.archive);
                                extra.Add(e2); // f.path + "\\" + e2.path
                            }
                        }
                    }

                    // The extracted nested archive is deleted together with its folder once
                    // listing is done, so no temp files remain from this level.
                    FSExtensions.DeleteFolder(LongPath.GetDirectoryName(resultFilepath));
                }
            }

            result.AddRange(extra);

            return RC.Ok;
        }

        /// <summary>
        /// Resolves a leading "%temp%" (any case) to the system temp path and extracts into a
        /// folder obtained from GetUniqueFolder under it. Any exception while preparing the folder
        /// is swallowed and reported as ArchiveFileError, with resultFilepath left null.
        /// </summary>
        public static RC ExtractFileToTemp(string arcFilepath, string file, string tempFolderPath, out string resultFilepath, ExtractFileParam efp = null)
        {
            resultFilepath = null;

            try
            {
                string outFolder;

                if (tempFolderPath.StartsWith("%temp%", StringComparison.InvariantCultureIgnoreCase))
                {
                    tempFolderPath = LongPath.Combine(LongPath.GetTempPath(), tempFolderPath.Substring("%temp%".Length));
                }

                outFolder = FSExtensions.GetUniqueFolder(tempFolderPath, "a2f", true);

                return ExtractFileTo(arcFilepath, file, outFolder, out resultFilepath, efp);
            }
            catch { }

            return RC.ArchiveFileError;
        }

        /// <summary>
        /// Extracts one file, chosen by its key inside the archive, to outFolder under its bare
        /// file name, dropping the folder part of the key. Each password is tried until one gives
        /// Ok; if all fail, the code from the last attempt is returned. resultFilepath is copied
        /// from the local resultFilepath2, which each attempt resets.
        /// </summary>
        public static RC ExtractFileTo(string arcFilepath, string file, string outFolder, out string resultFilepath, ExtractFileParam efp = null)
        {
            resultFilepath = "";

            string resultFilepath2 = "";

            RC rc = RC.UndefinedError;

            if (efp != null && (efp.srcPwd.IsNullOrEmpty() == false))
            {
                foreach (var src in efp.srcPwd)
                {
                    rc = extractFileTo(src);
                    if (rc == RC.Ok)
                        break;
                }
            }
            else
                rc = extractFileTo(null);

            resultFilepath = resultFilepath2;

            return rc;

            // local function:
            RC extractFileTo(string password)
            {
                // Reset on every attempt so that a path from a failed earlier password attempt is
                // not reported.
                resultFilepath2 = "";

                IArchive archive = null;
                try
                {
                    var readerOptions = new ReaderOptions
                    {
                        Password = password,
                        LookForHeader = true
                    };

                    bool isZipArchive = arcFilepath.ToLowerInvariant().EndsWith(".zip");

                    if (isZipArchive)
                        readerOptions.ArchiveEncoding = new ArchiveEncoding
                        {
                            Forced = Encoding.GetEncoding(866)
                        };

                    archive = ArchiveFactory.Open(arcFilepath, readerOptions);

                    // Matching is case-insensitive: both the requested name and every key are
                    // upper-cased before comparing. The error message below therefore shows the
                    // upper-cased name.
                    file = file.ToUpperInvariant();

                    IArchiveEntry entry;
                    // duplicateIndex selects the n-th matching file entry, counting from 0.
                    // Example: with three entries "abc/aba.txt" and duplicateIndex 2,
                    // ElementAtOrDefault picks the third. An index past the last match gives null,
                    // which leads to FileNotFound.
                    if (efp != null && (efp.duplicateIndex > 0))
                    {
                        entry = archive.Entries
                            .Where(e => e.IsDirectory == false && file == e.Key.ToUpperInvariant()).ElementAtOrDefault(efp.duplicateIndex);
                    }
                    else
                    {
                        entry = archive.Entries
                            .FirstOrDefault(e => e.IsDirectory == false && file == e.Key.ToUpperInvariant());
                    }

                    if (entry == null)
                    {
                        if (efp != null)
                            efp.errorDetails = "File \"" + file + "\" not found in archive \"" + arcFilepath + "\"";
                        resultFilepath2 = "";
                    }
                    else
                    {
                        // Only the file name of the key is kept, so "dir/sub/file.txt" goes to
                        // outFolder\file.txt.
                        resultFilepath2 = FSExtensions.AppendTrailingSlash(outFolder) + LongPath.GetFileName(entry.Key);

                        if (efp != null)
                        {
                            switch (efp.efm)
                            {
                                case ExistingFileMode.Skip:
                                case ExistingFileMode.CreateNewFile:
                                    // In Skip mode an existing file ends the attempt with Ok, and
                                    // resultFilepath reports the existing file's path. In
                                    // CreateNewFile mode the target is renamed through
                                    // MakeFilenameUnique.
                                    if (FSExtensions.FileExists(resultFilepath2)) // such a file already exists => skip it
                                    {
                                        if (efp.efm == ExistingFileMode.Skip)
                                            return RC.Ok;

                                        resultFilepath2 = FSExtensions.MakeFilenameUnique(resultFilepath2);
                                    }
                                    break;

                                default: // case: Overwrite
                                    break;
                            }
                        }

                        // The entry size is cast to int because the zip branch buffers the whole
                        // entry in one byte array.
                        int toSize = (int)entry.Size;

                        if (isZipArchive)
                        {
                            // In the zip branch the entry is read fully into memory before any
                            // file is written. A short read returns BadData, and a CRC mismatch
                            // returns CRCError, and in both cases no output file is created.
                            using (var entryStream = entry.OpenEntryStream())
                            {
                                byte[] dstArray = new byte[toSize];
                                if (toSize != ReadFully(entryStream, dstArray, toSize))
                                    return RC.BadData;

                                // A stored CRC of 0 is treated as absent, so no check is made for
                                // such entries.
                                if (entry.Crc != 0L)
                                {
                                    if (entry.Crc != CRC.CRCUpdate(0, dstArray))
                                        return RC.CRCError;
                                }

                                using (Stream stream2 = LongFile.Open(resultFilepath2, FileMode.Create, FileAccess.Write, FileShare.None))
                                    stream2.Write(dstArray, 0, toSize);

                                return RC.Ok;
                            }
                        }
                        else
                        {
                            // 260 is the classic Windows MAX_PATH limit. Shorter paths use the
                            // library's WriteToFile, and longer ones are written through
                            // LongFile.Open and WriteTo, which work with a stream.
                            if (resultFilepath2.Length < 260)
                            {
                                entry.WriteToFile(resultFilepath2, new ExtractionOptions()
                                {
                                    ExtractFullPath = false,
                                    Overwrite = true
                                });
                                // For stored (uncompressed) entries, the length of the written
                                // file is compared with the entry size. If they differ, the file
                                // is rewritten from a fresh entry stream read in full.
                                if (entry.CompressionType == CompressionType.None)
                                {
                                    long flength = new FileInfo(resultFilepath2).Length;
                                    if (toSize != flength)
                                    {
                                        using (var entryStream = entry.OpenEntryStream())
                                        {
                                            byte[] ba = new byte[toSize];
                                            ReadFully(entryStream, ba, toSize);
                                            using (Stream outStream = LongFile.Open(resultFilepath2, FileMode.Create, FileAccess.Write, FileShare.None))
                                                outStream.Write(ba, 0, toSize);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                using (Stream outStream = LongFile.Open(resultFilepath2, FileMode.Create, FileAccess.Write, FileShare.None))
                                    entry.WriteTo(outStream);
                            }
                            return RC.Ok;
                        }
                    }
                }
                catch (Exception exc)
                {
                    // The exception message is kept for the caller before the exception type is
                    // turned into an RC. IncorrectPassword then lets the outer loop try the next
                    // password.
                    if (efp != null)
                        efp.errorDetails = exc.Message;
                    return Exception2Retcode(exc);
                }
                finally
                {
                    if (archive != null)
                        archive.Dispose();
                }

                // Only reached when no entry matched, since every successful branch returns from
                // inside the try block.
                if (!resultFilepath2.IsNullOrEmpty())
                    return RC.Ok;

                return RC.FileNotFound;
            }
        }

        /// <summary>
        /// Extracts all files whose names pass the masks, keeping each entry's folder structure
        /// under outFolder. An Ok result with nothing extracted is turned into FilesNotFound, so Ok
        /// always means at least one entry in resultFiles.
        /// </summary>
        public static RC ExtractFilesByMaskTo(string arcFilepath, string outFolder, out List<Entry> resultFiles, ExtractFilesParam param)
        {
            resultFiles = new List<Entry>();

            var rc = _ExtractFilesByMaskTo1(arcFilepath, outFolder, resultFiles, param);
            if (rc == RC.Ok)
            {
                if (resultFiles.IsNullOrEmpty() == false)
                    return RC.Ok;
                else
                    return RC.FilesNotFound;
            }
            else
                return rc;
        }

        /// <summary>
        /// Password loop for mask extraction. Without passwords, a single attempt uses an empty
        /// string as the password. resultFiles is shared by all attempts and by the recursive calls
        /// for nested archives, so results from every level go into one list.
        /// </summary>
        private static RC _ExtractFilesByMaskTo1(string arcFilepath, string outFolder, List<Entry> resultFiles, ExtractFilesParam param)
        {
            RC rc = RC.UndefinedError;

            if (param.srcPwd.IsNullOrEmpty())
            {
                rc = _ExtractFilesByMaskTo2(arcFilepath, outFolder, resultFiles, param, "");
            }
            else
            {
                foreach (var pwd in param.srcPwd)
                {
                    rc = _ExtractFilesByMaskTo2(arcFilepath, outFolder, resultFiles, param, pwd);
                    if (rc == RC.Ok)
                        break;
                }
            }

            return rc;
        }

        /// <summary>
        /// Extracts one archive with one password. Solid archives and 7z are read in sequence
        /// through an IReader. Other formats go through the random-access Entries list, which is
        /// also used when the reader yields no entries at all. Entry keys with a drive colon, a
        /// leading slash or a ".." segment are skipped, so every file is written under outFolder.
        /// </summary>
        private static RC _ExtractFilesByMaskTo2(string arcFilepath, string outFolder, List<Entry> resultFiles, ExtractFilesParam param, string password)
        {
            IArchive archive = null;
            IReader reader = null;
            RC rc = RC.Ok;

            try
            {
                var readerOptions = new ReaderOptions
                {
                    Password = password,
                    LookForHeader = true
                };

                if (arcFilepath.ToLowerInvariant().EndsWith(".zip"))
                    readerOptions.ArchiveEncoding = new ArchiveEncoding
                    {
                        Forced = Encoding.GetEncoding(866)
                    };

                archive = ArchiveFactory.Open(arcFilepath, readerOptions);

                // SharpCompress reads entry by entry only solid archives and 7z; the others the usual way (n == 0)
                reader = archive.IsSolid || archive.Type == ArchiveType.SevenZip ? archive.ExtractAllEntries() : null;

                // n counts every entry the reader returns, including directories and files
                // filtered out. The fallback path below runs only when the reader returned
                // nothing.
                int n = 0;
                while (reader != null && reader.MoveToNextEntry())
                {
                    n++;

                    if (!reader.Entry.IsDirectory)
                    {
                        if (!IsMatchWithWildCards(reader.Entry.Key, param))
                            continue;

                        if (!IsSafeEntryKey(reader.Entry.Key))
                            continue;

                        // The full key is appended, so nested folders in the archive are recreated
                        // under outFolder. The folder is created before the file is written.
                        string filepath = FSExtensions.AppendTrailingSlash(outFolder) + reader.Entry.Key;

                        if (FSExtensions.CreateFolder(LongPath.GetDirectoryName(filepath)) == false)
                            return RC.CantCreateOutputFolder;

                        using (var fs = LongFile.Create(filepath))
                            reader.WriteEntryTo(fs);

                        if (param.extractNestedArchives && IsArchivePath(filepath))
                        {
                            // The nested archive is unpacked into its own directory with the same
                            // param, so the masks, passwords and callback all apply inside it. The
                            // archive file itself is deleted afterwards and never added to
                            // resultFiles.
                            rc = _ExtractFilesByMaskTo1(filepath, LongPath.GetDirectoryName(filepath), resultFiles, param);
                            if (rc != RC.Ok)
                                return rc;

                            FSExtensions.DeleteFile(filepath);
                        }
                        else
                        {
                            var f2 = new Entry { path = filepath, size = reader.Entry.Size, lastModifiedTime = reader.Entry.LastModifiedTime ?? DateTime.MinValue };

                            if (param.OnExtractFile == null)
                                resultFiles.Add(f2);
                            else
                            {
                                bool addToResultList;
                                rc = param.OnExtractFile(f2, param, out addToResultList);
                                if (rc != RC.Ok)
                                    return rc;

                                if (addToResultList)
                                    resultFiles.Add(f2);
                            }
                        }
                    }
                }

                if (n == 0) // try to read the usual way
                {
                    foreach (var entry in archive.Entries)
                    {
                        if (entry.IsDirectory)
                            continue;

                        if (!IsMatchWithWildCards(entry.Key, param))
                            continue;

                        if (!IsSafeEntryKey(entry.Key))
                            continue;

                        string filepath = FSExtensions.AppendTrailingSlash(outFolder) + entry.Key;

                        if (FSExtensions.CreateFolder(LongPath.GetDirectoryName(filepath)) == false)
                            return RC.CantCreateOutputFolder;

                        using (var entryStream = entry.OpenEntryStream())
                        {
                            using (var stream2 = LongFile.Create(filepath))
                            {
                                // Copies in chunks of at most 65535 bytes, capped by the bytes
                                // still owed. Example: a 100000-byte entry is read as 65535 and
                                // then 34465 bytes. A stream that ends early leaves toSize > 0 and
                                // throws, which maps to ArchiveFileError.
                                var buffer = new byte[65535];
                                long toSize = entry.Size;
                                while (toSize > 0)
                                {
                                    var read = entryStream.Read(buffer, 0, (int)Math.Min(toSize, buffer.Length));
                                    if (read == 0) break;
                                    stream2.Write(buffer, 0, read);
                                    toSize -= read;
                                }
                                if (toSize > 0)
                                    throw new ArchiveException("Read archive entry failed");
                                // Both streams are closed here, before the using blocks end. The
                                // nested-archive recursion below reopens this file and then
                                // deletes it, which needs the write handle released first.
                                stream2.Dispose();
                                entryStream.Dispose();

                                if (param.extractNestedArchives && IsArchivePath(filepath))
                                {
                                    rc = _ExtractFilesByMaskTo1(filepath, LongPath.GetDirectoryName(filepath), resultFiles, param);
                                    if (rc != RC.Ok)
                                        return rc;

                                    FSExtensions.DeleteFile(filepath);
                                }
                                else
                                {
                                    var f2 = new Entry { path = filepath, size = entry.Size, lastModifiedTime = LongFile.GetLastWriteTime(filepath) };

                                    if (param.OnExtractFile == null)
                                        resultFiles.Add(f2);
                                    else
                                    {
                                        bool addToResultList;
                                        rc = param.OnExtractFile(f2, param, out addToResultList);
                                        if (rc != RC.Ok)
                                            return rc;

                                        if (addToResultList)
                                            resultFiles.Add(f2);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // The error is logged with full exception text when a logger is given, then mapped
                // to an RC. Each password attempt that fails logs its own error.
                param.log?.Error("Extract file(s) from \"" + arcFilepath + "\" failed:\n" + exc.ToString());
                return Exception2Retcode(exc);
            }
            finally
            {
                // The archive is disposed before the reader. The reader exists only for solid and
                // 7z archives.
                if (archive != null)
                    archive.Dispose();

                if (reader != null)
                    reader.Dispose();
            }

            return rc;
        }

        /// <summary>
        /// Reads every entry, including directory entries, into a dictionary keyed by entry key. A
        /// later entry with the same key overwrites an earlier one. Entry sizes are cast to int,
        /// and a read shorter than the size throws, which maps to ArchiveFileError. Returns
        /// FileIOError when nothing was read, because entries then stays null.
        /// </summary>
        public static RC ExtractAllToMemory(string arcFilepath, out Dictionary<string, byte[]> entries)
        {
            entries = null;

            IArchive archive = null;
            try
            {
                var readerOptions = new ReaderOptions
                {
                    LookForHeader = true
                };
                if (arcFilepath.ToLowerInvariant().EndsWith(".zip"))
                    readerOptions.ArchiveEncoding = new ArchiveEncoding
                    {
                        Forced = Encoding.GetEncoding(866)
                    };

                archive = ArchiveFactory.Open(arcFilepath, readerOptions);

                foreach (var entry in archive.Entries)
                {
                    using (var entryStream = entry.OpenEntryStream())
                    {
                        byte[] buffer = new byte[entry.Size];
                        if ((int)entry.Size != ReadFully(entryStream, buffer, (int)entry.Size))
                            throw new ArchiveException("Read() failed");

                        // The dictionary is created lazily, so entries stays null when the archive
                        // has no entries.
                        if (entries == null)
                            entries = new Dictionary<string, byte[]>();

                        entries[entry.Key] = buffer;
                    }
                }
            }
            catch (Exception exc)
            {
                return Exception2Retcode(exc);
            }
            finally
            {
                if (archive != null)
                    archive.Dispose();
            }

            if (!entries.IsNullOrEmpty())
                return RC.Ok;
            else
                return RC.FileIOError;
        }

        /// <summary>
        /// Same as ExtractAllToMemory but filtered by the include and exclude masks in param. It
        /// tries no passwords, and it returns FilesNotFound rather than FileIOError when no entry
        /// matches.
        /// </summary>
        public static RC ExtractFilesByMaskToMemory(string arcFilepath, out Dictionary<string, byte[]> entries, ExtractFilesParam param)
        {
            entries = null;

            IArchive archive = null;

            RC rc = RC.UndefinedError;

            try
            {
                var readerOptions = new ReaderOptions
                {
                    LookForHeader = true
                };
                if (arcFilepath.ToLowerInvariant().EndsWith(".zip"))
                    readerOptions.ArchiveEncoding = new ArchiveEncoding
                    {
                        Forced = Encoding.GetEncoding(866)
                    };

                archive = ArchiveFactory.Open(arcFilepath, readerOptions);

                foreach (var entry in archive.Entries)
                {
                    if (!IsMatchWithWildCards(entry.Key, param))
                        continue;

                    using (var entryStream = entry.OpenEntryStream())
                    {
                        byte[] buffer = new byte[entry.Size];
                        if ((int)entry.Size != ReadFully(entryStream, buffer, (int)entry.Size))
                            throw new ArchiveException("Read() failed");

                        if (entries == null)
                            entries = new Dictionary<string, byte[]>();

                        entries[entry.Key] = buffer;
                    }
                }

                rc = entries.IsNullOrEmpty() ? RC.FilesNotFound : RC.Ok;
            }
            catch (Exception exc)
            {
                return Exception2Retcode(exc);
            }
            finally
            {
                if (archive != null)
                    archive.Dispose();
            }

            return rc;
        }

        /// <summary>
        /// Extracts every file entry under outFolder, keeping its folder path and overwriting
        /// existing files. Any exception, whatever its type, ends the call with FileIOError, and
        /// the full exception text is put in errorDetails.
        /// </summary>
        public static RC ExtractAll(string arcFilepath, string outFolder, out string errorDetails)
        {
            errorDetails = null;

            try
            {
                var readerOptions = new ReaderOptions
                {
                    LookForHeader = true
                };
                if (arcFilepath.ToLowerInvariant().EndsWith(".zip"))
                    readerOptions.ArchiveEncoding = new ArchiveEncoding
                    {
                        Forced = Encoding.GetEncoding(866)
                    };

                using (var archive = ArchiveFactory.Open(arcFilepath, readerOptions))
                {
                    var so = new ExtractionOptions()
                    {
                        ExtractFullPath = true,
                        Overwrite = true
                    };

                    foreach (var entry in from e in archive.Entries where e.IsDirectory == false select e)
                    {
                        string filepath = LongPath.Combine(outFolder, entry.Key);
                        // Long target paths cannot go through the library's WriteToDirectory. In
                        // that case, the entry key is checked first, and then the file is written
                        // through a Win32 handle opened with the \\?\ prefix.
                        if (LongPath.IsPathLong(filepath))
                        {
                            if (!IsSafeEntryKey(entry.Key))
                                throw new ExtractionException("Entry path is outside of the destination folder: " + entry.Key);

                            using (var entryStream = entry.OpenEntryStream())
                            {
                                filepath = LongPathHelpers.GetWin32LongPath(filepath); // now add the \\?\

                                // The parent folder is created before CreateFile, which does not
                                // create missing directories.
                                FSExtensions.CreateFolder(LongPath.GetDirectoryName(filepath));

                                // CreateFile with FILE_GENERIC_WRITE, no sharing and CREATE_ALWAYS
                                // truncates or replaces an existing file. An invalid handle is
                                // turned into a thrown Win32 exception.
                                using (var f = NativeMethods.Safe_CreateFile(
                                   filepath,
                                   0x120116, // FILE_GENERIC_WRITE
                                   (uint)FileShare.None,
                                   IntPtr.Zero,
                                   2, // CREATE_ALWAYS
                                   0,
                                   IntPtr.Zero))
                                {
                                    if (f.IsInvalid)
                                        LongPathHelpers.ThrowWin32Exception();

                                    using (var outStream = new FileStream(f, FileAccess.Write))
                                    {
                                        var buffer = new byte[8192];

                                        // Copies in 8192-byte chunks until Read returns 0. No size
                                        // check is made here, unlike the other copy loops.
                                        while (true)
                                        {
                                            int num = entryStream.Read(buffer, 0, buffer.Length);
                                            if (num == 0)
                                                break;
                                            outStream.Write(buffer, 0, num);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            entry.WriteToDirectory(outFolder, so);
                        }
                    }
                }

                return RC.Ok;
            }
            catch (Exception exc)
            {
                errorDetails = exc.ToString();
            }

            return RC.FileIOError;
        }

        /// <summary>
        /// Convenience overload that drops the error details.
        /// </summary>
        public static RC Create(string arcFilepath, in Dictionary<string, object> entries)
        {
            return Create(arcFilepath, entries, out _);
        }

        /// <summary>
        /// Builds a Deflate zip from in-memory values: a string value is stored as its UTF-8 bytes
        /// and a byte[] value is stored as is. Any other value type returns InvalidParameter at
        /// once, and no archive file is written. Entry names are written as UTF-8.
        /// </summary>
        public static RC Create(string arcFilepath, in Dictionary<string, object> entries, out string errDetails)
        {
            errDetails = null;

            var delList = new List<MemoryStream>();

            try
            {
                using (var archive = ZipArchive.Create())
                {
                    foreach (var e in entries)
                    {
                        // string or byte[] ?
                        Byte[] bytes = null;

                        var str = e.Value as string;
                        if (str != null)
                            bytes = str.ToUtf8ByteArray();
                        else
                        {
                            var ba = e.Value as byte[];
                            if (ba != null)
                                bytes = ba;
                            else
                                return RC.InvalidParameter;
                        }

                        var memStream = new MemoryStream(bytes);
                        // Each MemoryStream is kept until the finally block because AddEntry only
                        // references the stream, and the data is read during SaveTo.
                        delList.Add(memStream);
                        archive.AddEntry(e.Key, memStream);
                    }

                    archive.SaveTo(arcFilepath, new WriterOptions(CompressionType.Deflate) { ArchiveEncoding = new ArchiveEncoding { Forced = Encoding.UTF8 } });
                }

                return RC.Ok;
            }
            catch (Exception exc)
            {
                errDetails = exc.ToString();
            }
            finally
            {
                delList.ForEach(x => x.Close());
            }

            return RC.FileIOError;
        }

        /// <summary>
        /// Zips the given files under their bare file names, using Deflate and UTF-8 names. Files
        /// with the same name from different folders become entries with the same name. File.Create
        /// replaces any existing archive file. Source files are opened with FileShare.ReadWrite, so
        /// files another process holds open for writing can still be read.
        /// </summary>
        public static RC Create(string arcFilepath, in List<string> files, out string errorDetails)
        {
            errorDetails = null;

            RC rc = RC.UndefinedError;
            try
            {
                using (Stream stream = System.IO.File.Create(arcFilepath))
                {
                    using (var writer = WriterFactory.Open(stream, ArchiveType.Zip, new WriterOptions(CompressionType.Deflate) { ArchiveEncoding = new ArchiveEncoding { Forced = Encoding.UTF8 } }))
                    {
                        foreach (var path in files)
                        {
                            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                writer.Write(LongPath.GetFileName(path), f);
                            }
                        }
                    }
                }
                rc = RC.Ok;
            }
            catch (Exception exc)
            {
                errorDetails = exc.ToString();
                rc = Exception2Retcode(exc);
            }

            return rc;
        }

        // it will not recurse into on directories
        // Item2 (if set) is used as the folder path of the file inside the archive
        public static RC Create(string arcFilepath, in List<Tuple<string, string>> files, out string errorDetails)
        {
            errorDetails = null;

            RC rc = RC.UndefinedError;
            try
            {
                using (Stream stream = System.IO.File.OpenWrite(arcFilepath))
                {
                    using (var writer = WriterFactory.Open(stream, ArchiveType.Zip, new WriterOptions(CompressionType.Deflate) { ArchiveEncoding = new ArchiveEncoding { Forced = Encoding.UTF8 } }))
                    {
                        foreach (var path in files)
                        {
                            using (var f = new FileStream(path.Item1, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                if (path.Item2.IsNullOrEmpty())
                                    writer.Write(LongPath.GetFileName(path.Item1), f);
                                else
                                    writer.Write(path.Item2 + "/" + LongPath.GetFileName(path.Item1), f);
                            }
                        }
                    }
                }
                rc = RC.Ok;
            }
            catch (Exception exc)
            {
                errorDetails = exc.ToString();
                rc = Exception2Retcode(exc);
            }

            return rc;
        }

        /// <summary>
        /// Removes one entry from an archive and saves the result, either to targetAchive or, when
        /// that is empty, back over fromArchive through a temp copy. Passwords are tried in order,
        /// but the loop moves on only after IncorrectPassword. Any other failure stops it at once
        /// and is returned.
        /// </summary>
        public static RC DeleteFile(string filepath, string fromArchive, string targetAchive, string tempFolderPath = null, ExtractFileParam efp = null)
        {
            RC rc = RC.UndefinedError;

            if (efp != null && (efp.srcPwd.IsNullOrEmpty() == false))
            {
                foreach (var src in efp.srcPwd)
                {
                    rc = deleteFile(src);

                    if (rc == RC.Ok)
                        break;
                    if (rc != RC.IncorrectPassword)
                        break;
                }
            }
            else
                rc = deleteFile(null);

            return rc;

            // --------------------------------------------------------
            RC deleteFile(string password)
            {
                rc = RC.UndefinedError;

                try
                {
                    var readerOptions = new ReaderOptions
                    {
                        Password = password,
                        LookForHeader = true
                    };

                    if (fromArchive.ToLowerInvariant().EndsWith(".zip"))
                        readerOptions.ArchiveEncoding = new ArchiveEncoding
                        {
                            Forced = Encoding.GetEncoding(866)
                        };

                    string resultArchive = null;

                    using (IWritableArchive container = ArchiveFactory.Open(fromArchive, readerOptions) as IWritableArchive)
                    {
                        // A negative duplicateIndex means the first copy. The key must equal
                        // filepath exactly, with case significant, unlike the case-insensitive
                        // lookup in ExtractFileTo.
                        int duplicateIndex = (efp == null) ? 0 : efp.duplicateIndex;
                        if (duplicateIndex < 0)
                            duplicateIndex = 0;

                        var files = container.Entries.Where(x => x.Key == filepath).ToList();
                        if (files.IsNullOrEmpty() || duplicateIndex >= files.Count)
                            return RC.FileNotFound;  // file not found in archive

                        // The removed entry's compression type is reused for the writer, so the
                        // whole rewritten archive is saved with that one method.
                        var compression = files[duplicateIndex].CompressionType;

                        container.RemoveEntry(files[duplicateIndex]);

                        var containerWithReplace = container as IWritableArchive;

                        if (efp != null)
                        {
                            efp.filesCount = 0;

                            foreach (var entry in containerWithReplace.Entries)
                            {
                                if (entry.IsDirectory == false)
                                    efp.filesCount++;
                            }
                        }

                        var writerOptions = new WriterOptions(compression);

                        if (fromArchive.ToLowerInvariant().EndsWith(".zip"))
                        {
                            writerOptions.ArchiveEncoding = new ArchiveEncoding
                            {
                                Forced = Encoding.GetEncoding(866)
                            };
                        }

                        if (targetAchive.IsNullOrEmpty()) // use temp folder
                        {
                            if (tempFolderPath.IsNullOrEmpty())
                                tempFolderPath = LongPath.GetTempPath();

                            // Only checked as a prefix, but Replace then substitutes every
                            // occurrence of "%temp%" in the path.
                            if (tempFolderPath.StartsWith("%temp%"))
                                tempFolderPath = tempFolderPath.Replace("%temp%", LongPath.GetTempPath());

                            resultArchive = LongPath.Combine(FSExtensions.GetUniqueFolder(tempFolderPath, "adf", true), LongPath.GetFileName(fromArchive));
                            using (Stream destStream = LongFile.Open(resultArchive, FileMode.Create, FileAccess.Write, FileShare.None))
                                containerWithReplace.SaveTo(destStream, writerOptions);
                        }
                        else // use specified targetArchive
                        {
                            using (Stream destStream = LongFile.Open(targetAchive, FileMode.Create, FileAccess.Write, FileShare.None))
                                containerWithReplace.SaveTo(destStream, writerOptions);
                        }

                        rc = RC.Ok;
                    }

                    // Copy the result over the source archive - this is done here because
                    // the source archive is locked until the container is disposed
                    if (resultArchive.IsNullOrEmpty() == false)
                        rc = (FSExtensions.CopyFile(resultArchive, fromArchive, FSExtensions.CopyFileMode.Overwrite) == true) ? RC.Ok : RC.FileIOError;
                }
                catch (Exception exc)
                {
                    return Exception2Retcode(exc);
                }

                return rc;
            }
        }

        /// <summary>
        /// The checks run in order and the first match wins. An exception type derived from a
        /// listed one maps to that earlier code, for example ArgumentNullException to
        /// InvalidParameter. Any type not listed becomes BadDocumentFile.
        /// </summary>
        private static RC Exception2Retcode(Exception e)
        {
            if (e is CryptographicException)
                return RC.IncorrectPassword;
            if (e is FileNotFoundException)
                return RC.FileNotFound;
            if (e is EndOfStreamException)
                return RC.EndOfInputStream;
            if (e is InvalidOperationException)
                return RC.InvalidOperation;
            if (e is ArgumentException)
                return RC.InvalidParameter;
            if (e is InvalidFormatException)
                return RC.ArchiveFileFormatNotSupported;
            if (e is OutOfMemoryException)
                return RC.OutOfMemory;
            if (e is ArchiveException)
                return RC.ArchiveFileError;

            return RC.BadDocumentFile;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked for. Returns the number
        /// actually read, which is less than count only when the stream ends early. Example: count
        /// 10, reads of 6 and then 0 return 6.
        /// </summary>
        private static int ReadFully(Stream stream, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read == 0)
                    break;
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Rejects keys that could resolve outside the output folder: any colon, a leading slash or
        /// backslash, or a ".." path segment. "a/../b.txt" is rejected, while "a/..b/c.txt" passes
        /// because its segment is "..b" rather than "..".
        /// </summary>
        private static bool IsSafeEntryKey(string key)
        {
            if (key.IndexOf(':') >= 0 || key.StartsWith("/") || key.StartsWith("\\"))
                return false;
            return !key.Split('/', '\\').Any(s => s == "..");
        }

        public static bool IsArchivePath(string path)
        {
            return IsArchiveExt(LongPath.GetExtension(path));
        }

        /// <summary>
        /// Accepts the extension with or without the leading dot and in any case, so ".ZIP" and
        /// "zip" both match. Only the five listed extensions count, so a file named "x.tar.gz",
        /// whose extension is ".gz", does not.
        /// </summary>
        public static bool IsArchiveExt(string ext)
        {
            if (string.IsNullOrEmpty(ext))
                return false;

            if (ext[0] == '.')
                ext = ext.Substring(1);

            string _ext = ext.ToLowerInvariant();
            if (posof(_ext, "zip", "rar", "7z", "tar", "gzip") > 0)
                return true;

            return false;

            // Returns the 1-based position of aValue in the list, or 0 when it is absent, so a
            // result > 0 means found.
            static int posof(string aValue, params string[] possibleValues)
            {
                return (Array.IndexOf(possibleValues, aValue) + 1);
            }
        }

        /// <summary>
        /// StrCmpLogicalW compares digit runs as numbers, so "file2" sorts before "file10", as the
        /// Windows shell orders file names.
        /// </summary>
        private class FilenameLikeExplorerCompare : IComparer<string>
        {
            public int Compare(string a, string b)
            {
                return NativeMethods.StrCmpLogicalW(a, b);
            }
        }

        /// <summary>
        /// Returns a new sorted list for each listed SortAttachments value, and the original list,
        /// unsorted, for any other value. OrderBy is stable, so equal keys keep their input order.
        /// For Date, entries with a null time sort first in ascending order.
        /// </summary>
        public static List<Entry> SortBy(this List<Entry> list, SortAttachments sa)
        {
            switch (sa)
            {
                case SortAttachments.Name: list = list.OrderBy(x => LongPath.GetFileName(x.path), new FilenameLikeExplorerCompare()).ToList(); break;
                case SortAttachments.Type: list = list.OrderBy(x => LongPath.GetExtension(x.path)).ToList(); break;
                case SortAttachments.Size: list = list.OrderBy(x => x.size).ToList(); break;
                case SortAttachments.Date: list = list.OrderBy(x => x.lastModifiedTime).ToList(); break;

                case SortAttachments.NameDescending: list = list.OrderByDescending(x => LongPath.GetFileName(x.path), new FilenameLikeExplorerCompare()).ToList(); break;
                case SortAttachments.TypeDescending: list = list.OrderByDescending(x => LongPath.GetExtension(x.path)).ToList(); break;
                case SortAttachments.SizeDescending: list = list.OrderByDescending(x => x.size).ToList(); break;
                case SortAttachments.DateDescending: list = list.OrderByDescending(x => x.lastModifiedTime).ToList(); break;
            }

            return list;
        }

        /// <summary>
        /// With no masks, every file matches. With include masks, a file matches only if its name
        /// fits one of them and it lies under startFolder, when one is set. An exclude match,
        /// checked after that, always wins. Example: include "*.txt" and exclude "secret*" reject
        /// "docs/secret.txt". With only exclude masks, files outside startFolder always match.
        /// </summary>
        private static bool IsMatchWithWildCards(string filepath, ExtractFilesParam param)
        {
            bool bUseExcludeMasks = param.extractExcludeMask.IsNullOrEmpty() == false;
            bool bUseIncludeMasks = param.extractIncludeMask.IsNullOrEmpty() == false;

            if (bUseExcludeMasks == false && bUseIncludeMasks == false)
                return true;

            string filename = LongPath.GetFileName(filepath);

            bool matching = !bUseIncludeMasks;

            if (bUseIncludeMasks)
            {
                foreach (var mask in param.extractIncludeMask)
                {
                    if (param.startFolder.IsNullOrEmpty() || FSExtensions.IsSubfolderOf(filepath, param.startFolder))
                        if (FSExtensions.IsMatchFilenameWithWildCards(filename, mask, false) == true)
                        {
                            matching = true;
                            break;
                        }
                }
            }

            if (bUseExcludeMasks)
            {
                foreach (var mask in param.extractExcludeMask)
                {
                    if (param.startFolder.IsNullOrEmpty() || FSExtensions.IsSubfolderOf(filepath, param.startFolder))
                        if (FSExtensions.IsMatchFilenameWithWildCards(filename, mask, false) == true)
                        {
                            matching = false;
                            break;
                        }
                }
            }

            return matching;
        }
    } // class Utils.Archive
} // namespace Utils
