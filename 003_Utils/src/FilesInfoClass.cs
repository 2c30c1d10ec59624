using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using SharpCompress.Readers;
using SharpCompress.Compressors.Xz;

namespace Utils
{
  public partial class FilesInfo
  {
    /// <summary>
    /// Container for creation of internal list of not all, but most widely used file formats
    /// The original list of extensions was taken from the following page
    /// https://www.fileinfo.com/filetypes/common
    /// </summary>
    public class FileItemInfo
    {
      /// <summary>
      /// Id of the group of the file format
      /// </summary>
      public FileType type;
      /// <summary>
      /// File extensions of the file format, without dot as a delimiter
      /// First extension is the typical (most used) file extension
      /// </summary>
      public string ext;
      /// <summary>
      /// Name shown to user in Open/Save dialog
      /// </summary>
      public string name;

      /// <summary>
      /// Containers for signatures rather than single byte.
      /// And extension function to get byte[] representations from each string
      /// </summary>
      public List<Byte[]> byteSigns;
      /// <summary>
      /// The constructors set at most one of byteSigns, wildCardSigns or CheckSignature. With no
      /// signature given, all three stay null.
      /// </summary>
      public List<string> wildCardSigns;
      public Func<FileStream, bool> CheckSignature; // For files with several possible signatures

      /// <summary>
      /// Initializer of file format info
      /// </summary>
      /// <param name="type">file format type</param>
      /// <param name="ext">file extensions for this type delimited with ';'</param>
      /// <param name="name">I18N name to show</param>
      public FileItemInfo(FileType type, string ext, string name, string sign_str = "", bool hasWildCards = false)
      {
        this.type = type;
        this.ext = ext;
        this.name = name;

        // ';' separates signatures, so a signature can never contain ';'. Empty entries are
        // dropped, so an empty sign_str leaves both lists null.
        var signatures = sign_str.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (signatures.IsEmpty())
          return;
        // Wildcard signatures stay as strings and are matched later against UTF-8 text decoded
        // from the file start.
        if (hasWildCards)
          wildCardSigns = signatures;
        else
        {
          byteSigns = new List<byte[]>();
          foreach (var signature in signatures)
          {
            var charsAsBytes = new byte[signature.Length];
            byteSigns.Add(charsAsBytes);
            for (var i = 0; i < signature.Length; i++)
              charsAsBytes[i] = (byte)signature[i];
          }
        }
      }

      /// <summary>
      /// Initializer of file format info
      /// </summary>
      /// <param name="type">file format type</param>
      /// <param name="ext">file extensions for this type delimited with ';'</param>
      /// <param name="name">I18N name to show</param>
      public FileItemInfo(FileType type, string ext, string name, Func<FileStream, bool> CheckSignature)
      {
        // Formats built this way have no byte or wildcard signatures, so only the stream overload
        // of IsMatch can recognize them.
        this.type = type;
        this.ext = ext;
        this.name = name;
        this.CheckSignature = CheckSignature;
      }
    }

    public class FileFormatDescription
    {
      /// <summary>
      /// Id of the group of the file format
      /// </summary>
      public FileType type;
      /// <summary>
      /// Name shown to user when open/save
      /// </summary>
      public string name;
      /// <summary>
      /// Containers for signatures rather than single byte.
      /// And extension function to get byte[] representations from each string
      /// </summary>
      public List<Byte[]> byteSigns;
      public List<string> wildCardSigns;
      public Func<FileStream, bool> CheckSignature; // For files with several possible signatures

      /// <summary>
      /// Applications that can open/save this file format
      /// </summary>
      public List<AppId> possibleAppsOriginal;
      /// <summary>
      /// Updated list of applications to include new applications for that format files
      /// </summary>
      public List<AppId> possibleApps;

      /// <summary>
      /// File extensions of the file format, without dot as a delimiter
      /// First extension is the typical (most used) file extension
      /// </summary>
      public List<string> exts;
      /// <summary>
      /// File extensions of the file format, added by the end user
      /// </summary>
      public List<string> userAddedExts;

