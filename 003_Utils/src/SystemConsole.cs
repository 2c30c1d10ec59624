/*
 * Console output with colors, inline format markers and a fixed-height progress area. Setup should
 * run first: it caches whether a console window exists and whether stdin and stdout are
 * redirected, switches encodings to UTF-8, and installs a Ctrl handler that runs OnCleanup when
 * the console window closes. Every Print variant ends in PrintWithEscSequence, which renders ~?,
 * ~! and ~~ markers. Cursor and size queries use Console properties, or the Win32 screen buffer
 * info when output is redirected. SetupProgress, SetProgressPos and ClearProgress reserve and
 * reuse progressRows lines starting at startYPos.
 */
using System;
using System.Linq;
using System.Text;


namespace Utils
{
	public class SystemConsole : IConsole
	{
		public delegate void OnCleanupHandler();
		public OnCleanupHandler OnCleanup;
		bool _isOutputRedirected;
		bool _isInputRedirected;
		/// <summary>
		/// Static, so it is shared by all instances and reflects the latest Setup call.
		/// </summary>
		static bool _hasConsoleWindow = false;
		/// <summary>
		/// Output counts as redirected when the stdout handle is not a character device, for
		/// example a pipe or a file. This is queried again on each access, while Setup keeps an
		/// instance copy.
		/// </summary>
		static public bool IsOutputRedirected
			=> NativeMethods.Win32FileType.Char != NativeMethods.GetFileType(NativeMethods.GetStdHandle(NativeMethods.StdHandle.Stdout));
		static public bool IsInputRedirected
			=> NativeMethods.Win32FileType.Char != NativeMethods.GetFileType(NativeMethods.GetStdHandle(NativeMethods.StdHandle.Stdin));
		static public bool IsErrorRedirected
			=> NativeMethods.Win32FileType.Char != NativeMethods.GetFileType(NativeMethods.GetStdHandle(NativeMethods.StdHandle.Stderr));
		static public bool HasConsoleWindow => _hasConsoleWindow;
		/// <summary>
		/// False until Setup has run, because both cached fields start out false.
		/// </summary>
		public bool IsWritableConsole => _hasConsoleWindow && !_isOutputRedirected;
		static public bool HasConsoleHWND()
		{
			return NativeMethods.GetConsoleWindow() != IntPtr.Zero;
		}

		public bool Enabled { get; set; } = true;
		/// <summary>
		/// Height of the progress area in rows; it must be set before SetupProgress.
		/// </summary>
		protected int progressRows = 2;
		/// <summary>
		/// Holds the handler delegate so it stays reachable while native code keeps the callback.
		/// </summary>
		private NativeMethods.HandlerRoutine hrt = null;

		public void Setup()
		{
			_hasConsoleWindow = NativeMethods.GetConsoleWindow() != IntPtr.Zero;
			_isOutputRedirected = IsOutputRedirected;
			_isInputRedirected = IsInputRedirected;
			try
			{
				Console.InputEncoding = Encoding.UTF8;
				Console.OutputEncoding = Encoding.UTF8;
			}
			catch{}
			if( HasConsoleWindow )
			{
				NativeMethods.SetConsoleCtrlHandler(hrt = ConsoleCtrlCheck, true);
			}
		}
		public void Cls()
		{
			Clear();
		}
		private bool ConsoleCtrlCheck(NativeMethods.CtrlTypes ctrlType)
		{
			if( ctrlType == NativeMethods.CtrlTypes.CTRL_CLOSE_EVENT )
			{ // console closing
				OnCleanup?.Invoke();
			}
			return true; //< don't call another handler
		}

