using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Interop;

namespace Utils
{
    /// <summary>
    /// Static helpers over Win32 and shell APIs. Most methods catch all exceptions and report
    /// failure through their return value instead.
    /// </summary>
    public static class Win32
    {
        #region Definitions

        /// <summary>
        /// Win32 WndProc() signature
        /// </summary>
        private delegate IntPtr WndProcDelegate(IntPtr hWnd, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Signature used to call the machine-code stub in GetCpuId. It takes four pointer-size
        /// arguments with the stdcall convention, so on 32-bit the callee removes 16 bytes from the
        /// stack.
        /// </summary>
        [SuppressUnmanagedCodeSecurity()]
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate IntPtr NativeCodeFunP4(IntPtr p1, IntPtr p2, IntPtr p3, IntPtr p4);

        #region MessageBoxW params

        // https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-messageboxw

        /// <summary>
        /// MessageBox(). The message box contains one push button: OK.
        /// </summary>
        public const uint MB_OK = 0x00000000U;

        /// <summary>
        /// MessageBox(). The message box contains two push buttons: OK and Cancel.
        /// </summary>
        public const uint MB_OKCANCEL = 0x00000001U;

        /// <summary>
        /// MessageBox(). The message box contains three push buttons: Abort, Retry, and Ignore.
        /// </summary>
        public const uint MB_ABORTRETRYIGNORE = 0x00000002U;

        /// <summary>
        /// MessageBox(). The message box contains three push buttons: Yes, No, and Cancel.
        /// </summary>
        public const uint MB_YESNOCANCEL = 0x00000003U;

        /// <summary>
        /// MessageBox(). The message box contains two push buttons: Yes and No.
        /// </summary>
        public const uint MB_YESNO = 0x00000004U;

        /// <summary>
        /// MessageBox(). The message box contains two push buttons: Retry and Cancel.
        /// </summary>
        public const uint MB_RETRYCANCEL = 0x00000005U;

        /// <summary>
        /// MessageBox(). The message box contains three push buttons: Cancel, Try Again, Continue. 
        /// </summary>
        public const uint MB_CANCELTRYCONTINUE = 0x00000006U;

        /// <summary>
        /// MessageBox(). A stop-sign icon appears in the message box. (Equivalent to MessageBox.Show(MessageBoxButtons.None, MessageBoxIcon.Error))
        /// </summary>
        public const uint MB_ICONERROR = 0x00000010U;      //same result as MB_ICONSTOP     

        /// <summary>
        /// MessageBox(). A question-mark icon appears in the message box. The question-mark message icon is no longer recommended because it does not clearly represent a specific type of message and because the phrasing of a message as a question could apply to any message type. In addition, users can confuse the message symbol question mark with Help information. Therefore, do not use this question mark message symbol in your message boxes. The system continues to support its inclusion only for backward compatibility. (Equivalent to MessageBox.Show(MessageBoxButtons.None, MessageBoxIcon.Question).
        /// </summary>
        public const uint MB_ICONQUESTION = 0x00000020U;

        /// <summary>
        /// MessageBox(). An exclamation-point icon appears in the message box. (Equivalent to MessageBox.Show(MessageBoxButtons.None, MessageBoxIcon.Warning)
        /// </summary>
        public const uint MB_ICONWARNING = 0x00000030U;  //same result as MB_ICONEXCLAMATION

        /// <summary>
        /// MessageBox(). An icon consisting of a lowercase letter i in a circle appears in the message box. (Equivalent to MessageBox.Show(MessageBoxButtons.None, MessageBoxIcon.Information)
        /// </summary>
        public const uint MB_ICONINFORMATION = 0x00000040U; //same result as MB_ICONASTERISK

        public const uint MB_USERICON = 0x00000080U;

        // Default input focus flags. The following values are used to indicate which button is the default button, that is, which button has initial focus. (Hitting SPACE or ENTER activates whichever button is in focus.):
        // MB_DEFBUTTON1 - The first button in the message box is the default button.
        // MB_DEFBUTTON2 - The second button in the message box is the default button.
        // MB_DEFBUTTON3 - The third button in the message box is the default button.
        // MB_DEFBUTTON4 - The fourth button in the message box is the default button.

        /// <summary>
        /// MessageBox(). The first button in the message box is the default button
        /// </summary>
        public const uint MB_DEFBUTTON1 = 0x00000000U;

        /// <summary>
        /// MessageBox(). The second button in the message box is the default button
        /// </summary>
        public const uint MB_DEFBUTTON2 = 0x00000100U;

        /// <summary>
        /// MessageBox(). The third button in the message box is the default button
        /// </summary>
        public const uint MB_DEFBUTTON3 = 0x00000200U;

        /// <summary>
        /// MessageBox(). The fourth button in the message box is the default button
        /// </summary>
        public const uint MB_DEFBUTTON4 = 0x00000300U;

        /// <summary>
        /// MessageBox(). The user must respond to the message box before continuing work in the window identified by the hWnd parameter. However, the user can move to the windows of other applications and work in those windows.
        /// Depending on the hierarchy of windows in the application, the user may be able to move to other windows within the application. All child windows of the parent of the message box are automatically disabled, but pop-up windows are not.
        /// MB_APPLMODAL is the default if neither MB_SYSTEMMODAL nor MB_TASKMODAL is specified.
        /// </summary>
        public const uint MB_APPLMODAL = 0x00000000U;

        /// <summary>
        /// MessageBox(). All top-level windows are disabled, which prevents the user from interacting with any window in the system. System modal is used only for important system messages, such as an indication that the system is running low on memory. Because this halts input to all applications, make sure to use this flag only if an immediate response is required.
        /// </summary>
        public const uint MB_SYSTEMMODAL = 0x00001000U;

        /// <summary>
        /// MessageBox(). All top-level windows belonging to the current task are disabled if the hWnd parameter is NULL. All child windows of the owner window are disabled if the hWnd parameter is not NULL, but pop-up windows are not. Use this flag when the calling application or library does not have a window handle available but still needs to prevent input to other windows in the current application without suspending other applications.
        /// </summary>
        public const uint MB_TASKMODAL = 0x00002000U;

        /// <summary>
        /// MessageBox(). Adds a Help button to the message box. Choosing the Help button or pressing F1 generates a Help event.
        /// </summary>
        public const uint MB_HELP = 0x00004000U;

        public const uint MB_NOFOCUS = 0x00008000U;

        /// <summary>
        /// MessageBox(). The message box becomes the foreground window. Internally, the system calls the SetForegroundWindow function for the message box.
        /// </summary>
        public const uint MB_SETFOREGROUND = 0x00010000U;

        /// <summary>
        /// MessageBox(). Same as desktop of the interactive window station. For more information, see: https://learn.microsoft.com/en-us/windows/win32/winstation/window-stations.
        /// </summary>
        public const uint MB_DEFAULT_DESKTOP_ONLY = 0x00020000U;

        /// <summary>
        /// MessageBox(). The message box is created with the WS_EX_TOPMOST window style.
        /// </summary>
        public const uint MB_TOPMOST = 0x00040000U;

        /// <summary>
        /// MessageBox(). The text is right-justified.
        /// </summary>
        public const uint MB_RIGHT = 0x00080000U;

        /// <summary>
        /// MessageBox(). Displays message and caption text using right-to-left reading order on Hebrew and Arabic systems.
        /// </summary>
        public const uint MB_RTLREADING = 0x00100000U;

        #endregion

        #endregion

        #region OS user account

        /// <summary>
        /// The buffer returned through ppBuffer is allocated by the system and must be released
        /// with WTSFreeMemory.
        /// </summary>
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW")]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("Wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Checks the current user is in the administrator group.
        /// </summary>
        /// <returns><c>true</c> if the caller is in the administrator group; otherwise, <c>false</c>.</returns>
        public static bool IsRunAsAdmin()
        {
            // With UAC, a filtered administrator token reports false here. IsUserInAdminGroup
            // checks the linked token instead. Any exception also gives false.
            try
            {
                return
                    new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Determines whether a user account is a member of the Administrators group and whether the application is running with elevated or full user rights.
        /// Typically it is to determine if a user who belongs to the Administrators group is currently running with full user rights or it is running with the permissions of a standard user.
        /// This is the default configuration of a built-in administrator on Windows to protect the system from unintentional changes.
        /// </summary>
        public static bool IsUserInAdminGroup()
        {
            // All token handles and native buffers are released in the finally block. Any failure
            // leaves the result false.
            bool fInAdminGroup = false;
            NativeMethods.SafeTokenHandle hTokenToCheck = null;
            NativeMethods.SafeTokenHandle hTokenLinked = null;
            IntPtr pElevationType = IntPtr.Zero;
            IntPtr pLinkedToken = IntPtr.Zero;
            int cbSize = 0;

            try
            {
                // Open the access token of the current process for query and duplicate.
                if (!NativeMethods.OpenProcessToken(Process.GetCurrentProcess().Handle, NativeMethods.TOKEN_QUERY | NativeMethods.TOKEN_DUPLICATE, out hTokenToCheck))
                    throw new Win32Exception();

                // Determine whether system is running Windows Vista or later (major version >= 6) since they support linked tokens.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    // Allocate a buffer for the elevation type information.
                    cbSize = sizeof(int);
                    // The elevation type is a 32-bit enumeration value, so an int-sized buffer is
                    // enough.
                    pElevationType = Marshal.AllocHGlobal(cbSize);
                    if (pElevationType == IntPtr.Zero)
                        throw new Win32Exception();

                    // Retrieve token elevation type information.
                    if (!NativeMethods.GetTokenInformation(hTokenToCheck, NativeMethods.TOKEN_INFORMATION_CLASS.TokenElevationType, pElevationType, cbSize, out cbSize))
                        throw new Win32Exception();

                    // Retrieve a handle to the linked token if the user has a split token.
                    if (Marshal.ReadInt32(pElevationType) == (int)NativeMethods.TOKEN_ELEVATION_TYPE.TokenElevationTypeLimited)
                    {
                        // Allocate a buffer for the linked token information.
                        cbSize = IntPtr.Size;
                        // The linked-token information is a single handle, so the buffer is
                        // pointer-sized: 4 bytes on 32-bit, 8 on 64-bit.
                        pLinkedToken = Marshal.AllocHGlobal(cbSize);
                        if (pLinkedToken == IntPtr.Zero)
                            throw new Win32Exception();

                        // Retrieve the linked token information.
                        if (!NativeMethods.GetTokenInformation(hTokenToCheck, NativeMethods.TOKEN_INFORMATION_CLASS.TokenLinkedToken, pLinkedToken, cbSize, out cbSize))
                            throw new Win32Exception();

                        // Marshal the linked token value from native to .NET.
                        hTokenLinked = new NativeMethods.SafeTokenHandle(Marshal.ReadIntPtr(pLinkedToken));
                    }
                }

                // CheckTokenMembership requires an impersonation token. If we just got a linked token, it already is an impersonation token, so check IsInRole() with the linked token.
                // If we did not get a linked token, duplicate the existing token to an impersonation token.
                if (hTokenLinked == null)
                {
                    // We did not get a linked token. Create an impersonation token.
                    if (!NativeMethods.DuplicateToken(hTokenToCheck, NativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityIdentification, out hTokenLinked))
                        throw new Win32Exception();
                }

                // Check if the token belongs to the Administrators group.
                fInAdminGroup = new WindowsPrincipal(new WindowsIdentity(hTokenLinked.DangerousGetHandle())).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { }
            finally
            {
                // Each resource is released only if it was obtained, so the cleanup works no
                // matter which step threw.
                if (hTokenToCheck != null) { hTokenToCheck.Close(); hTokenToCheck = null; }
                if (hTokenLinked != null) { hTokenLinked.Close(); hTokenLinked = null; }
                if (pElevationType != IntPtr.Zero) { Marshal.FreeHGlobal(pElevationType); pElevationType = IntPtr.Zero; }
                if (pLinkedToken != IntPtr.Zero) { Marshal.FreeHGlobal(pLinkedToken); pLinkedToken = IntPtr.Zero; }
            }
            return fInAdminGroup;
        }

        /// <summary>
        /// Returns true only when TokenIsElevated is non-zero. Any failure while opening or
        /// querying the token gives false.
        /// </summary>
        public static bool IsProcessElevated()
        {
            bool fIsElevated = false;
            NativeMethods.SafeTokenHandle hToken = null;
            IntPtr pTokenElevation = IntPtr.Zero;
            try
            {
                // Open the access token of the current process with TOKEN_QUERY.
                if (!NativeMethods.OpenProcessToken(Process.GetCurrentProcess().Handle, (uint)NativeMethods.TOKEN_QUERY, out hToken))
                    throw new Win32Exception();

                // Allocate a buffer for the elevation information.
                int cbTokenElevation = Marshal.SizeOf(typeof(NativeMethods.TOKEN_ELEVATION));
                pTokenElevation = Marshal.AllocHGlobal(cbTokenElevation);
                if (pTokenElevation == IntPtr.Zero)
                    throw new Win32Exception();

                // Retrieve token elevation information.
                if (!NativeMethods.GetTokenInformation(hToken, NativeMethods.TOKEN_INFORMATION_CLASS.TokenElevation, pTokenElevation, cbTokenElevation, out cbTokenElevation))
                    throw new Win32Exception();

                // Marshal the TOKEN_ELEVATION struct from native to .NET object.
                NativeMethods.TOKEN_ELEVATION elevation = (NativeMethods.TOKEN_ELEVATION)Marshal.PtrToStructure(pTokenElevation, typeof(NativeMethods.TOKEN_ELEVATION));

                // TOKEN_ELEVATION.TokenIsElevated is a non-zero value if the token has elevated privileges; otherwise, a zero value.
                fIsElevated = elevation.TokenIsElevated != 0;
            }
            catch { }
            finally
            {
                if (hToken != null) { hToken.Close(); hToken = null; }
                if (pTokenElevation != IntPtr.Zero) { Marshal.FreeHGlobal(pTokenElevation); pTokenElevation = IntPtr.Zero; }
            }

            return fIsElevated;
        }

        /// <summary>
        /// Determines the integrity level from the access token of the current process.
        /// Returns -1 if an error occurs (no error message).
        /// Medium mandatory label is for standard users and their created processes; use TokenElevationType to determine if a process is running as administrator.
        /// </summary>
        /// <returns>Returns SECURITY_MANDATORY_UNTRUSTED_RID, SECURITY_MANDATORY_LOW_RID, SECURITY_MANDATORY_MEDIUM_RID, SECURITY_MANDATORY_MEDIUM_PLUS_RID, SECURITY_MANDATORY_HIGH_RID ans SECURITY_MANDATORY_SYSTEM_RID</returns>
        public static int GetProcessIntegrityLevel()
        {
            // Stays -1 unless every step below succeeds.
            int integrityLevel = -1;

            NativeMethods.SafeTokenHandle hToken = null;
            int cbTokenIL = 0;
            IntPtr pTokenIL = IntPtr.Zero;
            try
            {
                // Open the access token of the current process with TOKEN_QUERY.
                if (!NativeMethods.OpenProcessToken(Process.GetCurrentProcess().Handle, NativeMethods.TOKEN_QUERY, out hToken))
                    throw new Win32Exception();

                // Then we must query the size of the integrity level information associated with the token. Note that
                // we expect GetTokenInformation to return false with the ERROR_INSUFFICIENT_BUFFER error code because we've given it a null buffer.
                // On exit cbTokenIL will tell the size of the group information.
                if (!NativeMethods.GetTokenInformation(hToken, NativeMethods.TOKEN_INFORMATION_CLASS.TokenIntegrityLevel, System.IntPtr.Zero, 0, out cbTokenIL))
                {
                    // The first call only asks for the required size. Any error other than
                    // ERROR_INSUFFICIENT_BUFFER ends the method with -1.
                    var error = OsError.GetLastError();
                    if (error != NativeMethods.ERROR_INSUFFICIENT_BUFFER) // Windows Vista and later returns the expected ERROR_INSUFFICIENT_BUFFER error code with null buffer. Exit on other errors.
                        throw new Win32Exception(error);
                }

                // Now we allocate a buffer for the integrity level information.
                pTokenIL = Marshal.AllocHGlobal(cbTokenIL);
                if (pTokenIL == IntPtr.Zero)
                    throw new Win32Exception();

                // Now we ask for the integrity level information again. This may fail if an administrator has added this account
                // to an additional group between our first call to GetTokenInformation and this one.
                if (!NativeMethods.GetTokenInformation(hToken, NativeMethods.TOKEN_INFORMATION_CLASS.TokenIntegrityLevel, pTokenIL, cbTokenIL, out cbTokenIL))
                    throw new Win32Exception();

                // Marshal the TOKEN_MANDATORY_LABEL struct from native to .NET object.
                NativeMethods.TOKEN_MANDATORY_LABEL mandatoryLabel = (NativeMethods.TOKEN_MANDATORY_LABEL)Marshal.PtrToStructure(pTokenIL, typeof(NativeMethods.TOKEN_MANDATORY_LABEL));
                var pSidIntegrityLevel = mandatoryLabel.Label.Sid;
                IntPtr pIL = NativeMethods.GetSidSubAuthority(pSidIntegrityLevel, 0);

                // Integrity Level SIDs are in the form of S-1-16-0xXXXX. (e.g. S-1-16-0x1000 stands for low integrity level SID).
                // There is one and only one subauthority.
                integrityLevel = Marshal.ReadInt32(pIL);
            }
            catch { }
            finally
            {
                if (hToken != null) { hToken.Close(); hToken = null; }
                if (pTokenIL != IntPtr.Zero) { Marshal.FreeHGlobal(pTokenIL); pTokenIL = IntPtr.Zero; }
            }

            return integrityLevel;
        }

        #endregion

        #region Kill process

        /// <summary>
        /// Kills the current process with Win32 TerminateProcess
        /// </summary>
        public static void KillCurrentProcess(int retCode) => KillProcessByHandle(Process.GetCurrentProcess().Handle, retCode);

        /// <summary>
        /// Kills process by its process handle (must have been opened with PROCESS_TERMINATE access at least).
        /// </summary>
        public static bool KillProcessByHandle(IntPtr handle, int exitCode) => handle == IntPtr.Zero ? false : NativeMethods.TerminateProcess(handle, (uint)exitCode);

        /// <summary>
        /// Kill Process by Pid using Win32 TerminateProcess
        /// </summary>
        public static bool KillProcessById(uint pid)
        {
            // Terminates with exit code 1. The handle is closed whether or not the termination
            // succeeded.
            IntPtr handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_TERMINATE, false, pid);
            if (handle != IntPtr.Zero)
            {
                bool res = NativeMethods.TerminateProcess(handle, 0x1);
                NativeMethods.CloseHandle(handle);
                return res;
            }
            return false;
        }

        #endregion

        #region Process creation

        /// <summary>
        /// Start a process without any window shown.
        /// Throws Win32Exception if the process cannot be created.
        /// </summary>
        public static Process StartProcessSilent(string filepath, string arguments)
        {
            // STARTF_USESHOWWINDOW makes wShowWindow take effect, so the process starts hidden.
            // STARTF_FORCEOFFFEEDBACK suppresses the busy cursor.
            NativeMethods.STARTUPINFO si = new NativeMethods.STARTUPINFO();
            si.cb = Marshal.SizeOf(typeof(NativeMethods.STARTUPINFO));
            si.dwFlags = NativeMethods.STARTF_USESHOWWINDOW | NativeMethods.STARTF_FORCEOFFFEEDBACK;
            si.wShowWindow = NativeMethods.SW_HIDE;

            NativeMethods.PROCESS_INFORMATION pi;
            // The executable is quoted as the first token of the command line. Example: C:\a
            // b\x.exe with "-q" gives "C:\a b\x.exe" -q.
            string cmd = "\"" + filepath + "\" " + arguments;
            if (!NativeMethods.CreateProcess(filepath, cmd, IntPtr.Zero, IntPtr.Zero, false, 0U, IntPtr.Zero, null, ref si, out pi))
                throw new Win32Exception();

            try
            {
                // The native handles are closed right away, and the returned Process is opened
                // again by id. If the process has already exited, GetProcessById throws and null
                // is returned.
                NativeMethods.CloseHandle(pi.hProcess);
                NativeMethods.CloseHandle(pi.hThread);
                return Process.GetProcessById(pi.dwProcessId);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Shell starting executable filepath using Process.Start with UseShellExecute = true
        /// </summary>
        public static bool ShellExecute(string filepath)
        {
            try
            {
                Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = filepath });
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Gets the name of the user owning the process. Returns null if the name cannot be retrieved.
        /// </summary>
        /// <remarks><para>Returns "NO ACCESS" if the process cannot be opened for query.</para></remarks>
        public static string GetProcessOwnerById(int processId)
        {
            // Both the process handle and the token are released in the finally block. Any
            // exception gives null.
            var processHandle = IntPtr.Zero;
            NativeMethods.SafeTokenHandle tokenHandle = null;
            try
            {
                processHandle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_INFORMATION, false, (uint)processId);
                if (processHandle == IntPtr.Zero) return "NO ACCESS";

                NativeMethods.OpenProcessToken(processHandle, NativeMethods.TOKEN_QUERY, out tokenHandle);
                using (var wi = new WindowsIdentity(tokenHandle.DangerousGetHandle()))
                {
                    var name = wi.Name;
                    return name.Contains("\\") ? name.Substring(name.IndexOf("\\") + 1) : name;
                }
            }
            catch { }
            finally
            {
                tokenHandle?.Dispose();
                if (processHandle != IntPtr.Zero) NativeMethods.CloseHandle(processHandle);
            }
            return null;
        }

        #endregion

        #region Protection-DEP

        /// <summary>
        /// Deliberately calls GetCurrentDirectoryW() with a null buffer to raise an unhandled native exception.
        /// </summary>
        public static void SimulateUnhadledException() => NativeMethods.GetCurrentDirectoryW(256, null);

        #endregion

        #region High DPI
        /// <summary>
        /// Gets the DPI of a monitor using the monitor assigned to the window handle specified.
        /// </summary>
        public static uint GetMonitorDpiFromHWND(IntPtr hWnd, NativeMethods.MONITOR_DPI_TYPE dpiType)
        {
            // The monitor is chosen from the window's top-left corner. If GetDpiForMonitor is
            // unavailable or throws, the system DPI from the screen DC is returned instead. Only
            // the X DPI is returned.
            NativeMethods.RECT rc;
            NativeMethods.GetWindowRect(hWnd, out rc);     //window, not client area
            IntPtr hMonitor = NativeMethods.MonitorFromPoint(new NativeMethods.POINT(rc.left, rc.top), NativeMethods.MONITOR_DEFAULTTONEAREST);
            try
            {
                NativeMethods.GetDpiForMonitor(hMonitor, dpiType, out uint dpiX, out uint dpiY);
                return dpiX;
            }
            catch { }

            IntPtr hdc = NativeMethods.GetDC(IntPtr.Zero);
            var systemDpi = NativeMethods.GetDeviceCaps(hdc, NativeMethods.LOGPIXELSX);
            NativeMethods.ReleaseDC(IntPtr.Zero, hdc);
            return (uint)systemDpi;
        }

        //https://learn.microsoft.com/en-us/windows/win32/DevNotes/multiple-display-monitors
        public static int GetMonitorPropertiesFromHWND(IntPtr hWnd, out int monitorWidth, out int monitorHeight)
        {
            // Both sizes stay -1 when GetMonitorInfo fails. The DPI is still read from the window
            // DC.
            monitorWidth = monitorHeight = -1;
            IntPtr hMonitor = NativeMethods.MonitorFromWindow(hWnd, hWnd == System.IntPtr.Zero ? NativeMethods.MONITOR_DEFAULTTOPRIMARY : NativeMethods.MONITOR_DEFAULTTONEAREST);
            NativeMethods.MONITORINFO mi = new NativeMethods.MONITORINFO();
            if (NativeMethods.GetMonitorInfo(hMonitor, mi))
            {
                monitorWidth = mi.rcMonitor.Width();
                monitorHeight = mi.rcMonitor.Height();
            }

            IntPtr hdc;
            hdc = NativeMethods.GetWindowDC(hWnd);      //includes the title, menu and scrollbars. If hWnd is null, it returns the DC of the entire screen
            var LOGPIXELSX = NativeMethods.GetDeviceCaps(hdc, NativeMethods.LOGPIXELSX);
            NativeMethods.ReleaseDC(hWnd, hdc);
            return LOGPIXELSX;
        }

        /// <summary>
        /// If you still have X-platform .NET 4.0 applications, you have to call the SetProcessDpiAwareness() to enable DPI-awareness which was a good practice. Starting from .NET 4.6 the DPI-awareness is declared in the application manifest and SetProcessDpiAwareness() call is no longer needed (but still recommended to be called for major Windows operating system version checking).
        /// This Microsoft document describes how Microsoft Dot Net 4.6 and later handles DPI: https://learn.microsoft.com/en-us/dotnet/desktop/winforms/high-dpi-support-in-windows-forms
        /// </summary>
        public static bool TrySetProcessDPIAware()
        {
            // Returns true when the branch for the running version completed without an exception.
            // Before Vista, or on an exception, it returns false.
            try
            {
                if (OSVersionInfo.VersionNumber >= OSVersionInfo.WinVersion.WinVista)
                {
                    if (OSVersionInfo.VersionNumber >= OSVersionInfo.WinVersion.Win81)
                    {
                        if (OSVersionInfo.VersionNumber > OSVersionInfo.WinVersion.Win10  ||
                            (OSVersionInfo.VersionNumber == OSVersionInfo.WinVersion.Win10 && OSVersionInfo.Build >= 15063))      //15063: Windows v10.0.15063
                            NativeMethods.SetProcessDpiAwarenessContext(34);
                        else
                            NativeMethods.SetProcessDpiAwareness(NativeMethods.PROCESS_DPI_AWARENESS.Process_Per_Monitor_DPI_Aware);   // 2
                    }
                    else    // Vista - Win 8
                        NativeMethods.SetProcessDPIAware();     //BOOL
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// https://learn.microsoft.com/en-us/windows/win32/hidpi/supporting-high-dpi-aware-per-monitor-v1-apps
        /// </summary>
        public static int GetSystemMetricsDPIAware(int nIndex)
        {
            // Systems without GetDpiForSystem or GetSystemMetricsForDpi throw on the call, and the
            // DPI-unaware GetSystemMetrics is used instead.
            try
            {
                var monitorSystemDpi = NativeMethods.GetDpiForSystem();     //https://learn.microsoft.com/en-us/windows/win32/hidpi/dpi-awareness-context#dpi_awareness_context_per_monitor_aware
                return NativeMethods.GetSystemMetricsForDpi(nIndex, monitorSystemDpi);
            }
            catch { }
            return NativeMethods.GetSystemMetrics(nIndex);      //https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-getsystemmetrics
        }

        #endregion

        #region Message box, message loop

        public static int MsgBox(string msg) => NativeMethods.MessageBoxW(IntPtr.Zero, msg, "Debug", MB_OK);

        public static int MsgBox(string msg, string title, uint flags) => NativeMethods.MessageBoxW(IntPtr.Zero, msg, title, flags);

        /// <summary>
        /// Dispatches all pending messages of the calling thread's message queue.
        /// </summary>
        public static void AppProcessMessages()
        {
            var msg = new NativeMethods.MSG();
            // Drains the queue without blocking. The loop ends as soon as no message is pending.
            while (NativeMethods.PeekMessage(ref msg, IntPtr.Zero, 0U, 0U, 1U))     // 1: PM_REMOVE
            {
                NativeMethods.TranslateMessage(ref msg);
                NativeMethods.DispatchMessage(ref msg);
            }
        }

        #endregion

        /// <summary>
        /// real* values come from the current display mode in physical pixels. bounds and workArea
        /// come from the monitor info in virtual-screen coordinates. logDpi is the system DC DPI,
        /// which is the same for every monitor.
        /// </summary>
        public class MonitorInfo
        {
            /// <summary>
            /// Monitor resolution in physical pixels
            /// </summary>
            public int realWidth;
            public int realHeight;
            public int realDpi;

            /// <summary>
            /// '_bounds' are it's pixel resolution. This is the scale according to current Windows 'dpi' setting
            /// </summary>
            public Rectangle bounds;      // in pixels, not in resolution

            /// <summary>
            /// Rectangle showing the work area of this monitor, also an effect of ScaleFactor
            /// </summary>
            public Rectangle workArea;

            public int logDpi;

            /// <summary>
            /// A sentinel handle value, not a real monitor handle. FromHMONITOR treats it as a
            /// request for the single-monitor path.
            /// </summary>
            private const int hPrimary = unchecked((int)0xBAADF00D);
            /// <summary>
            /// SM_CMONITORS gives the number of display monitors. Zero means no monitor enumeration
            /// is possible.
            /// </summary>
            public static bool MultiMonitorSupport => NativeMethods.GetSystemMetrics(NativeMethods.SM_CMONITORS) != 0;

            public bool isPrimary;
            public string deviceName;

            public override string ToString() => string.Format("\"{0}\": ({1} x {2}-{3} dpi); Primary: {4}; LogDpi: {5}; Bounds: ({6} {7} {8} x {9}); Work area: ({10} {11} {12} x {13})",
                deviceName, realWidth, realHeight, realDpi, isPrimary, logDpi,
                bounds.X, bounds.Y, bounds.Width, bounds.Height,
                workArea.X, workArea.Y, workArea.Width, workArea.Height);

            private static MonitorInfo FromHMONITOR(IntPtr hMonitor)
            {
                if (hMonitor == IntPtr.Zero) return null;
                try
                {
                    var mi = new MonitorInfo();
                    // Single-monitor path. bounds starts at the origin with the screen metrics as
                    // its size, and realDpi is fixed at 96.
                    if (!MultiMonitorSupport || hMonitor == (IntPtr)hPrimary)
                    {
                        // System.Windows.Forms::GetWorkingArea() is very similar to SystemParameters.WorkArea, but the latter is already a scaled value, so caller needs to scale SystemParameters.WorkArea value more.
                        if (!NativeMethods.SystemParametersInfo(NativeMethods.SPI_GETWORKAREA, 0, out NativeMethods.RECT wa, 0)) return null;

                        mi.bounds = new Rectangle(0, 0, NativeMethods.GetSystemMetrics(NativeMethods.SM_CXSCREEN), NativeMethods.GetSystemMetrics(NativeMethods.SM_CYSCREEN));
                        mi.workArea = Rectangle.FromLTRB(wa.left, wa.top, wa.right, wa.bottom);
                        mi.isPrimary = true;
                        mi.deviceName = "DISPLAY";
                        mi.realWidth = mi.bounds.Width;
                        mi.realHeight = mi.bounds.Height;
                        mi.realDpi = 96;        // default
                    }
                    else
                    {
                        var monitorInfoEx = new NativeMethods.MONITORINFOEX();
                        if (!NativeMethods.GetMonitorInfo(hMonitor, monitorInfoEx))
                            return null;

                        mi.bounds = Rectangle.FromLTRB(monitorInfoEx.rcMonitor.left, monitorInfoEx.rcMonitor.top, monitorInfoEx.rcMonitor.right, monitorInfoEx.rcMonitor.bottom);
                        mi.workArea = Rectangle.FromLTRB(monitorInfoEx.rcWorkArea.left, monitorInfoEx.rcWorkArea.top, monitorInfoEx.rcWorkArea.right, monitorInfoEx.rcWorkArea.bottom);
                        mi.isPrimary = (monitorInfoEx.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0;
                        // The device name is a fixed-size character array, so the padding NULs are
                        // trimmed before the name is passed to EnumDisplaySettings.
                        mi.deviceName = new string(monitorInfoEx.szDeviceName).Trim(new[] { ' ', '\0' });

                        var dm = new NativeMethods.DEVMODE();
                        if (!NativeMethods.EnumDisplaySettings(mi.deviceName, NativeMethods.ENUM_CURRENT_SETTINGS, ref dm)) return null;
                        
                        mi.realWidth = (int)dm.dmPelsWidth;
                        mi.realHeight = (int)dm.dmPelsHeight;
                        // Example: a monitor rect 1536 wide with dmPelsWidth 1920 gives a ratio of
                        // 0.8. A dmLogPixels of 96 then gives realDpi = 96 / 0.8 + 0.5 = 120.5,
                        // truncated to 120.
                        var ratio = (double)(monitorInfoEx.rcMonitor.right - monitorInfoEx.rcMonitor.left) / mi.realWidth;
                        mi.realDpi = (int)(dm.dmLogPixels / ratio + 0.5);
                    }
                    // logDpi is read from the screen DC, not from this monitor.
                    IntPtr sdc = NativeMethods.GetDC(IntPtr.Zero);
                    mi.logDpi = NativeMethods.GetDeviceCaps(sdc, NativeMethods.LOGPIXELSX);
                    NativeMethods.ReleaseDC(IntPtr.Zero, sdc);
                    return mi;
                }
                catch { }
                return null;
            }

            public static MonitorInfo[] AllMonitors
            {
                get
                {
                    // The callback returns true to keep enumerating. Monitors whose info cannot be
                    // read are skipped. If none is collected, a single primary entry is built
                    // instead.
                    var hms = new List<MonitorInfo>();
                    // The delegate is held in a local variable for the duration of the synchronous
                    // EnumDisplayMonitors call.
                    NativeMethods.MonitorEnumDelegate md = (System.IntPtr hMonitor, System.IntPtr hdcMonitor,
                            ref NativeMethods.RECT lprcMonitor, System.IntPtr dwData) =>
                        {
                            var mi = FromHMONITOR(hMonitor);
                            if (mi != null) hms.Add(mi);
                            return true;
                        };
                    try
                    {
                        if (MultiMonitorSupport) NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, md, IntPtr.Zero);
                    }
                    catch { }

                    if (hms.IsEmpty())  // No monitor enumerated; fake a primary monitor. This has no DPI awareness.
                    {
                        var mi = FromHMONITOR((IntPtr)hPrimary);
                        if (mi != null) hms.Add(mi);
                    }

                    return hms.ToArray();
                }
            }

            /// <summary>
            /// MONITOR_DEFAULTTONULL returns a zero handle when the window or point is on no
            /// monitor, and FromHMONITOR then returns null.
            /// </summary>
            public static MonitorInfo FromWindow(IntPtr hWnd) => FromHMONITOR(NativeMethods.MonitorFromWindow(hWnd, NativeMethods.MONITOR_DEFAULTTONULL));
            public static MonitorInfo FromPoint(NativeMethods.POINT point) => FromHMONITOR(NativeMethods.MonitorFromPoint(point, NativeMethods.MONITOR_DEFAULTTONULL));
            /// <summary>
            /// Example: logDpi 144 and 1920 pixels give 1920 * 96 / 144 = 1280 DIPs.
            /// </summary>
            private double ToDIP(int pixels, int toDpi = 96) => (double)pixels * toDpi / logDpi;

            public Rectangle GetBoundsDIP(int toDpi = 96) => new Rectangle((int)ToDIP(bounds.X, toDpi), (int)ToDIP(bounds.Y, toDpi), (int)ToDIP(bounds.Width, toDpi), (int)ToDIP(bounds.Height, toDpi));
            public Rectangle GetWorkAreaDIP(int toDpi = 96) => new Rectangle((int)ToDIP(workArea.X, toDpi), (int)ToDIP(workArea.Y, toDpi), (int)ToDIP(workArea.Width, toDpi), (int)ToDIP(workArea.Height, toDpi));
        }

        #region Transparent

        /// <summary>
        /// Subclasses the window and returns the previous window procedure as a delegate. The
        /// native side holds only a function pointer, so the caller must keep newWndProc referenced
        /// for as long as the window can call it.
        /// </summary>
        private static Win32.WndProcDelegate SetWindowProc(IntPtr hWnd, Win32.WndProcDelegate newWndProc)
        {
            var newWndProcPtr = Marshal.GetFunctionPointerForDelegate(newWndProc);
            IntPtr oldWndProc;

            // user32 exports SetWindowLongPtr only for 64-bit processes. In 32-bit processes the
            // 32-bit entry point is used.
            if (IntPtr.Size == 4)   //process can be executed in either 64 or 32 bit mode
                oldWndProc = NativeMethods.SetWindowLongPtr32(hWnd, NativeMethods.GWLP_WNDPROC, newWndProcPtr);
            else
                oldWndProc = NativeMethods.SetWindowLongPtr64(hWnd, NativeMethods.GWLP_WNDPROC, newWndProcPtr);
            return (Win32.WndProcDelegate)Marshal.GetDelegateForFunctionPointer(oldWndProc, typeof(Win32.WndProcDelegate));
        }

        /// <summary>
        /// Makes the window layered and applies the given alpha (opacity) to it.
        /// </summary>
        public static void SetWindowTransparent(IntPtr hWnd, byte alpha)
        {
            // WS_EX_LAYERED is added to the existing extended style before
            // SetLayeredWindowAttributes, which needs a layered window. An alpha of 0 makes the
            // window invisible, and 255 makes it opaque.
            if (hWnd != System.IntPtr.Zero)
            {
                if (IntPtr.Size == 4)   //process can be executed in either 64 or 32 bit mode
                    NativeMethods.SetWindowLong(hWnd, NativeMethods.GWL_EXSTYLE, NativeMethods.GetWindowLong(hWnd, NativeMethods.GWL_EXSTYLE) | NativeMethods.WS_EX_LAYERED);
                else
                    NativeMethods.SetWindowLongPtr64(hWnd, NativeMethods.GWL_EXSTYLE, (IntPtr)((long)NativeMethods.GetWindowLongPtr(hWnd, NativeMethods.GWL_EXSTYLE) | NativeMethods.WS_EX_LAYERED));
                NativeMethods.SetLayeredWindowAttributes(hWnd, 0U, alpha, 2U);     // 2: LWA_ALPHA
                NativeMethods.UpdateWindow(hWnd);	//refresh window
            }
        }

        #endregion

        /// <summary>
        /// Checks whether the Windows Protected Print Mode policy is enabled in the registry.
        /// </summary>
        public static bool IsWindowsProtectedPrintModeEnabled()
        {
            try
            {
                // Only a DWORD value of exactly 1 counts as enabled. A missing key, a missing
                // value or another type gives false.
                var r = RegGetValue(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows NT\Printers\WPP", "WindowsProtectedPrintMode", false, RegistryView.Default);
                if (r is int)
                {
                    int n = (int)r;
                    if (n == 1)
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Gets the hexadecimal 'LID' value of the current user's IdentityCRL extended properties from the registry as a number. Returns 0 if not available.
        /// </summary>
        public static ulong GetGDID()
        {
            try
            {
                const string progKey = @"\SOFTWARE\Microsoft\IdentityCRL\ExtendedProperties";
                // The leading backslash in progKey is trimmed by RegGetValue. Example:
                // "00000000ABCD" gives 0xABCD. A non-hex value gives 0.
                var lid = RegGetValue(Microsoft.Win32.RegistryHive.CurrentUser, progKey, "LID", "0", RegistryView.Default) as string;
                if (lid != null && ulong.TryParse(lid.TrimStart(new[] { '0' }), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var id))
                    return id;
            }
            catch { }
            return 0;
        }

        #region Wine OS detect
        /// <summary>
        /// True when the running system is NT-based and its version is at least major.minor.
        /// </summary>
        private static bool VerifyOsVersion(int major, int minor)
        {
            NativeMethods.OSVERSIONINFOEXW verInfo = new NativeMethods.OSVERSIONINFOEXW();
            ulong conditionMask = 0;

            verInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEXW));
            verInfo.dwMajorVersion = major;
            verInfo.dwMinorVersion = minor;
            verInfo.dwPlatformId = NativeMethods.VER_PLATFORM_WIN32_NT;

            conditionMask = NativeMethods.VerSetConditionMask(conditionMask, NativeMethods.VER_MAJORVERSION, NativeMethods.VER_GREATER_EQUAL);
            conditionMask = NativeMethods.VerSetConditionMask(conditionMask, NativeMethods.VER_MINORVERSION, NativeMethods.VER_GREATER_EQUAL);
            conditionMask = NativeMethods.VerSetConditionMask(conditionMask, NativeMethods.VER_PLATFORMID, NativeMethods.VER_EQUAL);
            
            // compare major, minor and platform
            bool ret = NativeMethods.VerifyVersionInfoW(ref verInfo, NativeMethods.VER_MINORVERSION | NativeMethods.VER_MAJORVERSION | NativeMethods.VER_PLATFORMID, conditionMask);
            if (!ret) NativeMethods.GetLastError();     // ERROR_OLD_WIN_VERSION == 1150
            return ret;
        }

        /// <summary>
        /// Combines three sources. GetVersionEx gives a first value, VerifyVersionInfo probes
        /// upward from it, and RtlGetVersion supplies the final value on 6.2 and later. Returns
        /// false if no major version was found.
        /// </summary>
        public static bool GetRealOsVersion(out int major, out int minor, out int productType, out int build)
        {
            major = minor = productType = build = 0;

            NativeMethods.OSVERSIONINFOEXW osvi = new NativeMethods.OSVERSIONINFOEXW() { dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEXW)) };
            // Without a successful NT result, major and minor stay 0, and the probing below starts
            // from 1.0.
            if (NativeMethods.GetVersionExW(ref osvi))
                if (osvi.dwPlatformId == NativeMethods.VER_PLATFORM_WIN32_NT)     //Windows NT-based OS (not on Windows 3.x-9x)
                {
                    major = (int)osvi.dwMajorVersion;      //Windows XP: major=5, minor=1
                    minor = (int)osvi.dwMinorVersion;
                    productType = osvi.wProductType;
                }
            // GetVersionEx() may report a lower version, so probe higher versions using VerifyVersionInfo
            for (int maj = major + 1; VerifyOsVersion(maj, 0); major = maj, maj++, minor = 0) ;
            // The loop above raises major while each next major verifies, resetting minor to 0
            // each time. This loop then raises minor in the same way. Example: a reported 6.2 is
            // probed to 6.3 if 6.3 verifies.
            for (int min = minor + 1; VerifyOsVersion(major, min); minor = min++) ;

            if (major >= 6 && minor >= 2 && NativeMethods.RtlGetVersion(ref osvi) == NativeMethods.STATUS_SUCCESS)           //undocumented RtlGetVersion() bypasses the Application Compatibility Database that returns lower OS version starting with Win8.1
            {
                major = (int)osvi.dwMajorVersion;
                minor = (int)osvi.dwMinorVersion;
                productType = osvi.wProductType;
                build = (int)osvi.dwBuildNumber;
                // Major values from 7 to 9 are reported as 10.
                if (osvi.dwMajorVersion > 6 && major < 10)
                    major = 10;
            }

            return major > 0;
        }

        #endregion

        #region DialogBox: OpenDialogBox, SaveDialogBox, BrowseForFolderDialogBox

        /// <summary>
        /// Shows a browse-for-folder dialog: the Vista style dialog on Vista and later, the legacy shell dialog otherwise.
        /// </summary>
        /// <returns>True if user clicked OK; 'selectedFolder' contains the inputed full file or folder pathname.</returns>
        public static bool BrowseForFolderDialog(IntPtr hwndOwner, out string selectedFolder, string allFilters, ref string filter, string filterLabel, string initialFolder, string title, string allFilesText)
        {
            // 'filter' is changed only when the user confirms and a filter was chosen. Otherwise
            // it keeps the caller's value.
            selectedFolder = null;
            bool selectedOk = false;
            if (OSVersionInfo.VersionNumber >= OSVersionInfo.WinVersion.WinVista)
            {
                var fc = new Win32.VistaFolderBrowser { Title = title, SelectedFolder = initialFolder, Filter = allFilters, FilterLabel = filterLabel, AllFilesText = allFilesText, AllowMultiselect = false };
                if (fc.ShowDialog(hwndOwner) == Win32.VistaFolderBrowser.DialogResult.OK)
                {
                    selectedOk = true;
                    selectedFolder = fc.SelectedFolder;
                    if (!string.IsNullOrEmpty(fc.SelectedFilter)) filter = fc.SelectedFilter;
                }
            }
            else
            {
                // The legacy dialog places the file types edit box after the description text. The
                // leading newline moves the label to a second line.
                var fb = new Win32.BrowseFolderDialog { AddFileTypesControl = true, Description = "\n" + filterLabel, FileTypes = filter, Parent = hwndOwner };
                if (!string.IsNullOrEmpty(title)) fb.DialogTitle = title;
                if (!string.IsNullOrEmpty(initialFolder)) fb.SelectedPath = initialFolder;
                if (fb.ShowDialog() && !string.IsNullOrEmpty(fb.SelectedPath))
                {
                    selectedOk = true;
                    selectedFolder = fb.SelectedPath;
                    filter = fb.FileTypes;
                }
            }
            return selectedOk;
        }

        public static bool BrowseForFolderDialogWithMultiselect(IntPtr hwndOwner, out List<string> selectedFolders, string allFilters, ref string filter, string filterLabel, string initialFolder, string title, string allFilesText, string customFilterLabel = null)
        {
            selectedFolders = null;
            bool selectedOk = false;
            if (OSVersionInfo.VersionNumber >= OSVersionInfo.WinVersion.WinVista)
            {
                var fc = new Win32.VistaFolderBrowser { Title = title, SelectedFolder = initialFolder, Filter = allFilters, SelectedFilter = filter, FilterLabel = filterLabel, CustomFilterLabel = customFilterLabel, AllFilesText = allFilesText, AllowMultiselect = true };
                if (fc.ShowDialog(hwndOwner) == Win32.VistaFolderBrowser.DialogResult.OK)
                {
                    selectedOk = true;
                    selectedFolders = fc.SelectedFolders;
                    if (!string.IsNullOrEmpty(fc.SelectedFilter)) filter = fc.SelectedFilter;
                }
            }
            else
            {
                var fb = new Win32.BrowseFolderDialog { AddFileTypesControl = true, Description = "\n" + filterLabel, FileTypes = filter, Parent = hwndOwner };
                if (!string.IsNullOrEmpty(title)) fb.DialogTitle = title;
                if (!string.IsNullOrEmpty(initialFolder)) fb.SelectedPath = initialFolder;
                if (fb.ShowDialog() && !string.IsNullOrEmpty(fb.SelectedPath))
                {
                    selectedOk = true;
                    selectedFolders = new List<string> { fb.SelectedPath };
                    filter = fb.FileTypes;
                }
            }
            return selectedOk;
        }

        /// <summary>
        /// Shows a save file dialog with an extra push button that calls 'OnButtonClicked' (Vista and later).
        /// </summary>
        public static bool FileSaveDialogWithExtraButton(IntPtr hwndOwner, out string selectedFile, out int filterIndex, string title, string filter, int initialFilterIndex, string initialFolder, string initialFilename, string buttonText, Action OnButtonClicked)
        {
            // The legacy branch has no extra button and leaves filterIndex at 0.
            selectedFile = null;
            filterIndex = 0;
            bool selectedOk = false;
            if (OSVersionInfo.VersionNumber >= OSVersionInfo.WinVersion.WinVista)
            {
                var fc = new Win32.VistaFileSaveDialogWithExtraButton { ButtonText = buttonText, OnButtonClicked = OnButtonClicked };
                if (!string.IsNullOrEmpty(title)) fc.Title = title;
                if (!string.IsNullOrEmpty(filter)) fc.Filter = filter;
                fc.FilterIndex = initialFilterIndex;
                if (!string.IsNullOrEmpty(initialFolder)) fc.InitialFolder = initialFolder;
                if (!string.IsNullOrEmpty(initialFilename)) fc.InitialFilename = initialFilename;
                if (fc.ShowDialog(hwndOwner) == Win32.VistaFileSaveDialogWithExtraButton.DialogResult.OK)
                {
                    selectedFile = fc.SelectedFilepath;
                    filterIndex = fc.FilterIndex;
                    return true;
                }
            }
            else
            {
                // Legacy save dialog without the extra button
                var fc = new Microsoft.Win32.SaveFileDialog();
                if (!string.IsNullOrEmpty(title)) fc.Title = title;
                if (!string.IsNullOrEmpty(filter)) fc.Filter = filter;
                if (!string.IsNullOrEmpty(initialFolder)) fc.InitialDirectory = initialFolder;
                if (fc.ShowDialog() == true)
                {
                    selectedFile = fc.FileName;
                    return true;
                }
            }
            // Reached only after a cancelled or failed Vista dialog, so the result is false.
            return selectedOk;
        }

        /// <summary>
        /// The "explore" verb opens the folder in an Explorer window.
        /// </summary>
        public static void ExploreFolder(IntPtr parentWindow, string folder) => NativeMethods.ShellExecute(parentWindow, "explore", folder, null, null, NativeMethods.SW_SHOW);

        /// <summary>
        /// Opens the containing folder in Explorer and selects the file.
        /// Returns false if the path is empty or cannot be converted to an item ID list; throws if the shell call fails.
        /// </summary>
        public static bool ExploreFile(IntPtr parentWindow, string filepath)
        {
            if (string.IsNullOrEmpty(filepath)) return false;
            // Relative paths are made absolute before the item ID list is created.
            filepath = LongPath.GetFullPath(filepath);

            IntPtr pidl = NativeMethods.ILCreateFromPathW(filepath);
            bool retval;
            if (pidl != IntPtr.Zero)
                try
                {
                    // With zero child items, the item named by pidl is itself selected in its
                    // parent folder. A failing HRESULT is thrown as an exception.
                    int hr = NativeMethods.SHOpenFolderAndSelectItems(pidl, 0, IntPtr.Zero, 0);
                    Marshal.ThrowExceptionForHR(hr);
                    retval = true;
                }
                finally
                {
                    // The item ID list is freed even when the shell call throws.
                    NativeMethods.ILFree(pidl);
                }
            else
                return false;
            return retval;
        }

        #endregion

        /// <summary>
        /// Example: "en-US". If only the language part succeeds, the result is "en-". If both fail,
        /// the result is empty. The buffer is reused for the second query.
        /// </summary>
        public static string GetCurrentLangCountryPair()
        {
            var s = "";
            var sb = new StringBuilder(512);
            if (NativeMethods.GetLocaleInfo(new IntPtr(NativeMethods.LOCALE_SYSTEM_DEFAULT), NativeMethods.LCTYPE.LOCALE_SISO639LANGNAME, sb, 512) > 0)
            {
                s = sb.ToString();
                s += "-";
            }
            if (NativeMethods.GetLocaleInfo(new IntPtr(NativeMethods.LOCALE_SYSTEM_DEFAULT), NativeMethods.LCTYPE.LOCALE_SISO3166CTRYNAME, sb, 512) > 0)
                s += sb.ToString();
            return s;
        }

        /// <summary>
        /// https://learn.microsoft.com/en-us/dotnet/api/system.globalization.cultureinfo?view=net-7.0, CultureInfo.CurrentCulture tries to substitute unsupported regional settings name from Regional Settings dialog (e.g. "en-150"))
        /// </summary>
        public static string GetRegionalSettingsNameFromSystem()
        {
            try
            {
                var sb = new StringBuilder(256);
                // A positive return is the number of characters including the terminator. Zero
                // means failure and gives null.
                if (NativeMethods.GetUserDefaultLocaleName(sb, 256) > 0)
               		return sb.ToString();
        	}
        	catch {}
        	return null;
        }

        public static CultureInfo GetCurrentCultureFromSystemRegionalSettings(XmlLogger log)
        {
        	try
        	{
        		var ci = GetRegionalSettingsNameFromSystem();
        		if (ci != null) return new CultureInfo(ci);
        	}
        	catch (Exception e)
        	{
        		log?.Error(e.ToString());
        	}
        	return null;
        }

        //https://learn.microsoft.com/en-us/windows/win32/winmsg/using-the-window-procedure#drawing-text
        public static Tuple<int, int> GetTextSize(string text, IntPtr hFont, uint flag = NativeMethods.DT_LEFT | NativeMethods.DT_SINGLELINE | NativeMethods.DT_NOCLIP)
        {
            // Uses a memory DC. DT_CALCRECT only measures the text into rc without drawing. The
            // original font is selected back before the DC is deleted. A length of -1 means the
            // string is NUL-terminated.
            IntPtr hdc = NativeMethods.CreateCompatibleDC(IntPtr.Zero);
            var hOld = NativeMethods.SelectObject(hdc, hFont);
            NativeMethods.RECT rc = new NativeMethods.RECT(0, 0, 0, 0);
            NativeMethods.DrawTextW(hdc, text, -1, ref rc, flag | NativeMethods.DT_CALCRECT);
            NativeMethods.SelectObject(hdc, hOld);
            NativeMethods.DeleteDC(hdc);
            return new Tuple<int, int>(rc.Width(), rc.Height());
        }

        public static TimeSpan GetUpTime()
        {
            try
            {
                ulong ms;
                try					//returns the number of milliseconds that have elapsed since the system was started; does not wrap around.
                {
                    ms = NativeMethods.GetTickCount64();
                }
                catch				//returns the number of milliseconds that have elapsed since the system was started; wraps around after about 49.7 days.
                {
                    ms = NativeMethods.GetTickCount();
                }
                // The result cannot be negative. The GetTickCount fallback restarts from 0 after
                // about 49.7 days of uptime.
                return TimeSpan.FromMilliseconds(ms);
            }
            catch { }
            return TimeSpan.Zero;
        }

        #region Registry

        /// <summary>
        /// Leading backslashes are trimmed, so "\SOFTWARE\x" and "SOFTWARE\x" open the same key.
        /// Any exception gives false.
        /// </summary>
        public static bool RegKeyExists(RegistryHive hive, string path, RegistryView regView = RegistryView.Default)
        {
            try
            {
                var sk = RegistryKey.OpenBaseKey(hive, regView);
                if (sk.OpenSubKey(path.TrimStart(new[] { '\\' }), RegistryKeyPermissionCheck.Default) != null)
                    return true;
            }
            catch { }
            return false;
        }

        public static RegistryValueKind RegGetValueKind(RegistryHive hive, string path, string name, RegistryView regView)
        {
            try
            {
                var sk = RegistryKey.OpenBaseKey(hive, regView);
                sk = sk.OpenSubKey(path.TrimStart(new[] { '\\' }));
                if (sk != null)
                    return sk.GetValueKind(name);
            }
            catch { }
            return RegistryValueKind.Unknown;
        }

        public static object RegGetValue(RegistryHive hive, string path, string name, object defaultValue, RegistryView regView = RegistryView.Default)
        {
            try
            {
                var sk = RegistryKey.OpenBaseKey(hive, regView);
                sk = sk.OpenSubKey(path.TrimStart(new[] { '\\' }));
                // A missing key or a missing value gives defaultValue.
                return sk?.GetValue(name, defaultValue) ?? defaultValue;
            }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// In a 64-bit process the 64-bit view is tried first with no default, so a miss falls
        /// through to the 32-bit view. Only the 32-bit lookup returns defaultValue.
        /// </summary>
        public static object RegGetValue_32_64(RegistryHive hive, string path, string name, object defaultValue)
        {
            if (IntPtr.Size == 4)   //process can be executed in either 64 or 32 bit mode
                return RegGetValue(hive, path, name, defaultValue, RegistryView.Default);

            object r = RegGetValue(hive, path, name, null, RegistryView.Registry64);
            if (r == null)  // We checked only 64-bit hive, and failed, now let's check the 32-bit view
                r = RegGetValue(hive, path, name, defaultValue, RegistryView.Registry32);
            return r;
        }

        public static string RegGetStringOrExpandString(RegistryHive hive, string path, string name, string defaultValue, RegistryView regView = RegistryView.Default)
        {
            try
            {
                var sk = RegistryKey.OpenBaseKey(hive, regView);
                sk = sk.OpenSubKey(path.TrimStart(new[] { '\\' }));
                if (sk != null)
                {
                    var kind = sk.GetValueKind(name);
                    if (kind == RegistryValueKind.String || kind == RegistryValueKind.ExpandString)     // expand environment variables, e.g. %SystemRoot% -> C:\Windows
                        if (sk.GetValue(name) is string s)
                        {
                            if (kind == RegistryValueKind.ExpandString) s = Environment.ExpandEnvironmentVariables(s);
                            return s;
                        }
                }
            }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// A missing key is created. Returns true when the key was opened or created and SetValue
        /// did not throw. The path is trimmed of leading backslashes before both calls.
        /// </summary>
        public static bool RegSetValue(RegistryHive hive, string path, string name, object value, RegistryValueKind kind, RegistryView regView)
		//https://learn.microsoft.com/en-us/windows/win32/sysinfo/registry-value-types:
		//REG_SZ = 1       /* A null-terminated string */
		//REG_EXPAND_SZ = 2    /* A null-terminated string that contains unexpanded references to environment variables (for example, “%PATH%”). */
		//REG_BINARY = 3       /* Unspecified data type; the format is application related */
		//REG_DWORD = 4    /* 32-bit number */
        //REG_QWORD = 11   /* 64-bit number */
        {
            try
            {
                var rkey = RegistryKey.OpenBaseKey(hive, regView);
                RegistryKey regKey = rkey.OpenSubKey(path = path.TrimStart(new[] { '\\' }), true);
                if (regKey == null)
                    regKey = rkey.CreateSubKey(path);
		
		        regKey?.SetValue(name, value, kind);
				
		        return regKey != null;
		    }
		    catch {}
            return false;
        }

        /// <summary>
        /// Removes the registry subkey tree from the reg hive and specified path. Returns true if no exception was thrown,
        /// also when the parent subkey or the specified subkey does not exist.
        /// errorDetails == null if no exception was thrown
        /// </summary>
        /// <param name="hive">Registry hive</param>
        /// <param name="path">Subkey that contains the subkey to remove</param>
        /// <param name="name">Subkey to remove</param>
        /// <param name="errorDetails">Error details of the exception</param>
        public static bool RemoveRegSubKeys(RegistryHive hive, string path, string name, RegistryView regView, out string errorDetails)
        {
            errorDetails = null;
            try
            {
                // A missing parent key leaves hk null. A missing subkey is ignored because of the
                // false argument. Both cases count as success.
                using (var hkBase = RegistryKey.OpenBaseKey(hive, regView))
#pragma warning disable IDE0063
                using (var hk = hkBase.OpenSubKey(path, true))
#pragma warning restore IDE0063
                        hk?.DeleteSubKeyTree(name, false);
                return true;
            }
            catch (Exception e) { errorDetails = e.ToString(); }
            return false;
        }
        public static bool RemoveRegSubKeys(RegistryHive hive, string path, string name, RegistryView regView)
        {
            return RemoveRegSubKeys(hive, path, name, regView, out _);
        }

        /// <summary>
        /// Removes the registry value from the reg hive and specified path. Returns true if no exception was thrown,
        /// also when the specified value does not exist.
        /// errorDetails == null if no exception was thrown
        /// </summary>
        public static bool RemoveRegEntry(RegistryHive hive, string path, string name, RegistryView regView, out string errorDetails)
        {
            errorDetails = null;
            try
            {
                using (var hkBase = RegistryKey.OpenBaseKey(hive, regView))
#pragma warning disable IDE0063
                using (var hk = hkBase.OpenSubKey(path, true))
#pragma warning restore IDE0063
                        hk?.DeleteValue(name, false);
                return true;
            }
            catch (Exception e) { errorDetails = e.ToString(); }
            return false;
        }
        public static bool RemoveRegEntry(RegistryHive hive, string path, string name, RegistryView regView)
        {
            return RemoveRegEntry(hive, path, name, regView, out _);
        }
        #endregion

        public static byte[] ReadComStream(IStream comStream)
        {
            IntPtr pcbRead = IntPtr.Zero;
            try
            {
                using (var ms = new MemoryStream())
                {
                    // Reads in chunks of 32767 bytes. The byte count is written through pcbRead,
                    // and it is reset to 0 before each Read, so a call that reports nothing ends
                    // the loop.
                    var buff = new byte[32767];      //0x7FFF
                    pcbRead = Marshal.AllocHGlobal(4);  //read count
                    for (; ; )
                    {
                        Marshal.WriteInt32(pcbRead, 0);
                        comStream.Read(buff, buff.Length, pcbRead);
                        var bytesRead = Marshal.ReadInt32(pcbRead);
                        if (bytesRead > 0) ms.Write(buff, 0, bytesRead);
                        if (bytesRead <= 0) break;
                    }
                    return ms.ToArray();
                }
            }
            catch { }
            finally
            {
                // FreeHGlobal does nothing for IntPtr.Zero, so this also covers a failure before
                // allocation.
                Marshal.FreeHGlobal(pcbRead);
            }
            return null;
        }

        #region .NET related

        /// <summary>
        /// Collects the installed .NET Framework versions from the registry and the .NET (Core) runtime versions from the dotnet shared folders.
        /// Item1 is the version as a decimal (e.g. 4.62), Item2 lists the runtime kinds ("ASP", "Core", "WDT") for .NET (Core) versions.
        /// </summary>
        /// <returns>True if any version was found.</returns>
        public static bool GetDotNetVersionList(out List<Tuple<decimal, string>> dnver)
        {
            // Reads the vN.M subkey names. Examples: v3.5 gives 3.5, v4 gives 4.0 and v2.0.50727
            // gives 2.0. Names that cannot be parsed are skipped.
            void _Get1To4DotNetVersion(List<Tuple<decimal, string>> dnver1)
            // https://learn.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed
            {
                try
                {
        	        using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
                    {
                        if (hk != null)
                        {
                            string[] subkeyNames = hk.GetSubKeyNames();
                            foreach (string versionKeyName in subkeyNames) 
                            {
                                if (versionKeyName.Length >= 2 && versionKeyName[0] == 'v' && char.IsDigit(versionKeyName[1]))
                                {
                                    try
                                    {   // skip "v"
                                        var sa = versionKeyName.Substring(1).Split(new[] { '.' });
                                        if (sa.Length > 0)
                                        {
                                            var maj = Convert.ToInt32(sa[0]);
                                            var min = sa.Length > 1 ? Convert.ToInt32(sa[1]) : 0;
                                            dnver1.Add(new Tuple<decimal, string>(maj + (decimal)min / 10, ""));
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
        	    }
		        catch {}
	        }

            void _CheckFor45PlusVersion(List<Tuple<decimal, string>> dnver1, int releaseKey)
            // https://learn.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed
            {
                // Thresholds are tested in descending order, and the first match wins. A release
                // number below 378389 adds nothing.
                if (releaseKey >= 533320)
                    dnver1.Add(new Tuple<decimal, string>(4.81m, ""));
                else if (releaseKey >= 528040)
                    dnver1.Add(new Tuple<decimal, string>(4.8m, ""));
                else if (releaseKey >= 461808)
                    dnver1.Add(new Tuple<decimal, string>(4.72m, ""));
                else if (releaseKey >= 461308)
                    dnver1.Add(new Tuple<decimal, string>(4.71m, ""));
                else if (releaseKey >= 460798)
                    dnver1.Add(new Tuple<decimal, string>(4.7m, ""));
                else if (releaseKey >= 394802)
                    dnver1.Add(new Tuple<decimal, string>(4.62m, ""));
                else if (releaseKey >= 394254)
                    dnver1.Add(new Tuple<decimal, string>(4.61m, ""));
                else if (releaseKey >= 393295)
                    dnver1.Add(new Tuple<decimal, string>(4.6m, ""));
                else if (releaseKey >= 379893)
                    dnver1.Add(new Tuple<decimal, string>(4.52m, ""));
                else if (releaseKey >= 378675)
                    dnver1.Add(new Tuple<decimal, string>(4.51m, ""));
                else if (releaseKey >= 378389)
                    dnver1.Add(new Tuple<decimal, string>(4.5m, ""));
            }

            void _GetNETVersion(List<Tuple<decimal, string>> w)
            // https://stackoverflow.com/questions/981033/how-do-i-find-out-which-net-versions-are-installed/40708074#40708074
            {
                try
                {
                    var col = new[] { "AspNetCore.App", "NETCore.App", "WindowsDesktop.App" };
                    var nums = new Dictionary<decimal, string>();
                    foreach (var str in col)
                    {
                        // For a 32-bit process, ProgramFiles resolves to the x86 Program Files
                        // folder. A missing folder throws, and the whole .NET (Core) scan is
                        // skipped.
                        var sa = LongDirectory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\dotnet\shared\Microsoft." + str);
                        var t = str[0] == 'A' ? "ASP" : str[0] == 'N' ? "Core" : "WDT";
                        foreach (var s in sa)
                        {
                            try
                            {
                                var sb = LongPath.GetFileName(s).Split(new[] { '.' });
                                if (sb.Length == 3)
                                {
                                    var x = int.TryParse(sb[0], out int x1) ? x1 : 0;
                                    var y = int.TryParse(sb[1], out int y1) ? y1 : 0;
                                    var dirName = int.TryParse(sb[2], out int d1) ? d1 : 0;
                                    // Examples: the folder 6.0.25 gives 6.25, and 8.0.1 gives
                                    // 8.01. Folder names that do not have exactly three parts are
                                    // ignored.
                                    var v = x + (decimal)y / 10 + (decimal)dirName / 100;
                                    if (nums.ContainsKey(v))
                                        nums[v] = nums[v] + '/' + t;    // same version in several runtimes: ASP, Core, etc.
                                    else
                                        nums[v] = t;
                                }
                            }
                            catch { }
                        }
                    }
                    foreach (var t in nums)
                        w.Add(new Tuple<decimal, string>(t.Key, t.Value));
                }
                catch { }
            }

            dnver = new List<Tuple<decimal, string>>();

            _Get1To4DotNetVersion(dnver);

            var p45 = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

            void _Get45PlusDotNetVersion(List<Tuple<decimal, string>> dnver1)
            {
                try
                {
        	        using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(p45))
                    {
                        if (hk != null)
                        {
                            string[] instanceSubkeyNames = hk.GetSubKeyNames();
                            foreach (string instanceSubkeyName in instanceSubkeyNames)
                            {
                                var ik = hk.OpenSubKey(instanceSubkeyName);
                                if (ik != null)
                                {
                                    int releaseKey;
                                    if (ik.GetValue("Release") is int n)
                                    {
                                        releaseKey = n;
                                        _CheckFor45PlusVersion(dnver1, releaseKey);
                                    }
                                }
                            }
                        }
                    }
		        }
		        catch {}
	        }

            // When v4\Full exists, 4.5 is always listed, together with the version derived from
            // each Release value.
            if (RegKeyExists(RegistryHive.LocalMachine, p45, RegistryView.Default))
            {
                dnver.Add(new Tuple<decimal, string>(4.5m, ""));
                _Get45PlusDotNetVersion(dnver);
            }

            _GetNETVersion(dnver);

            // Tuples sort by version and then by runtime tag. Distinct removes exact duplicates,
            // for example 4.5 added twice.
            dnver.Sort();

            dnver = dnver.Distinct().ToList();

            return dnver.Count > 0;
        }

        /// <summary>
        /// Returns the installed .NET versions as a comma separated list; .NET (Core) versions are prefixed with ".NET ".
        /// </summary>
        public static string GetDotNetVersionListAsString()
        {
            string elements = "";
            try
            {
                if (GetDotNetVersionList(out var v) && !v.IsNullOrEmpty())
                {
                    for (int n = 0; n < v.Count; n++)
                    {
                        // Do not use format specifier 'F1' below because user could have changed ',' to '.' in Regional Settings
                        var s = v[n].Item1.ToString().Replace(',', '.');
                        if (!s.Contains('.')) s += ".0";
                        if (!v[n].Item2.IsNullOrEmpty())
                            s += " " + v[n].Item2;
                        // Versions below 5 are .NET Framework and have no prefix. Example output:
                        // 4.8, .NET 8.01 Core/WDT.
                        if (v[n].Item1 < 5m)
                            s += (n == v.Count - 1 ? "" : ", ");
                        else
                            s = ".NET " + s + (n == v.Count - 1 ? "" : ", ");
                        elements += s;
                    }
                }
            }
            catch { }
            return elements;
        }

        public static string GetRunningNETVersionAsString()
        {
            var ver = Environment.Version;
            // Every .NET Framework 4.x runtime reports 4.0 here, so only a generic label is
            // possible.
            if (ver.Major == 4 && ver.Minor == 0)
                return ".NET Framework 4.x";
            return ver.ToString();
        }

        /// <summary>
        /// Compiled target framework of the assembly.
        /// </summary>
        public static string GetAssemblyTargetFramework(System.Reflection.Assembly asm = null)
        {
            try
            {
                // GetEntryAssembly can return null in an unmanaged host. The resulting exception
                // is caught, and the running runtime version is returned.
                asm ??= System.Reflection.Assembly.GetEntryAssembly();
                if (asm.GetCustomAttributes(typeof(TargetFrameworkAttribute), false).FirstOrDefault() is TargetFrameworkAttribute tfa)
                {
                    if (!string.IsNullOrEmpty(tfa.FrameworkDisplayName)) return tfa.FrameworkDisplayName;
                    if (!string.IsNullOrEmpty(tfa.FrameworkName)) return tfa.FrameworkName;
                    return GetRunningNETVersionAsString();
                }
            }
            catch { }
            return GetRunningNETVersionAsString();
        }

        #endregion

        /// <summary>
        /// Returns the first process whose main window title matches exactly, or -1 with hWnd zero.
        /// </summary>
        public static int GetProcessIdByWindowTitle(string title, out IntPtr hWnd)
        {
            hWnd = IntPtr.Zero;
            try
            {
                var ps = Process.GetProcesses();
                for (int n = 0; n < ps.Length; n++)
                    if (ps[n].MainWindowTitle == title)
                    {
                        hWnd = ps[n].MainWindowHandle;
                        return ps[n].Id;
                    }
            }
            catch { }
            return -1;
        }
        
        /// <summary>
        /// Lists all child processes (recursively) of the specified process.
        /// </summary>
        /// <param name="selected">If any executable name is provided, this function lists only the child processes whose executable name is in the list.</param>
        public static List<uint> GetChildProcesses(uint parentProcessId, params string[] selected)
        {
            // https://stackoverflow.com/questions/534847/how-can-i-get-a-process-handle-from-a-pid/39330682#39330682
            bool Contains(string str)
            {
                // With no names given, every child matches.
                if (selected.Length == 0) return true;
                foreach (var t in selected)
                    if (str.Equals(t, StringComparison.InvariantCultureIgnoreCase))
                        return true;
                return false;
            }

            var l = new List<uint>();
            
            var snapshotHandle = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPPROCESS, 0);
            if (snapshotHandle == (IntPtr)NativeMethods.INVALID_HANDLE_VALUE)
                return l;   // return empty list
            try
            {
                NativeMethods.PROCESSENTRY32 pe = new NativeMethods.PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(NativeMethods.PROCESSENTRY32)) };
                // Call Process32First before Process32Next (if Process32First() is not called, Process32Next() fails with error 18, ERROR_NO_MORE_FILES)
                bool result = NativeMethods.Process32First(snapshotHandle, ref pe);
                if (!result) return l;
                do
                {
                    // Processes that cannot be opened for query are skipped, together with their
                    // descendants.
                    IntPtr processHandle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_INFORMATION, false, pe.th32ProcessID);
                    if (processHandle != IntPtr.Zero)
                    {
                        // A child whose name is not in the list is skipped, and so is everything
                        // below it.
                        if (pe.th32ParentProcessID == parentProcessId && Contains(pe.szExeFile))
                        {
                            l.Add(pe.th32ProcessID);
                            // Each recursive call takes its own process snapshot. A matching child
                            // is listed before its own descendants.
                            var cl = GetChildProcesses(pe.th32ProcessID, selected);
                            l.AddRange(cl);
                        }
                        NativeMethods.CloseHandle(processHandle);
                    }
                }
                while (NativeMethods.Process32Next(snapshotHandle, ref pe));
            }
            catch { }
            finally
            {
                if (snapshotHandle != (IntPtr)NativeMethods.INVALID_HANDLE_VALUE) NativeMethods.CloseHandle(snapshotHandle);
            }
            return l;
        }

        public static int KillAllSubprocessesByPid(uint parentProcessId, params string[] selected)
        {
            // Kills in list order, so each matching parent is terminated before its descendants.
            var l = GetChildProcesses(parentProcessId, selected);
            int n = 0;
            foreach (var pid in l)
                if (KillProcessById(pid))
                    n++;
            return n;
        }

        public static int KillAllSubprocessesByPid(Process parentProcess, params string[] selected)
        {
            int n = 0;
            try
            {
                var l = GetChildProcesses((uint)parentProcess.Id, selected);
                foreach (var pid in l)
                    if (KillProcessById(pid))
                        n++;
            }
            catch { }
            return n;
        }

        /// <summary>
        /// Kills all child processes (recursively) of the specified process. Returns the number of killed direct child processes.
        /// </summary>
        public static int KillAllSubprocessesByPid(uint parentProcessId)
        {
            // https://stackoverflow.com/questions/534847/how-can-i-get-a-process-handle-from-a-pid/39330682#39330682

            var snapshotHandle = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPPROCESS, 0);
            if (snapshotHandle == (IntPtr)NativeMethods.INVALID_HANDLE_VALUE)
                return 0;   // return 0 killed processes
            int killedCount = 0;
            try
            {
                NativeMethods.PROCESSENTRY32 pe = new NativeMethods.PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(NativeMethods.PROCESSENTRY32)) };
                // Call Process32First before Process32Next (if Process32First() is not called, Process32Next() fails with error 18, ERROR_NO_MORE_FILES)
                bool result = NativeMethods.Process32First(snapshotHandle, ref pe);
                if (!result)
                    return 0;
                else
                {
                    // Handles of direct children are kept open until the snapshot walk ends. All
                    // other handles are closed at once.
                    List<IntPtr> processHandle2Kill = new List<IntPtr>();
                    do
                    {
                        IntPtr processHandle = NativeMethods.OpenProcess(NativeMethods.PROCESS_TERMINATE | NativeMethods.PROCESS_QUERY_INFORMATION, false, pe.th32ProcessID);
                        if (processHandle != IntPtr.Zero)
                        {
                            if (pe.th32ParentProcessID == parentProcessId)
                            {
                                processHandle2Kill.Add(processHandle);
                                // The descendants of this child are terminated before it is. Their
                                // count is not added to the return value.
                                KillAllSubprocessesByPid(pe.th32ProcessID);    // recursive call
                            } else
                                NativeMethods.CloseHandle(processHandle);
                        }
                    }
                    while (NativeMethods.Process32Next(snapshotHandle, ref pe));

                    // The direct child processes are killed after their descendants
                    foreach (var ph in processHandle2Kill)
                    {
                        if (NativeMethods.TerminateProcess(ph, 0xFFFFFFFF))
                            killedCount++;
                        NativeMethods.CloseHandle(ph);
                    }
                }
            }
            catch { }
            finally
            {
                if (snapshotHandle != (IntPtr)NativeMethods.INVALID_HANDLE_VALUE) NativeMethods.CloseHandle(snapshotHandle);
            }
            return killedCount;
        }

        /// <summary>
        /// Kills all child processes (recursively) of the specified process. Returns the number of killed direct child processes.
        /// 'details' contains the executable names of the direct child processes, each followed by a line end (\n); null if there were none.
        ///</summary>
        public static int KillAllSubprocessesByPid(uint parentProcessId, out string details)
        {
            // 'details' stays null when no direct child was found. Otherwise each executable name
            // is followed by '\n'.
            details = null;
            var snapshotHandle = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPPROCESS, 0);
            if (snapshotHandle == (IntPtr)NativeMethods.INVALID_HANDLE_VALUE)
                return 0;   // return 0 killed processes
            int killedCount = 0;
            try
            {
                NativeMethods.PROCESSENTRY32 pe = new NativeMethods.PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(NativeMethods.PROCESSENTRY32)) };
                // Call Process32First before Process32Next (if Process32First() is not called, Process32Next() fails with error 18, ERROR_NO_MORE_FILES)
                bool result = NativeMethods.Process32First(snapshotHandle, ref pe);
                if (!result)
                    return 0;
                else
                {
                    List<IntPtr> processHandle2Kill = new List<IntPtr>();
                    do
                    {
                        IntPtr processHandle = NativeMethods.OpenProcess(NativeMethods.PROCESS_TERMINATE | NativeMethods.PROCESS_QUERY_INFORMATION, false, pe.th32ProcessID);
                        if (processHandle != IntPtr.Zero)
                        {
                            if (pe.th32ParentProcessID == parentProcessId)
                            {
                                processHandle2Kill.Add(processHandle);
                                details += pe.szExeFile + '\n';
                                KillAllSubprocessesByPid(pe.th32ProcessID);
                            }
                            else
                            {
                                NativeMethods.CloseHandle(processHandle);
                            }
                        }
                    }
                    while (NativeMethods.Process32Next(snapshotHandle, ref pe));


                    // The direct child processes are killed after their descendants
                    foreach (var ph in processHandle2Kill)
                    {
                        if (NativeMethods.TerminateProcess(ph, 0xFFFFFFFF))
                            killedCount++;
                        NativeMethods.CloseHandle(ph);
                    }
                }
            }
            catch { }
            finally
            {
                if (snapshotHandle != (IntPtr)NativeMethods.INVALID_HANDLE_VALUE) NativeMethods.CloseHandle(snapshotHandle);
            }
            return killedCount;
        }

        /// <summary>
        /// Terminates the processes whose executable name is provided in 'names' (except the current process).
        /// 'result' contains the name, the success and the error message of each attempt; returns the number of attempts.
        /// </summary>
        public static int KillProcessesByName(List<string> names, out List<Tuple<string, bool, string>> result)
        {
            result = new List<Tuple<string, bool, string>>();
            var snapshotHandle = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPPROCESS, 0);
            if (snapshotHandle == (IntPtr)NativeMethods.INVALID_HANDLE_VALUE)
                return 0;   // return 0 killed processes
            try
            {
                NativeMethods.PROCESSENTRY32 pe = new NativeMethods.PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(NativeMethods.PROCESSENTRY32)) };
                // Call Process32First before Process32Next (if Process32First() is not called, Process32Next() fails with error 18, ERROR_NO_MORE_FILES)
                bool pr = NativeMethods.Process32First(snapshotHandle, ref pe);
                if (!pr) return 0;
                {
                    do
                    {
                        IntPtr processHandle = NativeMethods.OpenProcess(NativeMethods.PROCESS_TERMINATE | NativeMethods.PROCESS_QUERY_INFORMATION, false, pe.th32ProcessID);
                        if (processHandle != IntPtr.Zero)
                        {
                            foreach (var name in names)
                            {
                                if (name.Equals(pe.szExeFile, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // The current process is compared by process id and is never
                                    // terminated. It also gets no entry in 'result'.
                                    if (NativeMethods.GetProcessId(processHandle) == NativeMethods.GetProcessId(System.Diagnostics.Process.GetCurrentProcess().Handle))
                                        break;  //This process must not be killed
                                    var r = NativeMethods.TerminateProcess(processHandle, 0xFFFFFFFF);
                                    // The error message is read immediately after
                                    // TerminateProcess, before any other call can change the last
                                    // error.
                                    result.Add(new Tuple<string, bool, string>(name, r, r ? null : OsError.GetErrorMessage()));
                                    break;
                                }
                            }
                            NativeMethods.CloseHandle(processHandle);
                        }
                    }
                    while (NativeMethods.Process32Next(snapshotHandle, ref pe));
                }
            }
            catch { }
            finally
            {
                if (snapshotHandle != (IntPtr)NativeMethods.INVALID_HANDLE_VALUE) NativeMethods.CloseHandle(snapshotHandle);
            }
            // This counts attempts, including failed ones. Each entry's bool reports whether that
            // attempt succeeded.
            return result.Count;
        }

        #region VirtualBox VM detection

        // See: https://stackoverflow.com/questions/498371/how-do-i-detect-that-my-application-is-running-in-a-vm

        /// <summary>
        /// https://learn.microsoft.com/en-us/cpp/intrinsics/cpuid-cpuidex?view=msvc-170
        /// Executes the CPUID instruction with the given leaf and returns the eax/ebx/ecx/edx values.
        /// </summary>
        public static bool GetCpuId(uint mode, out uint eax, out uint ebx, out uint ecx, out uint edx)
        {
            // All four outputs stay 0 when the method returns false.
            edx = ecx = ebx = eax = 0;
            IntPtr codePtr = IntPtr.Zero;
            IntPtr p14Ptr = IntPtr.Zero;
            try
            {
                byte[] executableCode32 = new byte[] {
                    0x55,               // push ebp
                    0x89, 0xE5,         // mov ebp, esp
                    0x57,               // push edi
                    0x8B, 0x7D, 0x10,   // mov edi, dword [ebp+0x10]  ; p3: output buffer
                    0x8B, 0x45, 0x08,   // mov eax, dword [ebp+0x8]   ; p1: leaf
                    0x53,               // push ebx
                    0x0F, 0xA2,         // cpuid
                    0x89, 0x07,         // mov dword [edi], eax
                    0x89, 0x5F, 0x04,   // mov dword [edi+0x4], ebx
                    0x89, 0x4F, 0x08,   // mov dword [edi+0x8], ecx
                    0x89, 0x57, 0x0C,   // mov dword [edi+0xC], edx
                    0x31, 0xC0,         // xor eax, eax
                    0x5B,               // pop ebx
                    0x5F,               // pop edi
                    0x89, 0xEC,         // mov esp, ebp
                    0x5D,               // pop ebp
                    0xC2, 0x10, 0x00     // ret 0x10
                };
                byte[] executableCode64 = new byte[] {
                    0x53,                  // push rbx
                    0x48, 0x89, 0xC8,      // mov rax, rcx
                    0x0F, 0xA2,            // cpuid
                    0x41, 0x89, 0x00,      // mov [r8], eax
                    0x41, 0x89, 0x58, 0x04,// mov [r8+0x4], ebx
                    0x41, 0x89, 0x48, 0x08,// mov [r8+0x8], ecx
                    0x41, 0x89, 0x50, 0x0C,// mov [r8+0xC], edx
                    0x48, 0x31, 0xC0,      // xor rax, rax
                    0x5B,                  // pop rbx
                    0xC3                   // ret
                };
                // The stub is chosen by pointer size, because the calling convention differs
                // between 32-bit and 64-bit processes.
                byte[] executableCode = IntPtr.Size == 4 ? executableCode32 : executableCode64;

                codePtr = Marshal.AllocHGlobal(executableCode.Length);
                if (NativeMethods.VirtualProtect(codePtr, (IntPtr)executableCode.Length, NativeMethods.PAGE_EXECUTE_READWRITE, out _))
                {
                    Marshal.Copy(executableCode, 0, codePtr, executableCode.Length);

                    // Output buffer for eax, ebx, ecx, edx
                    p14Ptr = Marshal.AllocHGlobal(16);

                    var cf = (NativeCodeFunP4)Marshal.GetDelegateForFunctionPointer(codePtr, typeof(NativeCodeFunP4));

                    // The stub returns zero on completion. 'mode' is passed through int, and only
                    // its low 32 bits carry the leaf.
                    if (cf((IntPtr)(int)mode, IntPtr.Zero, p14Ptr, IntPtr.Zero) == IntPtr.Zero)
                    {
                        eax = (uint)Marshal.ReadInt32(p14Ptr, 0);
                        ebx = (uint)Marshal.ReadInt32(p14Ptr, 4);
                        ecx = (uint)Marshal.ReadInt32(p14Ptr, 8);
                        edx = (uint)Marshal.ReadInt32(p14Ptr, 12);

                        return true;
                    }
                }
            }
            catch { }
            finally
            {
                if (codePtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(codePtr);
                if (p14Ptr != IntPtr.Zero)
                    Marshal.FreeHGlobal(p14Ptr);
            }
            return false;
        }

        public static bool IsGuestOSVM()
        {
            // Check the Hypervisor present bit (bit #31) in ECX register of CPUID leaf 1.
            var res = GetCpuId(1, out _, out _, out var ecx, out _);

            return res && (ecx & 0x80000000U) != 0;
        }

        public static string GetCpuManufacturer()
        {
            // The leaf 0 vendor ID is built from the 12 bytes of ebx, edx and ecx, in that order.
            // The result is empty if CPUID fails.
            string basic =
                GetCpuId(0, out _, out uint ebxReg1, out uint ecxReg1, out uint edxReg1) ? StringExtensions.FromUtf8ToUnicodeString(BitConverter.GetBytes(ebxReg1)) + StringExtensions.FromUtf8ToUnicodeString(BitConverter.GetBytes(edxReg1)) + StringExtensions.FromUtf8ToUnicodeString(BitConverter.GetBytes(ecxReg1)) : "";

            return basic;
        }

        /// <summary>
        /// Returns the processor brand string (CPUID leaves 0x80000002 - 0x80000004), or empty.
        /// </summary>
        public static string GetCpuBrand()
        {
            string brand = "";

            // The brand string spans three leaves of 16 bytes each. Padding characters are not
            // trimmed.
            foreach (uint mode in new uint[] { 0x80000002, 0x80000003, 0x80000004 })
            {
                if (GetCpuId(mode, out uint eaxReg, out uint ebxReg, out uint ecxReg, out uint edxReg))
                    brand += StringExtensions.FromUtf8ToUnicodeString(BitConverter.GetBytes(eaxReg)) + StringExtensions.FromUtf8ToUnicodeString(BitConverter.GetBytes(ebxReg)) + StringExtensions.FromUtf8ToUnicodeString(BitConverter.GetBytes(ecxReg)) + StringExtensions.FromUtf8ToUnicodeString(BitConverter.GetBytes(edxReg));
            }

            return brand;
        }

        /// <summary>
        /// Leaf 0x40000000 is queried only when the hypervisor bit is set. Its 12-byte ID is built
        /// from ebx, ecx and edx, in that order.
        /// </summary>
        public static string GetCpuHypervisorBrand()
        {
            // hypervisor brand ID, e.g. VBoxVBoxVBox, Microsoft Hv, VMwareVMware, KVMKVMKVM
            if (IsGuestOSVM() && GetCpuId(0x40000000, out _, out uint ebxReg1, out uint ecxReg1, out uint edxReg1))
                return StringExtensions.FromUtf8ToUnicodeString(BitConverter.GetBytes(ebxReg1)) + StringExtensions.FromUtf8ToUnicodeString(BitConverter.GetBytes(ecxReg1)) + StringExtensions.FromUtf8ToUnicodeString(BitConverter.GetBytes(edxReg1));

            return "";
        }

        /// <summary>
        /// https://stackoverflow.com/questions/498371/how-do-i-detect-that-my-application-is-running-in-a-vm
        /// </summary>
        public static bool IsInsideVirtualBox()
        {
            // The device is opened only to test whether it exists. The handle is closed
            // immediately.
            var h = NativeMethods.CreateFile(@"\\.\VBoxMiniRdrDN", NativeMethods.GENERIC_READ, NativeMethods.FILE_SHARE_READ, IntPtr.Zero, NativeMethods.OPEN_EXISTING, NativeMethods.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);      // VirtualBox Guest Additions device
            if (h != (IntPtr)NativeMethods.INVALID_HANDLE_VALUE)
            {
                NativeMethods.CloseHandle(h);
                return true;
            }

            return false;
        }

        public static string GetVMText()
        {
            string s = "";
            // Joins non-empty parts with ", ".
            void Add(string str)
            {
                if (!str.IsNullOrEmpty())
                {
                    if (!s.IsEmpty()) s += ", ";
                    s += str;
                }
            }
            if (IsGuestOSVM()) Add("Hypervisor present bit is set");
            var hb = GetCpuHypervisorBrand();
            if (!hb.IsNullOrEmpty()) Add("HypervisorBrand: \"" + hb + "\"");
            if (IsInsideVirtualBox()) Add("Running under VirtualBox");
            if (!s.IsEmpty()) return s;
            return "not detected";
        }
        #endregion

        #region Path
        /// <summary>
        /// Windows automatically store both long name and short (DOS 8+3 letter max.) name of a file or folder
        /// </summary>
        /// <param name="path">Existing DOS 8+3 file or folder name</param>
        /// <returns>Long name if exist. Original name otherwise.</returns>
        public static string GetLongPathName(string path)
        {
            if (path.IsNullOrEmpty())
            {
                return path;
            }

            // A return value at or above the capacity is the buffer size needed, including the
            // terminator, and the call is repeated with that size. Zero means failure, and the
            // path is returned unchanged.
            var sb = new StringBuilder(4096);
            int res = NativeMethods.GetLongPathName(path, sb, sb.Capacity);
            if (res > 0)
            {
                if (res < sb.Capacity)
                {
                    return sb.ToString(0, res);
                }
                else
                {
                    sb = new StringBuilder(res);
                    res = NativeMethods.GetLongPathName(path, sb, sb.Capacity);
                    return sb.ToString(0, res);
                }
            }
            return path;
        }

        /// <summary>
        /// Returns false on 32-bit Windows, where GetSystemWow64DirectoryW fails.
        /// </summary>
        public static bool TryGetSysWow64RedirectedPath(out string redirectedPath)     // this works only on Win64
        {
            redirectedPath = null;
            try
            {
                var sb = new StringBuilder(1024);             //https://learn.microsoft.com/en-us/windows/win32/sysinfo/retrieving-the-path-of-the-windows-folder:
                if (NativeMethods.GetSystemWow64DirectoryW(sb, (uint)sb.Capacity) > 0)	//GetSystemWow64DirectoryW() returns the path of the SysWOW64 directory on 64-bit Windows and fails on 32-bit Windows.
                {
                    redirectedPath = sb.ToString();
                    return true;
                }
            }
            catch { }
            return false;
        }

        public static bool TryGetUNCPathFromMappedDrive(string originalPath, out string uncPath)
        {
            // Convert e.g. Z:\folder\file.csv -> \\server\share\folder\file.csv
            uncPath = null;
            try
            {
                // Needs a drive-letter prefix plus at least one more character, for example
                // Z:\folder\file.csv.
                if (originalPath.Length > 2 && originalPath[1] == ':')
                {
                    char drive = originalPath[0];
                    if (drive >= 'a' && drive <= 'z' || drive >= 'A' && drive <= 'Z')
                    {
                        System.Text.StringBuilder root = new StringBuilder(512);
                        int rootSize = root.Capacity;
                        // Zero means success. Only drives mapped to a network resource get this
                        // far.
                        if (NativeMethods.WNetGetConnection(originalPath.Substring(0, 2), root, ref rootSize) == 0)
                        {
                            new DirectoryInfo(originalPath);
                            // The drive root is removed and the rest is appended to the remote
                            // name. Example: \\server\share plus folder\file.csv.
                            uncPath = LongPath.GetFullPath(originalPath).Substring(Path.GetPathRoot(originalPath).Length);
                            uncPath = LongPath.Combine(root.ToString().TrimEnd(new char[] { }), uncPath);
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        #endregion

        #region Locale

        public static bool IsUSMeasurementSystem(bool systemDefault)
        {
            uint lc = 0;
            // With LOCALE_RETURN_NUMBER the value is written as a DWORD into 'lc'. Only a return
            // of 2 together with the US system value gives true.
            return
                NativeMethods.GetLocaleInfo((IntPtr)(systemDefault ? NativeMethods.LOCALE_SYSTEM_DEFAULT : NativeMethods.LOCALE_USER_DEFAULT), NativeMethods.LCTYPE.LOCALE_IMEASURE | NativeMethods.LCTYPE.LOCALE_RETURN_NUMBER, ref lc, 4) == 2 && lc == (uint)NativeMethods.MEASUREMENTSYSTEM.US;
        }


        #endregion

        public static string GetMimeTypeByFileExtension(string ext)
        {
            string mime = "application/unknown";
            try
            {
                // The extension is accepted with or without the dot ("pdf" and ".pdf"). Without a
                // registered Content Type the result is "application/unknown".
                var regKey = Registry.ClassesRoot.OpenSubKey(ext.StartsWith(".") ? ext : "." + ext);
                if (regKey != null && regKey.GetValue("Content Type") != null)
                {
                    mime = regKey.GetValue("Content Type").ToString();
                    regKey.Close();
                }
            }
            catch { }
            return mime;
        }

        #region Terminal Session

        /// <summary>
        /// Returns true if the current process runs in a remote session, or (on Vista and later) in a session other than the console session.
        /// </summary>
        public static bool IsCurrentSessionRemoteable()
        {
            bool remote = false;
            if (NativeMethods.GetSystemMetrics(NativeMethods.SM_REMOTESESSION) != 0)
                remote = true;
            else if (OSVersionInfo.VersionNumber >= OSVersionInfo.WinVersion.WinVista)
            {
                // GetSystemMetrics(SM_REMOTESESSION) does not work with fast user switching or with the Remote Assistance feature because the user is already logged on to the console session.
                // HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Terminal Server\GlassSessionId. It matches the session ID of the user that is logged onto the console.
                if (RegistryValueKind.DWord == RegGetValueKind(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Terminal Server", "GlassSessionId", RegistryView.Default)) //Only valid on Windows Vista and later.
                    if (RegGetValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Terminal Server", "GlassSessionId", null, RegistryView.Default) is int glassSessionId)
                        if (NativeMethods.ProcessIdToSessionId(NativeMethods.GetCurrentProcessId(), out var currentSessionId))
                            remote = currentSessionId != glassSessionId;
            }
            return remote;
        }

        /// <summary>
        /// Get the name of the current session, e.g. "Console" or "RDP-Tcp#0"
        /// Returns "" on any error.
        /// </summary>
        public static string GetSessionName()
        {
            // SESSIONNAME is tried first. The WTS query is only a fallback.
            string name = Environment.GetEnvironmentVariable("SESSIONNAME");
            if (!name.IsNullOrEmpty()) return name;

            if (OSVersionInfo.VersionNumber >= OSVersionInfo.WinVersion.WinVista && WTSQuerySessionInformation(System.IntPtr.Zero, -1, 6, out IntPtr buffer, out _)) // -1: current session; 6: WTSWinStationName
            {
                try
                {
                    // The buffer is freed even if the conversion throws.
                    return Marshal.PtrToStringUni(buffer);
                }
                finally
                {
                    WTSFreeMemory(buffer);
                }
            }
            return "";
        }
        #endregion

        /// <summary>
        /// MSDN: https://learn.microsoft.com/en-us/windows/win32/ipc/named-pipes
        /// Lists the names of the local named pipes (\\.\pipe\) matching the mask.
        /// </summary>
        /// <param name="mask">'MMDevAPI' or 'Win32Pipes.*.*' etc.</param>
        public static string[] EnumNamedPipesUsingWildcards(string mask)
        {
            // The mask is appended to the pipe namespace prefix. Names are collected until
            // FindNextFile fails, and then the search handle is closed.
            var l = new List<string>();
            var pipeName = @"\\.\pipe\";
            if (!mask.IsNullOrEmpty()) pipeName += mask;
            var namedPipe = NativeMethods.FindFirstFile(pipeName, out var win32FindData);
            if (namedPipe != (IntPtr)NativeMethods.INVALID_HANDLE_VALUE)
            {
                l.Add(win32FindData.cFileName);
                while (NativeMethods.FindNextFile(namedPipe, out win32FindData))
                    l.Add(win32FindData.cFileName);
                NativeMethods.FindClose(namedPipe);
            }
            return l.ToArray();
        }

        /// <summary>
        /// Checks whether named pipe is alive or not.
        /// </summary>
        /// <param name="pipeName">Named pipe name; checked as `\\.\pipe\%pipeName%`.</param>
        /// <param name="errorDetails">Error details if an exception was thrown.</param>
        /// <returns><c>False</c> if waiting for the pipe fails with no error code or with ERROR_FILE_NOT_FOUND, or on exception; otherwise <c>True</c>.</returns>
        public static bool IsNamedPipeExists(string pipeName, out string errorDetails)
        {
            errorDetails = null;
            try
            {
                var nTimeOut = 0 /*ms*/;      // NMPWAIT_USE_DEFAULT_WAIT
                if (!NativeMethods.WaitNamedPipe(LongPath.GetFullPath(string.Format(@"\\.\pipe\{0}", pipeName)), nTimeOut))
                {
                    int err = OsError.GetLastError();
                    // A failure without an error code, or ERROR_FILE_NOT_FOUND, means no such
                    // pipe.
                    if (err == 0) return false;
					if (err == NativeMethods.ERROR_FILE_NOT_FOUND) return false;
                }
                // Any other failure, such as no free instance within the timeout, still counts as
                // an existing pipe.
                return true;
            }
            catch (Exception e)
            {
                errorDetails = e.ToString();
                return false;
            }
        }

        /// <summary>
        /// Sends a byte array to another running application's window with WM_COPYDATA.
        /// </summary>
        /// <param name="hWnd">Target window handle.</param>
        /// <param name="data">Data to send.</param>
        /// <param name="errorDetails">In case of error it receives the description of the problem.</param>
        /// <returns>True if success.</returns>
        public static bool TrySendDataToHWND(IntPtr hWnd, byte[] data, out string errorDetails)
        {
            errorDetails = null;
            IntPtr msg_ptr = IntPtr.Zero;
            try
            {
                // Transmit data via WM_COPYDATA
                msg_ptr = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, msg_ptr, data.Length);

                NativeMethods.COPYDATASTRUCT cds = new NativeMethods.COPYDATASTRUCT
                {
                    dwData = IntPtr.Zero,
                    cbData = data.Length,
                    lpData = msg_ptr
                };

                // The last error is cleared first, so an error left over from an earlier call is
                // not taken for a send failure.
                NativeMethods.SetLastError(0);
                var res = NativeMethods.SendMessage(hWnd, NativeMethods.WM_COPYDATA, IntPtr.Zero, ref cds);
                var ec = OsError.GetLastError();
                // The receiver must return non-zero for success. If both checks fail, the
                // last-error message replaces this one.
                if (res == IntPtr.Zero)
                    errorDetails = string.Format("WM_COPYDATA: send data failed: 0x{0}", res);
                if (ec != 0)
                    errorDetails = string.Format("WM_COPYDATA: send failed w/err 0x{0:X8} ({1}); bufsize: {2}", ec, OsError.GetErrorMessage(ec), data.Length);
                return res != IntPtr.Zero && ec == 0;
            }
            catch (Exception e) { errorDetails = string.Format("WM_COPYDATA: send data failed w/err {0}", e); }
            finally
            {
                if (msg_ptr != IntPtr.Zero) Marshal.FreeHGlobal(msg_ptr);
            }
            return false;
        }

        #region Dialogs

        /// <summary>
        /// Legacy shell browse-for-folder dialog (SHBrowseForFolder) with an optional file types edit box.
        /// </summary>
        public class BrowseFolderDialog
        {
            /// <summary>
            /// Messages and tree-view constants used by the legacy shell folder dialog.
            /// </summary>
            public const int BFFM_INITIALIZED = 1;
            public const int BFFM_SELCHANGED = 2;
            public const int BFFM_SETSELECTIONW = 0x0467;
            public const int BFFM_SETSTATUSTEXTW = 0x0468;
            public const int GW_HWNDNEXT = 2;
            public const int GW_CHILD = 5;

            private string _selectedPath;
            private Win32.WndProcDelegate NewWndProc_Delegate;
            private Win32.WndProcDelegate OldWndProc_Delegate;

            public const int TV_FIRST = 0x1100;
            public const int TVM_EXPAND = TV_FIRST + 2;
            public const int TVM_GETNEXTITEM = TV_FIRST + 10;
            public const int TVM_SELECTITEM = TV_FIRST + 11;
            public const int TVGN_CARET = 9;
            public const int TVGN_FIRSTVISIBLE = 5;
            public const int TVE_EXPAND = 2;

            private const int WM_DESTROY = 0x0002;
            private const int WM_SIZE = 0x0005;
            private const int WM_SETFONT = 0x0030;
            private const int WM_GETFONT = 0x0031;
            private const int GWL_HINSTANCE = -6;
            private const int GWL_STYLE = -16;
            private const int GWL_EXSTYLE = -20;
            private const int IDC_EDITBOX = 0x3744;
            private const int IDC_STATUSTEXT = 0x3742;

            [DllImport("shell32.dll", EntryPoint = "SHBrowseForFolderW")]
            private static extern IntPtr SHBrowseForFolderW(ref BROWSEINFO lpbi);

            [DllImport("shell32.dll", EntryPoint = "SHGetPathFromIDListW", CharSet = CharSet.Auto)]
            public static extern bool SHGetPathFromIDListW(IntPtr pidl, IntPtr pszPath);

            [DllImport("user32.dll", EntryPoint = "SetWindowTextW", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool SetWindowTextW(IntPtr hwnd, string lpString);

            [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern int GetWindowTextW(IntPtr hWnd, StringBuilder lpWindowText, int nMaxCount);

            [DllImport("user32.dll", EntryPoint = "SetFocus", SetLastError = true)]
            private static extern IntPtr SetFocus(IntPtr hWnd);

            [DllImport("user32.dll", EntryPoint = "GetWindow", SetLastError = true)]
            private static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);

            [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Auto, SetLastError = true)]
            private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

            public string SelectedPath
            {
                get { return _selectedPath; }
                // Forward slashes become backslashes. Example: C:/a/b gives C:\a\b.
                set { _selectedPath = value.Replace("/", "\\"); }
            }

            public string DialogTitle { get; set; }

            public string Description { get; set; }

            public IntPtr Parent { get; set; }

            public bool AddFileTypesControl { get; set; }

            public string FileTypes { get; set; }

            public BrowseInfoFlags Flags { get; set; } = BrowseInfoFlags.BIF_RETURNONLYFSDIRS | BrowseInfoFlags.BIF_EDITBOX | BrowseInfoFlags.BIF_NEWDIALOGSTYLE | BrowseInfoFlags.BIF_BROWSEFILEJUNCTIONS;

            private IntPtr canvasWnd = IntPtr.Zero;
            private IntPtr treeCtrlWnd = IntPtr.Zero;
            private IntPtr editCtrlWnd = IntPtr.Zero;
            private IntPtr labelCtrlWnd = IntPtr.Zero;
            private IntPtr fileTypesEditCtrlWnd = IntPtr.Zero;

            /// <summary>
            /// Shows the dialog. Returns true if a folder was selected; then SelectedPath contains it.
            /// </summary>
            public bool ShowDialog()
            {
                bool selectedOk = false;
                IntPtr pathBuffer = IntPtr.Zero;
                IntPtr pidl = IntPtr.Zero;
                // The handle passes this instance through lParam to the static callback. It is
                // freed in the finally block once the dialog has closed.
                GCHandle handle = GCHandle.Alloc(this);
                var bi = new BROWSEINFO();
                try
                {
                    bi.lpszTitle = Description;
                    bi.hwndOwner = Parent;
                    bi.ulFlags = (uint)Flags;
                    // 260 wide characters, that is 520 bytes, for the display name written by the
                    // shell.
                    bi.pszDisplayName = Marshal.AllocHGlobal(260 * 2);     // MAX_PATH wide characters
                    bi.lpfn = _BFCallback;
                    bi.lParam = (IntPtr)handle;
                    pidl = SHBrowseForFolderW(ref bi);
                    if (pidl != IntPtr.Zero)
                    {
                        // 4096 bytes hold 2048 wide characters, which is more than MAX_PATH.
                        pathBuffer = Marshal.AllocHGlobal(4096);
                        if (SHGetPathFromIDListW(pidl, pathBuffer))
                        {
                            SelectedPath = Marshal.PtrToStringAuto(pathBuffer);
                            selectedOk = true;
                        }
                    }
                }
                catch { }
                finally
                {
                    // The item ID list returned by the shell is freed with the COM task allocator.
                    if (pidl != IntPtr.Zero) Marshal.FreeCoTaskMem(pidl);
                    if (pathBuffer != IntPtr.Zero) Marshal.FreeHGlobal(pathBuffer);
                    Marshal.FreeHGlobal(bi.pszDisplayName);
                    handle.Free();
                    // The subclass delegates are dropped only after the dialog window is gone.
                    NewWndProc_Delegate = null;
                    OldWndProc_Delegate = null;
                }
                return selectedOk;
            }

            /// <summary>
            /// The instance is recovered from the GCHandle passed in lpData. The callback always
            /// returns 0.
            /// </summary>
            private static int _BFCallback(IntPtr hWnd, int uMsg, IntPtr lParam, IntPtr lpData)
            {
                (((GCHandle)lpData).Target as BrowseFolderDialog)?.BFCallback(hWnd, uMsg, lParam);
                return 0;
            }

            private int BFCallback(IntPtr hWnd, int uMsg, IntPtr lParam)
            {
                // The first callback's hWnd is the dialog window, and it is kept for all later
                // calls.
                if (canvasWnd == IntPtr.Zero) canvasWnd = hWnd;
                switch (uMsg)
                {
                    case BFFM_INITIALIZED:
                        OnInitDialog();
                        break;
                    case BFFM_SELCHANGED:
                        // Only the first selection change after initialization scrolls and focuses
                        // the tree. Clearing treeCtrlWnd stops later changes from doing so.
                        if (treeCtrlWnd != IntPtr.Zero)
                        {
                            ScrollToInitialFolder();
                            SetFocus(treeCtrlWnd);
                            treeCtrlWnd = IntPtr.Zero;
                        }
                        break;
                }
                return 0;
            }

            private void OnInitDialog()
            {
                var sb = new StringBuilder(512);
                // Walks the direct children of the dialog, identifying controls by class name and
                // control ID.
                for (IntPtr child = GetWindow(canvasWnd, GW_CHILD); child != IntPtr.Zero; child = GetWindow(child, GW_HWNDNEXT))
                {
                    GetClassName(child, sb, 256);
                    var className = sb.ToString();
                    if (className == "Edit")
                    {
                        if (NativeMethods.GetDlgCtrlID(child) == IDC_EDITBOX) editCtrlWnd = child;
                    }
                    else if (className == "Static")
                    {
                        if (NativeMethods.GetDlgCtrlID(child) == IDC_STATUSTEXT) labelCtrlWnd = child;
                    }
                    else if (className == "SHBrowseForFolder ShellNameSpace Control")
                    {
                        // The tree view is one level below the shell namespace control.
                        IntPtr item = GetWindow(child, GW_CHILD);
                        do
                        {
                            GetClassName(item, sb, 256);
                            if (sb.ToString() == "SysTreeView32")
                            {
                                treeCtrlWnd = item;
                                break;
                            }
                            item = GetWindow(item, GW_HWNDNEXT);
                        }
                        while (item != IntPtr.Zero);
                    }
                }

                // This must run after the loop, because the new control is placed using the edit
                // and label handles found there.
                if (AddFileTypesControl) AddFileTypesCtrl();
                if (!string.IsNullOrEmpty(DialogTitle)) SetWindowTextW(canvasWnd, DialogTitle);
                if (!string.IsNullOrEmpty(SelectedPath))
                {
                    SetSelection(SelectedPath);
                    SetStatusText(SelectedPath);
                    ScrollToInitialFolder();
                }
            }

            private void AddFileTypesCtrl()
            {
                NativeMethods.GetWindowRect(editCtrlWnd, out NativeMethods.RECT editRect);
                NativeMethods.GetWindowRect(labelCtrlWnd, out NativeMethods.RECT labelRect);
                IntPtr hFont = NativeMethods.SendMessage(canvasWnd, WM_GETFONT, IntPtr.Zero, IntPtr.Zero);
                var textSize = GetTextSize(Description, hFont);
                // The new Edit copies the style, extended style and instance of the dialog's edit
                // box. It becomes a child of the status label, starting 8 pixels after the
                // description text. Its width of 32 is replaced at the first WM_SIZE.
                fileTypesEditCtrlWnd = NativeMethods.CreateWindowEx((uint)NativeMethods.GetWindowLong(editCtrlWnd, GWL_EXSTYLE), "Edit", FileTypes, (uint)NativeMethods.GetWindowLong(editCtrlWnd, GWL_STYLE),
                    textSize.Item1 + 8, (labelRect.Height() - editRect.Height()) / 2, 32, editRect.Height(), labelCtrlWnd, IntPtr.Zero, (IntPtr)NativeMethods.GetWindowLong(editCtrlWnd, GWL_HINSTANCE), IntPtr.Zero);
                NativeMethods.SendMessage(fileTypesEditCtrlWnd, WM_SETFONT, hFont, IntPtr.Zero);
                // The delegate is stored in a field so it is not collected while the native window
                // still calls through it.
                NewWndProc_Delegate = NewWndProc;
                OldWndProc_Delegate = SetWindowProc(canvasWnd, NewWndProc_Delegate);
                // The posted WM_SIZE reaches the new window procedure, which sizes the file types
                // box for the first time.
                NativeMethods.PostMessage(canvasWnd, WM_SIZE, 0, 0);
            }

            private IntPtr NewWndProc(IntPtr hWnd, int message, IntPtr wParam, IntPtr lParam)
            {
                // The text is read back while the edit control still exists. Up to 1024 characters
                // end up in FileTypes.
                if (message == WM_DESTROY)
                {
                    var sb = new StringBuilder(1024);
                    GetWindowTextW(fileTypesEditCtrlWnd, sb, sb.Capacity);
                    FileTypes = sb.ToString();
                }
                else if (message == WM_SIZE)
                {
                    NativeMethods.GetWindowRect(fileTypesEditCtrlWnd, out NativeMethods.RECT editRect);
                    NativeMethods.ScreenToClient(labelCtrlWnd, ref editRect);
                    NativeMethods.GetWindowRect(labelCtrlWnd, out NativeMethods.RECT labelRect);
                    NativeMethods.ScreenToClient(canvasWnd, ref labelRect);
                    // The box keeps its position and height, and its width is stretched to the
                    // label's right edge.
                    NativeMethods.MoveWindow(fileTypesEditCtrlWnd, editRect.left, editRect.top, labelRect.right - (labelRect.left + editRect.left + 1), editRect.Height(), true);
                }
                // Every message, including the handled ones, is passed on to the original
                // procedure.
                return OldWndProc_Delegate(hWnd, message, wParam, lParam);
            }

            /// <summary>
            /// A wParam of 1 means the selection is a path string, not an item ID list.
            /// </summary>
            private void SetSelection(string selection) => NativeMethods.SendMessage(canvasWnd, BFFM_SETSELECTIONW, (IntPtr)1, selection);

            private void SetStatusText(string statusText) => NativeMethods.SendMessage(canvasWnd, BFFM_SETSTATUSTEXTW, (IntPtr)0, statusText);

            private void ScrollToInitialFolder()
            {
                if (treeCtrlWnd != IntPtr.Zero)
                {
                    // The selected item is scrolled to the top of the tree and expanded.
                    IntPtr item = NativeMethods.SendMessage(treeCtrlWnd, TVM_GETNEXTITEM, (IntPtr)TVGN_CARET, IntPtr.Zero);
                    if (item != IntPtr.Zero)
                    {
                        NativeMethods.SendMessage(treeCtrlWnd, TVM_SELECTITEM, (IntPtr)TVGN_FIRSTVISIBLE, item);
                        NativeMethods.SendMessage(treeCtrlWnd, TVM_EXPAND, (IntPtr)TVE_EXPAND, item);
                    }
                }
            }

            /// <summary>
            /// The field order must match the native BROWSEINFOW structure.
            /// </summary>
            private struct BROWSEINFO
            {
                public IntPtr hwndOwner;
                public IntPtr pidlRoot;
                public IntPtr pszDisplayName;
                [MarshalAs(UnmanagedType.LPTStr)]
                public string lpszTitle;
                public uint ulFlags;
                public BrowseCallbackProc lpfn;
                public IntPtr lParam;
                public int iImage;
            }

            public delegate int BrowseCallbackProc(IntPtr hWnd, int uMsg, IntPtr lParam, IntPtr lpData);

            [Flags]
            public enum BrowseInfoFlags : uint
            {
                BIF_RETURNONLYFSDIRS = 0x00000001,
                BIF_DONTGOBELOWDOMAIN = 0x00000002,
                BIF_STATUSTEXT = 0x00000004,
                BIF_RETURNFSANCESTORS = 0x00000008,
                BIF_EDITBOX = 0x00000010,
                BIF_VALIDATE = 0x00000020,
                BIF_NEWDIALOGSTYLE = 0x00000040,
                BIF_BROWSEINCLUDEURLS = 0x00000080,
                BIF_USENEWUI = BIF_EDITBOX | BIF_NEWDIALOGSTYLE,
                BIF_UAHINT = 0x00000100,
                BIF_NONEWFOLDERBUTTON = 0x00000200,
                BIF_NOTRANSLATETARGETS = 0x00000400,
                BIF_BROWSEFORCOMPUTER = 0x00001000,
                BIF_BROWSEFORPRINTER = 0x00002000,
                BIF_BROWSEINCLUDEFILES = 0x00004000,
                BIF_SHAREABLE = 0x00008000,
                BIF_BROWSEFILEJUNCTIONS = 0x00010000,
            }
        }

        /// <summary>
        /// Vista style folder picker (IFileOpenDialog) with an optional file filter combo box and custom filter edit box.
        /// </summary>
        public class VistaFolderBrowser
        {
            private const int IDS_TEXTBLOCK_FILTERLABEL = 501;
            private const int IDS_COMBOBOX_FILTERLABEL = 502;
            private const int IDS_EDITBOX_CUSTOMFILTER = 503;
            private const int IDS_CHECKBOX_CUSTOMFILTER = 504;
            private const int HRESULT_ERROR_CANCELLED = unchecked((int)0x800704C7);

            public string SelectedFolder { get; set; }

            public List<string> SelectedFolders { get; set; }

            public string Title { get; set; }

            public string FilterLabel { get; set; }

            public string Filter { get; set; }

            public string SelectedFilter { get; set; }

            public string CustomFilterLabel { get; set; }

            public bool AllowMultiselect { get; set; }

            public string AllFilesText { get; set; } = "All files";

            public DialogResult ShowDialog(IntPtr owner)
            {
                NativeMethods.IFileOpenDialog dlg = null;
                uint adviseCookie = 0;
                try
                {
                    dlg = (NativeMethods.IFileOpenDialog)new NativeMethods.FileOpenDialog();
                    NativeMethods.IFileDialogCustomize customize = null;
                    ShowDialog_EventListener listener = null;
                    List<string> filters = null;
                    try
                    {
                        // The filter controls are added only when both Filter and FilterLabel are
                        // set. Failures while customizing are ignored, and the dialog is still
                        // shown.
                        if (dlg is NativeMethods.IFileDialogCustomize c && !string.IsNullOrEmpty(Filter) && !string.IsNullOrEmpty(FilterLabel))
                        {
                            customize = c;
                            customize.StartVisualGroup(50, "");
                            customize.AddText(IDS_TEXTBLOCK_FILTERLABEL, FilterLabel);
                            customize.AddComboBox(IDS_COMBOBOX_FILTERLABEL);
                            // Filter is "label|pattern|...". Example: "Text|*.txt|Logs|*.log"
                            // gives the combo items [All files (*.*), Text, Logs] and the filters
                            // [*.*, *.txt, *.log]. Combo index i maps to filters[i].
                            var parts = Filter.Split(new[] { '|' }).Select(s => s.Trim()).ToArray();
                            var labels = new List<string> { AllFilesText + " (*.*)" };
                            filters = new List<string> { "*.*" };
                            for (int n = 0; n < parts.Length; n++)
                            {
                                if ((n & 1) == 0)
                                    labels.Add(parts[n]);
                                else
                                    filters.Add(parts[n]);
                            }
                            for (int n = 0; n < labels.Count; n++)
                                customize.AddControlItem(IDS_COMBOBOX_FILTERLABEL, n, labels[n]);
                            customize.SetSelectedControlItem(IDS_COMBOBOX_FILTERLABEL, 0);
                            customize.EndVisualGroup();

                            // The custom filter controls exist only when CustomFilterLabel is not
                            // null. The event listener is registered only in that case.
                            if (CustomFilterLabel != null)
                            {
                                customize.StartVisualGroup(51, "");
                                customize.AddCheckButton(IDS_CHECKBOX_CUSTOMFILTER, CustomFilterLabel, false);
                                customize.AddEditBox(IDS_EDITBOX_CUSTOMFILTER, SelectedFilter ?? "*.*");
                                customize.EndVisualGroup();
                                // The edit box starts visible but disabled, and checking the box
                                // enables it.
                                customize.SetControlState(IDS_EDITBOX_CUSTOMFILTER, NativeMethods.CDCONTROLSTATE.CDCS_VISIBLE);
                                adviseCookie = dlg.Advise(listener = new ShowDialog_EventListener(customize));
                            }
                        }
                    }
                    catch { }

                    if (!string.IsNullOrEmpty(Title)) dlg.SetTitle(Title);

                    if (!string.IsNullOrEmpty(SelectedFolder))
                    {
                        uint attributes = 0;
                        if (NativeMethods.SHILCreateFromPath(SelectedFolder, out IntPtr pidl, ref attributes) == 0)
                        {
                            if (NativeMethods.SHCreateShellItem(IntPtr.Zero, IntPtr.Zero, pidl, out NativeMethods.IShellItem folderItem) == 0)
                            {
                                dlg.SetFolder(folderItem);
                                Marshal.ReleaseComObject(folderItem);
                            }
                            Marshal.FreeCoTaskMem(pidl);
                        }
                    }

                    // FOS_PICKFOLDERS turns the open dialog into a folder picker.
                    dlg.SetOptions(NativeMethods.FOS.FOS_PICKFOLDERS | NativeMethods.FOS.FOS_PATHMUSTEXIST | NativeMethods.FOS.FOS_FILEMUSTEXIST | (AllowMultiselect ? NativeMethods.FOS.FOS_ALLOWMULTISELECT : 0));

                    // Without an owner, the active window is used as the parent.
                    int hr = dlg.Show(owner != IntPtr.Zero ? owner : NativeMethods.GetActiveWindow());
                    if (hr == HRESULT_ERROR_CANCELLED) return DialogResult.Cancel;
                    if (hr != 0) return DialogResult.Abort;

                    if (AllowMultiselect)
                    {
                        NativeMethods.IShellItemArray results = null;
                        try
                        {
                            results = dlg.GetResults();
                            if (results == null) return DialogResult.Abort;
                            if (results.GetCount(out uint count) != 0) return DialogResult.Abort;

                            SelectedFolders = new List<string>();
                            for (uint n = 0; n < count; n++)
                            {
                                NativeMethods.IShellItem item = null;
                                try
                                {
                                    if (results.GetItemAt(n, out item) != 0) return DialogResult.Abort;
                                    item.GetDisplayName(NativeMethods.SIGDN.SIGDN_FILESYSPATH, out string path);
                                    SelectedFolders.Add(path);
                                }
                                catch
                                {
                                    return DialogResult.Abort;
                                }
                                finally
                                {
                                    if (item != null) Marshal.ReleaseComObject(item);
                                }
                            }
                        }
                        finally
                        {
                            if (results != null) Marshal.ReleaseComObject(results);
                        }
                    }
                    else
                    {
                        NativeMethods.IShellItem item = null;
                        try
                        {
                            item = dlg.GetResult();
                            if (item == null) return DialogResult.Abort;
                            item.GetDisplayName(NativeMethods.SIGDN.SIGDN_FILESYSPATH, out string path);
                            SelectedFolder = path;
                        }
                        catch
                        {
                            return DialogResult.Abort;
                        }
                        finally
                        {
                            if (item != null) Marshal.ReleaseComObject(item);
                        }
                    }

                    // A custom filter checked at OK takes priority. Otherwise the combo selection
                    // decides, and index 0 gives "*.*".
                    if (customize != null)
                    {
                        string customFilter = listener?.customFilterText;
                        if (customFilter != null)
                            SelectedFilter = customFilter;
                        else
                        {
                            customize.GetSelectedControlItem(IDS_COMBOBOX_FILTERLABEL, out int index);
                            SelectedFilter = filters[index];
                        }
                    }
                    return DialogResult.OK;
                }
                catch { }
                finally
                {
                    // Events are unadvised before the dialog object is released.
                    if (adviseCookie != 0) dlg.Unadvise(adviseCookie);
                    if (dlg != null) Marshal.ReleaseComObject(dlg);
                }
                return DialogResult.Error;
            }

            private class ShowDialog_EventListener : NativeMethods.IFileDialogEvents, NativeMethods.IFileDialogControlEvents
            {
                public string customFilterText;
                private readonly NativeMethods.IFileDialogCustomize cdlg;

                public ShowDialog_EventListener(NativeMethods.IFileDialogCustomize cdlg)
                {
                    this.cdlg = cdlg;
                }

                /// <summary>
                /// The custom text is read here while the controls still exist. Returning 0 lets
                /// the dialog close.
                /// </summary>
                public int OnFileOk(NativeMethods.IFileDialog pfd)
                {
                    cdlg.GetCheckButtonState(IDS_CHECKBOX_CUSTOMFILTER, out bool isChecked);
                    if (isChecked)
                        cdlg.GetEditBoxText(IDS_EDITBOX_CUSTOMFILTER, out customFilterText);
                    return 0;
                }

                public int OnFolderChanging(NativeMethods.IFileDialog pfd, NativeMethods.IShellItem psiFolder) => 0;

                public int OnFolderChange(NativeMethods.IFileDialog pfd) => 0;

                public int OnSelectionChange(NativeMethods.IFileDialog pfd) => 0;

                public int OnShareViolation(NativeMethods.IFileDialog pfd, NativeMethods.IShellItem psi, out NativeMethods.FDESVR pResponse)
                {
                    pResponse = NativeMethods.FDESVR.DEFAULT;
                    return 0;
                }

                public int OnTypeChange(NativeMethods.IFileDialog pfd) => 0;

                public int OnOverwrite(NativeMethods.IFileDialog pfd, NativeMethods.IShellItem psi, out NativeMethods.FDEOR pResponse)
                {
                    pResponse = NativeMethods.FDEOR.DEFAULT;
                    return 0;
                }

                public void OnButtonClicked(NativeMethods.IFileDialogCustomize pfdc, int dwIDCtl) { }

                public void OnItemSelected(NativeMethods.IFileDialogCustomize pfdc, int dwIDCtl, int dwIDItem) { }

                public void OnCheckButtonToggled(NativeMethods.IFileDialogCustomize pfdc, int dwIDCtl, bool bChecked)
                {
                    // Checking enables the custom edit box and disables the label and combo.
                    // Unchecking does the reverse. All controls stay visible.
                    var editState = bChecked ? NativeMethods.CDCONTROLSTATE.CDCS_ENABLED | NativeMethods.CDCONTROLSTATE.CDCS_VISIBLE : NativeMethods.CDCONTROLSTATE.CDCS_VISIBLE;
                    pfdc.SetControlState(IDS_EDITBOX_CUSTOMFILTER, editState);
                    var filterState = bChecked ? NativeMethods.CDCONTROLSTATE.CDCS_VISIBLE : NativeMethods.CDCONTROLSTATE.CDCS_ENABLED | NativeMethods.CDCONTROLSTATE.CDCS_VISIBLE;
                    pfdc.SetControlState(IDS_TEXTBLOCK_FILTERLABEL, filterState);
                    pfdc.SetControlState(IDS_COMBOBOX_FILTERLABEL, filterState);
                }

                public void OnControlActivating(NativeMethods.IFileDialogCustomize pfdc, int dwIDCtl) { }
            }

            public enum DialogResult
            {
                OK = 0,
                Cancel = 1,
                Abort = 2,
                Error = -1,
            }
        }

        /// <summary>
        /// Vista style save file dialog (IFileSaveDialog) with an extra push button.
        /// </summary>
        public class VistaFileSaveDialogWithExtraButton
        {
            private const int IDS_BUTTON = 501;
            private const int HRESULT_ERROR_CANCELLED = unchecked((int)0x800704C7);

            public string Title { get; set; }

            public string Filter { get; set; }

            public string InitialFolder { get; set; }

            public string InitialFilename { get; set; }

            public int FilterIndex { get; set; }

            public string SelectedFilepath { get; set; }

            public string ButtonText { get; set; }

            public Action OnButtonClicked { get; set; }

            public DialogResult ShowDialog(IntPtr owner)
            {
                NativeMethods.IFileSaveDialog dlg = null;
                NativeMethods.IShellItem resultItem = null;
                NativeMethods.IShellItem folderItem = null;
                uint adviseCookie = 0;
                try
                {
                    dlg = (NativeMethods.IFileSaveDialog)new NativeMethods.FileSaveDialog();
                    ((NativeMethods.IFileDialogCustomize)dlg).AddPushButton(IDS_BUTTON, ButtonText);
                    adviseCookie = dlg.Advise(new EventsListener(OnButtonClicked));

                    if (!string.IsNullOrEmpty(Title)) dlg.SetTitle(Title);

                    int filterPartCount = 0;
                    if (!string.IsNullOrEmpty(Filter))
                    {
                        var parts = Filter.Split(new[] { '|' }).Select(s => s.Trim()).ToArray();
                        var specs = new List<NativeMethods.COMDLG_FILTERSPEC>();
                        // An odd part count drops the unpaired last part. Example:
                        // "Text|*.txt|Extra" gives one file type.
                        filterPartCount = parts.Length % 2 == 1 ? parts.Length - 1 : parts.Length;
                        for (int n = 0; n < filterPartCount; n += 2)
                            specs.Add(new NativeMethods.COMDLG_FILTERSPEC { pszName = parts[n], pszSpec = parts[n + 1] });
                        dlg.SetFileTypes((uint)specs.Count, specs.ToArray());
                    }
                    // FilterIndex is 1-based. A value of 0 keeps the dialog's default type.
                    if (FilterIndex > 0 && FilterIndex <= filterPartCount)
                        dlg.SetFileTypeIndex((uint)FilterIndex);

                    if (!string.IsNullOrEmpty(InitialFolder) && NativeMethods.SHCreateItemFromParsingName(InitialFolder, IntPtr.Zero, typeof(NativeMethods.IShellItem).GUID, out folderItem) == 0 && folderItem != null)
                        dlg.SetFolder(folderItem);

                    if (!string.IsNullOrEmpty(InitialFilename)) dlg.SetFileName(InitialFilename);

                    dlg.SetDefaultExtension("");
                    dlg.SetOptions(NativeMethods.FOS.FOS_OVERWRITEPROMPT | NativeMethods.FOS.FOS_PATHMUSTEXIST);

                    int hr = dlg.Show(owner != IntPtr.Zero ? owner : NativeMethods.GetActiveWindow());
                    if (hr == HRESULT_ERROR_CANCELLED) return DialogResult.Cancel;
                    if (hr != 0) return DialogResult.Abort;

                    try
                    {
                        resultItem = dlg.GetResult();
                        if (resultItem == null) return DialogResult.Abort;
                        resultItem.GetDisplayName(NativeMethods.SIGDN.SIGDN_FILESYSPATH, out string path);
                        SelectedFilepath = path;
                        // The type index is read back, 1-based, after the user confirms.
                        FilterIndex = (int)dlg.GetFileTypeIndex();
                    }
                    catch
                    {
                        return DialogResult.Abort;
                    }
                    return DialogResult.OK;
                }
                catch
                {
                    return DialogResult.Abort;
                }
                finally
                {
                    // Events are unadvised first, then the result, folder and dialog objects are
                    // released.
                    if (adviseCookie != 0) dlg.Unadvise(adviseCookie);
                    if (resultItem != null) Marshal.ReleaseComObject(resultItem);
                    if (folderItem != null) Marshal.ReleaseComObject(folderItem);
                    if (dlg != null) Marshal.ReleaseComObject(dlg);
                }
            }

            private class EventsListener : NativeMethods.IFileDialogEvents, NativeMethods.IFileDialogControlEvents
            {
                private readonly Action OnButtonClickedHandler;

                public EventsListener(Action OnButtonClicked)
                {
                    OnButtonClickedHandler = OnButtonClicked;
                }

                public int OnFileOk(NativeMethods.IFileDialog pfd) => 0;

                public int OnFolderChanging(NativeMethods.IFileDialog pfd, NativeMethods.IShellItem psiFolder) => 0;

                public int OnFolderChange(NativeMethods.IFileDialog pfd) => 0;

                public int OnSelectionChange(NativeMethods.IFileDialog pfd) => 0;

                public int OnShareViolation(NativeMethods.IFileDialog pfd, NativeMethods.IShellItem psi, out NativeMethods.FDESVR pResponse)
                {
                    pResponse = NativeMethods.FDESVR.DEFAULT;
                    return 0;
                }

                public int OnTypeChange(NativeMethods.IFileDialog pfd) => 0;

                public int OnOverwrite(NativeMethods.IFileDialog pfd, NativeMethods.IShellItem psi, out NativeMethods.FDEOR pResponse)
                {
                    pResponse = NativeMethods.FDEOR.DEFAULT;
                    return 0;
                }

                public void OnButtonClicked(NativeMethods.IFileDialogCustomize pfdc, int dwIDCtl) => OnButtonClickedHandler?.Invoke();

                public void OnItemSelected(NativeMethods.IFileDialogCustomize pfdc, int dwIDCtl, int dwIDItem) { }

                public void OnCheckButtonToggled(NativeMethods.IFileDialogCustomize pfdc, int dwIDCtl, bool bChecked) { }

                public void OnControlActivating(NativeMethods.IFileDialogCustomize pfdc, int dwIDCtl) { }
            }

            public enum DialogResult
            {
                OK = 0,
                Cancel = 1,
                Abort = 2,
                Error = -1,
            }
        }

        #endregion

        /// <summary>
        /// Resolves the CLSID and the server executable path of a COM (OLE Automation) ProgID.
        /// </summary>
        public class OLEAutomationHelper
        {
            public string applicationPath;
            public string progId;
            private IXLogger log;

            public OLEAutomationHelper(string progId, IXLogger log = null)
            {
                this.progId = progId;
                this.log = log;
            }

            private bool GetClsidAsString(ref string sclsid)
            {
                var clsid = new Guid();
                if (!GetClsid(ref clsid))
                    return false;
                if (NativeMethods.FAILED(NativeMethods.StringFromCLSID(ref clsid, ref sclsid)))
                {
                    log?.Error("StringFromCLSID() failed\n");
                    return false;
                }
                return true;
            }

            private string GetStringValue(string strCLSID, RegistryView regView)
            {
                // The empty name reads the key's default value. The servers are tried in the order
                // LocalServer32, LocalServer, InprocServer32.
                string key = "\\CLSID\\" + strCLSID + "\\LocalServer32";
                string value = RegGetValue(RegistryHive.ClassesRoot, key, "", "", regView) as string;
                if (!string.IsNullOrEmpty(value))
                    return value;

                key = "\\CLSID\\" + strCLSID + "\\LocalServer";
                value = RegGetValue(RegistryHive.ClassesRoot, key, "", "", regView) as string;
                if (!string.IsNullOrEmpty(value))
                    return value;

                key = "\\CLSID\\" + strCLSID + "\\InprocServer32";
                return RegGetValue(RegistryHive.ClassesRoot, key, "", "", regView) as string;
            }

            public bool GetApplicationPath()
            {
                if (!IsValid())
                {
                    log?.Error("!IsValid()\n");
                    return false;
                }

                string sclsid = "";
                if (!GetClsidAsString(ref sclsid))
                    return false;

                // The 64-bit registry view is tried first, then the 32-bit view.
                applicationPath = GetStringValue(sclsid, RegistryView.Registry64);
                if (string.IsNullOrEmpty(applicationPath))
                {
                    applicationPath = GetStringValue(sclsid, RegistryView.Registry32);
                    if (string.IsNullOrEmpty(applicationPath))
                    {
                        log?.Error("GetValue=" + sclsid + " failed\n");
                        return false;
                    }
                }

                // remove command line switches
                int n = applicationPath.IndexOf('/');
                // Everything from the first '/' is cut off, and then surrounding quotes are
                // removed. Example: "C:\App\app.exe" /automation gives C:\App\app.exe.
                if (n != -1)
                    applicationPath = applicationPath.Remove(n);

                applicationPath = applicationPath.Trim();
                if (string.IsNullOrEmpty(applicationPath))
                    return false;

                if (applicationPath[0] == '"')
                    applicationPath = applicationPath.Remove(0, 1);
                if (applicationPath.EndsWith("\""))
                    applicationPath = applicationPath.Remove(applicationPath.Length - 1, 1);
                return true;
            }

            public bool GetClsid(ref Guid clsid)
            {
                if (!IsValid())
                {
                    log?.Error("!IsValid()\n");
                    return false;
                }
                if (!CLSIDFromProgID_Smart(progId, ref clsid, log))
                {
                    log?.Error("CLSIDFromProgID_Smart() failed; \"" + progId + "\"\n");
                    return false;
                }
                return true;
            }

            public bool IsValid() => !string.IsNullOrEmpty(progId);

            /// <summary>
            /// If CLSIDFromProgID fails, the default value of
            /// HKEY_CLASSES_ROOT\&lt;progId&gt;\CLSID is parsed instead.
            /// </summary>
            private static bool CLSIDFromProgID_Smart(string progId, ref Guid clsid, IXLogger log)
            {
                int hr = NativeMethods.CLSIDFromProgID(progId, out clsid);
                if (NativeMethods.SUCCEEDED(hr))
                    return true;

                log?.Error(string.Format("failed 1; \"{0}\", HRESULT={1:X}\n", progId, hr));

                string sclsid = "";
                try
                {
                    sclsid = Registry.GetValue(Registry.ClassesRoot?.ToString() + "\\" + progId + "\\CLSID", "", "") as string;
                }
                catch { }

                if (string.IsNullOrEmpty(sclsid))
                {
                    log?.Error("failed 2\n");
                    return false;
                }
                return NativeMethods.CLSIDFromString(sclsid, out clsid) == 0;
            }
        }

        /// <summary>
        /// System-wide CPU usage in percent between two calls of NextValue(); -1 on error.
        /// </summary>
        public class CpuUsage
        {
            private ulong prev_idle;
            private ulong prev_kernel;
            private ulong prev_user;

            public void Init() => NextValue();

            public double NextValue()
            {
                // The low part is cast to uint before widening, so its top bit is not
                // sign-extended into the high 32 bits.
                ulong ToU64(System.Runtime.InteropServices.ComTypes.FILETIME ft) => (uint)ft.dwLowDateTime | ((ulong)(uint)ft.dwHighDateTime << 32);

                double usage = -1d;
                if (NativeMethods.GetSystemTimes(out System.Runtime.InteropServices.ComTypes.FILETIME idleTime, out System.Runtime.InteropServices.ComTypes.FILETIME kernelTime, out System.Runtime.InteropServices.ComTypes.FILETIME userTime))
                {
                    ulong idle = ToU64(idleTime);
                    ulong kernel = ToU64(kernelTime);
                    ulong user = ToU64(userTime);
                    // Example: kernel +600, user +400 and idle +500 give total 1000 and (1000 -
                    // 500) * 100 / 1000 = 50%. If no time elapsed, total is 0 and the result is
                    // NaN.
                    ulong total = kernel - prev_kernel + user - prev_user;     // kernel time includes idle time
                    usage = (total - (idle - prev_idle)) * 100d / total;
                    prev_idle = idle;
                    prev_kernel = kernel;
                    prev_user = user;
                }
                return usage;
            }
        }

        public class CpuUsageMonitoring : CpuUsage
        {
            public double usage;
            public Action<double> onElapsed;
            private System.Timers.Timer timer;

            public bool Running => timer?.Enabled ?? false;

            public void Start(int intervalSeconds = 3, Action<double> onElapsed = null)
            {
                this.onElapsed = onElapsed;
                // The first reading after construction would be an average since boot. Calling
                // Init primes the previous values, so the first timer tick measures only the
                // interval.
                Init();
                // The timer is created once, so the interval of the first Start call stays in
                // effect for later Start calls.
                if (timer == null)
                {
                    timer = new System.Timers.Timer(TimeSpan.FromSeconds(intervalSeconds).TotalMilliseconds);
                    timer.Elapsed += _OnElapsed;
                }
                timer.Start();
            }

            public void Stop() => timer?.Stop();

            private void _OnElapsed(object source, ElapsedEventArgs e)
            {
                // The timer is disabled while the handler runs, so a slow callback cannot overlap
                // the next tick. The handler runs on a thread-pool thread.
                timer.Enabled = false;
                usage = NextValue();
                onElapsed?.Invoke(usage);
                timer.Enabled = true;
            }
        }

        /// <summary>
        /// Single application instance check using a named mutex; running instances can be notified with a registered window message.
        /// </summary>
        public class SingleAppInstance : IDisposable
        {
            public System.Threading.Mutex Mutex { get; }

            public uint MsgForRunningInstance { get; private set; }

            public bool Opened { get; private set; }

            public bool IsSingleInstance { get; private set; }

            public SingleAppInstance(string mutexName)
            {
                try
                {
                    // The new mutex is owned only when it was created here. An existing mutex is
                    // opened without ownership.
                    Mutex = new System.Threading.Mutex(true, mutexName, out bool createdNew);
                    IsSingleInstance = createdNew;
                    Opened = true;
                    // The same name registers the window message, so every instance using this
                    // name gets the same message id.
                    MsgForRunningInstance = NativeMethods.RegisterWindowMessage(mutexName);
                }
                catch
                {
                    Opened = false;
                }
            }

            public void Dispose()
            {
                try
                {
                    // Only an owned mutex is released. ReleaseMutex must be called on the owning
                    // thread, and exceptions are ignored.
                    if (IsSingleInstance) Mutex?.ReleaseMutex();
                }
                catch { }
                Mutex?.Close();
            }

            public bool WaitRunningInstanceEnded(TimeSpan timeout)
            {
                if (!IsSingleInstance)
                {
                    try
                    {
                        // Returns when the other instance releases the mutex or the timeout
                        // expires. An abandoned mutex throws, which is caught, and the result is
                        // then true.
                        return Mutex.WaitOne(timeout);
                    }
                    catch { }
                }
                return true;
            }

            public void NotifyRunningInstance(ulong target = 0UL, int wparam = 0)
            {
                if (Opened)
                {
                    if (target != 0UL)
                    {
                        NativeMethods.PostMessage((IntPtr)(long)target, (int)MsgForRunningInstance, wparam, 0);
                        return;
                    }
                    // Posted to HWND_BROADCAST, so every top-level window receives the message.
                    NativeMethods.PostMessage((IntPtr)0xFFFF, (int)MsgForRunningInstance, wparam, 0);     // HWND_BROADCAST
                }
            }

            public static bool IsAlreadyRunning(string mutexName)
            {
                try
                {
                    // The opened handle is disposed at once. Only the mutex's existence matters.
                    if (System.Threading.Mutex.TryOpenExisting(mutexName, out System.Threading.Mutex mutex))
                    {
                        mutex.Dispose();
                        return true;
                    }
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Single application instance check using a unique value stored in the user data (GWLP_USERDATA) of the top-level window.
        /// </summary>
        public class SingleAppInstance_HWND
        {
            private const int GWLP_USERDATA = -21;
            private readonly IntPtr uid;

            public IntPtr AnotherInstanceHWND { get; private set; }

            public SingleAppInstance_HWND(uint uid)
            {
                // The id is stored as a pointer-size value with the same cast that is used when
                // reading it back, so the comparison in CollectInstancies matches.
                this.uid = (IntPtr)(int)uid;
            }

            public bool IsSingleInstance()
            {
                AnotherInstanceHWND = IntPtr.Zero;
                // EnumWindows walks the top-level windows and stops at the first window carrying
                // the id.
                NativeMethods.EnumWindows(CollectInstancies, IntPtr.Zero);
                return AnotherInstanceHWND == IntPtr.Zero;
            }

            public void SetSingleInstanceUID(IntPtr hWnd)
            {
                if (IntPtr.Size == 8)
                {
                    NativeMethods.SetWindowLongPtr64(hWnd, GWLP_USERDATA, uid);
                    return;
                }
                NativeMethods.SetWindowLong(hWnd, GWLP_USERDATA, (int)uid);
            }

            private bool CollectInstancies(IntPtr hWnd, IntPtr lParam)
            {
                var userData = IntPtr.Size == 8 ? NativeMethods.GetWindowLongPtr(hWnd, GWLP_USERDATA) : (IntPtr)NativeMethods.GetWindowLong(hWnd, GWLP_USERDATA);
                // Any window carrying the id matches, including this process's own window once it
                // has been stamped, so this should run before SetSingleInstanceUID.
                if (userData == uid)
                {
                    AnotherInstanceHWND = hWnd;
                    return false;
                }
                return true;
            }
        }
    }
}
