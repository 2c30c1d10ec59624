/*
 * Identifies a file's format either from its extension or from its leading bytes, and sorts format
 * types into groups such as archives, e-mail, raster images and multipage documents. Each instance
 * builds its own list of FileFormatDescription from the static fileInfoList table the first time
 * any lookup needs it. Lookups scan that list in table order and return the first match, so the
 * table's order settles any overlap. Content detection reads the file start once for byte and
 * wildcard signatures, and gives formats that have a CheckSignature delegate the open stream
 * instead. The static predicates are plain switches and need no instance.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using SharpCompress.Readers;

namespace Utils
{
  public partial class FilesInfo
  {
    /// <summary>
    /// Our own descriptor of commonly used file formats
    /// with possibility to cobine with application capable of their opening
    /// </summary>
    /// 

    List<FileFormatDescription> fileTypesList = new List<FileFormatDescription>();

    /// <summary>
    /// Get file format description by file type
    /// </summary>
    /// <param name="type"></param>
    /// <returns>description of the file format or null if the type is not in the list</returns>
    public FileFormatDescription GetFileDescrByType(FileType type)
    {
      // The list is empty only before first use, because fileInfoList has entries, so this fills
      // it once per instance.
      if (fileTypesList.Count == 0)
        FillList();

      var ndx = fileTypesList.FindIndex(x => x.type == type);
      if (ndx == -1)
        return null;

      return fileTypesList[ndx];
    }

    /// <summary>
    /// Null or empty paths give UnknownFileFormat, while a path with no extension gives
    /// InvalidParameter, so callers can tell the two cases apart.
    /// </summary>
    public RC GetFileType(string filepath, out FileType result, bool bySignature)
    {
      result = FileType.Unknown;
      if (filepath.IsNullOrEmpty())
        return RC.UnknownFileFormat;

      if (fileTypesList.Count == 0)
        FillList();

      // In signature mode the extension is ignored entirely, so a misnamed file is still
      // classified by its content.
      if (bySignature)
        return GetFileTypeBySignature(filepath, ref result);

      // First, match by extension
      var ext = FSExtensions.GetExtLower(filepath);
      if (ext.IsNullOrEmpty())
        return RC.InvalidParameter;

      // The extension is compared exactly against the lower-case table entries, and the first
      // entry that lists it wins.
      foreach (var ftype in fileTypesList)
      {
        if (ftype.exts.Any(x => x == ext))
        {
          result = ftype.type;
          return RC.Ok;
        }
      }

      return RC.UnknownFileFormat;
    }

    /// <summary>
    /// The argument must carry no leading dot: "PDF" is lowered to "pdf" and matches, but ".pdf"
    /// matches no table entry and gives UnknownFileFormat.
    /// </summary>
    public RC GetFileType(string ext, out FileType result)
    {
      result = FileType.Unknown;
      if (ext.IsNullOrEmpty())
        return RC.UnknownFileFormat;

      if (fileTypesList.Count == 0)
        FillList();

      ext = ext.ToLowerInvariant();

      // First, match by extension
      foreach (var ftype in fileTypesList)
      {
        if (ftype.exts.Any(x => x == ext))
        {
          result = ftype.type;
          return RC.Ok;
        }
      }

      return RC.UnknownFileFormat;
    }

    /// <summary>
    /// The first extension in an entry is its primary one; for example, FileType.Jpeg gives "jpg".
    /// An unlisted type gives defValue. Because Split always returns at least one element, exts[0]
    /// exists.
    /// </summary>
    public string GetFileExtensionByType(FileType type, string defValue = "ext")
    {
      return GetFileDescrByType(type)?.exts[0] ?? defValue;
    }

    /// <summary>
    /// Check file signature against the whole list of file formats
    /// The file beginning is read just once per file and then compared with every format in the list
    /// </summary>
    /// <param name="filepath"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    RC GetFileTypeBySignature(string filepath, ref FileType result)
    {
      // Does not call FillList itself, so it relies on GetFileType having filled the list before
      // calling it.
      if (!filepath.FileExists())
        return RC.FileNotFound;

      try
      {
        // Files shorter than 256 bytes leave the rest of the buffer zero; only a read of zero
        // bytes is rejected.
        var signature = new byte[256];
        using (var fs = File.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
          var signLen = fs.Read(signature, 0, signature.Length);
          if (signLen == 0)
            return RC.FileHasZeroLength;

          foreach (var ftype in fileTypesList)
          {
            if (ftype.CheckSignature != null)
            {
              // Each delegate reads from the current position and checks that at least 12 bytes
              // remain, so the stream is rewound after any earlier delegate has moved it.
              fs.Position = 0;
              if (ftype.IsMatch(fs))
              {
                result = ftype.type;
                return RC.Ok;
              }
              // Formats that have a delegate are never also compared against the byte buffer.
              continue;
            }

            if (ftype.IsMatch(signature))
            {
              result = ftype.type;
              return RC.Ok;
            }
          }
        }
        // Reached when no entry matched; every exception, including a failure to open the file,
        // ends up as FileAccessDenied below.
        return RC.FileFormatNotSupported;
      }
      catch
      {
      }
      return RC.FileAccessDenied;
    }

    /// <summary>
    /// Only byte and wildcard signatures apply here, so entries that rely on a stream delegate,
    /// such as WebP and HEIF, can never be detected from a buffer.
    /// </summary>
    public RC GetFileType(byte[] fileBegin, out FileType result)
    {
      result = FileType.Unknown;
      if (fileTypesList.Count == 0)
        FillList();

      foreach (var ftype in fileTypesList)
      {
        if (ftype.IsMatch(fileBegin))
        {
          result = ftype.type;
          return RC.Ok;
        }
      }

      return RC.UnknownFileFormat;
    }

    /// <summary>
    /// Clearing first keeps a repeated call from adding duplicates. The signature lists and
    /// delegates are assigned by reference, so every instance shares them with the static table.
    /// </summary>
    void FillList()
    {
      fileTypesList.Clear();
      foreach (var rec in fileInfoList)
        fileTypesList.Add(new FileFormatDescription(rec));
    }

    /// <summary>
    /// Reads the static table directly, giving one primary extension per entry; for example,
    /// "tif;tiff;dng" contributes "tif".
    /// </summary>
    public static List<string> EnumAllExtensions()
    {
      var result = new List<string>();

      foreach (var rec in fileInfoList)
      {
        var words = rec.ext.Split(';');
        result.Add(words[0]); // Append primary ext only to avoid the overcrowding
      }

      return result;
    }

    /// <summary>
    /// The return value only says that no exception escaped. The RC is discarded, so an unknown
    /// format still returns true with result left as Unknown.
    /// </summary>
    public static bool TryGetFileType(string filepath, out FileType result, bool bySignature)
    {
      result = FileType.Unknown;
      try
      {
        var fi = new FilesInfo();
        fi.GetFileType(filepath, out result, bySignature);
        return true;
      }
      catch
      {
      }
      return false;
    }

    /// <summary>
    /// Comic book archives and P7m are kept out of this set and reported by ContainerButNotArchive.
    /// </summary>
    public static bool IsArchive(FileType ftype)
    {
      switch (ftype)
      {
        case FileType.Zip:
        case FileType.Rar:
        case FileType.Tar:
        case FileType.GZip:
        case FileType.SevenZip:
          return true; // All files with such extension
        default:
          break;
      }
      return false;
    }

    public static bool ContainerButNotArchive(FileType ftype)
    {
      switch (ftype)
      {
        case FileType.Cbr:
        case FileType.Cbz:
        case FileType.P7m:
          return true; // All files with such extension are not considered as archive
        default:
          break;
      }
      return false;
    }

    /// <summary>
    /// Compares the upper-cased extension including its dot, so ".Zip" and ".ZIP" both count, and
    /// ".gzip" is accepted although the table lists only "gz".
    /// </summary>
    public static bool IsArchive(string filepath)
    {
      var ext = LongPath.GetExtension(filepath).ToUpperInvariant();

      switch (ext)
      {
        case ".ZIP":
        case ".RAR":
        case ".7Z":
        case ".TAR":
        case ".GZ":
        case ".GZIP":
          return true; // All files with such extension
        default:
          break;
      }
      return false;
    }

    /// <summary>
    /// Covers the three e-mail message formats; PST and OST stores are not included.
    /// </summary>
    public static bool IsEMail(FileType ftype)
    {
      switch (ftype)
      {
        case FileType.Msg:
        case FileType.Eml:
        case FileType.EmlX:
          return true; // All files with such extension
        default:
          break;
      }
      return false;
    }

    /// <summary>
    /// Lists the formats reported as convertible to plain text; every other type returns false.
    /// </summary>
    public static bool CanSaveAsText(FileType ftype)
    {
      switch (ftype)
      {
        case FileType.Doc:
        case FileType.Xls:
        case FileType.Msg:
        case FileType.Eml:
        case FileType.Xps:
        case FileType.OXps:
        case FileType.DocX:
        case FileType.XlsX:
        case FileType.EmlX:
        case FileType.Odt:
        case FileType.Pdf:
        case FileType.Html:
        case FileType.Xml:
        case FileType.Mht:
        case FileType.Rtf:
        case FileType.Wpd:
        case FileType.Text:
        case FileType.Csv:
        case FileType.Epub:
        case FileType.Lwp:
          return true; // All files with such extension
        default:
          break;
      }
      return false;
    }

    public static bool IsRaster(FileType ftype)
    {
      switch (ftype)
      {
        case FileType.Jpeg:
        case FileType.Tiff:
        case FileType.Png:
        case FileType.Gif:
        case FileType.Bmp:
        case FileType.Dcx:
        case FileType.Heif:
        case FileType.Pcx:
        case FileType.Fpx:
        case FileType.Tga:
        case FileType.Psd:
        case FileType.Jbig:
        case FileType.Dicom:
        case FileType.CalsRaster:
        case FileType.WebP:
          return true; // All files with such extension
        default:
          break;
      }
      return false;
    }

    /// <summary>
    /// Groups office and e-mail documents, CAD drawings, print files and multiframe images; a
    /// format listed here may still have only one page.
    /// </summary>
    public static bool CanBeMultipage(FileType ftype)
    {
      switch (ftype)
      {
        case FileType.Doc: // Multiproduct file
        case FileType.Xls: // Multiproduct file
        case FileType.Ppt: // Multipage file
        case FileType.Pub:
        case FileType.Vsd:
        case FileType.Msg:
        case FileType.Eml:
        case FileType.Mpp:
        case FileType.Wps:
        case FileType.Xps:
        case FileType.OXps:
        case FileType.Ics: // Multidocument file
        case FileType.DocX:
        case FileType.XlsX: // Multiproduct file
        case FileType.PptX:
        case FileType.VsdX:
        case FileType.EmlX:
        case FileType.Odt:
        case FileType.Ods: // Multiproduct file
        case FileType.Odp:
        case FileType.Odg:
        case FileType.Odf:
        case FileType.Pdf:
        case FileType.Xml:
        case FileType.Mht:
        case FileType.Rtf:
        case FileType.Wpd:
        case FileType.Text:
        case FileType.Csv:
        case FileType.Epub:

        case FileType.DjVu:
        case FileType.Dwg:
        case FileType.Dxf:
        case FileType.Eprt:
        case FileType.Eprtx:
        case FileType.Easm:
        case FileType.Easmx:
        case FileType.Edrw:
        case FileType.Edrwx:
        case FileType.Sldprt:
        case FileType.Sldasm:
        case FileType.Slddrw:
        case FileType.Prtdot:
        case FileType.Asmdot:
        case FileType.Drwdot:
        case FileType.ThreeDxml:
        case FileType.Stl:
        case FileType.Cals:
        case FileType.Prt:
        case FileType.Xpr:
        case FileType.Asm:
        case FileType.Xas:
        case FileType.Stp:
        case FileType.Cgm:
        case FileType.Ps:
        case FileType.Pcl:
        case FileType.Prn:

        case FileType.Tiff: // Multipage file
        case FileType.Gif: // Multiframe
        case FileType.Dcx: // Multiframe
        case FileType.Heif: // Multiframe
        case FileType.WebP: // Multiframe
        case FileType.Cdr: // Multipages document
        case FileType.Swf: // Multipages binary object file
        case FileType.Zpl: // Multipages print file
        case FileType.Epl: // Multipages print file
        case FileType.Dft: // Multipages Solidedge document
        case FileType.Lwp:
          return true; // All files with such extension

        default:
          break;
      }
      return false;
    }

    /// <summary>
    /// Path.GetExtension keeps the dot, so the cases include it, and upper-casing makes the check
    /// case-insensitive.
    /// </summary>
    public static bool CanHasAttachments(string filepath)
    {
      switch (Path.GetExtension(filepath).ToUpperInvariant())
      {
        case ".EML":
        case ".MSG":
        case ".PDF":
        case ".PST":
        case ".OST":
        case ".P7M":
        case ".EMLX":
          return true;
        default:
          break;
      }
      return false;
    }

    /// <summary>
    /// Same set as the path-based overload, keyed by type, so a file can be checked after content
    /// detection as well.
    /// </summary>
    public static bool CanHasAttachments(FileType ftype)
    {
      switch (ftype)
      {
        case FileType.Msg:
        case FileType.Eml:
        case FileType.EmlX:
        case FileType.Pdf:
        case FileType.Pst:
        case FileType.Ost:
        case FileType.P7m: // Signed email message
          return true;
        default:
          break;
      }
      return false;
    }

    /// <summary>
    /// Only these six types report metadata; every other type returns false.
    /// </summary>
    public static bool CanHasMetadata(FileType ftype)
    {
      switch (ftype)
      {
        case FileType.Msg:
        case FileType.Eml:
        case FileType.Pdf:
        case FileType.Jpeg:
        case FileType.Tiff:
        case FileType.Heif:
          return true;
        default:
          break;
      }
      return false;
    }

    /// <summary>
    /// Only spreadsheet formats are listed; CSV is not treated as having worksheets.
    /// </summary>
    public static bool CanHasWorksheets(FileType ftype)
    {
      switch (ftype)
      {
        case FileType.Xls: // Multiproduct file
        case FileType.XlsX: // Multiproduct file
        case FileType.Ods: // Multiproduct file
        case FileType.Numbers: // Multiproduct file
          return true;
        default:
          break;
      }
      return false;
    }
  } // class FilesInfo
} // Utils