		/// <summary>
		/// Buffer row where the progress area starts; column 0 is implied.
		/// </summary>
		protected uint startYPos;
		public void Print(ConsoleColor foreColor, String text)
		{
			if( !Enabled )
				return; 
			// The caller's color is restored after printing, whatever markers the text held.
			var old = Console.ForegroundColor;
			Console.ForegroundColor = foreColor;
			Print(text);
			Console.ForegroundColor = old;
		}
		public void Print(ConsoleColor foreColor, ConsoleColor backColor, String text)
		{
			if( !Enabled )
				return; 
			var oldf = Console.ForegroundColor;
			var oldb = Console.BackgroundColor;
			Console.ForegroundColor = foreColor;
			Console.BackgroundColor = backColor;
			Print(text);
			Console.ForegroundColor = oldf;
			Console.BackgroundColor = oldb;
		}
		public void Print(String text)
		{
			if( !Enabled )
				return; 
			PrintWithEscSequence(text);
		}
		public void Ok(String text)
		{
			if( !Enabled )
				return; 
			Print(ConsoleColor.DarkGreen, text);
		}
		public void Error(String text)
		{
			if( !Enabled )
				return; 
			Print(ConsoleColor.DarkRed, text);
		}
		public void Warning(String text)
		{
			if( !Enabled )
				return; 
			Print(ConsoleColor.Magenta, text);
		}
		public void Highlight(String text)
		{
			if( !Enabled )
				return; 
			Print(ConsoleColor.Yellow, text);
		}
		public void Progress(String text)
		{
			if( !Enabled )
				return; 
			Print(ConsoleColor.Cyan, text);
		}
		public void Debug(String text)
		{
			if( !Enabled )
				return; 
			Print(ConsoleColor.Black, ConsoleColor.Green, text);
		}
		public void Info(String text)
		{
			if( !Enabled )
				return; 
			Print(ConsoleColor.Gray, ConsoleColor.Black, text);
		}

		/// <summary>
		/// Maps a 4-bit value 0..15 to a ConsoleColor in the order listed; any larger value becomes
		/// Black.
		/// </summary>
		ConsoleColor RGB2ConsoleColor(byte color)
		{
			switch( color )
			{
				case 0x0: return ConsoleColor.Black;
				case 0x1: return ConsoleColor.DarkBlue;
				case 0x2: return ConsoleColor.DarkGreen;
				case 0x3: return ConsoleColor.DarkCyan;
				case 0x4: return ConsoleColor.DarkRed;
				case 0x5: return ConsoleColor.DarkMagenta;
				case 0x6: return ConsoleColor.DarkYellow;
				case 0x7: return ConsoleColor.Gray;
				case 0x8: return ConsoleColor.DarkGray;
				case 0x9: return ConsoleColor.Blue;
				case 0xa: return ConsoleColor.Green;
				case 0xb: return ConsoleColor.Cyan;
				case 0xc: return ConsoleColor.Red;
				case 0xd: return ConsoleColor.Magenta;
				case 0xe: return ConsoleColor.Yellow;
				case 0xf: return ConsoleColor.White;
			}
			return ConsoleColor.Black;
		}
		/// <summary>
		/// Writes the text piece by piece between markers. ~? swaps the foreground and background
		/// colors, and ~! restores the colors saved at the start or at the last ~~ sequence. ~~
		/// followed by eight 0/1 characters sets the background from the high four bits and the
		/// foreground from the low four. Example: "~~00011110" gives 0x1E, which is DarkBlue on the
		/// background and Yellow on the foreground.
		/// </summary>
		void PrintWithEscSequence(string text)
		{
			int begin = 0;
			int end = text.Length;
			var b = Console.BackgroundColor;
			var f = Console.ForegroundColor;
			for( int i = 0; i < end; i++ )
			{
				if( text[i] == '~' )
				{
					// end of format '~!'
					if( (end - i >= 2) && text[i+1] == '!' )
					{
						// begin = -1 records that the marker closes the text, so nothing is left
						// to write.
						Console.Write(text.Substring(begin, i - begin));
						if( end - i > 2 )
							begin = i + 2; 
						else begin = -1;
						Console.BackgroundColor = b;
						Console.ForegroundColor = f;
						i += 2;
					}
					// reverse colors '~?'
					else if( (end - i >= 2) && text[i+1] == '?' )
					{
						Console.Write(text.Substring(begin, i - begin));
						if( end - i > 2 )
							begin = i + 2; 
						else begin = -1;
						var c = Console.BackgroundColor;
						Console.BackgroundColor = Console.ForegroundColor;
						Console.ForegroundColor = c;
						i += 2;
					}
					// color sequence '~~[]'
					else if( (end - i > 11) && text[i+1] == '~' )
					{
						Console.Write(text.Substring(begin, i - begin));
						begin = i + 10; //i+1 is ESC++, + first and last
						// save prev color
						b = Console.BackgroundColor;
						f = Console.ForegroundColor;
						uint res = 0;
						for( int j = 0; j < 8; j++ )
							res = (res << 1) | ((uint)text[i+j+2] - '0' & 1);
						Console.BackgroundColor = RGB2ConsoleColor((byte)(res >> 4));
						Console.ForegroundColor = RGB2ConsoleColor((byte)(res & 15));
						i += 10;
					}
				}
			}
			if( begin >= 0 && begin < end )
				Console.Write(text.Substring(begin, end - begin));
		}

