/*
 * Describes pages to insert into a document. Each position string maps to a list of pages, each
 * either blank or taken from an existing page, with its size in inches. Get rebuilds the
 * dictionary from numbered P_n entries in an IniFile section, and Set writes it back in the same
 * layout, so both must agree on the value order: position first, then four values per page. Equals
 * compares keys, list lengths and page fields in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utils;

namespace TaskProcessor.Communicator
{
  public class Tp_InsertBlankPages : Tp_Base
  {
    public class PageToInsert
    {
      /// <summary>
      /// Null when the entry's insert-existing flag was false; otherwise the page number read next
      /// to it.
      /// </summary>
      public int? existingPageIndex;
      public decimal pageWidthInches;
      public decimal pageHeightInches;
    }

    /// <summary>
    /// Keys hold the position as text; Set writes keys that parse as int as int values and the rest
    /// as strings.
    /// </summary>
    public Dictionary<string, List<PageToInsert>> pagesToInsert = new Dictionary<string, List<PageToInsert>>();
    public bool insertAfter = true;

    public static Tp_InsertBlankPages FromIni(IniFile ini, string section)
    {
      var pp = new Tp_InsertBlankPages();
      pp.Get(ini, section);
      return pp;
    }

    public override void Get(IniFile ini, string section, string name0 = "")
    {
      base.Get(ini, section, name0);

      pagesToInsert.Clear();
      // Items gives how many P_n entries to try; reading stops early at the first missing or
      // unusable entry.
      int imax = ini.GetInt(section, "Items", 0);
      insertAfter = ini.GetBool(section, "insertAfter", true);
      int entryIndex = 0;
      for (int i = 0; i < imax; i++)
      {
        var entryName = string.Format("P_{0}", entryIndex++);
        var values = ini.GetEntry(section, entryName);
        if (values.IsNullOrEmpty())
          break;
        // One value is the position and each page takes four more, so an entry of 9 values gives
        // (9-1)/4 = 2 pages, and leftover values are ignored.
        int valuesPerPage = (values.values.Count - 1) / 4;
        if (valuesPerPage < 1)
          break;
        int ix = 0;
        string pageIndx;
        {
          // The position is tried as an int first and re-read as a string at the same index when
          // that fails; if neither is present the whole method returns, so later entries are not
          // read.
          var opt = ini.GetInt(section, entryName, null, ix++);
          if (!opt.HasValue)
          {
            var placeTo = ini.GetString(section, entryName, null, ix - 1);
            if (placeTo == null)
              return;
            else
              pageIndx = placeTo;
          }
          else
            pageIndx = opt.ToString();
        }
        var pagesList = new List<PageToInsert>();
        for (int ipgOf = 0; ipgOf < valuesPerPage; ipgOf++)
        {
          // Four values per page in order: flag, page number, width, height. A missing one ends
          // this entry's list but keeps the pages already parsed.
          var insertExisting = ini.GetBool(section, entryName, null, ix++);
          var existingPageNo = ini.GetInt(section, entryName, null, ix++);
          var pgWidth = ini.GetFloat(section, entryName, null, ix++);
          var pgHeight = ini.GetFloat(section, entryName, null, ix++);
          if (!insertExisting.HasValue
            || !existingPageNo.HasValue
            || !pgWidth.HasValue
            || !pgHeight.HasValue)
            break;

          pagesList.Add(new PageToInsert()
          {
            existingPageIndex = insertExisting.Value ? existingPageNo : null,
            pageWidthInches = pgWidth.Value,
            pageHeightInches = pgHeight.Value
          }
          );
        }        
        
        // Entries with no complete page are dropped; a repeated key overwrites the earlier list.
        if(!pagesList.IsEmpty())
          pagesToInsert[pageIndx] = pagesList;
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
        int ii = 0;
        var entryName = string.Format("P_{0}", mapIndex++);
        // The entry is removed first so values from a longer earlier list do not remain after the
        // new ones.
        ini.RemoveEntry(section, entryName);       
        int ds;
        if (int.TryParse(m.Key, out ds))
          ini.SetInt(section, entryName, ds, ii++);
        else
          ini.SetString(section, entryName, m.Key, ii++);
        foreach (var p in m.Value)
        {
          ini.SetBool(section, entryName, p.existingPageIndex.HasValue, ii++);
          // For pages with no existing index, -1 is written to keep four values per page; Get
          // ignores it because the flag before it is false.
          ini.SetInt(section, entryName, p.existingPageIndex.GetValueOrDefault(-1), ii++);
          ini.SetFloat(section, entryName, p.pageWidthInches, ii++);
          ini.SetFloat(section, entryName, p.pageHeightInches, ii++);
        }
        
      }
    }

    public void Assign(in Tp_InsertBlankPages rhs)
    {
      if (rhs == null)
        return;
      TpBaseAssign(rhs);
      // A new dictionary is built, but its lists and PageToInsert objects are the ones held by
      // rhs.
      pagesToInsert = new Dictionary<string, List<PageToInsert>>(rhs.pagesToInsert);
      insertAfter = rhs.insertAfter;
    }

    public bool Equals(in Tp_InsertBlankPages rhs)
    {
      if (rhs == null)
        return false;

      return SamePages(pagesToInsert, rhs.pagesToInsert)
        && insertAfter == rhs.insertAfter;
    }

    private static bool SamePages(Dictionary<string, List<PageToInsert>> a, Dictionary<string, List<PageToInsert>> b)
    {
      // Keys are matched by lookup regardless of order, while pages under a key must match
      // position by position; the Count checks make Zip cover every item.
      return a.Count == b.Count
        && a.All(kv => b.TryGetValue(kv.Key, out var other) && kv.Value.Count == other.Count
          && kv.Value.Zip(other, (x, y) => x.existingPageIndex == y.existingPageIndex
            && x.pageWidthInches == y.pageWidthInches && x.pageHeightInches == y.pageHeightInches).All(same => same));
    }
  }
}
