using System.Collections.Generic;
using System.Linq;

namespace TaskLauncher
{
	internal static class CountExtensions
	{
		/// <summary>Numbers the items from 1: "1=A", "2=B" (as the macro values list them)</summary>
		internal static IEnumerable<string> AddCnt(this IEnumerable<string> items)
		{
			// Select's index starts at 0, hence i + 1; an empty input gives an empty result.
			return items.Select((x, i) => (i + 1) + "=" + x);
		}

		/// <summary>Numbers the pairs from 1 in their keys: "1.Name"</summary>
		internal static IEnumerable<KeyValuePair<string, TValue>> AddCnt<TValue>(this IEnumerable<KeyValuePair<string, TValue>> items)
		{
			return items.Select((kvp, i) => new KeyValuePair<string, TValue>((i + 1) + "." + kvp.Key, kvp.Value));
		}
	}
}
