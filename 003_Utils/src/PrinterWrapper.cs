using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Utils
{
    /// <summary>
    /// Wrapper around the POSTSCRIPT_DATA setting in a PrinterSettings instance
    /// </summary>
    public static class PrinterWrapper
    {
        /// <summary>
        /// Looks for a specific printer on the network and/or this computer.
        /// </summary>
        /// <param name="printer">Name of the printer, e.g. "\\\\ServerName\\PrinterName" or "PrinterName".</param>
        /// <param name="pi">PrinterInfo object about the printer if it exists.</param>
        /// <param name="errorDetails"></param>
        /// <returns>True if found, false otherwise.</returns>
        public static bool TryGetPrinterInfo(string printer, out PrinterInfo pi, out string errorDetails)
        {
            // Matching on the enumerated name is exact and case-sensitive. Both an enumeration
            // failure and no match return false; errorDetails is set only by the enumeration.
            pi = null;
            errorDetails = null;

            List<PrinterInfo> printers;
            if (TryEnumPrinters(out printers, out errorDetails, NativeMethods.PrinterEnumFlags.PRINTER_ENUM_LOCAL | NativeMethods.PrinterEnumFlags.PRINTER_ENUM_CONNECTIONS))
            {
                var p = printers.Find(x => x.printerName == printer);
                if (p != null)
                {
                    pi = p;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The PrinterWrapper.TryEnumPrinters method wraps the EnumPrinters function, which enumerates available printers, print servers, domains, or print providers.
        /// </summary>
        /// <param name="list">List of PrinterInfo <see href="https://docs.microsoft.com/en-us/windows/win32/printdocs/printer-info-2"/> about the available printers, print servers, domains, or print providers.</param>
        /// <param name="flags">A bitfield that determines the types of print objects that the function should enumerate.</param>
        /// <param name="errorDetails">Details about any errors encountered during the process.</param>
        /// <returns>True if printers were successfully enumerated, false if there were no printers or if there were errors encountered during the process.</returns>
        public static bool TryEnumPrinters(out List<PrinterInfo> list, out string errorDetails, NativeMethods.PrinterEnumFlags flags = NativeMethods.PrinterEnumFlags.PRINTER_ENUM_LOCAL | NativeMethods.PrinterEnumFlags.PRINTER_ENUM_CONNECTIONS)
        {
            // Level 2 supplies name, server and attributes. Level 1 would leave IsLocal and
            // IsNetwork always false.
            const uint level = 2; // PRINTER_INFO_2

            return TryEnumPrinters(flags, level, out list, out errorDetails);
        }

        /// <summary>
        /// The PrinterWrapper.TryEnumPrinters method wraps the EnumPrinters function, which enumerates available printers, print servers, domains, or print providers.
        /// </summary>
        /// <param name="flags">A bitfield that determines the types of print objects that the function should enumerate.</param>
        /// <param name="level">The type of printer info structure that is contained in the buffer that pPrinterEnum points to.</param>
        /// <param name="list">List of PrinterInfo <see href="https://docs.microsoft.com/en-us/windows/win32/printdocs/printer-info-2"/> about the available printers, print servers, domains, or print providers.</param>
        /// <param name="errorDetails">Details about any errors encountered during the process.</param>
        /// <returns>True if printers were successfully enumerated, false if there were no printers or if there were errors encountered during the process.</returns>
        public static bool TryEnumPrinters(NativeMethods.PrinterEnumFlags flags, uint level, out List<PrinterInfo> list, out string errorDetails)
        {
            list = null;
            errorDetails = null;

            // Only levels with a decoding case below are accepted; any other level would produce
            // entries with null names.
            if (level != 1 && level != 2 && level != 4 && level != 5)
            {
                errorDetails = "Invalid parameter: \"level\"";
                return false;
            }

            IntPtr _Buffer = IntPtr.Zero;
            try
            {
                uint _ReturnedSize = 0;
                uint _NumPrinters = 0;
                // The first call passes no buffer and only reports the byte count. It normally
                // fails for lack of buffer, so success is judged by the size, not by ret1. A zero
                // size with ret1 true means there is nothing to enumerate.
                bool ret1 = NativeMethods.EnumPrinters(flags, null, level, IntPtr.Zero, 0, ref _ReturnedSize, ref _NumPrinters);
                if (_ReturnedSize == 0)
                {
                    if (ret1)
                        errorDetails = "No printers found";
                    else
                        errorDetails = "GetPrintersList() 1-st failed: " + OsError.GetErrorMessage();

                    return false;
                }

                // allocate the amount of memory needed to hold the array of structures
                _Buffer = Marshal.AllocHGlobal((int)_ReturnedSize);

                // The second call may update _ReturnedSize and _NumPrinters; the loop relies on
                // the updated count.
                bool ret2 = NativeMethods.EnumPrinters(flags, null, level, _Buffer, _ReturnedSize, ref _ReturnedSize, ref _NumPrinters);
                if (!ret2)
                {
                    errorDetails = "GetPrintersList() 2-nd failed: " + OsError.GetErrorMessage();
                    return false;
                }

                // Records sit back to back at the start of the buffer, and their strings are
                // stored later in the same buffer. String fields are therefore read in the loop
                // while _Buffer is still allocated, before finally frees it.
                byte[] bytes = new byte[_ReturnedSize];
                Marshal.Copy(_Buffer, bytes, 0, (int)_ReturnedSize);

                list = new List<PrinterInfo>();

                // Record i starts at i times the record size for the level, e.g. i = 2 with a
                // 136-byte record starts at byte 272.
                for (var i = 0; i < _NumPrinters; i++)
                {
                    string name = null;
                    string serverName = null;
                    NativeMethods.PRINTER_ATTRIBUTE attr = 0;

                    switch (level)
                    {
                        case 1:
                            {
                                int len = Marshal.SizeOf(typeof(NativeMethods.PRINTER_INFO_1));
                                byte[] _Bytes = new byte[len];
                                Array.Copy(bytes, i * len, _Bytes, 0, len);
                                var pi = Func.BytesToStruct<NativeMethods.PRINTER_INFO_1>(_Bytes);
                                name = pi.pName;
                                break;
                            }
                        case 2:
                            {
                                int len = Marshal.SizeOf(typeof(NativeMethods.PRINTER_INFO_2));
                                byte[] _Bytes = new byte[len];
                                Array.Copy(bytes, i * len, _Bytes, 0, len);
                                var pi = Func.BytesToStruct<NativeMethods.PRINTER_INFO_2>(_Bytes);
                                name = pi.pPrinterName;
                                serverName = pi.pServerName;
                                attr = pi.Attributes;
                                break;
                            }
                        case 4:
                            {
                                int len = Marshal.SizeOf(typeof(NativeMethods.PRINTER_INFO_4));
                                byte[] _Bytes = new byte[len];
                                Array.Copy(bytes, i * len, _Bytes, 0, len);
                                var pi = Func.BytesToStruct<NativeMethods.PRINTER_INFO_4>(_Bytes);
                                name = pi.pPrinterName;
                                serverName = pi.pServerName;
                                attr = pi.Attributes;
                                break;
                            }
                        case 5:
                            {
                                int len = Marshal.SizeOf(typeof(NativeMethods.PRINTER_INFO_5));
                                byte[] _Bytes = new byte[len];
                                Array.Copy(bytes, i * len, _Bytes, 0, len);
                                var pi = Func.BytesToStruct<NativeMethods.PRINTER_INFO_5>(_Bytes);
                                name = pi.pPrinterName;
                                attr = pi.Attributes;
                                break;
                            }
                    }
                    
                    // Level 1 entries have a null server and zero attributes.
                    list.Add(new PrinterInfo() { printerName = name, serverName = serverName, attr = attr });
                }

                // True only if at least one printer was decoded.
                return !list.IsNullOrEmpty();
            }
            catch (Exception e)
            {
                // errorDetails may still be null here; concatenation then yields just the message.
                errorDetails += e.Message;
            }
            finally
            {
                if (_Buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(_Buffer);
            }

            // Reached only after an exception.
            return false;
        }

        /// <summary>
        /// Checks whether there are installed printers.
        /// </summary>
        /// <returns>True if successful, false otherwise.</returns>
        public static bool HasInstalledPrinters()
        {
            try
            {
                // Any exception is reported as "no printers".
                return (PrinterSettings.InstalledPrinters.Count > 0);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Gets the collection of names of installed printers.
        /// </summary>
        /// <returns></returns>
        public static List<string> GetInstalledPrinters()
        {
            try
            {
                // Sorted with the default culture-sensitive comparer. On failure the result is
                // null, not an empty list, so callers must check for both.
                List<string> lst = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
                lst.Sort();
                return lst;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the name of the current printer.
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultPrinter()
        {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'PrinterSettings.IsDefaultPrinter' is unsupported on: 'ios', 'maccatalyst', 'tvos'
            try
            {
                // One PrinterSettings is reused and only PrinterName is reassigned per iteration.
                // The result is "" when no printer is default or on any exception.
                var settings = new PrinterSettings();
                foreach (string printer in PrinterSettings.InstalledPrinters)
                {
                    settings.PrinterName = printer;
                    if (settings.IsDefaultPrinter)
                        return printer;
                }
            }
            catch
            {
            }

            return "";
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'PrinterSettings.IsDefaultPrinter' is unsupported on: 'ios', 'maccatalyst', 'tvos'
        }

        /// <summary>
        /// The PrinterWrapper.SetDefaultPrinter method wraps the SetDefaultPrinter function, which changes the default printer.
        /// </summary>
        /// <param name="name">The printer name. This parameter must be the name of an existing, supported printer on the local machine.</param>
        /// <returns>True on success, false otherwise. If an error occurs, the return value is FALSE. To get extended error information, call GetLastError.</returns>
        public static bool SetDefaultPrinter(string name)
        {
            return NativeMethods.SetDefaultPrinter(name);
        }

        /// <summary>
        /// Displays the printer properties dialog box modal for the specified printer.
        /// </summary>
        /// <param name="hWnd">A handle to the parent window of the printer properties dialog box.</param>
        /// <param name="printerName">The name of the printer whose properties the caller requests.</param>
        /// <returns>True - if «Cancel» button was pressed, False - else</returns>
        public static bool PrinterPropertiesDialog(IntPtr hWnd, string printerName)
        {
            // Mode 4 shows the dialog only. No output buffer is passed, so changes made in the
            // dialog are not returned.
            return 1 == NativeMethods.DocumentProperties(hWnd, IntPtr.Zero, printerName, IntPtr.Zero, IntPtr.Zero, 4);
        }

        /// <summary>
        /// Displays the printer properties dialog box modal for the specified printer.
        /// </summary>
        /// <param name="hWnd">A handle to the parent window of the printer properties dialog box.</param>
        /// <param name="printerName">The name of the printer whose properties the caller requests.</param>
        /// <param name="printerError">If the function fails, the return value is -1.
        /// To get extended error information, call GetLastError.</param>
        /// <param name="errorDetails">Error details</param>
        /// <param name="outDevmode">DEVMODE structure</param>
        /// <returns>True - if «Ok» button was pressed, False - else</returns>
        public static bool PrinterPropertiesDialog(IntPtr hWnd, string printerName, out bool printerError, out string errorDetails, out byte[] outDevmode)
        {
            printerError = true;
            errorDetails = "";
            outDevmode = null;
            IntPtr pOutput = IntPtr.Zero;
            try
            {
                // Mode 0 only asks for the DEVMODE size, which includes the driver-private bytes.
                int sizeNeeded = NativeMethods.DocumentProperties(hWnd, IntPtr.Zero, printerName, IntPtr.Zero, IntPtr.Zero, 0);
                if (sizeNeeded <= 0)
                {
                    errorDetails = "Error DocumentProperties(): get DEVMODE size";
                    return false;
                }

                pOutput = Marshal.AllocHGlobal(sizeNeeded);

                //DM_OUT_BUFFER=2 DM_PROMPT=4
                int ret = NativeMethods.DocumentProperties(hWnd, IntPtr.Zero, printerName, pOutput, IntPtr.Zero, 4 + 2);
                // printerError becomes false once the dialog call has run, whatever its result. It
                // stays true if sizing fails or an exception occurs.
                printerError = false;
                if (ret == 1)
                {
                    outDevmode = new byte[sizeNeeded];
                    // The whole sizeNeeded bytes are copied, driver-private part included.
                    Marshal.Copy(pOutput, outDevmode, 0, sizeNeeded);
                    return true;
                }
            }
            catch
            {
            }
            finally
            {
                if (pOutput != IntPtr.Zero)
                    Marshal.FreeHGlobal(pOutput);
            }

            return false;
        }

        /// <summary>
        /// Displays driver-specific property sheet(s) dialog box modal for the specified printer, with the DEVMODE settings preset to the client's values.
        /// </summary>
        /// <param name="hWnd">A handle to the parent window of the printer properties dialog box.</param>
        /// <param name="printerName">The name of the printer whose properties the caller requests.</param>
        /// <param name="inputDevmode">Only valid DEVMODE structure can be passed.</param>
        /// <param name="printerError">If the function fails, the return value is -1.
        /// To get extended error information, call GetLastError.</param>
        /// <param name="errorDetails">Error details</param>
        /// <param name="outDevmode">DEVMODE structure</param>
        /// <returns>True - if «Ok» button was pressed, False - else</returns>
        public static bool AdvancedPrinterPropertiesDialog(IntPtr hWnd, string printerName, byte[] inputDevmode, out bool printerError, out string errorDetails, out byte[] outDevmode)
        {
            printerError = true;
            errorDetails = "";
            outDevmode = null;

            IntPtr pInput = IntPtr.Zero;
            try
            {
                // The input must be exactly the driver's current DEVMODE size. A DEVMODE of any
                // other length is rejected as a size mismatch.
                int sizeNeeded = NativeMethods.DocumentProperties(IntPtr.Zero, IntPtr.Zero, printerName, IntPtr.Zero, IntPtr.Zero, 0);
                if (sizeNeeded <= 0)
                {
                    errorDetails = "Error DocumentProperties(): get DEVMODE size";
                    return false;
                }

                if (inputDevmode == null)
                    inputDevmode = GetDevmode(printerName);
                if (inputDevmode.Length != sizeNeeded)
                {
                    errorDetails = string.Format("Size mismatch: {0} {1}", inputDevmode.Length, sizeNeeded);
                    return false;
                }

                pInput = Marshal.AllocHGlobal(sizeNeeded);
                Marshal.Copy(inputDevmode, 0, pInput, sizeNeeded);

                // The same buffer is input and output, so the edits overwrite the copy in place
                // and are read back from pInput.
                int ret = NativeMethods.AdvancedDocumentProperties(hWnd, IntPtr.Zero, printerName, pInput, pInput);
                // The last error is read right after the call, before any other API call can
                // overwrite it. ret and r32 are appended even on success.
                int r32 = OsError.GetLastError();
                printerError = false;
                errorDetails += string.Format("ret: {0}, r32: {1}", ret, r32);

                if (ret == 1)
                {
                    outDevmode = new byte[sizeNeeded];
                    Marshal.Copy(pInput, outDevmode, 0, sizeNeeded);
                    return true;
                }
            }
            catch
            {
            }
            finally
            {
                if (pInput != IntPtr.Zero)
                    Marshal.FreeHGlobal(pInput);
            }

            return false;
        }

        /// <summary>
        /// Checks status of spooler service. And determines if we were able to access to it's data.
        /// </summary>
        public static bool IsPrinterSpoolerRunning()
        {
            // A size query only. It is true when the call succeeds (no printers) or reports a
            // positive size; false with zero size means the spooler gave no data.
            uint _ReturnedSize = 0;
            uint _NumPrinters = 0;

            bool ret = NativeMethods.EnumPrinters(
                NativeMethods.PrinterEnumFlags.PRINTER_ENUM_LOCAL | NativeMethods.PrinterEnumFlags.PRINTER_ENUM_CONNECTIONS,
                null, 4, IntPtr.Zero, 0, ref _ReturnedSize, ref _NumPrinters
            );
            return ret || _ReturnedSize > 0;
        }

        /// <summary>
        /// The PrinterWrapper.OpenPrinter method wraps the OpenPrinter function,
        /// which opens a printer, returns a handle to a variable reserved by the spooler for the printer, and sets the printer status to PRINTER_STATUS_BUSY.
        /// </summary>
        /// <param name="printerName">A pointer to a null-terminated string specifying the name of the printer or print server.</param>
        /// <param name="errorDetails">Error details</param>
        /// <returns>If the function succeeds and phPrinter is not NULL, the return value is true, and phPrinter is a valid handle to the open printer.
        /// Otherwise, the return value is IntPtr.Zero. To get extended error information, call GetLastError</returns>
        public static IntPtr OpenPrinter(string printerName, out string errorDetails)
        {
            errorDetails = "";

            // Full access is tried first; access is reduced only on an access-denied error.
            var defaults = new NativeMethods.PRINTER_DEFAULTS()
            {
                DataType = IntPtr.Zero,
                DevMode = IntPtr.Zero,
                DesiredAccess = 0x000F000C // PRINTER_ALL_ACCESS
            };

            // OpenPrinter2W with the no-cache option is used only when OSVersionInfo.VersionNumber
            // is 11 or higher; otherwise plain OpenPrinter.
            if ((int)OSVersionInfo.VersionNumber >= 11)
            {
                //https://learn.microsoft.com/en-us/windows/win32/api/winspool/ns-winspool-printer_options
                var options = new NativeMethods.PRINTER_OPTIONS()
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(NativeMethods.PRINTER_OPTIONS)), // In/out – размер структуры
                    dwFlags = NativeMethods.PRINTER_OPTION_NO_CACHE                       // In – указывает, что хандл принтера не должен кэшироваться
                };
                if (NativeMethods.OpenPrinter2W(printerName, out IntPtr hPrinter, ref defaults, ref options))
                    return hPrinter;

                // -DEBUG 07.07.2024 Нам не нужно изменять принтеры, лишь ведать их статусы. Поэтому, тупо обезболим 5-ую ошибку "Отказано в доступе"
                if (OsError.GetLastError() == 5)
                {
                    // A handle opened with use-only access is enough for status and driver queries
                    // but not for SetPrinter at level 2. SetSettingsAsDefault fails at SetPrinter
                    // on such a handle.
                    defaults.DesiredAccess = 0x00000008; // PRINTER_ACCESS_USE
                    if (NativeMethods.OpenPrinter2W(printerName, out hPrinter, ref defaults, ref options))
                        return hPrinter;
                }

                // GetLastError here reflects the last attempt made. The caller owns any returned
                // handle and must close it with ClosePrinter.
                errorDetails = "Can't OpenPrinter2W() \"" + printerName + "\": " + OsError.GetErrorMessage(OsError.GetLastError());
                return IntPtr.Zero;
            }
            else
            {
                if (NativeMethods.OpenPrinter(printerName, out IntPtr hPrinter, ref defaults))
                    return hPrinter;

                // -DEBUG 07.07.2024 Нам не нужно изменять принтеры, лишь ведать их статусы. Поэтому, тупо обезболим 5-ую ошибку "Отказано в доступе"
                if (OsError.GetLastError() == 5)
                {
                    defaults.DesiredAccess = 0x00000008; // PRINTER_ACCESS_USE
                    if (NativeMethods.OpenPrinter(printerName, out hPrinter, ref defaults))
                        return hPrinter;
                }

                errorDetails = "Can't OpenPrinter() \"" + printerName + "\": " + OsError.GetErrorMessage(OsError.GetLastError());

                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// inDevmode must match the driver's current DEVMODE size exactly; otherwise the result is
        /// false with errorDetails empty. It is applied to both the printer settings and the
        /// default page settings. bufPtr is freed on return, so it is handed to
        /// SetSettingsAsDefault before finally runs.
        /// </summary>
        public static bool SetDevmode(PrinterSettings printerSettings, byte[] inDevmode, bool setAsPrinterDefault, XmlLogger log, out string errorDetails)
        {
            errorDetails = "";
            IntPtr bufPtr = IntPtr.Zero;
            try
            {
                int cnt = NativeMethods.DocumentProperties(IntPtr.Zero, IntPtr.Zero, printerSettings.PrinterName, IntPtr.Zero, IntPtr.Zero, 0);
                if (cnt <= 0 || cnt != inDevmode.Length)
                    return false;

                bufPtr = Marshal.AllocHGlobal(cnt);
                Marshal.Copy(inDevmode, 0, bufPtr, cnt);
                printerSettings.SetHdevmode(bufPtr);
                printerSettings.DefaultPageSettings.SetHdevmode(bufPtr);

                if (setAsPrinterDefault)
                    return SetSettingsAsDefault(printerSettings.PrinterName, bufPtr, log, out errorDetails);

                return true;
            }
            catch
            {
            }
            finally
            {
                if (bufPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(bufPtr);
            }

            return false;
        }

        /// <summary>
        /// Expensive operation - server round-trip
        /// </summary>
        public static bool SetSettingsAsDefault(string printerName, byte[] inDevmode, XmlLogger log, out string errorDetails)
        {
            // A null input is rejected, and the length must equal the driver's current DEVMODE
            // size. The locked pointer is unlocked and freed only after the inner call has
            // returned.
            if (inDevmode == null)
            {
                errorDetails = "Input DEVMODE is null";
                return false;
            }

            errorDetails = "";
            IntPtr bufPtr = IntPtr.Zero;
            IntPtr pOut = IntPtr.Zero;
            try
            {
                int cnt = NativeMethods.DocumentProperties(IntPtr.Zero, IntPtr.Zero, printerName, IntPtr.Zero, IntPtr.Zero, 0);
                if (cnt <= 0 || cnt != inDevmode.Length)
                {
                    errorDetails = string.Format("DEVMODE size mismatch: {0} vs {1}", inDevmode.Length, cnt);
                    return false;
                }

                bufPtr = Marshal.AllocHGlobal(cnt);
                Marshal.Copy(inDevmode, 0, bufPtr, cnt);
                pOut = NativeMethods.GlobalLock(bufPtr);
                return SetSettingsAsDefault(printerName, pOut, log, out errorDetails);
            }
            catch (Exception e)
            {
                errorDetails += e.ToString();
            }
            finally
            {
                if (pOut != IntPtr.Zero)
                    NativeMethods.GlobalUnlock(pOut);
                if (bufPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(bufPtr);
            }

            return false;
        }

        /// <summary>
        /// Expensive operation - server round-trip
        /// </summary>
        public static bool SetSettingsAsDefault(string printerName, IntPtr hDevMode, XmlLogger log, out string errorDetails)
        {
            // Reads the printer's level-2 info, compares its DEVMODE with hDevMode, and calls
            // SetPrinter only when they differ.
            if (hDevMode == IntPtr.Zero)
            {
                errorDetails = "Input DEVMODE handle is zero";
                return false;
            }

            errorDetails = "";
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr pPrinterInfo = IntPtr.Zero;
            try
            {
                hPrinter = OpenPrinter(printerName, out errorDetails);
                if (hPrinter == IntPtr.Zero)
                {
                    errorDetails = "Can't open printer: \"" + printerName + "\"";
                    return false;
                }

                // Size query only; its return value is ignored and dwNeeded alone decides.
                NativeMethods.GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out uint dwNeeded);
                if (dwNeeded == 0)
                {
                    errorDetails = "Error GetPrinter() \"" + printerName + "\": size=0";
                    return false;
                }

                pPrinterInfo = Marshal.AllocHGlobal((int)dwNeeded);
                uint tmp = dwNeeded;
                // tmp receives the needed count, so dwNeeded keeps the allocated size for the
                // re-reads in the retry loop.
                if (!NativeMethods.GetPrinter(hPrinter, 2, pPrinterInfo, dwNeeded, out tmp))
                {
                    errorDetails = "Error GetPrinter() \"" + printerName + "\": " + OsError.GetErrorMessage(OsError.GetLastError());
                    return false;
                }

                // pDevMode points into the pPrinterInfo buffer, so it is valid only until that
                // buffer is freed.
                var temp = (NativeMethods.PRINTER_INFO_2)Marshal.PtrToStructure(pPrinterInfo, typeof(NativeMethods.PRINTER_INFO_2));
                var pi2_devmode = (NativeMethods.DEVMODE)Marshal.PtrToStructure(temp.pDevMode, typeof(NativeMethods.DEVMODE));
                var dm = (NativeMethods.DEVMODE)Marshal.PtrToStructure(hDevMode, typeof(NativeMethods.DEVMODE));
                // Compares the shorter of the two full lengths (public plus driver-private bytes).
                // For example, 220+1000 against 220+1200 compares 1220 bytes. A match skips
                // SetPrinter.
                var sz = Math.Min(pi2_devmode.dmSize + pi2_devmode.dmDriverExtra, dm.dmSize + dm.dmDriverExtra);
                if (ArrayExtensions.MemEquals(temp.pDevMode, hDevMode, sz))
                    return true; // no need update

                // Only the DEVMODE pointer is replaced; the other fields go back exactly as read.
                // fDeleteOld is false because the old strings belong to the buffer and must not be
                // freed.
                temp.pDevMode = hDevMode;
                Marshal.StructureToPtr(temp, pPrinterInfo, false);

                // Command 0 applies the structure without any printer control action.
                bool ret = NativeMethods.SetPrinter(hPrinter, 2, pPrinterInfo, 0);
                if (!ret)
                {
                    errorDetails = "Error SetPrinter() \"" + printerName + "\": " + OsError.GetErrorMessage() + "\n";

                    // DEBUG: On WINE SetPrinter() returns false but returned to defaults settings successfully
                    for (int i = 0; i < 4; i++)
                    {
                        tmp = dwNeeded;
                        if (NativeMethods.GetPrinter(hPrinter, 2, pPrinterInfo, dwNeeded, out tmp))
                        {
                            temp = (NativeMethods.PRINTER_INFO_2)Marshal.PtrToStructure(pPrinterInfo, typeof(NativeMethods.PRINTER_INFO_2));
                            pi2_devmode = (NativeMethods.DEVMODE)Marshal.PtrToStructure(temp.pDevMode, typeof(NativeMethods.DEVMODE));
                            dm = (NativeMethods.DEVMODE)Marshal.PtrToStructure(hDevMode, typeof(NativeMethods.DEVMODE));
                            sz = Math.Min(pi2_devmode.dmSize + pi2_devmode.dmDriverExtra, dm.dmSize + dm.dmDriverExtra);
                            if (ArrayExtensions.MemEquals(temp.pDevMode, hDevMode, sz))
                            {
                                errorDetails += "The result of SetPrinter() function operation is successful after waiting";
                                return true;
                            }
                            errorDetails += $"Checking result of SetPrinter() - attempt {i + 1} of 4\n";
                        }
                        else
                            errorDetails += $"GetPrinter() \"{printerName}\": " + OsError.GetErrorMessage(OsError.GetLastError()) + "\n";
                        Thread.Sleep(10);
                    }
                }

                // Still false here if none of the re-reads matched.
                return ret;
            }
            catch (Exception e)
            {
                errorDetails += e.ToString();
            }
            finally
            {
                // The handle is closed and the buffer freed on every path, early returns included.
                if (hPrinter != IntPtr.Zero)
                    NativeMethods.ClosePrinter(hPrinter);
                if (pPrinterInfo != IntPtr.Zero)
                    Marshal.FreeHGlobal(pPrinterInfo);
            }

            return false;
        }

        /// <summary>
        /// Returns the DEVMODE (in bytes) for a specified printer's name.
        /// </summary>
        public static byte[] GetDevmode(string printerName)
        {
            try
            {
                // Returns null on any failure, including an unknown printer name.
                return GetDevmode(new PrinterSettings { PrinterName = printerName });
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the DEVMODE (in bytes) for a printer's settings.
        /// </summary>
        public static byte[] GetDevmode(PrinterSettings printerSettings)
        {
            IntPtr hdevmode = IntPtr.Zero;
            IntPtr pDevmode = IntPtr.Zero;
            byte[] devmode = null;
            try
            {
                // GetHdevmode allocates a new global handle owned by this method, freed in
                // finally.
                hdevmode = printerSettings.GetHdevmode(printerSettings.DefaultPageSettings);
                pDevmode = NativeMethods.GlobalLock(hdevmode);

                // With the locked DEVMODE as input and mode 0, the call returns the driver's size.
                // That many bytes are then copied from the locked handle.
                int sizeNeeded = NativeMethods.DocumentProperties(IntPtr.Zero, IntPtr.Zero, printerSettings.PrinterName, IntPtr.Zero, pDevmode, 0);
                if (sizeNeeded <= 0)
                    return null;

                devmode = new byte[sizeNeeded];
                Marshal.Copy(pDevmode, devmode, 0, sizeNeeded);
            }
            catch
            {
            }
            finally
            {
                if (pDevmode != IntPtr.Zero)
                    NativeMethods.GlobalUnlock(pDevmode);
                if (hdevmode != IntPtr.Zero)
                    NativeMethods.GlobalFree(hdevmode);
            }

            // Null when the size query fails or an exception occurs.
            return devmode;
        }

        /// <summary>
        /// Cравнить две структуры DEVMODE, переданные в неуправляемом формате
        /// </summary>
        /// <param name="dm1">Первая структура</param>
        /// <param name="dm2">Вторая структура</param>
        public static bool AreDevmodesEqual(IntPtr dm1, IntPtr dm2)
        {
            // Identical pointers are equal; a single zero pointer is not.
            if (dm1 == dm2)
                return true;
            if (dm1 == IntPtr.Zero || dm2 == IntPtr.Zero)
                return false;

            try
            {
                // Offsets 68 and 70 hold dmSize and dmDriverExtra in the wide DEVMODE. Their sum
                // is the full length, and lengths must agree before the bytes are compared.
                int sz1 = Marshal.ReadInt16(dm1 + 68) + Marshal.ReadInt16(dm1 + 70);
                int sz2 = Marshal.ReadInt16(dm2 + 68) + Marshal.ReadInt16(dm2 + 70);
                if (sz1 != sz2)
                    return false;

                return ArrayExtensions.MemEquals(dm1, dm2, sz1);
            }
            catch
            {
                return false;
            }
        }

        public static bool AreDevmodesDriverExtraEqual(IntPtr dm1, IntPtr dm2)
        {
            if (dm1 == dm2)
                return true;
            if (dm1 == IntPtr.Zero || dm2 == IntPtr.Zero)
                return false;

            try
            {
                int sz1 = Marshal.ReadInt16(dm1 + 68) + Marshal.ReadInt16(dm1 + 70);
                int sz2 = Marshal.ReadInt16(dm2 + 68) + Marshal.ReadInt16(dm2 + 70);
                if (sz1 != sz2)
                    return false;

                // Only the range after dmSize is compared. With dmSize 220 and 1000 extra bytes,
                // that is the 1000 driver-private bytes.
                int dmSize = Marshal.ReadInt16(dm1 + 68);
                return ArrayExtensions.MemEquals(dm1, dm2, dmSize, sz1 - dmSize);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the content of a handle to a global memory object into a MS DEVMODE structure.
        /// </summary>
        /// <param name="hDevmode">Handle to a global memory object.</param>
        /// <returns>MS DEVMODE structure</returns>
        public static NativeMethods.DEVMODE? GetDevmode(IntPtr hDevmode)
        {
            if (hDevmode == IntPtr.Zero)
                return null;

            IntPtr pDevmode = IntPtr.Zero;
            try
            {
                // The handle is locked only for marshalling; the returned struct is a managed copy
                // that does not depend on the handle.
                pDevmode = NativeMethods.GlobalLock(hDevmode);
                return (NativeMethods.DEVMODE)Marshal.PtrToStructure(pDevmode, typeof(NativeMethods.DEVMODE));
            }
            catch
            {
            }
            finally
            {
                if (pDevmode != IntPtr.Zero)
                    NativeMethods.GlobalUnlock(pDevmode);
            }

            return null;
        }

        /// <summary>
        /// Reads the content of a byte array into a MS DEVMODE structure.
        /// </summary>
        /// <param name="devmode">Byte array</param>
        /// <returns>MS DEVMODE structure</returns>
        public static unsafe NativeMethods.DEVMODE? GetDevmode(byte[] devmode)
        {
            // Arrays shorter than 220 bytes return null before marshalling. fixed pins the array
            // while it is read.
            if (devmode == null || devmode.Length < 220)
                return null;

            try
            {
                fixed (byte* pDevmode = devmode)
                {
                    return (NativeMethods.DEVMODE)Marshal.PtrToStructure((IntPtr)pDevmode, typeof(NativeMethods.DEVMODE));
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// The PrinterWrapper.GetDriverInfo method wraps the GetPrinterDriver function, which obtains driver data for the installed driver on a specified printer or print server, including driver path, configuration file, data file, and driver name.
        /// </summary>
        /// <param name="printer"></param>
        /// <param name="errorDetails">Error details</param>
        /// <returns>the driver-information structure, DRIVER_INFO_8</returns>
        public static NativeMethods.DRIVER_INFO_8? GetDriverInfo(string printer, out string errorDetails)
        {
            IntPtr pPrinterDriverInfo = (IntPtr)0;
            IntPtr hPrinter = (IntPtr)0;
            try
            {
                // Null when the open fails (errorDetails then comes from OpenPrinter), when the
                // size query returns 0, or when the second call fails.
                hPrinter = OpenPrinter(printer, out errorDetails);
                if (hPrinter != (IntPtr)0)
                {
                    NativeMethods.GetPrinterDriver(hPrinter, "", 8, pPrinterDriverInfo, 0, out uint dwNeeded);
                    if (dwNeeded > 0)
                    {
                        pPrinterDriverInfo = Marshal.AllocHGlobal((int)dwNeeded);
                        if (NativeMethods.GetPrinterDriver(hPrinter, "", 8, pPrinterDriverInfo, dwNeeded, out dwNeeded))
                            return (NativeMethods.DRIVER_INFO_8)Marshal.PtrToStructure(pPrinterDriverInfo, typeof(NativeMethods.DRIVER_INFO_8));
                    }
                }
            }
            catch (Exception e)
            {
                errorDetails = e.ToString();
            }
            finally
            {
                if (hPrinter != (IntPtr)0)
                    NativeMethods.ClosePrinter(hPrinter);
                if (pPrinterDriverInfo != (IntPtr)0)
                    Marshal.FreeHGlobal(pPrinterDriverInfo);
            }

            return null;
        }

        /// <summary>
        /// Compare models of two printers
        /// </summary>
        /// <remarks>Look at ..\..\PrintingProps\DRIVER\Source2\FrontEnd\UPDGEN\USER_OPTIONS\USER_OPTIONS.cpp for more detailed</remarks>
        public static bool AreTwoPrintersTheSameModel(string printer1, string printer2, bool fast, out RC rc, out string errorDetails)
        {
            // rc stays Ok on a plain mismatch; only driver lookup failures and exceptions set
            // PrinterError. So false with rc Ok means the models differ.
            rc = RC.Ok;
            errorDetails = "Comparison of printer models \"" + printer1 + "\" and \"" + printer2 + "\":\n";

            if (StringExtensions.IsNullOrEmpty(printer1) || StringExtensions.IsNullOrEmpty(printer2))
            {
                errorDetails = "Invalid or missing printer name";
                rc = RC.InvalidParameter;
                return false;
            }

            // Identical names return true without querying any driver.
            if (printer1 == printer2)
                return true;

            try
            {
                // Если производитель не один и тот же, нужно сразу сказать ГОВНО
                var driver1 = GetDriverInfo(printer1, out string errorDetails1);
                if (driver1.HasValue == false)
                {
                    errorDetails += errorDetails1;                    
                    rc = RC.PrinterError;
                    return false;
                }

                var driver2 = GetDriverInfo(printer2, out string errorDetails2);
                if (driver2.HasValue == false)
                {
                    errorDetails += errorDetails2;                    
                    rc = RC.PrinterError;
                    return false;
                }

                // Manufacturers are compared exactly and case-sensitively; fast mode stops after
                // this check.
                if (driver1.Value.pszMfgName != driver2.Value.pszMfgName)
                {
                    errorDetails += "Manufacturer is different: \"" + driver1.Value.pszMfgName + "\" vs \"" + driver2.Value.pszMfgName + "\"";
                    return false;
                }
                
                if (fast)
                    return true;

                var s1 = new PrinterSettings() { PrinterName = printer1 };
                var s2 = new PrinterSettings() { PrinterName = printer2 };

                // Trays and paper sizes are compared position by position, so the same entries in
                // a different order count as different.
                if (s1.CanDuplex == s2.CanDuplex && s1.PaperSources.Count == s2.PaperSources.Count && s1.PaperSizes.Count == s2.PaperSizes.Count)
                {
                    for (int i = 0; i < s1.PaperSources.Count; i++)
                    {
                        if (s1.PaperSources[i].RawKind != s2.PaperSources[i].RawKind)
                        {
                            errorDetails += string.Format("PaperSources[{0}]: {1} != {2}", i,
                                s1.PaperSources[i].RawKind, s2.PaperSources[i].RawKind);
                            return false;
                        }
                    }

                    for (int i = 0; i < s1.PaperSizes.Count; i++)
                    {
                        var pz1 = s1.PaperSizes[i];
                        var pz2 = s2.PaperSizes[i];
                        if (pz1.RawKind != pz2.RawKind || pz1.Width != pz2.Width || pz1.Height != pz2.Height)
                        {
                            errorDetails += string.Format("PaperSizes[{0}]: {1} != {2}, {3} != {4}, {5} != {6}", 
                                i, pz1.RawKind, pz2.RawKind, pz1.Width, pz2.Width, pz1.Height, pz2.Height);
                            return false;
                        }
                    }

                    return true;
                }

                errorDetails += @"The properties of the printers are different: " +
                               string.Format($"Duplex: {s1.CanDuplex} {s2.CanDuplex}, PaperSources: {s1.PaperSources.Count} {s2.PaperSources.Count}, PaperSizes: {s1.PaperSizes.Count} {s2.PaperSizes.Count}");
            }
            catch (Exception e)
            {
                errorDetails += e.ToString();
                rc = RC.PrinterError;
            }
                        
            return false;
        }

        /// <summary>
        /// Sends raw data to the printer
        /// </summary>
        /// <param name="printerName">
        /// User-specific name of the printer
        /// </param>
        /// <param name="docFilepath">
        /// Path to raw file, without the spool here is meaningless
        /// </param>
        /// <param name="copies">Number of copies to be printed</param>
        /// <param name="errorDetails">Error details</param>
        /// <returns>Returns TRUE on success, FALSE on failure.</returns>
        public static bool PrintRawData(string printerName, string docFilepath, int copies, out string errorDetails)
        {
            // The whole file is read into memory and into one unmanaged buffer. Each copy is a
            // separate spool job with one page holding the whole buffer. With copies of 0 or less
            // nothing is printed and the result is true.
            errorDetails = "";

            NativeMethods.DOC_INFO_1W di;
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr ubuf = IntPtr.Zero;
            // Every failure ends the page and document already started, so no job is left open.
            // Success requires all bytes to be written in a single WritePrinter call.
            bool Print(uint size)
            {
                if (NativeMethods.StartDocPrinter(hPrinter, 1, di) == 0)
                    return false;
                if (!NativeMethods.StartPagePrinter(hPrinter))
                {
                    NativeMethods.EndDocPrinter(hPrinter);
                    return false;
                }

                if (!NativeMethods.WritePrinter(hPrinter, ubuf, size, out uint bw))
                {
                    NativeMethods.EndPagePrinter(hPrinter);
                    NativeMethods.EndDocPrinter(hPrinter);
                    return false;
                }
                if (!NativeMethods.EndPagePrinter(hPrinter))
                {
                    NativeMethods.EndDocPrinter(hPrinter);
                    return false;
                }
                if (!NativeMethods.EndDocPrinter(hPrinter))
                    return false;

                return bw == size;
            }

            // Queries the already open hPrinter. Drivers flagged XPS get "XPS_PASS", others "RAW",
            // and any failure falls back to "RAW".
            string GetPrinterRawSign()
            {
                IntPtr pPrinterDriverInfo = IntPtr.Zero;
                    
                try
                {
                    NativeMethods.GetPrinterDriver(hPrinter, "", 8, pPrinterDriverInfo, 0, out uint dwNeeded);
                    pPrinterDriverInfo = Marshal.AllocHGlobal((int)dwNeeded);
                    if (NativeMethods.GetPrinterDriver(hPrinter, "", 8, pPrinterDriverInfo, dwNeeded, out dwNeeded))
                    {
                        var di8 = (NativeMethods.DRIVER_INFO_8)Marshal.PtrToStructure(pPrinterDriverInfo, typeof(NativeMethods.DRIVER_INFO_8));
                        return ((di8.dwPrinterDriverAttributes & 0x00000002u /* PRINTER_DRIVER_XPS */) == 0) ? "RAW" : "XPS_PASS";
                    }
                }
                catch
                {
                    // ignored
                }
                finally
                {
                    if (pPrinterDriverInfo != IntPtr.Zero)
                        Marshal.FreeHGlobal(pPrinterDriverInfo);
                }

                // I don't care if the printer has been deleted or the corresponding driver is missing
                // background printing over network
                return "RAW";
            }

            try
            {
                byte[] arr = LongFile.ReadAllBytes(docFilepath);
                
                // ubuf is allocated before the printer is opened and freed in finally on every
                // path.
                ubuf = Marshal.AllocHGlobal(arr.Length);
                Marshal.Copy(arr, 0, ubuf, arr.Length);

                hPrinter = OpenPrinter(printerName, out errorDetails);
                if (hPrinter == IntPtr.Zero)
                    return false;

                di = new NativeMethods.DOC_INFO_1W()
                {
                    pDocName = LongPath.GetFileName(docFilepath),
                    pOutputFile = null,
                    pDatatype = GetPrinterRawSign() 
                };

                // Stops at the first failed copy; copies already spooled stay queued.
                for (int i = 0; i < copies; i++)
                {
                    if (!Print((uint)arr.Length))
                        return false;
                }

                return true;
            }
            catch (Exception e)
            {
                errorDetails += e + "\n";
            }
            finally
            {
                if (ubuf != IntPtr.Zero)
                    Marshal.FreeHGlobal(ubuf);

                if (hPrinter != IntPtr.Zero)
                    NativeMethods.ClosePrinter(hPrinter);
            }

            return false;
        }

        /// <summary>
        /// Name checks run first as case-insensitive substring tests, and the first match wins.
        /// These results are lowercase, while the file checks below return uppercase. Fast mode
        /// returns "prn" without printing.
        /// </summary>
        public static string DetectOutputFileFormat(string printerName, bool fastDetection)
        {
            // Способ №1
            if (printerName.IndexOf("Print to PDF", StringComparison.OrdinalIgnoreCase) >= 0)
                return "pdf";
            if (printerName.IndexOf("XPS Document Writer", StringComparison.OrdinalIgnoreCase) >= 0)
                return "xps";
            if (printerName.IndexOf("Adobe PDF", StringComparison.OrdinalIgnoreCase) >= 0)
                return "ps";
            if (printerName.IndexOf("Universal Document Converter", StringComparison.OrdinalIgnoreCase) >= 0)
                return "xps";

            if (fastDetection)
                return "prn";

            // Способ №2
            string tempFile = Path.Combine(Path.GetTempPath(), $"PrintStatusVerification_{Guid.NewGuid():N}.tmp");
            try
            {
                // Отправляем тестовую задачу, чтобы получить файл
                using (var doc = new PrintDocument())
                {
                    doc.PrinterSettings.PrinterName = printerName;
                    doc.PrinterSettings.PrintToFile = true;
                    doc.PrinterSettings.PrintFileName = tempFile;
                    doc.PrintController = new StandardPrintController(); // no dialog, no UI
                    // Draws one blank transparent string so the job has a page to render.
                    doc.PrintPage += (sender, e) => { e.Graphics.DrawString(" ", new System.Drawing.Font("Arial", 1), System.Drawing.Brushes.Transparent, new System.Drawing.PointF()); };
                    doc.Print();
                }

                // Ждём появления файла
                int timeout = 5000;
                int waited = 0;
                while (!File.Exists(tempFile) || new FileInfo(tempFile).Length == 0)
                {
                    System.Threading.Thread.Sleep(100);
                    waited += 100;
                    if (waited >= timeout)
                        return "UNKNOWN_TIMEOUT";
                }

                // Waits a further 200 ms before reading the header.
                Thread.Sleep(200);

                byte[] buffer = new byte[16];
                // FileShare.ReadWrite lets the open succeed while the file may still be held for
                // writing. At most 16 bytes are read; unread positions stay zero.
                using (var fs = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    fs.Read(buffer, 0, buffer.Length);

                string text = Encoding.ASCII.GetString(buffer);
                // Tests run in order and the first match wins. The PCL test is broad, so the TIFF
                // tests run only when it fails.
                if (text.StartsWith("%PDF")) return "PDF";
                if (text.StartsWith("%!PS")) return "PS";
                if (buffer[0] == 0x50 && buffer[1] == 0x4B && buffer[2] == 0x03 && buffer[3] == 0x04) return "XPS";
                if (buffer[0] == 0x1B || buffer[4] == 0x6B || text.IndexOf("HP-PCL", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("PCLXL", StringComparison.OrdinalIgnoreCase) >= 0) return "PCL";
                if (buffer[0] == 0xCD && buffer[1] == 0xCA && buffer[2] == 0x10) return "CARPS";
                if (buffer[0] == 0x49 && buffer[1] == 0x49 && buffer[2] == 0x2A && buffer[3] == 0x00) return "TIFF";
                if (buffer[0] == 0x4D && buffer[1] == 0x4D && buffer[2] == 0x00 && buffer[3] == 0x2A) return "TIFF";

                return "UNKNOWN";
            }
            catch (Exception e)
            {
                // Exceptions are returned as "ERROR: " plus the message, never thrown.
                return "ERROR: " + e.Message;
            }
            finally
            {
                // The temp file is removed on every path; delete failures are ignored.
                try
                {
                    if (File.Exists(tempFile))
                        File.Delete(tempFile);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// attr is filled only at enumeration levels 2, 4 and 5; at level 1 both flags are false.
        /// </summary>
        public class PrinterInfo
        {
            public string printerName;
            public string serverName;
            public NativeMethods.PRINTER_ATTRIBUTE attr;
            public bool IsLocal => (attr & NativeMethods.PRINTER_ATTRIBUTE.PRINTER_ATTRIBUTE_LOCAL) != 0;
            public bool IsNetwork => (attr & NativeMethods.PRINTER_ATTRIBUTE.PRINTER_ATTRIBUTE_NETWORK) != 0;
        }
    }
}
