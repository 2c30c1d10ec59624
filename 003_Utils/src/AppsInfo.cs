/*
 * Detects which of a fixed set of Windows desktop applications are installed and records, for each
 * one, its executable path, version, display name and whether it can be used. A static table holds
 * one AppItemInfo per AppId. GetAppInfo indexes that table into a dictionary and calls Fill, which
 * runs _Fill once per entry. _Fill finds the executable through its COM ProgID, the App Paths or
 * Uninstall registry keys, or fixed folders, then reads the file version and applies
 * per-application naming and status rules. Because the table is static, detection results are
 * shared by every AppsInfo instance and computed once per process; CollectCADFontFolders uses
 * GetAppInfo to locate CAD font folders.
 */
using Microsoft.Win32;


using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Utils
{

    public class AppsInfo
    {
        /// <summary>
        /// Holds both the fixed description of one application, set once in the static table, and
        /// the detection results that _Fill later writes into the same object; callers read the
        /// public fields after GetAppInfo has filled them.
        /// </summary>
        public class AppItemInfo
        {
            /// <summary>
            /// Key of the entry in appList; every entry in the table must have a distinct value,
            /// because Dictionary.Add throws on a duplicate key.
            /// </summary>
            public AppId type;
            /// <summary>
            /// Base display name; the AutoCAD branch of _Fill overwrites it according to the
            /// executable found.
            /// </summary>
            public string name;
            /// <summary>
            /// Executable file name looked up under App Paths when the entry has no ProgID; the
            /// AutoCAD branch replaces it with the lower-cased file name of the detected path.
            /// </summary>
            string exeName;
            /// <summary>
            /// A non-empty value sends _Fill down the COM branch; it is also the prefix that the
            /// Office CurVer lookup expects.
            /// </summary>
            string progId;
            /// <summary>
            /// Alternative ProgIDs, tried in order only when the primary ProgID yields no path;
            /// null when the entry has none.
            /// </summary>
            string[] progIds;
            /// <summary>
            /// Starts equal to name; detection appends a year or version suffix, or rebuilds it
            /// from name and the parsed version.
            /// </summary>
            public string fullname;
            /// <summary>
            /// Empty before detection; can be set to null for Acrobat, GhostPCL and GhostXPS when
            /// they are judged absent.
            /// </summary>
            public string exePath;
            /// <summary>
            /// A parameterless Version is 0.0, which is what callers see when detection returns
            /// before a version is parsed.
            /// </summary>
            public Version version = new Version();
            /// <summary>
            /// Only the eDrawings branch changes this; for every other app it keeps its initial
            /// true.
            /// </summary>
            public bool x64 = true;
            /// <summary>
            /// Semicolon-separated file extensions associated with the app, for example
            /// "xls;xlsx;csv".
            /// </summary>
            public string exts;
            /// <summary>
            /// Detection leaves this untouched on several not-found paths, so it keeps whatever it
            /// held before.
            /// </summary>
            public AppStatus status;
            /// <summary>
            /// Set only for Microsoft Office apps, to 0 or 2; other apps keep the default 0.
            /// </summary>
            public int servicePack;

            /// <summary>
            /// Set at the very start of _Fill, so an entry whose detection returned early still
            /// counts as filled and is never probed again.
            /// </summary>
            bool filled;
            /// <summary>
            /// One row of the AutoCAD lookup table that maps a major.minor file version to a
            /// release name.
            /// </summary>
            class ACadVrs
            {
                public byte major, minor;
                public string name;
                public ACadVrs(byte major, byte minor, string name)
                {
                    this.major = major;
                    this.minor = minor;
                    this.name = name;
                }
            }

            /// <summary>
            /// Assigned only when Fill runs at trace verbosity; every Trace call uses ?., so a null
            /// value turns logging off.
            /// </summary>
            internal XmlLogger log;

            /// <summary>
            /// exePath starts as "" rather than null so that the string checks in _Fill work before
            /// any path is found.
            /// </summary>
            internal AppItemInfo(AppId type, string name, string exeName, string progId, string exts, string[] progIds = null)
            {
                this.type = type;
                this.name = name;
                this.exeName = exeName;
                this.progId = progId;
                this.exts = exts;
                this.progIds = progIds;
                this.fullname = name;
                this.exePath = "";
            }

            /// <summary>
            /// Scans the machine Uninstall key in the given registry view for a "GPL Ghostscript"
            /// entry, reads its version into dvers, and derives the console executable's path from
            /// its UninstallString. Returns true only when that file exists.
            /// </summary>
            bool FindGhostScript(ref string path, ref decimal dvers, RegistryView rview)
            {
                try
                {
                    var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, rview);

                    reg = reg.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (reg != null)
                    {
                        var subkeys = reg.GetSubKeyNames();
                        foreach (var name in subkeys)
                        {
                            // The first matching entry that opens decides the result, because both
                            // the success and the failure branch return.
                            if (name.Contains("GPL Ghostscript"))
                            {
                                try
                                {
                                    reg = reg.OpenSubKey(name);
                                    if (reg != null)
                                    {
                                        var s = reg.GetValue("DisplayVersion") as string;
                                        if (s != null)
                                            decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out dvers);
                                        path = reg.GetValue("UninstallString") as string;
                                        path = path.Trim(new[] { '\"' });
                                        int index = path.LastIndexOf("\\");
                                        if (index != -1) {
                                            path = path.Substring(0, index) + (rview == RegistryView.Registry64 ? @"\bin\gswin64c.exe" : @"\bin\gswin32c.exe");
                                            return path.FileExists();
                                        } else
                                            return false;
                                    }

                                }
                                catch { }
                            }
                        }
                    }
                }
                catch
                {
                }

                return false;
            }

            /// <summary>
            /// Reads BinPath from HKLM\SOFTWARE\ImageMagick\Current and appends magick.exe. path is
            /// overwritten even when that file is missing, but the method then returns false.
            /// </summary>
            bool FindImageMagick(ref string path)
            {
                var info = Win32.RegGetStringOrExpandString(RegistryHive.LocalMachine, @"SOFTWARE\ImageMagick\Current", "BinPath", null, RegistryView.Default);
                if (info != null)
                {
                    path = LongPath.Combine(info, "magick.exe");
                    return path.FileExists();
                }
                return false;
            }

            /// <summary>
            /// Returns the default value of App Paths\&lt;exename&gt;, or "" when the key is
            /// missing or the read throws; it does not check that the file exists.
            /// </summary>
            string TryGetFromAppPaths(string exename)
            {
                try
                {
                    log?.Trace($"\"{exename}\": Try to get path from by HKLM...AppPaths");

                    var path = Win32.RegGetValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exename, "", null, RegistryView.Default) as string;
                    if (path != null)
                    {
                        log?.Trace($"Path found: \"{path}\"");
                        return path;
                    }
                }
                catch {}

                log?.Trace($"Path not found");

                return "";
            }

            /// <summary>
            /// Returns true when a running instance of progId can be obtained, or failing that when
            /// a new one can be created; returns false for an empty or unregistered ProgID.
            /// </summary>
            bool TryCreateAppInstance()
            {
                if (string.IsNullOrEmpty(progId))
                {
                    return false;
                }

                Type type=null;
                try
                {
                    type = Type.GetTypeFromProgID(progId, false);
                    if (type == null)
                    {
                        return false;
                    }

                    // GetActiveObject throws COMException when no instance is running, and the
                    // catch below then tries to start one with Activator.CreateInstance.
                    Marshal.GetActiveObject(progId);
                    return true;
                }
                catch (COMException)
                {
                    try
                    {
                        Activator.CreateInstance(type);
                        return true;
                    }
                    catch {}
                }
                return false;

            }

            /// <summary>
            /// Runs detection once per entry. At trace verbosity, the logger is stored on the entry
            /// and its output is redirected into a trace record for the duration of _Fill.
            /// </summary>
            internal void Fill(XmlLogger log)
            {
                if (filled)
                    return;

                if (log != null && log.VerbosityLevel >= IXLogger.Verbosity.Trace)
                {
                    this.log = log;
                    var rec = log.RedirectOutputTo(log.NewRec_Trace(string.Format("Fill appinfo for {0}", type)));
                    _Fill();
                    // Output must be restored after _Fill so that later log records are not nested
                    // under this entry's trace record.
                    log.RestoreOutput(rec);
                }
                else
                {
                    log = null;
                    _Fill();
                }

            }

            /// <summary>
            /// Locates the executable by one of two routes: COM ProgID discovery with per-app
            /// fallbacks, or per-app fixed lookups for entries without a ProgID. It then reads the
            /// file version into dvers and version, and applies per-app rules that set fullname,
            /// servicePack and status. Many branches return early, leaving the remaining fields
            /// unchanged.
            /// </summary>
            private void _Fill()
            {
                // Reads the default value of HKCR\<progId>\CurVer and expects "<progId>.<n>"; for
                // example "Word.Application.16" yields 16. Any other shape, or a read failure,
                // yields -1.
                int GetMsOfficeAppInternalVersion(string progId)
                {
                    try
                    {
                        var curVer = Win32.RegGetStringOrExpandString(RegistryHive.ClassesRoot, progId + "\\CurVer", "", null, RegistryView.Default);
                        if (curVer != null && curVer.StartsWith(progId + "."))
                        {
                            if (int.TryParse(curVer.Substring(progId.Length+1), out var v))
                                return v;
                        }
                    }
                    catch { }
                    return -1;
                }

                // Set before any lookup so that the early returns below still mark this entry as
                // done.
                filled = true;

                // Returns InstallPath\MathCADPrime.exe from the first subkey of
                // HKLM\SOFTWARE\PTC\Mathcad Prime whose name starts with "Mathcad Prime" and has
                // an InstallPath, in the order GetSubKeyNames returns them; returns "" when none
                // is found or on error. The file's existence is not checked here.
                string GetMathCADPrimeExePath()
                {
                    var exe = "";                   
                    try
                    {
                        using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SOFTWARE\PTC\Mathcad Prime\"))
                        {
                            if (k == null) return exe;

                            var subKeys = k.GetSubKeyNames();
                            foreach (var name in subKeys)
                            {
                                if (name.StartsWith("Mathcad Prime"))
                                {
                                    var sk = k.OpenSubKey(name);
                                    if (sk != null)
                                    {
                                        var s = sk.GetValue("InstallPath") as string;
                                        if (s != null)
                                        {
                                            exe = LongPath.Combine(s, "MathCADPrime.exe");
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                    return exe;
                }


                // Version as a decimal, major plus minor written as a fraction (file version 19.1
                // gives 19.1); the default 1.0 is used only when the executable carries no
                // version.
                decimal dvers = 1.0M;

                // Marks the app as usable when a path is known but no version can be read. Office
                // apps take their version from CurVer; for example, a CurVer value of 16 gives
                // version 16.0 and " version 16". Other apps get version 1.0 and " unknown
                // version".
                void SetUnknownVersionAndEnableApp(AppId appId)
                {
                    if (AppsInfo.IsMsOffice(appId))
                    {
                        // Looks the id up in the static table, which normally finds this same
                        // entry.
                        var appInfo = appItemsInfoList.FirstOrDefault(a => a.type == appId);
                        if (appInfo != null)
                        {
                            var appVerIntergal = GetMsOfficeAppInternalVersion(appInfo.progId);
                            if (appVerIntergal != -1)
                            {
                                dvers = appVerIntergal;
                                version = new Version(appVerIntergal, 0);
                                fullname += $" version {appVerIntergal}";
                                status = AppStatus.CanUsed;
                            }
                            // When CurVer is unusable, an Office app returns without touching
                            // version, fullname or status.
                            return;
                        }
                    }

                    dvers = 1M;
                    version = new Version(1, 0);
                    fullname += " unknown version";
                    status = AppStatus.CanUsed;
                }


                // COM route: the executable is found through the ProgID's registration, and
                // alternative ProgIDs are tried only if the primary one gives no path.
                if (!string.IsNullOrEmpty(progId))
                {
                    log?.Trace($"Try get info by progId: \"{progId}\"");

                    var ole = new Win32.OLEAutomationHelper(progId, log);
                    if (ole.GetApplicationPath())
                    {
                        exePath = ole.applicationPath;
                    }
                    else if (!progIds.IsNullOrEmpty())
                    {
                        foreach (var id in progIds)
                        {
                            // Alternatives are probed with a null logger, so only the primary
                            // ProgID's lookup is traced.
                            var ole2 = new Win32.OLEAutomationHelper(id, null);
                            if (ole2.GetApplicationPath())
                            {
                                exePath = ole2.applicationPath;
                                break;
                            }
                        }
                    }

                    // The registered command can carry text after the executable; cutting at the
                    // index of "soffice.exe" plus its 11 characters keeps the path up to and
                    // including the file name.
                    if (type == AppId.OpenOffice)
                    {
                        int l = exePath.IndexOf("soffice.exe");
                        if (l != -1)
                        {
                            exePath = exePath.Substring(0, l+11);
                        }
                    }

                    log?.Trace(string.IsNullOrEmpty(exePath) ? "App path not found" : $"App path found: \"{exePath}\"");

                    // Fallbacks for a missing or nonexistent path exist only for Office,
                    // OpenOffice and MathCAD Prime; other COM apps keep the path they have.
                    if (string.IsNullOrEmpty(exePath) || !exePath.FileExists())
                    {
                        if (AppsInfo.IsMsOffice(type))
                        {
                            switch (type)
                            {
                                case AppId.Word: exePath = TryGetFromAppPaths("Winword.exe"); break;
                                case AppId.Excel: exePath = TryGetFromAppPaths("Excel.exe"); break;
                                case AppId.PowerPoint: exePath = TryGetFromAppPaths("Powerpnt.exe"); break;
                                case AppId.Outlook: exePath = TryGetFromAppPaths("Outlook.exe"); break;
                                case AppId.Publisher: exePath = TryGetFromAppPaths("MSPub.exe"); break;
                                // Visio.exe is tried first, then Visio32.exe.
                                case AppId.Visio:
                                    exePath = TryGetFromAppPaths("Visio.exe");
                                    if (!string.IsNullOrEmpty(exePath)) break;
                                    exePath = TryGetFromAppPaths("Visio32.exe");
                                    break;
                            }
                        }
                        else if (type == AppId.OpenOffice)
                        {
                            exePath = TryGetFromAppPaths("soffice.exe");
                        }
                        else if (type == AppId.MathCADPrime)
                        {
                            log?.Trace("MathCadPrime: trying out the rest");

                            exePath = GetMathCADPrimeExePath();

                            if (!string.IsNullOrEmpty(exePath))
                            {
                                log?.Trace($"Well, may be it is: \"{exePath}\"?");
                            }
                            else
                            {
                                log?.Trace("Conclusion: not installed");
                            }
                        }
                    }
                    // The AutoCAD edition is recognised from the executable's file name. LT
                    // executables get WrongVersion and return before any version is read, so their
                    // version stays 0.0.
                    if (type == AppId.AutoCad)
                    {
                        exeName = Path.GetFileName(exePath).ToLowerInvariant();
                        if (exeName == "acad.exe" || exeName == "aclauncher.exe")
                            name = "AutoCAD";
                        else if (exeName == "aclt.exe" || exeName == "acadlt.exe")
                        {
                            name = "AutoCAD LT";
                            status = AppStatus.WrongVersion;
                            return;
                        }
                        else
                            name = "AutoCAD " + exeName;
                    }
                    else if (type == AppId.Acrobat)
                    {
                        // Read from the 64-bit registry view; an integer value of 1 marks Acrobat
                        // as not installed and clears exePath, while any other value or a missing
                        // value leaves detection running.
                        var reg = Win32.RegGetValue(RegistryHive.LocalMachine, @"SOFTWARE\Adobe\Adobe Acrobat\DC\Installer\", "SCAPackageLevel", null, RegistryView.Registry64);
                        if (reg is int)
                        {
                            var scaPackageLevel = (int)reg;
                            if (scaPackageLevel == 1)
                            {
                                exePath = null;
                                status = AppStatus.NotInstalled;
                                return;
                            }
                        }
                    }
                    else if (type == AppId.EDrawings)
                    {
                        string nameX32 = "eDrawings x32";
                        string nameX64 = "eDrawings x64";
                        x64 = true;

                        // x64 becomes false only when the ProgID's CLSID equals the constant
                        // below; if GetClsid fails, x64 stays true and the name ends in x64.
                        Guid clsid = new Guid();
                        if (ole.GetClsid(ref clsid))
                        {
                            Guid CLSID_EModelViewControlX64 = new Guid(0x38EA7638, 0x39D0, 0x44F8, 0xAA, 0x3D, 0xE6, 0x45, 0x05, 0xB2, 0xE6, 0xE0);
                            x64 = clsid.CompareTo(CLSID_EModelViewControlX64) != 0;
                        }

                        fullname = x64 ? nameX64 : nameX32;
                    }
                }
                else
                {
                    // Non-COM route: each app has its own lookup, and the generic App Paths lookup
                    // by exeName serves every app without a specific branch.
                    if (type == AppId.AcrobatReader)
                    {
                        // The command text looks like "\"<path>\" \"%1\""; the code drops the
                        // leading quote and cuts at the next quote, leaving the bare path.
                        exePath = Registry.GetValue(Registry.ClassesRoot + @"\Applications\AcroRD32.exe\shell\Read\command", "", "") as string;
                        if (string.IsNullOrEmpty(exePath))
                        {
                            log?.Trace("AcroRD32.exe not found");
                            return;
                        }
                        if (exePath[0] == '\"')
                        {
                            exePath = exePath.Remove(0, 1);
                        }
                        var nix = exePath.IndexOf('\"');
                        if (nix != -1)
                        {
                            exePath = exePath.Substring(0, nix);
                        }
                    }
                    else if (type == AppId.GhostScript)
                    {
                        // The 64-bit registry view is tried before the 32-bit one; the view also
                        // chooses between gswin64c.exe and gswin32c.exe.
                        if (!FindGhostScript(ref exePath, ref dvers, RegistryView.Registry64))
                            if (!FindGhostScript(ref exePath, ref dvers, RegistryView.Registry32))
                            {
                                status = AppStatus.NotInstalled;
                                log?.Trace("GhostScript not found");
                                return;
                            }
                    }
                    else if (type == AppId.GhostPCL)
                    {
                        // GhostPCL and GhostXPS are looked up only as copies bundled under the
                        // application's base directory; when missing, exePath becomes null and the
                        // check below ends detection.
                        exePath = LongPath.Combine(AppContext.BaseDirectory, @"thirdparty\pcl\gpcl6win32.exe");
                        if (!exePath.FileExists())
                        {
                            log?.Trace("GhostPCL is not installed as our thirdparty part");
                            exePath = null;
                        }
                    }
                    else if (type == AppId.GhostXPS)
                    {
                        exePath = LongPath.Combine(AppContext.BaseDirectory, @"thirdparty\xps\gxpswin64.exe");
                        if (!exePath.FileExists())
                        {
                            log?.Trace("GhostXPS is not installed as our thirdparty part");
                            exePath = null;
                        }
                    }
                    else if (type == AppId.ImageMagick)
                    {
                        if (!FindImageMagick(ref exePath))
                        {
                            status = AppStatus.NotInstalled;
                            log?.Trace("ImageMagick not found");
                            return;
                        }
                    }
                    else if (type == AppId.WordPad)
                    {
                        // A fixed path under Program Files; in a 32-bit process on 64-bit Windows,
                        // GetFolderPath returns the x86 Program Files folder.
                        exePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Windows NT\Accessories\wordpad.exe";
                    }
                    else if (type == AppId.Notepad)
                    {
                        exePath = Registry.GetValue(Registry.ClassesRoot + @"\Applications\notepad.exe\shell\open\command", "", "") as string;
                        if (string.IsNullOrEmpty(exePath))
                        {
                            log?.Trace("Notepad not found");
                            return;
                        }
                        var sb = new StringBuilder(1024);
                        // Expands environment variables such as %SystemRoot% into a 1024-character
                        // buffer before any argument placeholders are stripped.
                        NativeMethods.ExpandEnvironmentStrings(exePath, sb, sb.Capacity);
                        exePath = sb.ToString();
                        // Repeatedly cuts from the last '%' to the end, so "X\notepad.exe %1"
                        // becomes "X\notepad.exe " and the Trim then removes the space.
                        while (true)
                        {
                            var ind = exePath.LastIndexOf('%');
                            if (ind == -1)
                                break;
                            exePath = exePath.Substring(0, ind);
                        }
                        exePath = exePath.Trim();
                    }
                    else if (!string.IsNullOrEmpty(exeName))
                    {
                        exePath = TryGetFromAppPaths(exeName);
                    }

                    // Returns without setting status, so an app that was never found keeps its
                    // previous status.
                    if (string.IsNullOrEmpty(exePath))
                    {
                        log?.Trace("Path not found. App not installed");
                        return;
                    }

                    // A path that names a missing file is still treated as an installation whose
                    // version is unknown.
                    if (!exePath.FileExists())
                    {
                        SetUnknownVersionAndEnableApp(type);
                        log?.Trace("App .exe not found by given path, but we assume that the app is installed with unknown version");
                        return;
                    }
                }


                // Office apps are exempt because a missing Office path makes GetVersionInfo throw,
                // and the catch below then takes the version from CurVer.
                if (string.IsNullOrEmpty(exePath) && !AppsInfo.IsMsOffice(type))
                {
                    status = AppStatus.NotInstalled;
                    log?.Trace("Path not found. App not installed");
                    return;
                }

                FileVersionInfo inf;
                try
                {
                    inf = FileVersionInfo.GetVersionInfo(exePath);
                    // Example: file version 16.12 gives cmp = 10^2 = 100 and dvers = 16 + 12/100 =
                    // 16.12, while 19.1 gives cmp = 10 and dvers = 19.1.
                    if (inf.FileMajorPart != 0 || inf.FileMinorPart != 0)
                    {
                        decimal cmp = (decimal)Math.Pow(10, string.Format("{0}", inf.FileMinorPart).Length);
                        int major = inf.FileMajorPart;
                        // A major version of 29 (0x1d) is recorded as 21 (0x15) for every app, in
                        // both dvers and version.
                        if (major == 0x1d)
                            major = 0x15;
                        dvers = major + inf.FileMinorPart / cmp;
                        version = new Version(major, inf.FileMinorPart);
                    }
                    else
                    {
                        // With a 0.0 file version, version is taken from dvers; for example, 9.52
                        // from Ghostscript's DisplayVersion gives Version(9, 5), and the default
                        // 1.0 gives Version(1, 0).
                        version = new Version((int)dvers, (int)((dvers - (int)dvers) * 10));
                    }
                }
                catch
                {
                    // A path that cannot be read for version information falls back to the
                    // unknown-version handling and skips the per-app rules below.
                    SetUnknownVersionAndEnableApp(type);
                    return;
                }

                // Status starts as usable here and may be lowered to WrongVersion by the per-app
                // rules that follow.
                status = AppStatus.CanUsed;

                log?.Trace($"App installed; version: {dvers}");

                // For Office, releases below 12 count as service pack 0 and releases above 12 as
                // 2; only release 12 is inspected further.
                if (AppsInfo.IsMsOffice(type))
                {
                    if ((int)dvers == 12)
                    {
                        /* 12.0.6320.1002 SP0
                         * 12.0.6425.1000 SP1
                         * 12.0.6514.1004 SP2
                         * 12.0.6423.1000 SP1
                         * 12.0.6324.5002 SP0
                        */

                        if (inf.ProductVersion.Length > 12)
                        {
                            // Two digits after "12.0." decide: "12.0.6320.1002" gives 63 < 64, so
                            // service pack 0; "12.0.6425.1000" gives 64, so 2. A ProductVersion of
                            // 12 characters or fewer leaves servicePack at its previous value.
                            if (int.TryParse(inf.ProductVersion.Substring(5, 2), out var spVer) && spVer < 64)
                                servicePack = 0;
                            else
                                servicePack = 2;
                        }
                    }
                    else if (dvers < 12.0M)
                    {
                        servicePack = 0;
                    }
                    else
                        servicePack = 2;

                    // An Office release below 12, or release 12 with service pack 0, is flagged
                    // WrongVersion.
                    if (dvers < 12.0M || servicePack == 0)
                        status = AppStatus.WrongVersion;

                    // Majors with no case here, such as 13 or anything above 16, add no year to
                    // fullname.
                    switch ((int)dvers)
                    {
                        case 8: fullname += " 97"; break;
                        case 9: fullname += " 2000"; break;
                        case 10: fullname += " 2002"; break;
                        case 11: fullname += " 2003"; break;
                        case 12: fullname += " 2007"; break;
                        case 14: fullname += " 2010"; break;
                        case 15: fullname += " 2013"; break;
                        case 16: fullname += " 2016"; break;
                    }
                }
                else if (type == AppId.SnapShotViewer || type == AppId.MathCAD || type == AppId.MathCADPrime || type == AppId.SolidEdge || type == AppId.AutodeskInventor || type == AppId.AutodeskInventorView || type == AppId.Chrome)
                {
                }
                else if (type == AppId.AcrobatReader || type == AppId.Acrobat)
                {
                    // Acrobat and Reader below 5.0 are flagged WrongVersion, and fullname is
                    // rebuilt from name plus dvers to one decimal.
                    if (dvers < 5.0m)
                        status = AppStatus.WrongVersion;
                    fullname = name + " " + dvers.ToString("N1", CultureInfo.InvariantCulture);
                }
                else if (type == AppId.AutoCad || type == AppId.Autodesk_TrueView)
                {
                    // AutoCAD and TrueView below 15.0 are flagged WrongVersion, but the release
                    // name is still looked up.
                    if (dvers < 15.0m)
                        status = AppStatus.WrongVersion;

                    // A linear scan takes the first row matching both major and minor, so row
                    // order matters when two rows could match.
                    ACadVrs[] ver = {
                        new ACadVrs(15, 0, "2000"),
                        new ACadVrs(15, 1, "2000i"),
                        new ACadVrs(15, 6, "2002"),
                        new ACadVrs(16, 0, "2004"),
                        new ACadVrs(16, 1, "2005"),
                        new ACadVrs(16, 2, "2006"),
                        new ACadVrs(17, 0, "2007"),
                        new ACadVrs(17, 1, "2008"),
                        new ACadVrs(17, 2, "2009"),
                        new ACadVrs(18, 0, "2010"),
                        new ACadVrs(18, 1, "2011"),
                        new ACadVrs(18, 2, "2012"),
                        new ACadVrs(19, 0, "2013"),
                        new ACadVrs(19, 1, "2014"),
                        new ACadVrs(25, 1, "2014"),
                        new ACadVrs(20, 0, "2015"),
                        new ACadVrs(20, 1, "2016"),
                        new ACadVrs(28, 0, "2018"),
                    };
                    // Example: dvers 19.1 gives major 19 and minor (int)(0.1 * 10) = 1, which
                    // matches the "2014" row and appends " 2014".
                    int major = (int)dvers;
                    int minor = (int)((dvers - (int)dvers) * 10);
                    string acadver = "";
                    for (int i = 0; i < ver.Length; i++)
                        if (major == ver[i].major && minor == ver[i].minor)
                        {
                            acadver = " ";
                            acadver += ver[i].name;
                            break;
                        }

                    // Without a match, fullname is rebuilt from name, the Version object and minor
                    // instead of getting a release suffix.
                    if (string.IsNullOrEmpty(acadver))
                        fullname = $"{name} {version}.{minor} Unknown version";
                    else
                        fullname += acadver;
                }
                else if (type == AppId.CorelDRAW || type == AppId.DesignReview || type == AppId.OpenOffice || type == AppId.GhostScript || type == AppId.SolidWorks || type == AppId.OneNote || type == AppId.MsProject)
                {
                    // Example: dvers 4.12 formatted with "N1" gives "CorelDRAW 4.1".
                    fullname = name + " " + dvers.ToString("N1", CultureInfo.InvariantCulture);
                }
                else if (type == AppId.EDrawings)
                {
                    // Known majors map to a release year through the cases below; any other major
                    // is taken as the year minus 2000.
                    int ver;
                    switch ((int)dvers)
                    {
                        case 27: ver = 2019; break;
                        case 28: ver = 2020; break;
                        case 30: ver = 2022; break;
                        case 31: ver = 2023; break;
                        case 32: ver = 2024; break;
                        case 33: ver = 2025; break;
                        case 34: ver = 2026; break;
                        default:
                            // Example: dvers 21 (including a file major of 29 remapped to 21
                            // above) gives 2021.
                            ver = (2000 + (int)dvers);
                            break;
                    }

                    fullname = $"{name} {ver}";
                }
                else if (type == AppId.NuancePDF)
                {
                    // NuancePDF below 1.20 is flagged WrongVersion; its fullname stays the base
                    // name.
                    if (dvers < 1.20m)
                        status = AppStatus.WrongVersion;
                }
            }
        }

        /// <summary>
        /// Built on the first GetAppInfo call of each AppsInfo instance, but it holds references to
        /// the shared static entries.
        /// </summary>
        Dictionary<AppId, AppItemInfo> appList;

        /// <summary>
        /// Passed to Fill on each lookup, but it only matters for the first lookup of a given entry
        /// in the process, because later calls return at once.
        /// </summary>
        public XmlLogger log;

        /// <summary>
        /// Returns null for an AppId that has no table entry; otherwise it fills the entry if
        /// needed and returns the shared object.
        /// </summary>
        public AppItemInfo GetAppInfo(AppId app)
        {
            if (appList == null)
            {
                appList = new Dictionary<AppId, AppItemInfo>();
                foreach (AppItemInfo n in appItemsInfoList)
                {
                    appList.Add(n.type, n);
                }
            }
            if (!appList.ContainsKey(app))
                return null;
            var v = appList[app];
            v.Fill(log);
            return v;
        }

        /// <summary>
        /// Static and shared by every AppsInfo instance; each entry's detection runs once per
        /// process and its results are visible to all callers.
        /// </summary>
        static AppItemInfo[] appItemsInfoList = {
            new AppItemInfo(AppId.Word, "Microsoft Word", "winword.exe", "Word.Application", "doc;docx;rtf;wpc"),
            new AppItemInfo(AppId.Excel, "Microsoft Excel", "excel.exe", "Excel.Application", "xls;xlsx;csv"),
            new AppItemInfo(AppId.PowerPoint, "Microsoft PowerPoint", "powerpnt.exe", "PowerPoint.Application", "ppt;pptx"),
            new AppItemInfo(AppId.Outlook, "Microsoft Outlook", "outlook.exe", "Outlook.Application", "msg"),
            new AppItemInfo(AppId.Publisher, "Microsoft Publisher", "mspub.exe", "Publisher.Application", "pub"),
            new AppItemInfo(AppId.Visio, "Microsoft Visio", "visio.exe", "Visio.Application", "vsd;vsdx"),
            new AppItemInfo(AppId.OneNote, "OneNote", "", "OneNote.Application", "one"),
            new AppItemInfo(AppId.MsProject, "MsProject", "", "MSProject.Application", "mpp"),

            new AppItemInfo(AppId.WordPad, "WordPad", "wordpad.exe", "", "txt;rtf"),
            new AppItemInfo(AppId.Notepad, "Notepad", "notepad.exe", "", "txt"),

            new AppItemInfo(AppId.AcrobatReader, "Adobe Acrobat Reader", "", "", "pdf"),
            new AppItemInfo(AppId.Acrobat, "Adobe Acrobat", "", "AcroExch.App", "pdf"),
            new AppItemInfo(AppId.AutoCad, "Autodesk AutoCAD", "", "AutoCAD.Application", "dwg;dxf"),
            new AppItemInfo(AppId.Autodesk_TrueView, "Autodesk TrueView", "", "AutoCAD.Application.22", "dwg;dxf", new string[]{"AutoCAD.Application.24"}),
            new AppItemInfo(AppId.AutodeskInventor, "Autodesk Inventor", "", "Inventor.Application", "idw;ipt;iam;ipn"),
            new AppItemInfo(AppId.AutodeskInventorView, "Autodesk Inventor View", "", "Rubicon.AppCtrl", "idw"),
            new AppItemInfo(AppId.DesignReview, "Autodesk Design Review", "", "DesignReview.ViewsCtrl", "dwf;dwfx"),
            new AppItemInfo(AppId.CorelDRAW, "CorelDRAW", "corel", "CorelDRAW.Application", "cdr", new string[]{"CorelDRAWSE.Application"}),
            new AppItemInfo(AppId.OpenOffice, "Open Office", "soffice.exe", "com.sun.star.ServiceManager", "odt;ods;odp;odg;odf;pages"),
            new AppItemInfo(AppId.GhostScript, "GhostScript", "psdirect.dll", "", "ps;eps"),
            new AppItemInfo(AppId.NuancePDF, "NuancePDF", "", "NuancePDF.App", "pdf"),
            new AppItemInfo(AppId.EDrawings, "eDrawings", "", "EModelView.EModelViewControl", "dwg;dxf"),
            new AppItemInfo(AppId.SolidWorks, "SolidWorks", "SLDWORKS.exe", "SldWorks.Application", "eprt;eprtx;easm;easmx;edrw;edrwx;sldprt;sldasm;slddrw;prtdot;asmdot;drwdot;3dxml;stl;cals;prt;xpr;asm;xas"),
            new AppItemInfo(AppId.SolidEdge, "SolidEdge", "", "SolidEdge.Application", "dft"),

            new AppItemInfo(AppId.Chrome, "Chrome", "chrome.exe", "", "htm;html"),

            new AppItemInfo(AppId.GhostPCL, "GhostPCL", "gpcl6win32.exe", "", "pcl;plt"),
            new AppItemInfo(AppId.GhostXPS, "GhostXPS", "gxpswin64.exe", "", "xps;oxps"),

            new AppItemInfo(AppId.MathCADPrime, "MathCAD Prime", "" /*exe file will be find inside*/, "MathcadPrime.Application", "mcdx;mctx"),
            new AppItemInfo(AppId.InDesign, "Adobe InDesign", "InDesign.exe", "" , "indp;idap;indd;indt;indl;inx;idml;qxd;qxt;indb;joboptions"),

            new AppItemInfo(AppId.KOMPAS, "KOMPAS-3D", "KOMPAS.Exe", "Kompas.Application.7", "cdw;kdw;spw"),
            new AppItemInfo(AppId.ImageMagick, "ImageMagick", "magick.exe", "" , "heic")
        };

        /// <summary>
        /// Only these six apps are treated as Office for CurVer lookup, service pack rules and year
        /// suffixes; OneNote and MsProject are not included.
        /// </summary>
        static public bool IsMsOffice(AppId AppId)
        {
            switch (AppId)
            {
                case AppId.Word:
                case AppId.Excel:
                case AppId.PowerPoint:
                case AppId.Outlook:
                case AppId.Publisher:
                case AppId.Visio:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gathers font folders from AutoCAD, TrueView and eDrawings installations that are marked
        /// usable. Returns null when nothing is found, or when any step throws, in which case
        /// folders already gathered are discarded.
        /// </summary>
        public List<string> CollectCADFontFolders()
        {
            try
            {
                var folders = new List<string>();

                {
                    var appinfo = GetAppInfo(AppId.AutoCad);
                    if (appinfo != null && appinfo.status == AppStatus.CanUsed)
                    {
                        // The Fonts folder is expected directly beside the executable and is added
                        // only if it exists.
                        string path = Path.GetDirectoryName(appinfo.exePath) + @"\Fonts";
                        if (LongDirectory.Exists(path)) folders.Add(path);
                    }
                }

                {
                    var appinfo = GetAppInfo(AppId.Autodesk_TrueView);
                    if (appinfo != null && appinfo.status == AppStatus.CanUsed)
                    {
                        string path = Path.GetDirectoryName(appinfo.exePath) + @"\Fonts";
                        if (LongDirectory.Exists(path)) folders.Add(path);
                    }
                }

                {
                    var appinfo = GetAppInfo(AppId.EDrawings);
                    if (appinfo != null && appinfo.status == AppStatus.CanUsed)
                    {
                        var commonProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                        var commonProgramFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);

                        // Both the common program files folders are searched; each contributes at
                        // most one folder, taken from the first EDrawings* directory that has a
                        // subfolder whose name contains "fonts".
                        foreach (var pfolder in new[] { commonProgramFiles, commonProgramFilesX86 })
                        {
                            var parentFolder = new DirectoryInfo(pfolder);
                            foreach (var f1 in parentFolder.EnumerateDirectories("EDrawings*", SearchOption.TopDirectoryOnly))
                            {
                                var d = new DirectoryInfo(f1.FullName);
                                bool found = false;
                                foreach (var d1 in d.EnumerateDirectories())
                                    if (d1.Name.ToLowerInvariant().Contains("fonts"))
                                    {
                                        folders.Add(d1.FullName);
                                        found = true;
                                        break;
                                    }
                                if (found)
                                    break;
                            }
                        }
                    }
                }
                // An empty list is reported as null, so callers check for null rather than for an
                // empty list.
                return folders.IsNullOrEmpty() ? null : folders;
            }
            catch { }
            return null;
        }
    }
}
