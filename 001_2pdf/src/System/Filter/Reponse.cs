namespace System.Filter {
	/// <summary>
	/// No named members; only the default value 0 exists.
	/// </summary>
	public enum Reponse {
	}
}
