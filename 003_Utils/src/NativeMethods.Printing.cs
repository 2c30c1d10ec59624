using System;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Utils
{
	// winspool declarations: printers, drivers, DEVMODE, raw printing
	public static partial class NativeMethods
	{
		/// <summary>
		/// Orientation and duplex values take effect only when the matching bit is set in dmFields.
		/// </summary>
		public const short DMORIENT_PORTRAIT = 1;
		public const short DMORIENT_LANDSCAPE = 2;
		public const short DMDUP_SIMPLEX = 1;
		public const short DMDUP_VERTICAL = 2;
		public const short DMDUP_HORIZONTAL = 3;
		public const uint PRINTER_OPTION_NO_CACHE = 1;

		[Flags]
		public enum PrinterEnumFlags : uint
		{
			PRINTER_ENUM_LOCAL = 0x00000002,
			PRINTER_ENUM_CONNECTIONS = 0x00000004,
		}

		[Flags]
		public enum PRINTER_ATTRIBUTE : uint
		{
			PRINTER_ATTRIBUTE_NETWORK = 0x00000010,
			PRINTER_ATTRIBUTE_LOCAL = 0x00000040,
		}

		// DEVMODEW with the printer part of its unions
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DEVMODE
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
			public char[] dmDeviceName;
			public ushort dmSpecVersion;
			public ushort dmDriverVersion;
			public ushort dmSize;
			public ushort dmDriverExtra;
			public uint dmFields;
			public short dmOrientation;
			public short dmPaperSize;
			public short dmPaperLength;
			public short dmPaperWidth;
			public short dmScale;
			public short dmCopies;
			public short dmDefaultSource;
			public short dmPrintQuality;
			public short dmColor;
			public short dmDuplex;
			public short dmYResolution;
			public short dmTTOption;
			public short dmCollate;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
			public char[] dmFormName;
			public ushort dmLogPixels;
			public uint dmBitsPerPel;
			public uint dmPelsWidth;
			public uint dmPelsHeight;
			public uint dmNup;
			public uint dmDisplayFrequency;
			public uint dmICMMethod;
			public uint dmICMIntent;
			public uint dmMediaType;
			public uint dmDitherType;
			public uint dmReserved1;
			public uint dmReserved2;
			public uint dmPanningWidth;
			public uint dmPanningHeight;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PRINTER_INFO_1
		{
			public uint Flags;
			public string pDescription;
			public string pName;
			public string pComment;
		}

		/// <summary>
		/// pDevMode and the string fields point into the buffer filled by GetPrinter or
		/// EnumPrinters. They are valid only while that buffer is still allocated.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PRINTER_INFO_2
		{
			public string pServerName;
			public string pPrinterName;
			public string pShareName;
			public string pPortName;
			public string pDriverName;
			public string pComment;
			public string pLocation;
			public IntPtr pDevMode;
			public string pSepFile;
			public string pPrintProcessor;
			public string pDatatype;
			public string pParameters;
			public IntPtr pSecurityDescriptor;
			public PRINTER_ATTRIBUTE Attributes;
			public uint Priority;
			public uint DefaultPriority;
			public uint StartTime;
			public uint UntilTime;
			public uint Status;
			public uint cJobs;
			public uint AveragePPM;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PRINTER_INFO_4
		{
			public string pPrinterName;
			public string pServerName;
			public PRINTER_ATTRIBUTE Attributes;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PRINTER_INFO_5
		{
			public string pPrinterName;
			public string pPortName;
			public PRINTER_ATTRIBUTE Attributes;
			public uint DeviceNotSelectedTimeout;
			public uint TransmissionRetryTimeout;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct PRINTER_DEFAULTS
		{
			public IntPtr DataType;
			public IntPtr DevMode;
			public uint DesiredAccess;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct PRINTER_OPTIONS
		{
			public uint cbSize;
			public uint dwFlags;
		}

		/// <summary>
		/// The multi-sz fields stay IntPtr because string marshaling would stop at the first null.
		/// Read them entry by entry until an empty string.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DRIVER_INFO_8
		{
			public uint cVersion;
			public string pName;
			public string pEnvironment;
			public string pDriverPath;
			public string pDataFile;
			public string pConfigFile;
			public string pHelpFile;
			public IntPtr pDependentFiles;      // multi-sz
			public string pMonitorName;
			public string pDefaultDataType;
			public IntPtr pszzPreviousNames;    // multi-sz
			public FILETIME ftDriverDate;
			public ulong dwlDriverVersion;
			public string pszMfgName;
			public string pszOEMUrl;
			public string pszHardwareID;
			public string pszProvider;
			public string pszPrintProcessor;
			public string pszVendorSetup;
			public IntPtr pszzColorProfiles;    // multi-sz
			public string pszInfPath;
			public uint dwPrinterDriverAttributes;
			public IntPtr pszzCoreDriverDependencies;   // multi-sz
			public FILETIME ftMinInboxDriverVerDate;
			public ulong dwlMinInboxDriverVerVersion;
		}

		/// <summary>
		/// This is a class, so it is marshaled as a pointer to the struct. A pDatatype of "RAW"
		/// makes WritePrinter bytes reach the printer without processing.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public class DOC_INFO_1W
		{
			public string pDocName;
			public string pOutputFile;
			public string pDatatype;
		}

		/// <summary>
		/// Use two calls. The first, with cbBuf = 0, fails with ERROR_INSUFFICIENT_BUFFER and sets
		/// pcbNeeded; the second uses a buffer of that size. The buffer then starts with pcReturned
		/// structs of the requested Level, with their strings stored after them.
		/// </summary>
		[DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "EnumPrintersW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool EnumPrinters(PrinterEnumFlags Flags, string Name, uint Level, IntPtr pPrinterEnum, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

		[DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "OpenPrinterW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

		/// <summary>
		/// Set cbSize to the size of PRINTER_OPTIONS. PRINTER_OPTION_NO_CACHE opens the printer
		/// without cached printer data.
		/// </summary>
		[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool OpenPrinter2W(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault, ref PRINTER_OPTIONS pOptions);

		[DllImport("winspool.drv", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool ClosePrinter(IntPtr hPrinter);

		/// <summary>
		/// This uses the same two-call size pattern as EnumPrinters, with pcbNeeded reported on the
		/// first, failing call.
		/// </summary>
		[DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "GetPrinterW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetPrinter(IntPtr hPrinter, uint Level, IntPtr pPrinter, uint cbBuf, out uint pcbNeeded);

		[DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "SetPrinterW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetPrinter(IntPtr hPrinter, uint Level, IntPtr pPrinter, uint Command);

		[DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "SetDefaultPrinterW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetDefaultPrinter(string pszPrinter);

		[DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "GetPrinterDriverW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetPrinterDriver(IntPtr hPrinter, string pEnvironment, uint Level, IntPtr pDriverInfo, uint cbBuf, out uint pcbNeeded);

		/// <summary>
		/// With fMode = 0 the result is the byte size of the full DEVMODE, private part included.
		/// Allocate that many bytes for pDevModeOutput. Negative results mean failure.
		/// </summary>
		[DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "DocumentPropertiesW", SetLastError = true)]
		public static extern int DocumentProperties(IntPtr hWnd, IntPtr hPrinter, string pDeviceName, IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);

		[DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "AdvancedDocumentPropertiesW", SetLastError = true)]
		public static extern int AdvancedDocumentProperties(IntPtr hWnd, IntPtr hPrinter, string pDeviceName, IntPtr pDevModeOutput, IntPtr pDevModeInput);

		/// <summary>
		/// This returns the job id, or 0 on failure. Calls must nest: StartDocPrinter,
		/// StartPagePrinter, WritePrinter, EndPagePrinter, EndDocPrinter, then ClosePrinter.
		/// </summary>
		[DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "StartDocPrinterW", SetLastError = true)]
		public static extern int StartDocPrinter(IntPtr hPrinter, uint Level, [In] DOC_INFO_1W pDocInfo);

		[DllImport("winspool.drv", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool StartPagePrinter(IntPtr hPrinter);

		/// <summary>
		/// pcWritten can be less than cbBuf, so keep writing the remainder until all bytes are
		/// sent.
		/// </summary>
		[DllImport("winspool.drv", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBuf, uint cbBuf, out uint pcWritten);

		[DllImport("winspool.drv", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool EndPagePrinter(IntPtr hPrinter);

		[DllImport("winspool.drv", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool EndDocPrinter(IntPtr hPrinter);
	}
}
