/*
 * Reports true only the first time a given id is seen in the process; later calls with the same id
 * return false.
 */
using System.Collections.Generic;

namespace Utils
{
  static public class OneTime
  {
    static public bool Do(string uid)
    {
      d ??= new HashSet<string>();
      if(d.Contains(uid))
      {
        return false;
      }
      d.Add(uid);
      return true;
    }

    static HashSet<string>? d;
  }
}
