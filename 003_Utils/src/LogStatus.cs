namespace Utils
{
	// kind of a log record, in the order of LogStatusColor
	public enum LogStatus
	{
		/// <summary>
		/// The numeric values follow declaration order, so inserting a member shifts every value
		/// after it.
		/// </summary>
		Trace,
		Details,
		Debug,
		Info,
		Success,
		Warning,
		Error,
		Fatal,
	}
}
