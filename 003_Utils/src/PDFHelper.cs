/*
 * Converts between PDF metadata date strings and DateTime, reporting failure through a bool rather
 * than exceptions.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Utils;

namespace Utils
{
  static public class PDFHelper
  {
    /// <summary>
    /// Convert PDF date/time text to System.DateTime. Sample formats:
    /// <para>D:20200413201854+04'00'</para>, <para>20200413201854+04'00'</para>, <para>20200413201854</para>
    /// </summary>
    static public bool TryGetPDFMetadataDateTime(string pdfMetadataDateTime, out DateTime result)
    {
      result = DateTime.MinValue;
      try
      {
        if (pdfMetadataDateTime.StartsWith("D:"))
        {
          pdfMetadataDateTime = pdfMetadataDateTime.Substring(2);
        }
        // The apostrophes around the offset are removed before parsing, e.g. 20200413201854+04'00'
        // becomes 20200413201854+0400. Text without any apostrophe is read as a date with no
        // offset.
        result = pdfMetadataDateTime.Contains('\'') ?
          DateTime.ParseExact(pdfMetadataDateTime.Replace("'", ""), "yyyyMMddHHmmsszzzz", CultureInfo.InvariantCulture, DateTimeStyles.None) :
          DateTime.ParseExact(pdfMetadataDateTime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None);
        return true;
      }
      catch { }
      return false;
    }

    /// <summary>
    /// Convert System.DateTime to PDF date/time text. Sample format:
    /// <para>D:20200413201854+04'00'</para>
    /// </summary>
    static public bool TryConvertDateTime2PdfDateTime(DateTime from, out string? result)
    {
      result = null;
      try
      {
        result = "D:" + from.ToString("yyyyMMddHHmmsszzzz");
        // When the formatted offset ends in hh:mm form, it is rewritten with apostrophes, e.g.
        // +04:00 becomes +04'00'.
        if (result[result.Length - 3] == ':')
          result = result.Substring(0, result.Length - 3) + $"'{result[result.Length - 2]}{result[result.Length - 1]}'";
        return true;
      }
      catch { }
      return false;
    }
  }
}
