namespace pdf.Strategies {
	/// <summary>
	/// No named members, so only the default value 0 exists.
	/// </summary>
	public enum ReceiveErrorHandling {
	}
}
