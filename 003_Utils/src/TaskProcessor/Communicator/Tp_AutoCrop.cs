/*
 * Holds auto-crop settings (page range, background color, tolerance) and moves them between an
 * IniFile section and the object. FromIni builds an instance by calling Get. Set writes the same
 * keys back after the base fields. Clone, Assign and Equals copy or compare the three values, and
 * page ranges are compared through PageRangeWrapper instead of as plain strings.
 */
using System.Text;
using Utils;

namespace TaskProcessor.Communicator
{
  public class Tp_AutoCrop : Tp_Base
  {
    public static Tp_AutoCrop FromIni(IniFile ini, string section)
    {
      var pp = new Tp_AutoCrop();
      pp.Get(ini, section);
      return pp;
    }

    public Tp_AutoCrop Clone()
    {
      return new Tp_AutoCrop()
      { 
        pageRange = pageRange,
        backgroundColor = backgroundColor,
        tolerance = tolerance,
      };
    }

    public string pageRange = "all";
    /// <summary>
    /// Every bit is set by default, and Get uses the same value as its fallback, so a missing key
    /// reproduces the default.
    /// </summary>
    public ulong backgroundColor = 0xffffffffffffffff;
    public decimal tolerance;

    public override void Get(IniFile ini, string section, string name = "")
    {
      base.Get(ini, section, name);
      pageRange = ini.GetString(section, "PageRange", "all");
      backgroundColor = ini.GetULong(section, "BackgroundColor", 0xffffffffffffffff);
      // Tolerance is stored as a float entry but kept as decimal; a missing key yields 0.
      tolerance = ini.GetFloat(section, "Tolerance", 0);
    }

    public override void Set(IniFile ini, string section, string name = "")
    {
      base.Set(ini, section, name);
      ini.SetString(section, "PageRange", pageRange);
      ini.SetULong(section, "BackgroundColor", backgroundColor);
      ini.SetFloat(section, "Tolerance", tolerance);
    }

    public void Assign(in Tp_AutoCrop rhs)
    {
      if (rhs == null)
        return;

      pageRange = rhs.pageRange;
      backgroundColor = rhs.backgroundColor;
      tolerance = rhs.tolerance;
    }

    public bool Equals(in Tp_AutoCrop rhs)
    {
      // A null argument compares unequal instead of throwing.
      if (rhs == null)
        return false;

      return PageRangeWrapper.ArePageRangesEqual(pageRange, rhs.pageRange)
        && backgroundColor == rhs.backgroundColor
        && tolerance == rhs.tolerance;
    }
  }
}
