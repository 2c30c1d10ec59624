namespace Utils
{
	// kind of installation kept in InstallInfoData (one byte of the file)
	public enum AppType : byte
	{
		/// <summary>
		/// Zero, so default(AppType), including an unset field, reads as atTrial.
		/// </summary>
		atTrial = 0,
	}
}
