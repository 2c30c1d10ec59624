using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Utils
{
	// advapi32 declarations: access tokens and the service control manager
	public static partial class NativeMethods
	{
		public const uint TOKEN_DUPLICATE = 0x0002;
		public const uint TOKEN_QUERY = 0x0008;

		public const uint SC_MANAGER_CONNECT = 0x0001;
		public const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
		public const uint SERVICE_QUERY_CONFIG = 0x0001;
		public const uint SERVICE_CHANGE_CONFIG = 0x0002;
		public const uint SERVICE_ALL_ACCESS = 0xF01FF;
		public const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
		public const uint SERVICE_ERROR_NORMAL = 0x00000001;
		/// <summary>
		/// Pass this for a numeric argument of ChangeServiceConfig to leave that setting as it is.
		/// </summary>
		public const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
		public const uint SERVICE_CONFIG_DESCRIPTION = 1;
		public const uint SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3;

		public enum TOKEN_INFORMATION_CLASS
		{
			TokenElevationType = 18,
			TokenLinkedToken = 19,
			TokenElevation = 20,
			TokenIntegrityLevel = 25,
		}

		public enum TOKEN_ELEVATION_TYPE
		{
			TokenElevationTypeDefault = 1,
			TokenElevationTypeFull = 2,
			TokenElevationTypeLimited = 3,
		}

		public enum SECURITY_IMPERSONATION_LEVEL
		{
			SecurityAnonymous = 0,
			SecurityIdentification = 1,
			SecurityImpersonation = 2,
			SecurityDelegation = 3,
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct TOKEN_ELEVATION
		{
			/// <summary>
			/// Nonzero means the token is elevated.
			/// </summary>
			public int TokenIsElevated;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct SID_AND_ATTRIBUTES
		{
			public IntPtr Sid;
			public uint Attributes;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct TOKEN_MANDATORY_LABEL
		{
			public SID_AND_ATTRIBUTES Label;
		}

		/// <summary>
		/// This is a class rather than a struct so Marshal.PtrToStructure can fill it from the
		/// buffer QueryServiceConfig writes. The field order must match the native layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public class QUERY_SERVICE_CONFIG
		{
			public uint dwServiceType;
			public uint dwStartType;
			public uint dwErrorControl;
			public string lpBinaryPathName;
			public string lpLoadOrderGroup;
			public uint dwTagId;
			public string lpDependencies;
			public string lpServiceStartName;
			public string lpDisplayName;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct SERVICE_DESCRIPTION
		{
			public string lpDescription;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct SERVICE_DELAYED_AUTO_START_INFO
		{
			/// <summary>
			/// Marshals as a 4-byte Win32 BOOL to match the native field.
			/// </summary>
			[MarshalAs(UnmanagedType.Bool)]
			public bool fDelayedAutostart;
		}

		// An access token handle, closed by CloseHandle
		public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
		{
			/// <summary>
			/// The marshaler uses this parameterless constructor to create the instance returned
			/// through an out parameter.
			/// </summary>
			private SafeTokenHandle() : base(true) { }

			public SafeTokenHandle(IntPtr handle) : base(true)
			{
				SetHandle(handle);
			}

			protected override bool ReleaseHandle() => CloseHandle(handle);
		}

		[DllImport("advapi32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool OpenProcessToken(IntPtr ProcessHandle, uint DesiredAccess, out SafeTokenHandle TokenHandle);

		/// <summary>
		/// When the buffer is too small, ReturnLength reports the size needed, as with
		/// QueryServiceConfig.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetTokenInformation(SafeTokenHandle TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass,
			IntPtr TokenInformation, int TokenInformationLength, out int ReturnLength);

		[DllImport("advapi32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool DuplicateToken(SafeTokenHandle ExistingTokenHandle, SECURITY_IMPERSONATION_LEVEL ImpersonationLevel, out SafeTokenHandle DuplicateTokenHandle);

		/// <summary>
		/// The result points into the SID itself, so it is valid only while the buffer holding the
		/// SID stays allocated.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern IntPtr GetSidSubAuthority(IntPtr pSid, uint nSubAuthority);

		/// <summary>
		/// Returns zero on failure. Release the handle with CloseServiceHandle.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW", SetLastError = true)]
		public static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW", SetLastError = true)]
		public static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

		/// <summary>
		/// A null lpdwTagId array marshals as a null pointer. The returned handle is zero on
		/// failure and must be released with CloseServiceHandle.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateServiceW", SetLastError = true)]
		public static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, uint dwDesiredAccess,
			uint dwServiceType, uint dwStartType, uint dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup,
			uint[] lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

		/// <summary>
		/// lpdwTagId is a raw pointer so zero can be passed when no tag is wanted. Null strings
		/// leave those settings unchanged.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfigW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool ChangeServiceConfig(IntPtr hService, uint dwServiceType, uint dwStartType, uint dwErrorControl,
			string lpBinaryPathName, string lpLoadOrderGroup, nint lpdwTagId, string lpDependencies, string lpServiceStartName,
			string lpPassword, string lpDisplayName);

		[DllImport("advapi32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool DeleteService(IntPtr hService);

		[DllImport("advapi32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool CloseServiceHandle(IntPtr hSCObject);

		/// <summary>
		/// Called with a buffer that is too small, this returns false and sets pcbBytesNeeded to
		/// the size to allocate.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryServiceConfigW", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool QueryServiceConfig(IntPtr hService, IntPtr lpServiceConfig, uint cbBufSize, out uint pcbBytesNeeded);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryServiceConfig2W", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool QueryServiceConfig2(IntPtr hService, uint dwInfoLevel, IntPtr lpBuffer, uint cbBufSize, out uint pcbBytesNeeded);
	}
}
