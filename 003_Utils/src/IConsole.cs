namespace Utils
{
	// What every console (SystemConsole, ConsoleBase/WPFConsole) offers: clear and print by message kind
	public interface IConsole
	{
		/// <summary>
		/// Each method names the kind of message, and the implementation decides how to show it.
		/// </summary>
		void Cls ();
		void Ok (string text);
		void Info (string text);
		void Error (string text);
		void Warning (string text);
		void Debug (string text);
		void Progress (string text);
		void Highlight (string text);
	}
}