      /// <summary>
      /// Leaves every field null. GetFileType calls exts.Any on each description, so anyone filling
      /// one in by hand must set exts.
      /// </summary>
      public FileFormatDescription()
      {
      }

      /// <summary>
      /// Constructor which converts single record of FileItemInfo containing just one signature
      /// into an instance of FileFormatDescription with all converted containers 
      /// </summary>
      /// <param name="rhs"></param>
      public FileFormatDescription(FileItemInfo rhs)
      {
        type = rhs.type;
        name = rhs.name;
        byteSigns = rhs.byteSigns;
        wildCardSigns = rhs.wildCardSigns;
        CheckSignature = rhs.CheckSignature;

        // Empty entries are kept and order is preserved, so exts[0] stays the primary extension.
        // For example, "tif;tiff;dng" gives ["tif", "tiff", "dng"].
        exts = rhs.ext.Split(';').ToList();
      }

      /// <summary>
      /// Signatures are compared at offset 0 only, and any single one is enough. Wildcard
      /// signatures are consulted only when there are no byte signatures.
      /// </summary>
      internal bool IsMatch(byte[] signature)
      {
        if (!byteSigns.IsNullOrEmpty())
        {
          foreach (byte[] bytes in byteSigns)
          {
            if (signature.ByteArrayEquals(0, bytes, 0, bytes.Length))
              return true;
          }
        }
        else if (!wildCardSigns.IsNullOrEmpty())
        {
          foreach (string sign in wildCardSigns)
          {
            // The slice is sign.Length bytes long, so chars line up with bytes only when the
            // pattern is single-byte UTF-8 text. A buffer shorter than the pattern skips it.
            if (signature.Length >= sign.Length)
            {
              try
              {
                var textSlice = Encoding.UTF8.GetString(signature, 0, sign.Length);
                if (FSExtensions.IsMatchTextWithWildCards(textSlice, sign))
                  return true;
              }
              catch { }
            }
          }
        }
        return false;
      }

      internal bool IsMatch(FileStream fs)
      {
        // A format without a checker never matches through the stream.
        return CheckSignature?.Invoke(fs) ?? false;
      }
    }

