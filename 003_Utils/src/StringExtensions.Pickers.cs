using System.Text;

namespace Utils
{
	// String helpers used by the picker controls (names of enum values shown in their lists).
	public static partial class StringExtensions
	{
		public static bool IsNullOrWhiteSpace(this string s) => string.IsNullOrWhiteSpace(s);

		// "CurrentUser" → "Current User", "AddressBook" → "Address Book": a space before each capital that follows a lower-case letter or digit.
		public static string SplitToWordsByCamelCase(this string s)
		{
			if (string.IsNullOrEmpty(s))
				return s;
			var sb = new StringBuilder(s.Length + 8);
			for (int i = 0; i < s.Length; i++)
			{
				if (i > 0 && char.IsUpper(s[i]) && (char.IsLower(s[i - 1]) || char.IsDigit(s[i - 1])))
					sb.Append(' ');
				sb.Append(s[i]);
			}
			return sb.ToString();
		}
	}
}
