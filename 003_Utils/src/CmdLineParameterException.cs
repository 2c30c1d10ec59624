using System;

namespace Utils
{
	/// <summary>
	/// Holds no data of its own; the three constructors mirror System.Exception's so a cause can be
	/// wrapped as the inner exception.
	/// </summary>
	public class CmdLineParameterException : System.Exception
	{
		/// <summary>
		/// Instantiate a new CmdLineParameterException
		/// </summary>
		public CmdLineParameterException() : base() { }

		/// <summary>
		/// Instantiate a new CmdLineParameterException, with the given message
		/// </summary>
		/// <param name="message">String|The exception message</param>
		public CmdLineParameterException(string message) : base(message) { }

		/// <summary>
		/// Instantiate a new CmdLineParameterException with the given message and inner excepiton
		/// </summary>
		/// <param name="message">String|The exception message</param>
		/// <param name="inner">Exception|Inner exception that caused this exception</param>
		public CmdLineParameterException(string message, System.Exception inner) : base(message, inner) { }
	}
}
