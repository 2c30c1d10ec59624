namespace System
{
	// System.AppContext of net48 has BaseDirectory itself; this stays beside it under its own name
	public static class AppContextExtensions
	{
		/// <summary>
		/// Reads the current AppDomain on each call; no value is kept.
		/// </summary>
		public static string BaseDirectory => AppDomain.CurrentDomain.BaseDirectory;
	}
}
