/*
 * Detects the running Windows version once, in the static constructor, and exposes it through
 * static properties. GetOS starts from Environment.OSVersion, may replace the numbers with
 * GetRealOsVersion or RtlGetVersion, branches by platform and version into a WinVersion, and
 * derives Name from the enum member's name. For Vista and later it maps GetProductInfo's product
 * type to an Edition string. Workstation and server are told apart with IsOS, and build numbers
 * separate Windows 10 from 11 and the server releases. ReleaseId, DisplayVersion and UBR are read
 * lazily from the CurrentVersion registry key, and FullName and DetailedDescription compose
 * display text from all of these.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System;

namespace Utils
{
	public static class OSVersionInfo
	{
		/// <summary>
		/// Declaration order matters: GetOS and DetailedDescription compare with &gt;= against
		/// WinVista and Win10, so every member declared after them, server members included, counts
		/// as that release or later.
		/// </summary>
		public enum WinVersion
		{
			Win95 = 0,
			Win95_OSR1,
			Win95_OSR2,
			Win98,
			Win98_SE,
			WinME,
			WinNT351,
			WinNT4,
			Win2000,
			WinXP,
			Win2003,
			WinVista,
			Win7,
			Win2008,
			Win2008_R2,
			Win2012,
			Win2012_R2,
			Win8,
			Win81,
			Win10,
			Win2016,
			Win2019,
			Win11,
			Win2022,
			Win2025,

			Unknown = -1
		}
		private static XmlLogger log;
		/// <summary>
		/// Stays Unknown when the platform or version numbers match no case in GetOS, or when
		/// detection throws first.
		/// </summary>
		public static WinVersion VersionNumber { get; private set; } = WinVersion.Unknown;
		public static string Name { get; private set; } = "Unknown";
		public static string Edition { get; private set; } = "";
		public static int Minor { get; private set; } = 0;
		public static int Major { get; private set; } = 0;
		public static int Build { get; private set; } = 0;
		public static int SpMajor { get; private set; } = 0;
		public static int SpMinor { get; private set; } = 0;
		private static string releaseId;
		/// <summary>
		/// The ??= keeps the registry string after the first access; a null result would be read
		/// again on the next access.
		/// </summary>
		public static string ReleaseId => releaseId ??= GetWin10Details("ReleaseId", "");
		private static string displayVersion;
		public static string DisplayVersion => displayVersion ??= GetWin10Details("DisplayVersion", "");
		private static int? ubr;
		/// <summary>
		/// UBR is cached as a nullable int, so after the first read even a fallback 0 is kept.
		/// </summary>
		public static int UBR => ubr ??= GetWin10Details("UBR", 0);

		public static string FullName
		{
			get
			{
				// Example: Name "Win11" becomes "Windows 11", and an edition "Windows 10 Pro" is
				// cut to "Pro", giving "Windows 11 Pro (Version 10.0.22631)"; "Unknown" contains
				// no "Win" and stays unchanged.
				string r = Name.Replace("Win", "Windows ");

				if(!Edition.IsNullOrEmpty())
				{
					if(Edition.StartsWith("Windows 10 "))
						r += " " + Edition.Replace("Windows 10 ", "");
					else
						r += " " + Edition;
				}

				r += $" (Version {Major}.{Minor}.{Build})";

				return r;
			}
		}

		public static string DetailedDescription
		{
			get
			{
				string r = Name.Replace("Win", "Windows ");

				if(!Edition.IsNullOrEmpty())
				{
					if(Edition.StartsWith("Windows 10 "))
						r += " " + Edition.Replace("Windows 10 ", "");
					else
						r += " " + Edition;
				}

				// Win10 and every member declared after it, including Win11 and the server
				// releases, get DisplayVersion and UBR from the registry; earlier releases get
				// only the numeric version.
				if(VersionNumber >= WinVersion.Win10)
					r += $" ({(Environment.Is64BitOperatingSystem ? "x64" : "x86")}). Version {DisplayVersion} (Build {Major}.{Minor}.{Build}.{UBR})";
				else
					r += $" ({(Environment.Is64BitOperatingSystem ? "x64" : "x86")}). (Version {Major}.{Minor}.{Build})";

				return r;
			}
		}

		static OSVersionInfo()
		{
			// Property initializers run before this body, so VersionNumber is always Unknown here
			// and GetOS runs once, when the type is first used.
			if(VersionNumber == WinVersion.Unknown)
				GetOS();
		}

		private static void GetOS()
		{
			// Any exception ends detection early; properties already assigned keep their values
			// and the rest keep their defaults.
			try
			{
				// These starting numbers may be replaced below by GetRealOsVersion or
				// RtlGetVersion.
				OperatingSystem sysver = Environment.OSVersion;
				Major = sysver.Version.Major;
				Minor = sysver.Version.Minor;
				Build = sysver.Version.Build;

				log?.Info($"Environment: {Major}.{Minor}.{Build}; Platform: {sysver.Platform}");

				switch(sysver.Platform)
				{
					case PlatformID.Win32Windows:
						ForWin32Windows();
						break;

					case PlatformID.Win32NT:
						ForWin32NT();
						break;
				}

				// The enum member name becomes the display name, e.g. WinVersion.Win2019 gives
				// "Win2019".
				Name = VersionNumber.ToString();

				// Acquire edition info if OS is Vista or later

				if(VersionNumber >= WinVersion.WinVista)
				{
					// SpMajor and SpMinor are set only by DetectWin10Details, so for Vista through
					// 8.1 they are still 0 here.
					NativeMethods.GetProductInfo(Major, Minor, SpMajor, SpMinor, out int pt);

					// Product types absent from the table are shown as eight hex digits, e.g. 255
					// becomes "0x000000FF".
					Edition = pt switch
					{
						0x00000006 => "Business",
						0x00000010 => "Business N",
						0x00000012 => "HPC Edition",
						0x00000040 => "Server Hyper Core V",
						0x00000065 => "Windows 10 Home",
						0x00000063 => "Windows 10 Home China",
						0x00000062 => "Windows 10 Home N",
						0x00000064 => "Windows 10 Home Single Language",
						0x00000050 => "Server Datacenter (evaluation installation)",
						0x00000091 => "Server Datacenter, Semi-Annual Channel (core installation)",
						0x00000092 => "Server Standard, Semi-Annual Channel (core installation)",
						0x00000008 =>
							"Server Datacenter (full installation. For Server Core installations of Windows Server 2012 and later, use the method, Determining whether Server Core is running.)",
						0x0000000C => "Server Datacenter (core installation, Windows Server 2008 R2 and earlier)",
						0x00000027 => "Server Datacenter without Hyper-V (core installation)",
						0x00000025 => "Server Datacenter without Hyper-V (full installation)",
						0x00000079 => "Windows 10 Education",
						0x0000007A => "Windows 10 Education N",
						0x00000004 => "Windows 10 Enterprise",
						0x00000046 => "Windows 10 Enterprise E",
						0x00000048 => "Windows 10 Enterprise Evaluation",
						0x0000001B => "Windows 10 Enterprise N",
						0x00000054 => "Windows 10 Enterprise N Evaluation",
						0x0000007D => "Windows 10 Enterprise 2015 LTSB",
						0x00000081 => "Windows 10 Enterprise 2015 LTSB Evaluation",
						0x0000007E => "Windows 10 Enterprise 2015 LTSB N",
						0x00000082 => "Windows 10 Enterprise 2015 LTSB N Evaluation",
						0x0000000A => "Server Enterprise (full installation)",
						0x0000000E => "Server Enterprise (core installation)",
						0x00000029 => "Server Enterprise without Hyper-V (core installation)",
						0x0000000F => "Server Enterprise for Itanium-based Systems",
						0x00000026 => "Server Enterprise without Hyper-V (full installation)",
						0x0000003C => "Windows Essential Server Solution Additional",
						0x0000003E => "Windows Essential Server Solution Additional SVC",
						0x0000003B => "Windows Essential Server Solution Management",
						0x0000003D => "Windows Essential Server Solution Management SVC",
						0x00000002 => "Home Basic",
						0x00000043 => "Not supported",
						0x00000005 => "Home Basic N",
						0x00000003 => "Home Premium",
						0x00000044 => "Not supported",
						0x0000001A => "Home Premium N",
						0x00000022 => "Windows Home Server 2011",
						0x00000013 => "Windows Storage Server 2008 R2 Essentials",
						0x0000002A => "Microsoft Hyper-V Server",
						0x0000007B => "Windows 10 IoT Core",
						0x00000083 => "Windows 10 IoT Core Commercial",
						0x0000001E => "Windows Essential Business Server Management Server",
						0x00000020 => "Windows Essential Business Server Messaging Server",
						0x0000001F => "Windows Essential Business Server Security Server",
						0x00000068 => "Windows 10 Mobile",
						0x00000085 => "Windows 10 Mobile Enterprise",
						0x0000004D => "Windows MultiPoint Server Premium (full installation)",
						0x0000004C => "Windows MultiPoint Server Standard (full installation)",
						0x000000A1 => "Windows 10 Pro for Workstations",
						0x000000A2 => "Windows 10 Pro for Workstations N",
						0x00000030 => "Windows 10 Pro",
						0x00000045 => "Not supported",
						0x00000031 => "Windows 10 Pro N",
						0x00000067 => "Professional with Media Center",
						0x00000032 => "Windows Small Business Server 2011 Essentials",
						0x00000036 => "Server For SB Solutions EM",
						0x00000033 => "Server For SB Solutions",
						0x00000037 => "Server For SB Solutions EM",
						0x00000018 => "Windows Server 2008 for Windows Essential Server Solutions",
						0x00000023 => "Windows Server 2008 without Hyper-V for Windows Essential Server Solutions",
						0x00000021 => "Server Foundation",
						0x00000009 => "Windows Small Business Server",
						0x00000019 => "Small Business Server Premium",
						0x0000003F => "Small Business Server Premium (core installation)",
						0x00000038 => "Windows MultiPoint Server",
						0x0000004F => "Server Standard (evaluation installation)",
						0x00000007 =>
							"Server Standard (full installation. For Server Core installations of Windows Server 2012 and later, use the method, Determining whether Server Core is running.)",
						0x0000000D => "Server Standard (core installation, Windows Server 2008 R2 and earlier)",
						0x00000028 => "Server Standard without Hyper-V (core installation)",
						0x00000024 => "Server Standard without Hyper-V",
						0x00000034 => "Server Solutions Premium",
						0x00000035 => "Server Solutions Premium (core installation)",
						0x0000000B => "Starter",
						0x00000042 => "Not supported",
						0x0000002F => "Starter N",
						0x00000017 => "Storage Server Enterprise",
						0x0000002E => "Storage Server Enterprise (core installation)",
						0x00000014 => "Storage Server Express",
						0x0000002B => "Storage Server Express (core installation)",
						0x00000060 => "Storage Server Standard (evaluation installation)",
						0x00000015 => "Storage Server Standard",
						0x0000002C => "Storage Server Standard (core installation)",
						0x0000005F => "Storage Server Workgroup (evaluation installation)",
						0x00000016 => "Storage Server Workgroup",
						0x0000002D => "Storage Server Workgroup (core installation)",
						0x00000001 => "Ultimate",
						0x00000047 => "Not supported",
						0x0000001C => "Ultimate N",
						0x00000000 => "An unknown product",
						0x00000011 => "Web Server (full installation)",
						0x0000001D => "Web Server (core installation)",
						_ => $"0x{pt:X8}"
					};
				}
			}
			catch
			{
			}


			void ForWin32Windows()
			{
				// Minor selects the 9x release; any other minor value leaves VersionNumber as
				// Unknown.
				switch(Minor)
				{
					case 0:
						VersionNumber = WinVersion.Win95;
						break;

					case 10:
						if(Environment.OSVersion.Version.Revision.ToString() == "2222A")
						{
							VersionNumber = WinVersion.Win98_SE;
						}
						else
						{
							VersionNumber = WinVersion.Win98;
						}

						break;

					case 90:
						VersionNumber = WinVersion.WinME;
						break;
				}
			}

			void ForWin32NT()
			{
				// GetRealOsVersion is consulted only when the reported version is 6.2 or higher,
				// and its numbers replace the reported ones only when it returns true.
				if(Major == 6 && Minor >= 2 && Win32.GetRealOsVersion(out int major, out int minor, out _, out int build))
				{
					Major = major;
					Minor = minor;
					Build = build;
					log?.Info($"NT: GetRealOsVersion(): {Major}.{Minor}.{Build}");
				}

				// Major 6 splits into Vista through 8.1 by minor version, each paired with its
				// server counterpart through IsWindowsWorkstation; 6.4 and 10 both go to
				// DetectWin10Details, and unmatched combinations leave Unknown.
				switch(Major)
				{
					case 3:
						VersionNumber = WinVersion.WinNT351;
						break;

					case 4:
						VersionNumber = WinVersion.WinNT4;
						break;

					case 5:
						switch(Minor)
						{
							case 0:
								VersionNumber = WinVersion.Win2000;
								break;

							case 1:
								VersionNumber = WinVersion.WinXP;
								break;

							case 2:
								VersionNumber = WinVersion.Win2003;
								break;
						}

						break;

					case 6:
						switch(Minor)
						{
							case 0:
								VersionNumber = IsWindowsWorkstation() ? WinVersion.WinVista : WinVersion.Win2008;
								break;

							case 1:
								VersionNumber = IsWindowsWorkstation() ? WinVersion.Win7 : WinVersion.Win2008_R2;
								break;

							case 2:
								VersionNumber = IsWindowsWorkstation() ? WinVersion.Win8 : WinVersion.Win2012;
								break;

							case 3:
								VersionNumber = IsWindowsWorkstation() ? WinVersion.Win81 : WinVersion.Win2012_R2;
								break;

							case 4:
								DetectWin10Details();
								break;
						}

						break;

					case 10:
						DetectWin10Details();
						break;
				}
			}

			void DetectWin10Details()
			{
				// RtlGetVersion requires dwOSVersionInfoSize to hold the structure size before the
				// call.
				NativeMethods.OSVERSIONINFOEXW osversioninfo = new NativeMethods.OSVERSIONINFOEXW
				{
					dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEXW))
				};

				NativeMethods.RtlGetVersion(ref osversioninfo);
				
				// Build is overwritten with RtlGetVersion's value; this is the only place that
				// sets the service-pack numbers.
				Build = osversioninfo.dwBuildNumber;
				SpMajor = osversioninfo.wServicePackMajor;
				SpMinor = osversioninfo.wServicePackMinor;

				if(IsWindowsWorkstation())
				{
					VersionNumber = WinVersion.Win10;
					
					// The build threshold applies only when the reported major is above 6, so a
					// 6.4 system stays Win10; e.g. build 22631 gives Win11 and 19045 stays Win10.
					if(osversioninfo.dwMajorVersion > 6)
					{
						if(Build >= 22000)
						{
							VersionNumber = WinVersion.Win11;
						}
						else
						{
							VersionNumber = WinVersion.Win10;
						}
					}
				}
				else
				{
					// Server releases are told apart only by build: 17763 to 20347 is Win2019,
					// 20348 to 26039 Win2022, 26040 and above Win2025; anything below 17763,
					// including builds under 14393, stays Win2016.
					VersionNumber = WinVersion.Win2016;
					
					if(osversioninfo.dwMajorVersion > 6)
					{
						if(Build >= 14393 && Build < 17763)
						{
							VersionNumber = WinVersion.Win2016;
						}
						else if(Build >= 17763 && Build < 20348)
						{
							VersionNumber = WinVersion.Win2019;
						}
						else if(Build >= 20348 && Build < 26040)
						{
							VersionNumber = WinVersion.Win2022;
						}
						else if(Build >= 26040)
						{
							VersionNumber = WinVersion.Win2025;
						}
					}
				}
			}
		}

		public static bool IsWindowsServer()
		{
			// IsOS with OS_ANYSERVER decides server versus workstation for every classification
			// above.
			return NativeMethods.IsOS((int)NativeMethods.OsType.OS_ANYSERVER);
		}

		public static bool IsWindowsWorkstation()
		{
			return !IsWindowsServer();
		}

		private const string pathToCurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

		private static string GetWin10Details(string name, string defValue)
		{
			// Reads a string value from the HKLM CurrentVersion key, with defValue passed to the
			// helper as the fallback.
			return Win32.RegGetStringOrExpandString(RegistryHive.LocalMachine, pathToCurrentVersion, name, defValue);
		}

		private static int GetWin10Details(string name, int defValue)
		{
			// Any result that isn't a boxed int yields defValue, so UBR becomes 0 in that case.
			object v = Win32.RegGetValue(RegistryHive.LocalMachine, pathToCurrentVersion, name, defValue);

			if(v is int value)
				return value;
			
			return defValue;
		}
	}
}
