/*
 * Holds crop-or-resize settings: a page range, a background color, a four-value rectangle, a
 * resolution, a margins flag and the units the rectangle is measured in. Get and Set map these to
 * keys of one IniFile section and store the rectangle as one multi-value Rect entry. FromIni,
 * Clone, Assign and Equals build, copy and compare instances.
 */
using System.Text;
using Utils;

namespace TaskProcessor.Communicator
{
  public class Tp_CropSizeto : Tp_Base
  {
    public static Tp_CropSizeto FromIni(IniFile ini, string section)
    {
      var pp = new Tp_CropSizeto();
      pp.Get(ini, section);
      return pp;
    }

    public Tp_CropSizeto Clone()
    {
      return new Tp_CropSizeto()
      { 
        pageRange = pageRange,
        backgroundColor = backgroundColor,
        left = left,
        top = top,
        right = right,
        bottom = bottom,
        dpi = dpi,
        marginsMode = marginsMode,
        units = units,
      };
    }

    public string pageRange = "all";
    public ulong backgroundColor = 0xffffffffffffffff;
    /// <summary>
    /// width and height below are aliases of right and bottom, so setting width changes right and
    /// the two are stored and compared as one value.
    /// </summary>
    public decimal left, top, right, bottom;
    public decimal width { get { return right; } set { right = value; } }
    public decimal height { get { return bottom; } set { bottom = value; } }
    public decimal dpi = 96;
    public bool marginsMode = true;
    /// <summary>
    /// Only used as the fallback for a missing Units key in Get.
    /// </summary>
    public Measurement.Unit def_units = Measurement.Unit.Percent;
    public Measurement.Unit units = Measurement.Unit.Percent;

    public override void Get(IniFile ini, string section, string name = "")
    {
      base.Get(ini, section, name);
      pageRange = ini.GetString(section, "PageRange", "all");
      backgroundColor = ini.GetULong(section, "BackgroundColor", 0xffffffffffffffff);
      // Rect is one entry with four values at indexes 0 to 3, read in left, top, right, bottom
      // order to match SetFloats in Set.
      left = ini.GetFloat(section, "Rect");
      top = ini.GetFloat(section, "Rect", 0, 1);
      right = ini.GetFloat(section, "Rect", 0, 2);
      bottom = ini.GetFloat(section, "Rect", 0, 3);
      dpi = ini.GetFloat(section, "Dpi", 96);
      // Resolution is kept at no less than 54, so a stored 30 is read as 54; Set applies the same
      // floor when writing.
      if (dpi < 54)
        dpi = 54;
      marginsMode = ini.GetBool(section, "MarginsMode", true);
      // Units falls back to def_units, which starts as Percent.
      units = (Measurement.Unit)ini.GetInt(section, "Units", (int)def_units);
    }

    public override void Set(IniFile ini, string section, string name = "")
    {
      base.Set(ini, section, name);
      ini.SetString(section, "PageRange", pageRange);
      ini.SetULong(section, "BackgroundColor", backgroundColor);
      ini.SetFloats(section, "Rect", left, top, right, bottom);
      ini.SetFloat(section, "Dpi", dpi < 54 ? 54 : dpi);
      ini.SetBool(section, "MarginsMode", marginsMode);
      ini.SetInt(section, "Units", (int)units);
    }

    public void Assign(in Tp_CropSizeto rhs)
    {
      if (rhs == null)
        return;

      pageRange = rhs.pageRange;
      backgroundColor = rhs.backgroundColor;
      left = rhs.left;
      top = rhs.top;
      right = rhs.right;
      bottom = rhs.bottom;
      dpi = rhs.dpi;
      marginsMode = rhs.marginsMode;
      units = rhs.units;
    }

    public bool Equals(in Tp_CropSizeto rhs)
    {
      if (rhs == null)
        return false;

      return PageRangeWrapper.ArePageRangesEqual(pageRange, rhs.pageRange)
        && backgroundColor == rhs.backgroundColor
        && left == rhs.left
        && top == rhs.top
        && right == rhs.right
        && bottom == rhs.bottom
        && dpi == rhs.dpi
        && marginsMode == rhs.marginsMode
        && units == rhs.units;
    }
  }
}
