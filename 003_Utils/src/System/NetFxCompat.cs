// String overloads newer .NET has and net48 lacks, for the files written against them.
namespace System
{
	public static class NetFxStringCompat
	{
		public static bool StartsWith(this string s, char c) => s.Length > 0 && s[0] == c;
		public static bool EndsWith(this string s, char c) => s.Length > 0 && s[s.Length - 1] == c;
		public static bool Contains(this string s, string value, StringComparison comparison) => s.IndexOf(value, comparison) >= 0;

		public static string Replace(this string s, string oldValue, string? newValue, StringComparison comparison)
		{
			// Rejects an empty oldValue, as string.Replace does, since it would match at every
			// position.
			if (oldValue == "") throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
			var sb = new Text.StringBuilder();
			int pos = 0, i;
			// The search resumes after each match, so inserted text is never rescanned: replacing
			// "a" by "aa" in "aa" gives "aaaa".
			while ((i = s.IndexOf(oldValue, pos, comparison)) >= 0)
			{
				sb.Append(s, pos, i - pos).Append(newValue);
				pos = i + oldValue.Length;
			}
			return sb.Append(s, pos, s.Length - pos).ToString();
		}
	}
}
