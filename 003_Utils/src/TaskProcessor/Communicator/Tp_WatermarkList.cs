/*
 * Holds an ordered list of text, image and barcode watermarks and moves it to and from an INI
 * file. Get rebuilds the list from the sub-sections found under the given section's "EditOper_"
 * prefix and picks each watermark's type from the sub-section name. Set writes each entry back
 * under a name built from its index and its kind. Clone and Assign make deep copies, and Equals
 * compares two lists entry by entry in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace TaskProcessor.Communicator
{
  public class Tp_WatermarkList : Tp_Base
  {
    public List<Tp_WatermarkBase> list = new List<Tp_WatermarkBase>();

    public bool IsEmpty()
    {
      return list.IsEmpty();
    }

    public static Tp_WatermarkList FromIni(IniFile ini, string section)
    {
      var pp = new Tp_WatermarkList();
      pp.Get(ini, section, "");
      return pp;
    }

    public Tp_WatermarkList Clone()
    {
      var r = new Tp_WatermarkList();
      r.Assign(this);
      return r;
    }

    public virtual void Assign(Tp_WatermarkList rhs)
    {
      list.Clear();
      foreach (var w in rhs.list)   // copies: a watermark edited in one list stays as it is in the other
      {
        // The exact runtime type is recreated, so each watermark type needs a public parameterless
        // constructor.
        var copy = (Tp_WatermarkBase)Activator.CreateInstance(w.GetType());
        copy.Assign(w);
        list.Add(copy);
      }
    }

    public override void Get(IniFile ini, string section, string name = null)
    {
      list.Clear();

      // With section "Job" the prefix is "Job.EditOper_"; with a null or empty section it is just
      // "EditOper_".
      var sub_sections = ini.EnumSections(SectionPart(section) + @"EditOper_");
      if (sub_sections != null)
      {
        foreach (var subSection in sub_sections)
        {
          // The names are checked in this order, so a name containing both "TextWatermark" and
          // "Barcode" yields a text watermark, and names matching none are skipped.
          if (subSection.Contains("TextWatermark"))
          {
            var mark = Tp_TextWatermark.FromIni(ini, subSection);
            list.Add(mark);
          }
          else if (subSection.Contains("ImageWatermark"))
          {
            var mark = Tp_ImageWatermark.FromIni(ini, subSection);
            list.Add(mark);
          }
          else if (subSection.Contains("Barcode"))
          {
            var mark = Tp_BarcodeWatermark.FromIni(ini, subSection);
            list.Add(mark);
          }
        }
      }
    }

    public override void Set(IniFile ini, string section, string name = null)
    {
      for (int i = 0; i < list.Count; i++)
      {
        // These are exact type matches, so an entry whose type is a subclass of one of these three
        // is not written.
        if (list[i].GetType() == typeof(Tp_TextWatermark))
          list[i].Set(ini, SectionPart(section) + EditOperationsHelper.MakeSectionName(i, ProcId.AddTextWatermark), name);
        else if (list[i].GetType() == typeof(Tp_ImageWatermark))
          list[i].Set(ini, SectionPart(section) + EditOperationsHelper.MakeSectionName(i, ProcId.AddImageWatermark), name);
        else if (list[i].GetType() == typeof(Tp_BarcodeWatermark))
          list[i].Set(ini, SectionPart(section) + EditOperationsHelper.MakeSectionName(i, ProcId.AddBarcode), name);
      }
    }

    private string SectionPart(string section)
    {
      return section.IsNullOrEmpty() ? "" : section + ".";
    }

    public virtual bool Equals(in Tp_WatermarkList rhs)
    {
      if (rhs == null)
        return false;

      if (!base.Equals(rhs))
        return false;

      if (list.Count != rhs.list.Count)
        return false;

      // Order matters: the same watermarks in a different order compare unequal.
      for (int i = 0; i < list.Count; i++)
      {
        var a = list[i];
        var b = rhs.list[i];
        if (!a.Equals(b))
          return false;
      }

      return true;
    }
  }
}
