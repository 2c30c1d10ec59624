using System;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Utils
{
	// kernel32/ntdll declarations: processes, memory, files, console, OS version, locale
	public static partial class NativeMethods
	{
		/// <summary>
		/// CreateFile, CreateToolhelp32Snapshot and FindFirstFile report failure with this value,
		/// not zero. Compare their IntPtr results against new IntPtr(INVALID_HANDLE_VALUE). That
		/// constructor sign-extends, so the test also matches on 64-bit.
		/// </summary>
		public const int INVALID_HANDLE_VALUE = -1;
		public const int ERROR_FILE_NOT_FOUND = 2;
		public const int ERROR_INSUFFICIENT_BUFFER = 122;
		/// <summary>
		/// RtlGetVersion returns an NTSTATUS and never sets the thread's last error, so check its
		/// result against this value.
		/// </summary>
		public const int STATUS_SUCCESS = 0;

		public const uint PROCESS_TERMINATE = 0x0001;
		public const uint PROCESS_QUERY_INFORMATION = 0x0400;
		public const uint TH32CS_SNAPPROCESS = 0x00000002;
		public const int STARTF_USESHOWWINDOW = 0x00000001;
		public const int STARTF_FORCEOFFFEEDBACK = 0x00000080;

		public const uint MEM_COMMIT = 0x1000;
		public const uint MEM_RESERVE = 0x2000;
		public const uint MEM_RELEASE = 0x8000;
		public const uint PAGE_READWRITE = 0x04;
		public const uint PAGE_EXECUTE_READWRITE = 0x40;
		public const uint LMEM_FIXED = 0x0000;

		public const uint GENERIC_READ = 0x80000000;
		public const uint FILE_SHARE_READ = 0x00000001;
		public const uint OPEN_EXISTING = 3;
		public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

		/// <summary>
		/// OR this into the mode read by GetConsoleMode before calling SetConsoleMode. Writing it
		/// alone would clear the console's other mode flags.
		/// </summary>
		public const uint ENABLE_VIRTUAL_TERMINAL_PROCESSING = 0x0004;

		public const int VER_PLATFORM_WIN32_NT = 2;
		public const uint VER_MINORVERSION = 0x0000001;
		public const uint VER_MAJORVERSION = 0x0000002;
		public const uint VER_PLATFORMID = 0x0000008;
		public const byte VER_EQUAL = 1;
		public const byte VER_GREATER_EQUAL = 3;

		public const int LOCALE_SYSTEM_DEFAULT = 0x0800;
		public const int LOCALE_USER_DEFAULT = 0x0400;

		/// <summary>
		/// OR LOCALE_RETURN_NUMBER with a numeric type such as LOCALE_IMEASURE to get a number
		/// instead of text. Use it only with the ref uint overload of GetLocaleInfo.
		/// </summary>
		[Flags]
		public enum LCTYPE : uint
		{
			LOCALE_IMEASURE = 0x0000000D,
			LOCALE_SISO639LANGNAME = 0x00000059,
			LOCALE_SISO3166CTRYNAME = 0x0000005A,
			LOCALE_RETURN_NUMBER = 0x20000000,
		}

		/// <summary>
		/// These are the values LOCALE_IMEASURE | LOCALE_RETURN_NUMBER writes into the uint.
		/// </summary>
		public enum MEASUREMENTSYSTEM : uint
		{
			Metric = 0,
			US = 1,
		}

		public enum StdHandle : int
		{
			Stdin = -10,
			Stdout = -11,
			Stderr = -12,
		}

		public enum Win32FileType : uint
		{
			Unknown = 0x0000,
			Disk = 0x0001,
			Char = 0x0002,
			Pipe = 0x0003,
		}

		public enum CtrlTypes : uint
		{
			CTRL_C_EVENT = 0,
			CTRL_BREAK_EVENT = 1,
			CTRL_CLOSE_EVENT = 2,
			CTRL_LOGOFF_EVENT = 5,
			CTRL_SHUTDOWN_EVENT = 6,
		}

		/// <summary>
		/// Native code keeps only a function pointer to this delegate. The instance passed to
		/// SetConsoleCtrlHandler must stay referenced from managed code while it is registered, or
		/// the garbage collector can reclaim it before the next console event.
		/// </summary>
		public delegate bool HandlerRoutine(CtrlTypes CtrlType);

		[StructLayout(LayoutKind.Sequential)]
		public struct Coord
		{
			public short X;
			public short Y;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct SmallRect
		{
			public short Left;
			public short Top;
			public short Right;
			public short Bottom;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct ConsoleScreenBufferInfo
		{
			public Coord dwSize;
			public Coord dwCursorPosition;
			public ushort wAttributes;
			public SmallRect srWindow;
			public Coord dwMaximumWindowSize;
		}

		/// <summary>
		/// Set cb to Marshal.SizeOf&lt;STARTUPINFO&gt;() before CreateProcess. wShowWindow is read
		/// only when dwFlags contains STARTF_USESHOWWINDOW.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct STARTUPINFO
		{
			public int cb;
			public string lpReserved;
			public string lpDesktop;
			public string lpTitle;
			public int dwX;
			public int dwY;
			public int dwXSize;
			public int dwYSize;
			public int dwXCountChars;
			public int dwYCountChars;
			public int dwFillAttribute;
			public int dwFlags;
			public short wShowWindow;
			public short cbReserved2;
			public IntPtr lpReserved2;
			public IntPtr hStdInput;
			public IntPtr hStdOutput;
			public IntPtr hStdError;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct PROCESS_INFORMATION
		{
			public IntPtr hProcess;
			public IntPtr hThread;
			public int dwProcessId;
			public int dwThreadId;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PROCESSENTRY32
		{
			public uint dwSize;
			public uint cntUsage;
			public uint th32ProcessID;
			public IntPtr th32DefaultHeapID;
			public uint th32ModuleID;
			public uint cntThreads;
			public uint th32ParentProcessID;
			public int pcPriClassBase;
			public uint dwFlags;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string szExeFile;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct WIN32_FIND_DATA
		{
			public uint dwFileAttributes;
			public FILETIME ftCreationTime;
			public FILETIME ftLastAccessTime;
			public FILETIME ftLastWriteTime;
			public uint nFileSizeHigh;
			public uint nFileSizeLow;
			public uint dwReserved0;
			public uint dwReserved1;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string cFileName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
			public string cAlternateFileName;
		}

		/// <summary>
		/// Set dwOSVersionInfoSize to the marshaled size of this struct before GetVersionExW or
		/// RtlGetVersion.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct OSVERSIONINFOEXW
		{
			public int dwOSVersionInfoSize;
			public int dwMajorVersion;
			public int dwMinorVersion;
			public int dwBuildNumber;
			public int dwPlatformId;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string szCSDVersion;
			public ushort wServicePackMajor;
			public ushort wServicePackMinor;
			public ushort wSuiteMask;
			public byte wProductType;
			public byte wReserved;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class MEMORYSTATUSEX
		{
			/// <summary>
			/// The size is filled in by the field initializer, so a freshly constructed instance
			/// can go straight to GlobalMemoryStatusEx. As a class it is passed by reference, and
			/// [In, Out] copies the results back.
			/// </summary>
			public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
			public uint dwMemoryLoad;
			public ulong ullTotalPhys;
			public ulong ullAvailPhys;
			public ulong ullTotalPageFile;
			public ulong ullAvailPageFile;
			public ulong ullTotalVirtual;
			public ulong ullAvailVirtual;
			public ulong ullAvailExtendedVirtual;
		}

		// processes
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool CloseHandle(IntPtr hObject);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern uint GetProcessId(IntPtr Process);

		[DllImport("kernel32.dll")]
		public static extern uint GetCurrentProcessId();

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);

		/// <summary>
		/// On success the caller owns hProcess and hThread in PROCESS_INFORMATION and must release
		/// both with CloseHandle.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateProcessW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool CreateProcess(string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
			bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32FirstW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32NextW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

		// memory
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr VirtualAlloc(IntPtr lpAddress, UIntPtr dwSize, uint flAllocationType, uint flProtect);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool VirtualFree(UIntPtr lpAddress, UIntPtr dwSize, uint dwFreeType);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool VirtualProtect(IntPtr lpAddress, IntPtr dwSize, uint flNewProtect, out uint lpflOldProtect);

		[DllImport("kernel32.dll")]
		public static extern void RtlZeroMemory(IntPtr Destination, UIntPtr Length);

		/// <summary>
		/// This binds to RtlMoveMemory, so overlapping source and destination ranges are copied
		/// correctly.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
		public static extern void CopyMemory(IntPtr Destination, IntPtr Source, nuint Length);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr LocalAlloc(uint uFlags, IntPtr uBytes);

		/// <summary>
		/// The result is inverted compared with most calls: zero means success, and the original
		/// handle comes back on failure. GlobalFree behaves the same way.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr LocalFree(IntPtr hMem);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr GlobalLock(IntPtr hMem);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GlobalUnlock(IntPtr hMem);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr GlobalFree(IntPtr hMem);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

		// files, pipes, paths
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateFileW", SetLastError = true)]
		public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
			uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		/// <summary>
		/// This is the same CreateFileW entry point, but the result is wrapped in a SafeFileHandle
		/// that closes on dispose or finalization. Test IsInvalid rather than comparing with
		/// INVALID_HANDLE_VALUE.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateFileW", SetLastError = true)]
		public static extern SafeFileHandle Safe_CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
			uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		/// <summary>
		/// Each long is a FILETIME value: 100-ns ticks since 1601-01-01 UTC, as produced by
		/// DateTime.ToFileTimeUtc. They are passed by ref because the native parameters are
		/// pointers.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetFileTime(SafeFileHandle hFile, ref long lpCreationTime, ref long lpLastAccessTime, ref long lpLastWriteTime);

		/// <summary>
		/// This returns INVALID_HANDLE_VALUE on failure, with last error ERROR_FILE_NOT_FOUND when
		/// nothing matches. A valid handle must be closed with FindClose, not CloseHandle.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindFirstFileW", SetLastError = true)]
		public static extern IntPtr FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindNextFileW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool FindClose(IntPtr hFindFile);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "WaitNamedPipeW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool WaitNamedPipe(string lpNamedPipeName, int nTimeOut);

		/// <summary>
		/// The StringBuilder capacity must be at least cchBuffer. If the buffer is too small, the
		/// result is the required size including the terminator. Otherwise it is the copied length
		/// without the terminator, or 0 on error.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetLongPathNameW", SetLastError = true)]
		public static extern int GetLongPathName(string lpszShortPath, StringBuilder lpszLongPath, int cchBuffer);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern uint GetSystemWow64DirectoryW(StringBuilder lpBuffer, uint uSize);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern uint GetCurrentDirectoryW(uint nBufferLength, StringBuilder lpBuffer);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "ExpandEnvironmentStringsW", SetLastError = true)]
		public static extern int ExpandEnvironmentStrings(string lpSrc, StringBuilder lpDst, int nSize);

		/// <summary>
		/// This returns its error code directly rather than through last error. lpnLength is in/out
		/// and receives the needed length when the buffer is too small.
		/// </summary>
		[DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetGetConnectionW")]
		public static extern int WNetGetConnection(string lpLocalName, StringBuilder lpRemoteName, ref int lpnLength);

		// console
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr GetStdHandle(StdHandle nStdHandle);

		/// <summary>
		/// Telling Char, Disk and Pipe apart shows whether a standard handle is a console or has
		/// been redirected to a file or pipe.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern Win32FileType GetFileType(IntPtr hFile);

		[DllImport("kernel32.dll")]
		public static extern IntPtr GetConsoleWindow();

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetConsoleCtrlHandler(HandlerRoutine HandlerRoutine, bool Add);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetConsoleScreenBufferInfo(IntPtr hConsoleOutput, out ConsoleScreenBufferInfo lpConsoleScreenBufferInfo);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);

		// errors, time, OS version
		[DllImport("kernel32.dll")]
		public static extern uint GetLastError();

		[DllImport("kernel32.dll")]
		public static extern void SetLastError(uint dwErrCode);

		[DllImport("kernel32.dll")]
		public static extern ulong GetTickCount64();

		/// <summary>
		/// The 32-bit millisecond counter wraps after 2^32 ms, about 49.7 days. Subtract two
		/// readings as uint to get elapsed time across one wrap, or use GetTickCount64.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern uint GetTickCount();

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetSystemTimes(out FILETIME lpIdleTime, out FILETIME lpKernelTime, out FILETIME lpUserTime);

		/// <summary>
		/// Depending on the application manifest, the version reported here can be lower than the
		/// running OS. RtlGetVersion is not limited this way.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetVersionExW(ref OSVERSIONINFOEXW osvi);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool VerifyVersionInfoW(ref OSVERSIONINFOEXW lpVersionInformation, uint dwTypeMask, ulong dwlConditionMask);

		/// <summary>
		/// Call this once per VER_* type bit and chain the results. For example, VER_MAJORVERSION
		/// and VER_MINORVERSION both with VER_GREATER_EQUAL, then pass VER_MAJORVERSION |
		/// VER_MINORVERSION to VerifyVersionInfoW.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern ulong VerSetConditionMask(ulong ConditionMask, uint TypeMask, byte Condition);

		[DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
		public static extern int RtlGetVersion(ref OSVERSIONINFOEXW versionInfo);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetProductInfo(int dwOSMajorVersion, int dwOSMinorVersion, int dwSpMajorVersion, int dwSpMinorVersion, out int pdwReturnedProductType);

		// locale
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetLocaleInfoW", SetLastError = true)]
		public static extern int GetLocaleInfo(IntPtr Locale, LCTYPE LCType, StringBuilder lpLCData, int cchData);

		/// <summary>
		/// cchData is counted in UTF-16 chars even for the numeric form, so a uint result needs
		/// cchData = 2.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetLocaleInfoW", SetLastError = true)]
		public static extern int GetLocaleInfo(IntPtr Locale, LCTYPE LCType, ref uint lpLCData, int cchData);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int GetUserDefaultLocaleName(StringBuilder lpLocaleName, int cchLocaleName);
	}
}
