using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;

namespace Utils
{
	public static partial class StringExtensions
	{
		public static bool IsNullOrEmpty([NotNullWhen(false)] this string? s) => string.IsNullOrEmpty(s);

		public static string ReturnEmptyIfNull(this string? s) => s ?? "";

		/// <summary>Null and empty strings are the same state</summary>
		public static bool StatesEqual(string? a, string? b) => a.IsNullOrEmpty() ? b.IsNullOrEmpty() : a == b;

		public static string CapitalizeFirstLetter(this string s) => s.IsNullOrEmpty() ? s : char.ToUpper(s[0]) + s.Substring(1);

		/// <summary>Appends the line, on a new line if the text is not empty</summary>
		public static string AddNewLine(this string? s, string line) => s.IsNullOrEmpty() ? line : s + "\n" + line;

		/// <summary>
		/// Throws on an empty string, since the length to keep becomes -1.
		/// </summary>
		public static string RemoveLast(this string s) => s.Substring(0, s.Length - 1);

		public static string JoinAsString<T>(this IEnumerable<T> items, string separator) => string.Join(separator, items);

		public static byte[] ToUtf8ByteArray(this string s) => Encoding.UTF8.GetBytes(s);
		public static byte[] ToUtf16ByteArray(this string s) => Encoding.Unicode.GetBytes(s);
		public static string FromUtf8ToUnicodeString(this byte[] bytes) => Encoding.UTF8.GetString(bytes);
		public static string? ToUnicodeString(this byte[] bytes, string? onError = null)
		{
			// onError is returned only when decoding throws, for example when bytes is null.
			try { return Encoding.Unicode.GetString(bytes); }
			catch { return onError; }
		}
		public static Stream ToStream(this string s) => new MemoryStream(Encoding.Unicode.GetBytes(s)); // IniFile/IniFileEx read Encoding.Unicode

		/// <summary>
		/// The "&amp;" is replaced first so the ampersands of the entities added after it are not
		/// escaped again.
		/// </summary>
		public static string ToSafeXmlElementString(this string s) =>
			s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");

		/// <summary>
		/// The "&amp;amp;" is replaced last so "&amp;amp;lt;" becomes "&amp;lt;" and not "&lt;".
		/// </summary>
		public static string FromSafeXmlElementString(this string s) =>
			s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");

		/// <summary>
		/// Numeric text parses too, even to a value the enum does not define.
		/// </summary>
		public static T TryEnumParse<T>(this string s, T defaultValue, bool ignoreCase = false) where T : struct =>
			Enum.TryParse(s, ignoreCase, out T v) ? v : defaultValue;

		/// <summary>
		/// Parsing ignores the culture. Null, empty, decimal or overflowing text gives
		/// Func._INVALID_NUMBER.
		/// </summary>
		public static long ToInt64OrInvalid(this string s) =>
			long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : Func._INVALID_NUMBER;

		/// <summary>Index of the n-th (1-based) occurrence of value, -1 if there are fewer</summary>
		public static int IndexOfNth(this string s, string value, int n)
		{
			// Starts at -1 so the first search begins at 0. Each later search starts one past the
			// previous hit, so overlapping matches count: "aaa".IndexOfNth("aa", 2) is 1. An n of
			// 0 or less gives -1.
			int i = -1;
			while (n-- > 0)
				if ((i = s.IndexOf(value, i + 1, StringComparison.Ordinal)) < 0)
					return -1;
			return i;
		}

		/// <summary>The text between the first "from" and the next "to" ("" if either is missing)</summary>
		public static string Between(this string s, string from, string to, StringComparison comparison)
		{
			int a = s.IndexOf(from, comparison);
			if (a < 0) return "";
			a += from.Length;
			// The search for "to" begins after the end of "from", so Between("[a]", "[", "]") is
			// "a".
			int b = s.IndexOf(to, a, comparison);
			return b < 0 ? "" : s.Substring(a, b - a);
		}

