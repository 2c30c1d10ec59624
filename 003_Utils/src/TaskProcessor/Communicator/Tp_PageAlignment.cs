/*
 * Holds a list of alignments, one per page range, each with a horizontal and a vertical position.
 * Get and Set map the list to numbered A_n entries in an IniFile section, with Items giving the
 * count, and neither calls the base Get or Set. FromIni reads the PageAlignment section unless
 * told otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Compression;
using Microsoft.Win32;

using Utils;

namespace TaskProcessor.Communicator
{
  public class Tp_PageAlignment : Tp_Base
  {
    public class Alignment
    {
      public string pageRange;
      public Position horPos = Position.super;
      public Position verPos = Position.super;
      public decimal horOffset = 0;
      public decimal verOffset = 0;
    }

    public List<Alignment> alignments = new List<Alignment>();

    public bool IsEmpty()
    {
      return alignments.Count == 0;
    }

    public static Tp_PageAlignment FromIni(IniFile ini, string section = "PageAlignment")
    {
      var pp = new Tp_PageAlignment();
      pp.Get(ini, section);
      return pp;
    }

    public Tp_PageAlignment Clone()
    {
      return new Tp_PageAlignment()
      { 
        alignments = alignments.ToList(),
      };
    }

    public override void Get(IniFile ini, string section, string name = "")
    {
      alignments.Clear();
      int imax = ini.GetInt(section, "Items", 0);
      int entryIndex = 0;
      for (int i = 0; i < imax; i++)
      {
        var entryName = string.Format("A_{0}", entryIndex++);

        // Each entry holds the range at index 0, the horizontal position at 1 and the vertical at
        // 2; a missing position falls back to integer 1 cast to Position.
        var m = new Alignment()
        { 
          pageRange = ini.GetString(section, entryName, null, 0),
          horPos = (Position)ini.GetInt(section, entryName, 1, 1),
          verPos = (Position)ini.GetInt(section, entryName, 1, 2)
        };
        alignments.Add(m);        
      }
    }

    public override void Set(IniFile ini, string section, string name = "")
    {
      ini.SetInt(section, "Items", alignments.Count);
      int mapIndex = 0;
      foreach (var m in alignments)
      {
        var entryName = string.Format("A_{0}", mapIndex++);
        ini.SetString(section, entryName, m.pageRange, 0);
        ini.SetInt(section, entryName, (int)m.horPos, 1);
        ini.SetInt(section, entryName, (int)m.verPos, 2);
      }
    }

    public void Assign(in Tp_PageAlignment rhs)
    {
      if (rhs == null)
        return;
      // Same shallow copy as Clone: a new list holding rhs's Alignment objects.
      alignments = rhs.alignments.ToList();
    }

    public bool Equals(in Tp_PageAlignment rhs)
    {
      if (rhs == null)
        return false;

      // SequenceEqual compares items in order with Alignment's default equality, which compares
      // object references because the class defines no Equals.
      return alignments.SequenceEqual(rhs.alignments);
    }
  }
}
