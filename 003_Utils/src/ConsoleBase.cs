/*
 * A console base in which every output helper goes through the virtual Print, which does nothing
 * here, along with Cls, CR and the position methods, so a subclass must override Print for any
 * text to appear. Ok, Info, Error, Warning and Debug pick their colors in one of two ways: fixed
 * ARGB pairs when IsDarkTheme is null, or else the LogStatus palette for the dark or light theme.
 * Progress and Highlight ignore the theme.
 */
using System;

namespace Utils
{
	public class ConsoleBase : IConsole
	{
		/// <summary>
		/// When set, this is queried on every status message, so a theme switch takes effect on the
		/// next line printed.
		/// </summary>
		public Func<bool> IsDarkTheme = null;

		public const uint White = 0xFFFFFFFF, Black = 0xFF000000;	// ARGB

		public virtual void Cls () { }

		public virtual void CR () { }

		public virtual int GetConsolePos () { return 0; }

		public virtual void ClearTextFromPos (int pos) { }


		/// <summary>
		/// Colors are ARGB with the background first; the defaults give black text on white.
		/// </summary>
		public virtual void Print (string text, uint back = 0xFFFFFFFF, uint fore = 0xFF000000) { }


		public void Ok (string text)
		{
			if (IsDarkTheme == null) {
				Print (text, 0xFF2E8B57, 0xFFFFFFFF);
			} else {
				if (IsDarkTheme ())
					Print (text, LogStatus.Success.GetColors (true).Background, LogStatus.Success.GetColors (true).Foreground);
				else
					Print (text, LogStatus.Success.GetColors (false).Background, LogStatus.Success.GetColors (false).Foreground);
			}
		}

		public void Info (string text)
		{
			if (IsDarkTheme == null) {
				Print (text, 0xFFDDDDDD, 0xFF000000);
			} else {
				if (IsDarkTheme ())
					Print (text, LogStatus.Info.GetColors (true).Background, LogStatus.Info.GetColors (true).Foreground);
				else
					Print (text, LogStatus.Info.GetColors (false).Background, LogStatus.Info.GetColors (false).Foreground);
			}
		}

		public void Error (string text)
		{
			if (IsDarkTheme == null) {
				Print (text, 0xFFFF0000, 0xFFFFFFFF);
			} else {
				if (IsDarkTheme ())
					Print (text, LogStatus.Error.GetColors (true).Background, LogStatus.Error.GetColors (true).Foreground);
				else
					Print (text, LogStatus.Error.GetColors (false).Background, LogStatus.Error.GetColors (false).Foreground);
			}
		}

		public void Warning (string text)
		{
			if (IsDarkTheme == null) {
				Print (text, 0xFFFFFF00, 0xFF000000);
			} else {
				if (IsDarkTheme ())
					Print (text, LogStatus.Warning.GetColors (true).Background, LogStatus.Warning.GetColors (true).Foreground);
				else
					Print (text, LogStatus.Warning.GetColors (false).Background, LogStatus.Warning.GetColors (false).Foreground);
			}
		}

		public void Debug (string text)
		{
			if (IsDarkTheme == null) {
				Print (text, 0xFF000000, 0xFFFFFFFF);
			} else {
				if (IsDarkTheme ())
					Print (text, LogStatus.Debug.GetColors (true).Background, LogStatus.Debug.GetColors (true).Foreground);
				else
					Print (text, LogStatus.Debug.GetColors (false).Background, LogStatus.Debug.GetColors (false).Foreground);
			}
		}

		public void Progress (string text)
		{
			Print (text, 0xFFFFFFFF, 0xFF2E8B57);
		}

		public void Highlight (string text)
		{
			Print (text, 0xFFFFFFFF, 0xFF00FFFF);
		}
	}
}
