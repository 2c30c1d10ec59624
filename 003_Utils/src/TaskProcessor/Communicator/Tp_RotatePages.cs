/*
 * Holds settings for rotating pages by an angle: page range, angle, direction, background color
 * and an interpolation flag. Get reads them from an IniFile section after the base fields, and Set
 * writes the same keys back. FromIni builds an instance from a section, Clone and Assign copy the
 * five values, and Equals compares them, using PageRangeWrapper for the range.
 */
using System.Text;
using Utils;

namespace TaskProcessor.Communicator
{
  public class Tp_RotatePages : Tp_Base
  {
    public static Tp_RotatePages FromIni(IniFile ini, string section)
    {
      var pp = new Tp_RotatePages();
      pp.Get(ini, section);
      return pp;
    }

    public Tp_RotatePages Clone()
    {
      return new Tp_RotatePages()
      { 
        pageRange = pageRange,
        angle = angle ,
        rotationClockwise = rotationClockwise,
        backgroundColor = backgroundColor,
        interpolate = interpolate,
      };
    }

    public string pageRange = "all";
    /// <summary>
    /// A whole-number angle; the turn direction is kept separately in rotationClockwise.
    /// </summary>
    public int angle = 0;
    public bool rotationClockwise = true;
    /// <summary>
    /// Every bit is set by default, matching the fallback used in Get.
    /// </summary>
    public ulong backgroundColor = 0xffffffffffffffff;
    public bool interpolate = true;

    public override void Get(IniFile ini, string section, string name = "")
    {
      base.Get(ini, section, name);
      pageRange = ini.GetString(section, "PageRange", "all");
      angle = ini.GetInt(section, "Angle", 0);
      rotationClockwise = ini.GetBool(section, "RotationClockwise", true);
      backgroundColor = ini.GetULong(section, "BackgroundColor", 0xffffffffffffffff);
      interpolate = ini.GetBool(section, "Interpolate", true);
    }

    public override void Set(IniFile ini, string section, string name = "")
    {
      base.Set(ini, section, name);
      ini.SetString(section, "PageRange", pageRange);
      ini.SetInt(section, "Angle", angle);
      ini.SetBool(section, "RotationClockwise", rotationClockwise);
      ini.SetULong(section, "BackgroundColor", backgroundColor);
      ini.SetBool(section, "Interpolate", interpolate);
    }

    public void Assign(in Tp_RotatePages rhs)
    {
      // Null leaves the current settings unchanged.
      if (rhs == null)
        return;

      pageRange = rhs.pageRange;
      angle = rhs.angle;      
      rotationClockwise = rhs.rotationClockwise;
      backgroundColor = rhs.backgroundColor;
      interpolate = rhs.interpolate;
    }

    public bool Equals(in Tp_RotatePages rhs)
    {
      // A null argument compares unequal.
      if (rhs == null)
        return false;

      return PageRangeWrapper.ArePageRangesEqual(pageRange, rhs.pageRange)
        && angle == rhs.angle
        && rotationClockwise == rhs.rotationClockwise
        && backgroundColor == rhs.backgroundColor
        && interpolate == rhs.interpolate;
    }

  }
}
