using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Utils
{
	// user32/gdi32/shcore declarations: windows, messages, monitors, DPI, text and fonts
	public static partial class NativeMethods
	{
		public const int WM_COPYDATA = 0x004A;
		public const uint WM_SETTINGCHANGE = 0x001A;
		public const int HWND_BROADCAST = 0xFFFF;
		public const uint SMTO_ABORTIFHUNG = 0x0002;

		public const int GWLP_WNDPROC = -4;
		public const int GWL_EXSTYLE = -20;
		public const int WS_EX_LAYERED = 0x00080000;
		public const int SW_HIDE = 0;
		public const int SW_SHOW = 5;

		/// <summary>
		/// SM_CXSCREEN and SM_CYSCREEN cover the primary monitor only, and their values depend on
		/// the process's DPI awareness.
		/// </summary>
		public const int SM_CXSCREEN = 0;
		public const int SM_CYSCREEN = 1;
		public const int SM_CMONITORS = 80;
		public const int SM_REMOTESESSION = 0x1000;
		public const uint SPI_GETWORKAREA = 0x0030;
		/// <summary>
		/// This is a GetDeviceCaps index. A value of 96 corresponds to 100% scaling.
		/// </summary>
		public const int LOGPIXELSX = 88;
		public const int ENUM_CURRENT_SETTINGS = -1;

		/// <summary>
		/// With MONITOR_DEFAULTTONULL, the Monitor* functions return IntPtr.Zero for a point or
		/// window outside every monitor.
		/// </summary>
		public const uint MONITOR_DEFAULTTONULL = 0x00000000;
		public const uint MONITOR_DEFAULTTOPRIMARY = 0x00000001;
		public const uint MONITOR_DEFAULTTONEAREST = 0x00000002;
		public const uint MONITORINFOF_PRIMARY = 0x00000001;

		public const uint DT_LEFT = 0x00000000;
		public const uint DT_SINGLELINE = 0x00000020;
		public const uint DT_NOCLIP = 0x00000100;
		public const uint DT_CALCRECT = 0x00000400;

		// Messages between TaskLauncher and its owner window (the owner side is DataTransfer)
		public enum WindowMessage : int
		{
			WM_COPYDATA = 0x004A,
			/// <summary>
			/// Values start above WM_USER (1024), so 1124 is WM_USER + 100. Both processes must use
			/// the same numbers.
			/// </summary>
			WM_TL_START = 1124,     // TL -> owner: wParam = TL window, lParam = owner window
			WM_TL_EXIT = 1125,      // TL -> owner: TL closes
			WM_GET_TL_MODE = 1126,  // owner -> TL: connection check, TL answers 2018
			WM_SET_TL_VIS = 1127,   // owner -> TL: TL quits
		}

		public enum MONITOR_DPI_TYPE
		{
			MDT_EFFECTIVE_DPI = 0,
			MDT_ANGULAR_DPI = 1,
			MDT_RAW_DPI = 2,
		}

		public enum PROCESS_DPI_AWARENESS
		{
			Process_DPI_Unaware = 0,
			Process_System_DPI_Aware = 1,
			Process_Per_Monitor_DPI_Aware = 2,
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int left;
			public int top;
			public int right;
			public int bottom;

			public RECT(int left, int top, int right, int bottom)
			{
				this.left = left;
				this.top = top;
				this.right = right;
				this.bottom = bottom;
			}

			/// <summary>
			/// Width and Height are not normalized: RECT(10, 0, 4, 0).Width() is -6.
			/// </summary>
			public int Width() => right - left;
			public int Height() => bottom - top;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct POINT
		{
			public int x;
			public int y;

			public POINT(int x, int y)
			{
				this.x = x;
				this.y = y;
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct MSG
		{
			public IntPtr hwnd;
			public uint message;
			public IntPtr wParam;
			public IntPtr lParam;
			public uint time;
			public POINT pt;
		}

		/// <summary>
		/// cbData is the byte count at lpData, not a character count. A 5-character UTF-16 string
		/// is 10 bytes, or 12 with its terminator.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		}

		/// <summary>
		/// The caller must set cbSize to Marshal.SizeOf(typeof(WNDCLASSEX)) before RegisterClassEx.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct WNDCLASSEX
		{
			public int cbSize;
			public int style;
			public IntPtr lpfnWndProc;
			public int cbClsExtra;
			public int cbWndExtra;
			public IntPtr hInstance;
			public IntPtr hIcon;
			public IntPtr hCursor;
			public IntPtr hbrBackground;
			public string lpszMenuName;
			public string lpszClassName;
			public IntPtr hIconSm;
		}

		/// <summary>
		/// Declared as a class so it is passed by reference. The [In, Out] on GetMonitorInfo copies
		/// the results back.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class MONITORINFO
		{
			/// <summary>
			/// GetMonitorInfo reads cbSize, so it has to be set before the call. It also decides
			/// whether szDeviceName is filled. Here it is 40 bytes: 4, plus two 16-byte RECTs, plus
			/// 4.
			/// </summary>
			public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));
			public RECT rcMonitor;
			public RECT rcWorkArea;
			public uint dwFlags;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public class MONITORINFOEX
		{
			/// <summary>
			/// This is 104 bytes: the 40 of MONITORINFO plus 32 UTF-16 characters of device name.
			/// </summary>
			public int cbSize = Marshal.SizeOf(typeof(MONITORINFOEX));
			public RECT rcMonitor;
			public RECT rcWorkArea;
			public uint dwFlags;
			/// <summary>
			/// SizeConst and the array length must both stay 32, the fixed device-name length of
			/// the native struct.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
			public char[] szDeviceName = new char[32];
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public class LOGFONT
		{
			public int lfHeight;
			public int lfWidth;
			public int lfEscapement;
			public int lfOrientation;
			public int lfWeight;
			public byte lfItalic;
			public byte lfUnderline;
			public byte lfStrikeOut;
			public byte lfCharSet;
			public byte lfOutPrecision;
			public byte lfClipPrecision;
			public byte lfQuality;
			public byte lfPitchAndFamily;
			/// <summary>
			/// The face name is a fixed 32-character field that includes the terminating NUL, so at
			/// most 31 characters survive.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string lfFaceName;
		}

		/// <summary>
		/// A delegate handed to native code as a window procedure or callback must stay referenced
		/// for as long as native code may call it. A collected delegate makes the next callback
		/// fail.
		/// </summary>
		public delegate IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
		/// <summary>
		/// Returning false stops EnumDisplayMonitors early.
		/// </summary>
		public delegate bool MonitorEnumDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);
		public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

		// messages
		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageW", SetLastError = true)]
		public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// WM_COPYDATA data is only valid while the send is in progress, so it goes through
		/// SendMessage, never PostMessage. lpData must point to cbData bytes until the call
		/// returns.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageW", SetLastError = true)]
		public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageW", SetLastError = true)]
		public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, string lParam);

		/// <summary>
		/// With HWND_BROADCAST and SMTO_ABORTIFHUNG, a hung window cannot block the caller past
		/// uTimeout. A zero return means failure or timeout.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageTimeoutW", SetLastError = true)]
		public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, UIntPtr wParam, string lParam, uint fuFlags, uint uTimeout, out UIntPtr lpdwResult);

		/// <summary>
		/// The two overloads differ only in the Msg type, so int enum values and uint values from
		/// RegisterWindowMessage both fit.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "PostMessageW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool PostMessage(IntPtr hWnd, int Msg, nint wParam, nint lParam);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "PostMessageW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool PostMessage(IntPtr hWnd, uint Msg, nint wParam, nint lParam);

		/// <summary>
		/// Returns a value in 0xC000..0xFFFF that every process registering the same string shares,
		/// or 0 on failure.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterWindowMessageW", SetLastError = true)]
		public static extern uint RegisterWindowMessage(string lpString);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "PeekMessageW")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool PeekMessage(ref MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool TranslateMessage(ref MSG lpMsg);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "DispatchMessageW")]
		public static extern IntPtr DispatchMessage(ref MSG lpMsg);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "MessageBoxW", SetLastError = true)]
		public static extern int MessageBoxW(IntPtr hWnd, string lpText, string lpCaption, uint uType);

		// windows
		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterClassExW", SetLastError = true)]
		public static extern ushort RegisterClassEx(ref WNDCLASSEX lpwcx);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "UnregisterClassW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool UnregisterClass(string lpClassName, IntPtr hInstance);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateWindowExW", SetLastError = true)]
		public static extern IntPtr CreateWindowEx(uint dwExStyle, string lpClassName, string lpWindowName, uint dwStyle,
			int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

		/// <summary>
		/// Only the thread that created the window can destroy it.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool DestroyWindow(IntPtr hWnd);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "DefWindowProcW")]
		public static extern IntPtr DefWindowProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool UpdateWindow(IntPtr hWnd);

		[DllImport("user32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

		[DllImport("user32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

		// converts the first point of the rectangle (left, top)
		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool ScreenToClient(IntPtr hWnd, ref RECT lpPoint);

		[DllImport("user32.dll", SetLastError = true)]
		public static extern int GetDlgCtrlID(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern IntPtr GetActiveWindow();

		[DllImport("user32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowLongW", SetLastError = true)]
		public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		/// <summary>
		/// GetWindowLongPtrW is exported only by 64-bit user32, so a 32-bit process must call
		/// GetWindowLong instead.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
		public static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SetWindowLongW", SetLastError = true)]
		public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

		/// <summary>
		/// SetWindowLongPtrW is exported only by 64-bit user32, so callers pick SetWindowLongPtr32
		/// or SetWindowLongPtr64 by IntPtr.Size. The wrong one throws EntryPointNotFoundException.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SetWindowLongW", SetLastError = true)]
		public static extern IntPtr SetWindowLongPtr32(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
		public static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

		[DllImport("user32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

		// monitors, DPI, system metrics
		[DllImport("user32.dll")]
		public static extern int GetSystemMetrics(int nIndex);

		[DllImport("user32.dll")]
		public static extern int GetSystemMetricsForDpi(int nIndex, uint dpi);

		[DllImport("user32.dll")]
		public static extern uint GetDpiForSystem();

		/// <summary>
		/// SPI_GETWORKAREA gives the primary monitor's work area, which excludes the taskbar.
		/// uiParam and fWinIni are 0 for this action.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SystemParametersInfoW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, out RECT pvParam, uint fWinIni);

		[DllImport("user32.dll")]
		public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

		[DllImport("user32.dll")]
		public static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetMonitorInfo(IntPtr hMonitor, [In, Out] MONITORINFO lpmi);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetMonitorInfo(IntPtr hMonitor, [In, Out] MONITORINFOEX lpmi);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumDelegate lpfnEnum, IntPtr dwData);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplaySettingsW")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);

		/// <summary>
		/// Returns an HRESULT, 0 on success. dpiX and dpiY are only valid in that case.
		/// </summary>
		[DllImport("shcore.dll")]
		public static extern int GetDpiForMonitor(IntPtr hmonitor, MONITOR_DPI_TYPE dpiType, out uint dpiX, out uint dpiY);

		/// <summary>
		/// Returns an HRESULT. Awareness can be set only once per process, so a later call fails.
		/// </summary>
		[DllImport("shcore.dll")]
		public static extern int SetProcessDpiAwareness(PROCESS_DPI_AWARENESS value);

		[DllImport("user32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetProcessDpiAwarenessContext(nint value);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetProcessDPIAware();

		// GDI
		[DllImport("user32.dll")]
		public static extern IntPtr GetDC(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern IntPtr GetWindowDC(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

		[DllImport("gdi32.dll")]
		public static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

		[DllImport("gdi32.dll", SetLastError = true)]
		public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

		[DllImport("gdi32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool DeleteDC(IntPtr hdc);

		/// <summary>
		/// Returns the previously selected object. Select it back before calling DeleteObject on
		/// the new one, because an object still selected into a DC must not be deleted.
		/// </summary>
		[DllImport("gdi32.dll")]
		public static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

		[DllImport("gdi32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool DeleteObject(IntPtr ho);

		/// <summary>
		/// With DT_CALCRECT nothing is drawn, and lprc's right and bottom are set to the size the
		/// text needs. A cchText of -1 takes the string up to its NUL.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern int DrawTextW(IntPtr hdc, string lpchText, int cchText, ref RECT lprc, uint format);

		[DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateFontIndirectW")]
		public static extern IntPtr CreateFontIndirect([In] LOGFONT lplf);

		/// <summary>
		/// c is the buffer size in characters including the NUL, so the StringBuilder's capacity
		/// must be at least c.
		/// </summary>
		[DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetTextFaceW")]
		public static extern int GetTextFace(IntPtr hdc, int c, StringBuilder lpName);

		/// <summary>
		/// A dwTable of 0 reads from the start of the font file. A null buffer with cjBuffer 0
		/// returns the size needed, and 0xFFFFFFFF signals failure.
		/// </summary>
		[DllImport("gdi32.dll")]
		public static extern uint GetFontData(IntPtr hdc, uint dwTable, uint dwOffset, byte[] pvBuffer, uint cjBuffer);
	}
}
