namespace TaskProcessor.Communicator
{
	// "Authentication" of the e-mail server settings (AuthenticationData)
	public enum Authentication
	{
		/// <summary>
		/// The numbers are explicit, so reordering the members keeps their values.
		/// </summary>
		None = -1,
		UsernamePassword = 4,
		OAuth20 = 5,
	}
}