    /// <summary>
    /// List of known file formats with their extensions and signatures
    /// </summary>
    static FileItemInfo[] fileInfoList = new FileItemInfo[]
    {
      new FileItemInfo(FileType.Doc, "doc;dot", "Microsoft Office Word DOC"),
      new FileItemInfo(FileType.DocX, "docx;dotx;docm", "Microsoft Office Word DOCX"),
      new FileItemInfo(FileType.Xls, "xls;xlt", "Microsoft Office Excel XLS"),
      new FileItemInfo(FileType.XlsX, "xlsx;xlsb;xlsm;xltx;xltm", "Microsoft Office Excel XLSX"),
      new FileItemInfo(FileType.Ppt, "ppt;pps", "Microsoft Office Power Point PPT"),
      new FileItemInfo(FileType.PptX, "pptx;ppsx;pptm", "Microsoft Office Power Point PPTX"),
      new FileItemInfo(FileType.Vsd, "vsd", "Microsoft Office Visio VSD"),
      new FileItemInfo(FileType.VsdX, "vsdx;vsdm", "Microsoft Office Visio VSDX"),
      new FileItemInfo(FileType.Pub, "pub", "Microsoft Office Publisher PUB"),
      new FileItemInfo(FileType.Msg, "msg", "Microsoft Office Outlook MSG"),
      new FileItemInfo(FileType.Eml, "eml", "Microsoft Office Outlook Express EML"),
      new FileItemInfo(FileType.EmlX, "emlx", "Apple Email macOS format"),
      new FileItemInfo(FileType.Ics, "ics", "Microsoft Outlook iCalendar"),
      new FileItemInfo(FileType.One, "one", "Microsoft OneNote Document"),
      new FileItemInfo(FileType.Mpp, "mpp", "Microsoft Project Document"),
      new FileItemInfo(FileType.Odt, "odt", "Open Office ODT"),
      new FileItemInfo(FileType.Ods, "ods", "Open Office ODS"),
      new FileItemInfo(FileType.Odp, "odp", "Open Office ODP"),
      new FileItemInfo(FileType.Odg, "odg", "Open Office ODG"),
      new FileItemInfo(FileType.Odf, "odf", "Open Office ODF"),
      new FileItemInfo(FileType.Pages, "pages", "Apple pages file"),
      new FileItemInfo(FileType.Ofd, "ofd", "Open Fixed-layout Document"),
      new FileItemInfo(FileType.Xps, "xps", "Xps"),
      new FileItemInfo(FileType.OXps, "oxps", "OXps"),
      new FileItemInfo(FileType.Pdf, "pdf", "Portable Document Format", "%PDF-"),
      new FileItemInfo(FileType.Html, "htm;html", "Html Document"),
      new FileItemInfo(FileType.Mht, "mht;mhtml", "Mhtml Document"),
      new FileItemInfo(FileType.Rtf, "rtf", "Rich Text Format", "{\\rtf"),
      new FileItemInfo(FileType.Wpd, "wpd", "Word Perfect Document", "\u00FFWPC"),
      new FileItemInfo(FileType.Lwp, "lwp", "Lotus Word Pro Document", "WordPro"),
      new FileItemInfo(FileType.Text, "txt;text", "Text file"),
      new FileItemInfo(FileType.Csv, "csv", "Comma-Separated Values"),
      new FileItemInfo(FileType.Numbers, "numbers", "Apple iWork Numbers spreadsheet file"),
      new FileItemInfo(FileType.Md, "md", "Markdown file"),
      new FileItemInfo(FileType.Epub, "epub", "E-book file format"),
      new FileItemInfo(FileType.DjVu, "djvu;djv", "DjVu file"),
      new FileItemInfo(FileType.Dwg, "dwg", "Autodesk AutoCAD DWG"),
      new FileItemInfo(FileType.Dxf, "dxf", "Autodesk AutoCAD DXF"),
      new FileItemInfo(FileType.Eprt, "eprt", "Solid Works EPRT"),
      new FileItemInfo(FileType.Eprtx, "eprtx", "Solid Works EPRTX"),
      new FileItemInfo(FileType.Easm, "easm", "Solid Works EASM"),
      new FileItemInfo(FileType.Easmx, "easmx", "Solid Works EASMX"),
      new FileItemInfo(FileType.Edrw, "edrw", "Solid Works EDRW"),
      new FileItemInfo(FileType.Edrwx, "edrwx", "Solid Works EDRWX"),
      new FileItemInfo(FileType.Sldprt, "sldprt", "Solid Works SLDPRT"),
      new FileItemInfo(FileType.Sldasm, "sldasm", "Solid Works SLDASM"),
      new FileItemInfo(FileType.Slddrw, "slddrw", "Solid Works SLDDRW"),
      new FileItemInfo(FileType.Prtdot, "prtdot", "Solid Works PRTDOT"),
      new FileItemInfo(FileType.Asmdot, "asmdot", "Solid Works ASMDOT"),
      new FileItemInfo(FileType.Drwdot, "drwdot", "Solid Works DRWDOT"),
      new FileItemInfo(FileType.ThreeDxml, "3dxml", "Solid Works 3DXML"),
      new FileItemInfo(FileType.Stl, "stl", "Solid Works STL"),
      new FileItemInfo(FileType.Cals, "cals", "Solid Works CALS"),
      new FileItemInfo(FileType.Prt, "prt", "Solid Works PRT"),
      new FileItemInfo(FileType.Xpr, "xpr", "Solid Works XPR"),
      new FileItemInfo(FileType.Asm, "asm", "Solid Works ASM"),
      new FileItemInfo(FileType.Xas, "xas", "Solid Works XAS"),
      new FileItemInfo(FileType.Stp, "stp;step", "Solid Works STEP"),
      new FileItemInfo(FileType.Idw, "idw", "Autodesk Inventor IDW"),
      new FileItemInfo(FileType.Ipt, "ipt", "Autodesk Inventor IPT"),
      new FileItemInfo(FileType.Iam, "iam", "Autodesk Inventor IAM"),
      new FileItemInfo(FileType.Ipn, "ipn", "Autodesk Inventor IPN"),
      new FileItemInfo(FileType.Svg, "svg", "Scalable Vector Graphic"),
      new FileItemInfo(FileType.Svgz, "svgz", "Scalable Vector Graphic zipped"),
      new FileItemInfo(FileType.Jpeg, "jpg;jpeg;jls", "Jpeg Image", "\u00FF\u00D8"),
      new FileItemInfo(FileType.Tiff, "tif;tiff;dng", "Tiff Image", "II*\0;MM\0*;MM\0+;II+\0"),
      new FileItemInfo(FileType.Png, "png", "Png Image", "\u0089PNG\r\n\u001A\n"),
      new FileItemInfo(FileType.Gif, "gif", "Gif Image", "GIF8"),
      new FileItemInfo(FileType.Bmp, "bmp", "Bmp Image", "BM"),
      new FileItemInfo(FileType.Fpx, "fpx", "FlashPix"),
      new FileItemInfo(FileType.WebP, "webp", "Google WebP", fs =>
      {
        try
        {
          // The check needs 12 bytes from the current position: "RIFF", a four-byte size and
          // "WEBP".
          if (fs.Length - fs.Position < 12)
            return false;

          uint tag = 0;
          StreamExtensions.ReadUInt32(fs, ref tag);
          // This matches only if ReadUInt32 yields the first stream byte as the low byte, which is
          // the packing MakeRiffTag produces.
          if (tag != MakeRiffTag('R', 'I', 'F', 'F'))
            return false;

          // The chunk size is read only to step over it; its value is not checked.
          StreamExtensions.ReadUInt32(fs, ref tag); // Chunk size
          StreamExtensions.ReadUInt32(fs, ref tag);
          if (tag == MakeRiffTag('W', 'E', 'B', 'P'))
            return true;
        }
        catch { }
        return false;
      }),
      new FileItemInfo(FileType.Xcf, "xcf", "Gimp Image", "gimp xcf "),
      new FileItemInfo(FileType.Heif, "heif;heic", "High Efficiency Image File", fs =>
      {
        try
        {
          // The check needs 12 bytes: the box size, the "ftyp" type and the major brand.
          if (fs.Length - fs.Position < 12)
            return false;

          uint boxSize = 0;
          StreamExtensions.ReadUInt32(fs, ref boxSize);
          // ISO base media box sizes are big-endian, so the value read is byte-swapped before use.
          boxSize = NumericExtensions.Swab(boxSize);
          // A box smaller than 12 bytes cannot hold a size, a type and a major brand.
          if (boxSize < 12)
            return false;

          uint tag = 0;
          StreamExtensions.ReadUInt32(fs, ref tag);
          if (tag != MakeBoxType('f', 't', 'y', 'p'))
            return false;

          // Counts every four-byte word after the size and type. For example, boxSize 24 gives 4
          // words: the major brand, the minor version and two compatible brands. boxSize is at
          // least 12 here, so the subtraction cannot wrap.
          var brandCount = (int)(boxSize - 8) / 4;
          for (var i = 0; i < brandCount; i++)
          {
            StreamExtensions.ReadUInt32(fs, ref tag);
            // Any one listed brand is enough, and the major brand is checked first.
            if (tag == MakeBoxType('m', 'i', 'f', '1') || tag == MakeBoxType('m', 's', 'f', '1') ||
                tag == MakeBoxType('h', 'e', 'i', 'c') || tag == MakeBoxType('h', 'e', 'i', 'x') ||
                tag == MakeBoxType('h', 'e', 'v', 'c') || tag == MakeBoxType('h', 'e', 'v', 'x'))
              return true;
          }
        }
        catch { }
        return false;
      }),
      new FileItemInfo(FileType.Dcx, "dcx", "Dcx Image", "\u00B1h\u00DE:"),
      new FileItemInfo(FileType.Pcx, "pcx", "Pcx Image"),
      new FileItemInfo(FileType.Tga, "tga", "Tga Image"),
      new FileItemInfo(FileType.Psd, "psd", "Psd Image", "8BPS"),
      new FileItemInfo(FileType.Jbig, "jbg;jbig", "Jbig Image"),
      new FileItemInfo(FileType.Dicom, "dcm;dic;dicom", "Dicom Image"),
      new FileItemInfo(FileType.CalsRaster, "cal", "Cals raster"),
      new FileItemInfo(FileType.Wmf, "wmf;emf", "Wmf/Emf Image"),
      new FileItemInfo(FileType.Snp, "snp", "Ms Access SNAP Image"),
      new FileItemInfo(FileType.Pcl, "pcl;plt", "Printer Command Language"),
      new FileItemInfo(FileType.Prn, "prn", "Raw print file"),
      new FileItemInfo(FileType.Xml, "xml", "Xml"),
      new FileItemInfo(FileType.Ps, "ps;eps", "Post Script"),
      new FileItemInfo(FileType.Cgm, "cgm", "Computer Graphics Metafile"),
      new FileItemInfo(FileType.Dwf, "dwf", "DesignReview"),
      new FileItemInfo(FileType.Dwfx, "dwfx", "DesignReview"),
      new FileItemInfo(FileType.Cdr, "cdr", "CorelDRAW"),
      new FileItemInfo(FileType.Swf, "swf", "Small Web Format"),
      new FileItemInfo(FileType.Hpgl, "hpgl", "Hewlett-Packard Graphics Language"),
      new FileItemInfo(FileType.Zpl, "zpl", "Zebra Print file"),
      new FileItemInfo(FileType.Epl, "epl", "Eltron Print Language"),
      new FileItemInfo(FileType.Mcdx, "mcdx", "MathCAD Prime"),
      new FileItemInfo(FileType.Mctx, "mctx", "MathCAD Prime"),
      new FileItemInfo(FileType.Xmcd, "xmcd;xmcdz", "MathCAD"),
      new FileItemInfo(FileType.Dft, "dft", "Solid Edge"),
      new FileItemInfo(FileType.Pst, "pst", "Microsoft Outlook"),
      new FileItemInfo(FileType.Ost, "ost", "Microsoft Outlook"),
      new FileItemInfo(FileType.iNdd, "indd;indp;idap;indt;indl;inx;idml;qxd;qxt;indb;joboptions", "Adobe InDesign"),
      new FileItemInfo(FileType.Cdw, "cdw", "KOMPAS-3D"),
      new FileItemInfo(FileType.Spw, "spw", "KOMPAS-3D"),
      new FileItemInfo(FileType.Kdw, "kdw", "KOMPAS-3D"),
      new FileItemInfo(FileType.Vcf, "vcf", "Virtual Card Format"),
      new FileItemInfo(FileType.Zip, "zip", "Zip"),
      new FileItemInfo(FileType.Rar, "rar", "Rar", "Rar!"),
      new FileItemInfo(FileType.SevenZip, "7z", "7zip", "7z\u00BC\u00AF'\u001C"),
      new FileItemInfo(FileType.Tar, "tar", "Tar"),
      new FileItemInfo(FileType.GZip, "gz", "GZip"),
      new FileItemInfo(FileType.P7m, "p7m", "P7m Encrypted Message"),
      new FileItemInfo(FileType.Cbr, "cbr", "Comic book CBR"),
      new FileItemInfo(FileType.Cbz, "cbz", "Comic book CBZ"),
    };

    /// <summary>
    /// Packs four characters into a little-endian RIFF chunk tag
    /// </summary>
    internal static uint MakeRiffTag(char c0, char c1, char c2, char c3)
    {
      // 'R' lands in the low byte, so "RIFF" gives 0x46464952. Chars above U+00FF would spill into
      // the neighbouring byte.
      return (uint)c0 | (uint)c1 << 8 | (uint)c2 << 16 | (uint)c3 << 24;
    }

    /// <summary>
    /// Packs four characters into a box type as it is read from the stream
    /// </summary>
    internal static uint MakeBoxType(char c0, char c1, char c2, char c3)
    {
      // Same packing as MakeRiffTag, so "ftyp" gives 0x70797466.
      return (uint)c0 | (uint)c1 << 8 | (uint)c2 << 16 | (uint)c3 << 24;
    }
  } // class FilesInfo
} // namespace Utils