		/// <summary>Removes the prefix (while it repeats if repeat)</summary>
		public static string TrimStart(this string s, string prefix, bool repeat, StringComparison comparison = StringComparison.Ordinal)
		{
			// The empty check also stops an endless loop with repeat, since every string starts
			// with "".
			while (!prefix.IsNullOrEmpty() && s.StartsWith(prefix, comparison))
			{
				s = s.Substring(prefix.Length);
				if (!repeat) break;
			}
			return s;
		}

		/// <summary>Removes the suffix (while it repeats if repeat)</summary>
		public static string TrimEnd(this string s, string suffix, bool repeat, StringComparison comparison = StringComparison.Ordinal)
		{
			while (!suffix.IsNullOrEmpty() && s.EndsWith(suffix, comparison))
			{
				s = s.Substring(0, s.Length - suffix.Length);
				if (!repeat) break;
			}
			return s;
		}

		/// <summary>
		/// chars is matched as one whole string, not as a set of characters: Trim("--a--", "-",
		/// true) gives "a".
		/// </summary>
		public static string Trim(this string s, string chars, bool repeat, StringComparison comparison = StringComparison.Ordinal) =>
			s.TrimStart(chars, repeat, comparison).TrimEnd(chars, repeat, comparison);

		/// <summary>Replaces every span from open to close (both included) by the replacement, e.g. strips XML tags</summary>
		public static string ReplaceBetween(this string s, char open, char close, string replacement)
		{
			var sb = new StringBuilder();
			int pos = 0, a, b;
			// An open with no close after it is kept as text. Nesting is not tracked: in "<a<b>c"
			// the span "<a<b>" is replaced as one.
			while ((a = s.IndexOf(open, pos)) >= 0 && (b = s.IndexOf(close, a + 1)) >= 0)
			{
				sb.Append(s, pos, a - pos).Append(replacement);
				pos = b + 1;
			}
			return sb.Append(s, pos, s.Length - pos).ToString();
		}

		/// <summary>sscanf-like: %d gives int, %g/%f decimal, %s a word; literal characters must match. Returns the values read until the first mismatch.</summary>
		public static List<object> Scan(this string s, string format)
		{
			var result = new List<object>();
			int p = 0;
			for (int f = 0; f < format.Length; f++)
			{
				char c = format[f];
				// Whitespace in the format skips any amount of input whitespace, none included.
				if (char.IsWhiteSpace(c))
				{
					while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
					continue;
				}
				// A '%' at the very end of the format is matched as a literal.
				if (c != '%' || f + 1 >= format.Length)
				{
					if (p >= s.Length || s[p] != c) break;
					p++;
					continue;
				}
				// Every spec other than 's' and 'd' reads a decimal, so an unknown letter behaves
				// like %g.
				char spec = format[++f];
				while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
				int start = p;
				if (spec == 's')
				{
					while (p < s.Length && !char.IsWhiteSpace(s[p])) p++;
					if (p == start) break;
					result.Add(s.Substring(start, p - start));
					continue;
				}
				// Reads a sign, then digits. For decimals it also reads '.', an 'e' or 'E' after
				// the first character, and a sign right after that letter, so "1.5e-3" is read
				// whole.
				if (p < s.Length && (s[p] == '-' || s[p] == '+')) p++;
				while (p < s.Length && (char.IsDigit(s[p]) || (spec != 'd' && (s[p] == '.' ||
						((s[p] == 'e' || s[p] == 'E') && p > start) || ((s[p] == '-' || s[p] == '+') && (s[p - 1] == 'e' || s[p - 1] == 'E'))))))
					p++;
				string num = s.Substring(start, p - start);
				// A failed parse ends the scan, and the values already read are kept.
				if (spec == 'd' && int.TryParse(num, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
					result.Add(i);
				else if (spec != 'd' && decimal.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal m))
					result.Add(m);
				else
					break;
			}
			return result;
		}
	}
}
