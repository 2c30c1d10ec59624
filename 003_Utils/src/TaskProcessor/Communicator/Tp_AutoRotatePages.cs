/*
 * Holds settings for automatic page rotation: which pages, the target orientation and the turn
 * direction. Get reads them from an IniFile section after the base fields, and Set writes them
 * under the same key names. FromIni, Clone, Assign and Equals build, copy and compare instances.
 * Equals matches page ranges through PageRangeWrapper instead of by string equality.
 */
using System.Text;
using Utils;

namespace TaskProcessor.Communicator
{
  public class Tp_AutoRotatePages : Tp_Base
  {
    public static Tp_AutoRotatePages FromIni(IniFile ini, string section)
    {
      var pp = new Tp_AutoRotatePages();
      pp.Get(ini, section, "");
      return pp;
    }

    public Tp_AutoRotatePages Clone()
    {
      return new Tp_AutoRotatePages()
      { 
        pageRange = pageRange,
        pageOrientation = pageOrientation,
        rotationClockwise = rotationClockwise,
      };
    }

    public string pageRange = "all";
    public PageOrientation pageOrientation = PageOrientation.AsInDocument;
    public bool rotationClockwise = true;

    public override void Get(IniFile ini, string section, string name)
    {
      base.Get(ini, section, name);
      pageRange = ini.GetString(section, "PageRange", "all");
      // The orientation is persisted as its integer enum value, and the cast accepts whatever
      // number is stored.
      pageOrientation = (PageOrientation)ini.GetInt(section, "PageOrientation", (int)PageOrientation.AsInDocument);
      rotationClockwise = ini.GetBool(section, "RotationClockwise", true);
    }

    public override void Set(IniFile ini, string section, string name)
    {
      base.Set(ini, section, name);
      ini.SetString(section, "PageRange", pageRange);
      ini.SetInt(section, "PageOrientation", (int)pageOrientation);
      ini.SetBool(section, "RotationClockwise", rotationClockwise);
    }

    public void Assign(in Tp_AutoRotatePages rhs)
    {
      // Assign with null leaves the current values untouched.
      if (rhs == null)
        return;

      pageRange = rhs.pageRange;
      pageOrientation = rhs.pageOrientation;
      rotationClockwise = rhs.rotationClockwise;
    }

    public bool Equals(in Tp_AutoRotatePages rhs)
    {
      if (rhs == null)
        return false;

      return PageRangeWrapper.ArePageRangesEqual(pageRange, rhs.pageRange)
        && pageOrientation == rhs.pageOrientation
        && rotationClockwise == rhs.rotationClockwise;
    }
  }
}
