/*
 * Lists files whose pages are inserted into a document, each with a page range and a path, plus
 * whether insertion goes after the target. Get reads Items and then that many P_n entries, each
 * holding the range at index 0 and the path at index 1. Set writes the same layout, so both must
 * keep that index order. Assign and Equals copy or compare the list in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utils;

namespace TaskProcessor.Communicator
{
  public class Tp_InsertPageFromFile : Tp_Base
  {
    public class FileToInsert
    {
      public string pageRange;
      public string filepath;
    }

    public List<FileToInsert> pagesToInsert = new List<FileToInsert>();
    public bool insertAfter = true;

    public static Tp_InsertPageFromFile FromIni(IniFile ini, string section)
    {
      var pp = new Tp_InsertPageFromFile();
      pp.Get(ini, section);
      return pp;
    }

    public override void Get(IniFile ini, string section, string name0 = "")
    {
      base.Get(ini, section, name0);

      pagesToInsert.Clear();      
      int imax = ini.GetInt(section, "Items", 0);
      insertAfter = ini.GetBool(section, "insertAfter", true);
      int entryIndex = 0;
      // Every index below Items adds an item even if its entry is missing; its fields then come
      // from the null defaults passed here.
      for (int i = 0; i < imax; i++)
      {
        var entryName = string.Format("P_{0}", entryIndex++);
        var m = new FileToInsert()
        { 
          pageRange = ini.GetString(section, entryName, null, 0),
          filepath = ini.GetString(section, entryName, null, 1)
        };
        pagesToInsert.Add(m);        
      }
    }

    public override void Set(IniFile ini, string section, string name0 = "")
    {
      base.Set(ini, section, name0);

      ini.SetInt(section, "Items", pagesToInsert.Count);
      ini.SetBool(section, "insertAfter", insertAfter);
      int mapIndex = 0;
      foreach (var m in pagesToInsert)
      {
        var entryName = string.Format("P_{0}", mapIndex++);
        ini.SetString(section, entryName, m.pageRange, 0);
        ini.SetString(section, entryName, m.filepath, 1);
      }
    }

    public void Assign(in Tp_InsertPageFromFile rhs)
    {
      if (rhs == null)
        return;
      TpBaseAssign(rhs);
      // A new list is made, but it holds the same FileToInsert objects as rhs.
      pagesToInsert = new List<FileToInsert>(rhs.pagesToInsert);
      insertAfter = rhs.insertAfter;
    }

    public bool Equals(in Tp_InsertPageFromFile rhs)
    {
      if (rhs == null)
        return false;

      // Counts are checked first because Zip stops at the shorter list.
      return pagesToInsert.Count == rhs.pagesToInsert.Count
        && pagesToInsert.Zip(rhs.pagesToInsert, (a, b) => a.pageRange == b.pageRange && a.filepath == b.filepath).All(x => x)
        && insertAfter == rhs.insertAfter;
    }
  }
}
