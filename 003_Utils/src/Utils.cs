/*
 * Shared constants and two small helpers: a builder that writes a minimal one-page PDF byte by
 * byte, which is cached for the default page size, and a holder that describes an input file and
 * the archive it may belong to. The blank PDF is created on its first read and then reused.
 */
using SharpCompress.Readers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Runtime;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Xml.XPath;

#pragma warning disable 219

namespace Utils
{
  public static class Const
  {
    // limits
    public const int DefaultLeaksLimitMb = 512;
    public const int DefaultRestartAfterJobs = 4096;
    public const int MaxWidthHeight = -3;

    // usefull constants
    public const string AllPages = "all";
    public const string DefaultWorksheet = "*default*";
    public const string AllWorksheets = "*all*";
    public const int InsertTo_Begin = 0;
    public const int InsertTo_End = -1;

    private static byte[] _blankA4_PDF;
    /// <summary>
    /// Built on first read using the default size, then cached, so every caller gets the same array
    /// instance and changing its bytes changes what later reads return.
    /// </summary>
    public static byte[] BlankA4_PDF
    {
      get
      {
        return _blankA4_PDF ?? (_blankA4_PDF = GetBlankPDF());
      }
    }

    /// <summary>
    /// Each side goes through Measurement.Convert with 72 and is rounded half up by adding 0.5
    /// before the int cast, which truncates.
    /// </summary>
    public static byte[] GetBlankPDF(decimal inchX = 8.27m, decimal inchY = 11.69m)
    {
      var W = (int)(Measurement.Convert(72m, Measurement.Unit.Inch, inchX, Measurement.Unit.Pixel) + 0.5m);
      var H = (int)(Measurement.Convert(72m, Measurement.Unit.Inch, inchY, Measurement.Unit.Pixel) + 0.5m);
      var hw = string.Format("{0} {1}", W, H).Replace(',', '.');

      // generate blank source PDF file
      var pdf = new List<byte>();
      // Each char is cast straight to one byte, so pdf.Count is always the byte offset. The xref
      // table and startxref depend on this.
      Action<string> AddBytes = (str) =>
      {
        foreach (var ch in str)
          pdf.Add((byte)ch);
      };

      // Header
      AddBytes("%PDF-1.1\n");

      // Catalog
      var catalog_pos = pdf.Count; // remember position
      // The offset recorded just before this object header is the value its xref entry points to.
      AddBytes("1 0 obj\n");
      AddBytes("<</Pages 2 0 R/Type/Catalog>>\n");
      AddBytes("endobj\n");

      // Pages
      var pages_pos = pdf.Count; // remember position
      AddBytes("2 0 obj\n");
      AddBytes("<</Kids [3 0 R]/Count 1/Type/Pages>>\n");
      AddBytes("endobj\n");

      var page1_pos = pdf.Count; // remember position
      AddBytes("3 0 obj\n");
      AddBytes("<</Parent 2 0 R/MediaBox [0 0 "+hw+"]/Type/Page>>\n");
      AddBytes("endobj\n");

      // XRef
      var xref_pos = pdf.Count; // remember position
      AddBytes("xref\n");
      // The subsection starts at object 0 and has 4 entries: the free entry plus objects 1 to 3.
      // The count must match /Size 4 in the trailer.
      AddBytes("0 4\n");
      AddBytes("0000000000 65535 f \n");
      // Each entry has a 10-digit offset, generation 00000 and type n, and ends with a space and a
      // newline, giving the fixed 20-byte entry length.
      AddBytes(string.Format("{0:D10} 00000 n \n", catalog_pos));
      AddBytes(string.Format("{0:D10} 00000 n \n", pages_pos));
      AddBytes(string.Format("{0:D10} 00000 n \n", page1_pos));

      // Trailer
      AddBytes("trailer\n");
      AddBytes("<</Root 1 0 R/Size 4>>\n");
      AddBytes("startxref\n");
      // startxref holds the byte offset of the xref keyword.
      AddBytes(string.Format("{0}\n", xref_pos));
      AddBytes("%%EOF");
      return pdf.ToArray();
    }

    public const string TargetFramework = ".NET 4.5";

    public const string Macro_SrcPwdSign = "{*SrcPwd}";
    public const string Macro_SrcFileNameTemplate = "{*SrcFileName}.{*SrcFileExt}";
    public const string Macro_OutFileNameTemplate = "{*SrcFilename}{*WorksheetName}{*SrcFileMPageNo}.{*DstFileExt}";
    public const string Macro_AttachedFilenameTemplate = "{*SrcFilename}.{*DstFileExt}";
  }

  public class FileSource
  {
    public string filepath;
    public string archive;
    public long fileSize;
    public int archiveDuplicateIndex = -1;

    /// <summary>
    /// fileSize is not set here and stays 0 until something assigns it.
    /// </summary>
    public FileSource(string filepath, string archive = null, int archiveDuplicateIndex = -1)
    {
      this.filepath = filepath;
      this.archive = archive;
      this.archiveDuplicateIndex = archiveDuplicateIndex;
    }
  }

}