		/// <summary>
		/// pos packs the column into the high 32 bits and the row into the low 32 bits, as
		/// GetCursorPos does. Example: column 5, row 3 is (5 &lt;&lt; 32) | 3.
		/// </summary>
		public void SetCursorPos(ulong pos)
		{
			if( !Enabled )
				return; 
			if( _isOutputRedirected )
				return;
			try{
				Console.SetCursorPosition((int)(pos >> 32), (int)(pos & 0xFFFFFFFF));
			}catch{}
		}
		public ulong GetCursorPos()
		{
			return ((ulong)GetCursorX() << 32) | (uint)GetCursorY();
		}
		/// <summary>
		/// Writes numRows lines of spaces, each one buffer width long. This moves the cursor, so
		/// callers reposition afterwards.
		/// </summary>
		public void ClearRows(int numRows)
		{
			if( !Enabled )
				return; 
			if( _isOutputRedirected )
				return;
			string ss = new string(' ', GetConsoleBufferWidth());
			for( int i = 0; i < numRows; ++i )
				Console.Write(ss);
		}

		/// <summary>
		/// With redirected output the Console cursor properties cannot be used, so the Win32 buffer
		/// info is read instead. Any failure returns def.
		/// </summary>
		public static int GetCursorX(int def = 0)
		{
			int ret;
			try{
			if( IsOutputRedirected )
			{
				// begin from -1
				Tuple<int, int, int, int> csbi = GetScreenBufferInfo();
				if( csbi == null )
					return def;
				ret = csbi.Item1;
			}
			// begin from 0
			else ret = Console.CursorLeft;
			}catch{ return def; }
			return ret;
		}
		public static int GetCursorY(int def = 0)
		{
			int ret;
			try{
			if( IsOutputRedirected )
			{
				// begin from -1
				Tuple<int, int, int, int> csbi = GetScreenBufferInfo();
				if( csbi == null )
					return def;
				ret = csbi.Item2;
			}
			// begin from 0
			else ret = Console.CursorTop;
			}catch{ return def; }
			return ret;
		}
		public static int GetConsoleBufferWidth(int def = 10)
		{
			int ret;
			try{
			if( IsOutputRedirected )
			{
				// begin from 0
				Tuple<int, int,int, int> csbi = GetScreenBufferInfo();
				if( csbi == null )
					return def;
				ret = csbi.Item3;
			}
			// begin from 0
			else ret = Console.BufferWidth;
			}catch{ return def; }
			return ret;
		}
		/// <summary>
		/// An unknown width gives int.MaxValue by default.
		/// </summary>
		public static int GetConsoleWidth(int def = Int32.MaxValue)
		{
			int ret;
			try{
			if( IsOutputRedirected )
			{
				// begin from 0
				Tuple<int, int,int, int> csbi = GetScreenBufferInfo();
				if( csbi == null )
					return def;
				ret = csbi.Item3;
			}
			// begin from 0
			else ret = Console.WindowWidth;
			}catch{ return def; }
			return ret;
		}
		public static int GetConsoleHeight(int def = Int32.MaxValue)
		{
			int ret;
			try{
			if( IsOutputRedirected )
			{
				// begin from 0
				Tuple<int, int,int, int> csbi = GetScreenBufferInfo();
				if( csbi == null )
					return def;
				ret = csbi.Item4;
			}
			// begin from 0
			else ret = Console.WindowHeight;
			}catch{ return def; }
			return ret;
		}

		/// <summary>
		/// Returns (cursor X, cursor Y, Right - Left, Bottom - Top) of the visible window, or null
		/// when the call fails or throws.
		/// </summary>
		static Tuple<int, int,int, int> GetScreenBufferInfo()
		{
			try
			{
				NativeMethods.ConsoleScreenBufferInfo csbi;
				if( NativeMethods.GetConsoleScreenBufferInfo(NativeMethods.GetStdHandle(NativeMethods.StdHandle.Stdout), out csbi) )
				{
					return new Tuple<int, int, int, int>(
						csbi.dwCursorPosition.X, csbi.dwCursorPosition.Y,
						csbi.srWindow.Right - csbi.srWindow.Left, csbi.srWindow.Bottom - csbi.srWindow.Top);
				}
			}catch{}
			return null;
		}

