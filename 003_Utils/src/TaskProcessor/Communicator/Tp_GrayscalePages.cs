/*
 * Holds grayscale conversion settings: page range, target pixel type and a dithering flag. Get
 * reads them from an IniFile section after the base fields, and Set writes the same three keys.
 * FromIni builds an instance from a section, while Clone, Assign and Equals copy or compare the
 * three values.
 */
using System.Text;
using Utils;
using Gfx = Utils.Gfx;

namespace TaskProcessor.Communicator
{
  public class Tp_GrayscalePages : Tp_Base
  {
    public static Tp_GrayscalePages FromIni(IniFile ini, string section)
    {
      var pp = new Tp_GrayscalePages();
      pp.Get(ini, section);
      return pp;
    }

    public Tp_GrayscalePages Clone()
    {
      return new Tp_GrayscalePages()
      { 
        pageRange = pageRange,
        pixelType = pixelType,
        dithering = dithering,
      };
    }

    public string pageRange = "all";
    /// <summary>
    /// Defaults to 8-bit gray; Get uses the same default when PixelType is missing.
    /// </summary>
    public Gfx.PixelType pixelType = Gfx.PixelType.GRAY_8;
    public bool dithering = true;

    public override void Get(IniFile ini, string section, string name = null)
    {
      base.Get(ini, section, name);
      pageRange = ini.GetString(section, "PageRange", "all");
      // The pixel type is persisted as its integer enum value and cast back without range checks.
      pixelType = (Gfx.PixelType)ini.GetInt(section, "PixelType", (int)Gfx.PixelType.GRAY_8);
      dithering = ini.GetBool(section, "Dithering", true);
    }

    public override void Set(IniFile ini, string section, string name = null)
    {
      base.Set(ini, section, name);
      ini.SetString(section, "PageRange", pageRange);
      ini.SetInt(section, "PixelType", (int)pixelType);
      ini.SetBool(section, "Dithering", dithering);
    }

    public void Assign(in Tp_GrayscalePages rhs)
    {
      if (rhs == null)
        return;

      pageRange = rhs.pageRange;
      pixelType = rhs.pixelType;
      dithering = rhs.dithering;
    }

    public bool Equals(in Tp_GrayscalePages rhs)
    {
      if (rhs == null)
        return false;

      return PageRangeWrapper.ArePageRangesEqual(pageRange, rhs.pageRange)
        && pixelType == rhs.pixelType
        && dithering == rhs.dithering;
    }
  }
}
