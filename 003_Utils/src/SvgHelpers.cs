/*
 * Determines an SVG file's size in inches from its root element. TryGetDimension reads the width
 * and height attributes or, failing those, the size numbers of viewBox, and converts each length
 * to inches. TryGetDimensionDefaulted falls back to a default paper size and scales oversize
 * results down to fit within maxWidth by maxHeight.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Utils.Gfx;

namespace Utils
{
  public class SvgHelpers
  {
    #region fields

    /// <summary>
    /// Upper bounds in inches used by TryGetDimensionDefaulted; larger sizes are scaled down.
    /// </summary>
    public decimal maxWidth = new decimal(200);
    public decimal maxHeight = new decimal(200);
    public Paper.PD @default = Paper.GetPaperByFormat(Paper.Format.A4);

    #endregion // fields

    public bool TryGetDimensionDefaulted(string filepath, out decimal widthInches, out decimal heightInches)
    {
      // An unreadable size is not a failure here: the default paper's inch size is used and true
      // is returned.
      if (!TryGetDimension(filepath, out widthInches, out heightInches))
      {
        widthInches = @default.inchX;
        heightInches = @default.inchY;
        return true;
      }
      if (widthInches > maxWidth || heightInches > maxHeight)
      {
        var w = maxWidth;
        var h = maxHeight;
        // The scaled size comes back from GfxExtensions.MakeProportionalSize in w and h, and its
        // failure is the only case that returns false.
        if (!GfxExtensions.MakeProportionalSize(ref w, ref h, widthInches, heightInches)) return false;
        widthInches = w;
        heightInches = h;
      }
      return true;
    }

    public bool TryGetDimension(string filepath, out decimal widthInches, out decimal heightInches)
    {
      // Converts one SVG length to inches, or returns -1 for text it cannot read.
      decimal GetInch(string size)
      {
        size = size.Trim();
        var result = decimal.MinusOne;
        var unit = Utils.Measurement.Unit.Pixel;
        // A bare number is taken as pixels at 96 per inch.
        if (decimal.TryParse(size, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
        {
          result = Utils.Measurement.Convert(96, unit, result, Utils.Measurement.Unit.Inch);
        }
        else if (size.Length >= 3)
        {
          // Otherwise the last two characters must be a unit and the rest a number. For example,
          // 100% reads 10 as the number and 0% as an unknown unit, giving -1.
          if (!decimal.TryParse(size.Substring(0, size.Length - 2), NumberStyles.Any, CultureInfo.InvariantCulture, out result)) return decimal.MinusOne;
          switch (size.Substring(size.Length - 2, 2))
          {
            case "px": unit = Utils.Measurement.Unit.Pixel; break;
            // em and ex are approximated as 16 and 8 pixels, so 1.5em becomes 24 pixels.
            case "em": result = result * 16;
              unit = Utils.Measurement.Unit.Pixel; break;
            case "ex": result = result * 8;
              unit = Utils.Measurement.Unit.Pixel; break;
            case "pt": unit = Utils.Measurement.Unit.Point_72i; break;
            case "pc": unit = Utils.Measurement.Unit.Pica; break;
            case "in": unit = Utils.Measurement.Unit.Inch; break;
            case "cm": unit = Utils.Measurement.Unit.Centimeter; break;
            case "mm": unit = Utils.Measurement.Unit.Millimeter; break;
            default: return decimal.MinusOne;
          }
          result = Utils.Measurement.Convert(96, unit, result, Utils.Measurement.Unit.Inch);
        }
        return result;
      }

      widthInches = heightInches = decimal.Zero;
      try
      {
        // DTDs are parsed instead of rejected, and with no resolver no external resource is
        // loaded.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null };
        XDocument xDoc;
        using (var stream = File.OpenRead(filepath))
        using (var reader = XmlReader.Create(stream, settings))
        {
          xDoc = XDocument.Load(reader);
        }
        var xRoot = xDoc.Root;
        if (xRoot == null) return false;

        var xWidth = xRoot.Attribute("width");
        // Both attributes are needed; a width without a height falls through to viewBox.
        if (xWidth != null)
        {
          var xHeight = xRoot.Attribute("height");
          if (xHeight != null)
          {
            widthInches = GetInch(xWidth.Value);
            heightInches = GetInch(xHeight.Value);
            if (widthInches < decimal.Zero || heightInches < decimal.Zero) return false;
            return true;
          }
        }

        var xViewBox = xRoot.Attribute("viewBox");
        if (xViewBox != null && !xViewBox.Value.IsNullOrEmpty())
        {
          // viewBox holds min-x, min-y, width and height separated by spaces or commas, so items 2
          // and 3 give the size. Its numbers are unitless and are therefore read as pixels.
          var items = xViewBox.Value.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
          if (items.Length == 4)
          {
            widthInches = GetInch(items[2]);
            heightInches = GetInch(items[3]);
            if (widthInches < decimal.Zero || heightInches < decimal.Zero) return false;
            return true;
          }
        }
      }
      catch { }
      // Any exception, such as a missing file or malformed XML, also ends here with false.
      return false;
    }
  }
}
