/*
 * Extension helpers for IniFileEx: null-tolerant emptiness checks, a clear-or-create helper,
 * copying from an IniFile through its text form, and storing string-to-int pairs in one entry.
 * Pairs occupy alternating value indices of that entry, with the key at even index i and the
 * number at i + 1. Readers stop at the first even index with no string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Utils
{
  public static class IniFileExExtensions
  {
    #region Class IniFileEx - My extensions

    public static bool IsNullOrEmpty([NotNullWhen(false)] this IniFileEx? ini)
    {
      // A null file counts as empty.
      return ini?.IsEmpty() ?? true;
    }

    public static IniFileEx Cleared(this IniFileEx? ini)
    {
      if (ini == null)
        ini = new IniFileEx();
      else
        ini.Clear();
      return ini;
    }

    public static Dictionary<string, int> Get_StringIntPairsDict(this IniFileEx ini, string section, string name, Dictionary<string, int>? dict)
    {
      // A passed dictionary is reused and emptied first, so its old contents are lost.
      var result = dict ?? new Dictionary<string, int>();
      result.Clear();
      if (ini.EntryExists(section, name))
      {
        for (var i = 0; ; i += 2)
        {
          var key = ini.GetString(section, name, null, i);
          if (key == null) break;
          // A key without a number reads as -1, and a repeated key keeps its last number. Example:
          // values a,1,b,2 give {a:1, b:2}.
          result[key] = ini.GetInt(section, name, -1, i + 1);
        }
      }
      return result;
    }

    public static void Set_StringIntPairsDict(this IniFileEx ini, string section, string name, Dictionary<string, int> dict)
    {
      if (!dict.IsNullOrEmpty())
      {
        var index = 0;
        foreach (var pair in dict)
        {
          // Writes start at index 0, so the second pair goes to indices 2 and 3.
          ini.SetString(section, name, pair.Key, index);
          ini.SetInt(section, name, pair.Value, index + 1);
          index += 2;
        }
      }
    }

    public static List<Tuple<string, int>> Get_StringIntPairsList(this IniFileEx ini, string section, string name)
    {
      var result = new List<Tuple<string, int>>();
      if (ini.EntryExists(section, name))
      {
        for (var i = 0; ; i += 2)
        {
          var key = ini.GetString(section, name, null, i);
          if (key == null) break;
          // Unlike the dictionary form, duplicate keys are all kept in their stored order.
          result.Add(new Tuple<string, int>(key, ini.GetInt(section, name, -1, i + 1)));
        }
      }
      return result;
    }
    #endregion // Class IniFileEx - My extensions

    #region Class IniFileEx.Entry - My extensions

    public static bool IsNullOrEmpty([NotNullWhen(false)] this IniFileEx.Entry? entry)
    {
      return entry == null || entry.IsEmpty();
    }

    #endregion // Class IniFileEx.Entry - My extensions

    public static void FromIniFile(this IniFileEx ini, IniFile? rhs)
    {
      if (ini != null && !rhs.IsNullOrEmpty())
      {
        // The IniFile is copied by serializing it to text and loading that text.
        var str = rhs.ToString();
        ini.LoadFromString(str);
      }
    }

  }
}