		static public ConsoleKeyInfo ReadKey(bool intercept)
		{
			try{
				return Console.ReadKey(intercept);
			} catch{}
			// A failed read, for example with redirected input, is reported as an Escape key with
			// the character '?'.
			return new ConsoleKeyInfo('?', ConsoleKey.Escape, false, false, false);
		}
		static public ConsoleKeyInfo ReadKey()
		{
			try{
				return Console.ReadKey();
			} catch{}
			return new ConsoleKeyInfo('?', ConsoleKey.Escape, false, false, false);
		}
		static public String ReadLine()
		{
			try{
				return Console.ReadLine();
			} catch{}
			// "" is returned only when ReadLine throws; end of input still returns null.
			return "";
		}

		/// <summary>
		/// True when the cursor is on the last row of the buffer.
		/// </summary>
		public bool IsCrossingTheBufferBound()
		{
			if( _isOutputRedirected )
				return false;
			try{
				return GetCursorY() + 1 >= Console.BufferHeight;
			} catch {}
			return false;
		}

		public void Clear()
		{
			if( !Enabled )
				return;
			try{
				Console.Clear();
			} catch {}
		}

		/// <summary>
		/// Only checks that the variable exists, whatever its value.
		/// </summary>
		static public bool RunsUnderWindowsTerminal()
			=> Environment.GetEnvironmentVariable("WT_SESSION") != null;
		// 127 = WM_GETICON
		static public bool RunsUnderCmdExe()
			=> NativeMethods.SendMessage(NativeMethods.GetConsoleWindow(), 127, IntPtr.Zero, IntPtr.Zero) != IntPtr.Zero;

		static public bool TryEnableVT100()
			=> TryAddConsoleModeFlags(NativeMethods.StdHandle.Stdout, NativeMethods.ENABLE_VIRTUAL_TERMINAL_PROCESSING);
		/// <summary>
		/// ORs the flags into the current mode and keeps the existing bits. It returns false when
		/// the handle has no console mode. TrySetConsoleMode below replaces the whole mode instead.
		/// </summary>
		static public bool TryAddConsoleModeFlags(NativeMethods.StdHandle handle, uint flags)
		{
			IntPtr hOut = NativeMethods.GetStdHandle(handle);
			if( NativeMethods.GetConsoleMode(hOut, out uint dwMode) )
				return NativeMethods.SetConsoleMode(hOut, dwMode |= flags);
			return false;
		}
		static public bool TrySetConsoleMode(NativeMethods.StdHandle handle, uint flags)
		{
			IntPtr hOut = NativeMethods.GetStdHandle(handle);
			return NativeMethods.SetConsoleMode(hOut, flags);
		}
		static public bool TryGetConsoleMode(NativeMethods.StdHandle handle, out uint flags)
		{
			IntPtr hOut = NativeMethods.GetStdHandle(handle);
			return NativeMethods.GetConsoleMode(hOut, out flags);
		}

		public void SetProgressPos()
		{
			if( !Enabled || !IsWritableConsole )
				return; 
			// startYPos fills only the low 32 bits, so the cursor goes to column 0 of that row.
			SetCursorPos(startYPos);
		}
		/// <summary>
		/// Writes progressRows-1 newlines first, so the buffer scrolls if needed and the reserved
		/// rows exist. Example: with 2 rows starting at row r it writes " \n ", the cursor ends on
		/// row r+1, and startYPos = r. It then blanks the rows and returns to their start.
		/// </summary>
		public void SetupProgress()
		{
			if( !Enabled || !IsWritableConsole )
				return; 
			String s = null;
			for( int i = 0; i < progressRows - 1; ++i )
				s += " \n";
			s += " ";
			Console.Write(s);
			// Computed from the cursor after writing, so any scrolling caused by the newlines is
			// already accounted for.
			startYPos = (uint)(GetCursorY() - (progressRows - 1));
			SetProgressPos();
			ClearRows(progressRows);
			SetProgressPos();
		}
		public void ClearProgress()
		{
			if( !Enabled || !IsWritableConsole )
				return; 
			// Blanks the reserved rows and leaves the cursor at their start for the next progress
			// line.
			SetProgressPos();
			ClearRows(progressRows);
			SetProgressPos();
		}
	}
}
