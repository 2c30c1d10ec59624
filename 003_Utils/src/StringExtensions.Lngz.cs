namespace Utils
{
	public static partial class StringExtensions
	{
		/// <summary>Translated text (see Localization.T)</summary>
		public static string lngz(this string text, string context = "") => Localization.T._(text, context);
	}
}
