/*
 * Extension methods on IniFile that test for null or empty, reset an instance, and store a
 * string-to-int map as one multi-valued entry where even indexes hold keys and odd indexes hold
 * values. The readers step the index by two until a key read with a null default comes back null,
 * and the writer lays pairs out the same way. FromIniFileEx loads another file's contents through
 * its string form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Utils
{
	public static class IniFile_Extender
	{
		#region (IsNullOrEmpty: 널 또는 비어있는지 검사)

		public static bool IsNullOrEmpty([NotNullWhen(false)] this IniFile ini)
			=> ini?.IsEmpty() ?? true;

		#endregion

		#region (Cleared: 지우고 설정)

		public static IniFile Cleared(this IniFile ini)
		{
			// A null receiver gets a new instance, so callers must use the returned value rather
			// than the original reference.
			if (ini == null) ini = new IniFile();
			else ini.Clear();
			return ini;
		}
		#endregion

		#region (Get_StringIntPairsDict : IniFile에서 읽기, <string, int> pair들)
		public static Dictionary<string, int> Get_StringIntPairsDict(this IniFile ini, string section, string name, Dictionary<string, int> dict = null)
		{
			var ret = dict ?? new Dictionary<string, int>();
			// A dictionary passed in is emptied and reused, so none of its earlier contents
			// survive.
			ret.Clear();

			if (ini.EntryExists(section, name))
			{
				int idx = 0;
				while (true)
				{
					var key = ini.GetString(section, name, null, idx);
					// A missing value falls back to -1; for example, keys "a" and "b" with values
					// 3 and 5 occupy indexes 0 to 3.
					var value = ini.GetInt(section, name, -1, idx + 1);

					if (key == null) break;

					// A repeated key keeps the last value read.
					ret[key] = value;
					idx += 2;
				}
			}

			return ret;
		}
		#endregion

		#region (Set_StringIntPairsDict : IniFile에 쓰기)
		public static void Set_StringIntPairsDict(this IniFile ini, string section, string name, Dictionary<string, int> dict)
		{
			if (dict.IsNullOrEmpty() == false)
			{
				int idx = 0;
				foreach (var pair in dict)
				{
					ini.SetString(section, name, pair.Key, idx);
					ini.SetInt(section, name, pair.Value, idx + 1);

					idx += 2;
				}
			}
			// 비었을 경우 설정에 넣을 필요 없음.
		}
		#endregion

		#region (Get_StringIntPairsList : IniFile에서 읽기, <string, int> Tuple들)
		public static List<Tuple<string, int>> Get_StringIntPairsList(this IniFile ini, string section, string name)
		{
			var ret = new List<Tuple<string, int>>();

			if (ini.EntryExists(section, name))
			{
				int idx = 0;
				while (true)
				{
					var key = ini.GetString(section, name, null, idx);
					var value = ini.GetInt(section, name, -1, idx + 1);

					if (key == null) break;

					// Unlike the dictionary reader, this keeps duplicate keys and their stored
					// order.
					ret.Add(new Tuple<string, int>(key, value));
					idx += 2;
				}
			}

			return ret;
		}
		#endregion




		#region (IniFile.Entry.IsNullOrEmpty: 감지하기)

		public static bool IsNullOrEmpty([NotNullWhen(false)] this IniFile.Entry entry)
			=> (entry == null) || (entry.IsEmpty());

		#endregion




		#region (FromIniFileEx : 변경하기)
		public static void FromIniFileEx(this IniFile ini, IniFileEx rhs)
		{
			if (ini == null) return;

			// An empty or null source leaves the receiver unchanged.
			if (rhs.IsNullOrEmpty() == false)
			{
				var str = rhs.ToString();
				ini.LoadFromString(str);
			}
		}
		#endregion
	}
}
