/*
 * Extends XmlLogger into an application log whose folder comes from a template holding environment
 * variables and %APPNAME%, expanded only when OpenAppLog is called. The same five settings
 * (verbosity, clear event, size limit, history size, folder template) pass through three paths
 * that share the en_ key names: LoadSetting reads them from an IniFile, SaveSetting writes them
 * back, and Set_PIL turns them into editable property items. Once the log is open, PrintHeader
 * writes an XML Header element of machine, session and settings facts. LogSettingsAs2ColumnTable
 * writes a property list as one record, highlighting non-default values, and LogPrinterList
 * appends the installed printers to a caller's StringBuilder.
 */
using System;
using static System.String;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents; // Run

using Utils.Controls;
using Utils.Localization;


namespace Utils
{
    /// <summary>
    /// Keeps app identity (name, comment, version) beside the log settings so the header can report
    /// both.
    /// </summary>
    public class AppLogger : XmlLogger
    {
        #region Default settings

        /// <summary>
        /// 16L*1024*1024 is 16777216 bytes, which Set_PIL shows as 16 MB; it is the fallback in
        /// LoadSetting and Set_PIL when the ini lacks the key.
        /// </summary>
        public static long Def_SizeLimit { get; set; }      = 16L*1024*1024;    // if log file grows larger, it will be over-written
        public static int Def_HistorySize { get; set; }     = 8;        // keep this count of old logs files
        /// <summary>
        /// Stored unexpanded; ExpandMacros resolves %TEMP% when the log is opened or the folder
        /// picker asks.
        /// </summary>
        public static string Def_LogFolderTemplate { get; set; } = "%TEMP%";
        #endregion

        #region Constructor

        /// <summary>
        /// The static default template is copied here, so changing Def_LogFolderTemplate later
        /// leaves existing loggers alone. AppName must be set before Subfolders, which is built
        /// from it, e.g. "Demo" gives "Demo-Log".
        /// </summary>
        public AppLogger(string appName) : base()
        {
            LogFolderTemplate = Def_LogFolderTemplate;
            Loc = Location.customFolderLocation;
            AppName = appName;
            Subfolders = AppName + "-Log";
        }
        #endregion


        #region Protected helpers
        /// <summary>
        /// Environment variables are expanded first, then %APPNAME% is replaced in any letter case,
        /// so "%TEMP%\%AppName%" becomes the temp path followed by "\Demo" for AppName "Demo".
        /// </summary>
        protected virtual string ExpandMacros(string template)
        {
            return Environment.ExpandEnvironmentVariables(template)
                              .Replace("%APPNAME%",  AppName, StringComparison.InvariantCultureIgnoreCase);
        }
        #endregion

        /// <summary>
        /// Expands the template at call time, so LoadSetting or a direct change to
        /// LogFolderTemplate must happen before this call to take effect.
        /// </summary>
        public bool OpenAppLog(out string errorDetails, out string errorFilepath)
        {
            return Open(ExpandMacros(LogFolderTemplate), out errorDetails, out errorFilepath);
        }

        #region Properties containing app info
        public string AppName { get; set; }
        public string AppComment { get; set; }

        public int VerMinor { get; set; }
        /// <summary>
        /// VerMinor starts at 0, so the header reads "Version: 1.0" unless either is set.
        /// </summary>
        public int VerMajor { get; set; } = 1;
        #endregion

        #region Include settings to app settings

        /// <summary>
        /// Separates a label from its value in every header line, table row and printer line.
        /// </summary>
        public const string LogDelim                            = ": ";
        /// <summary>
        /// Ini key names, shared by LoadSetting, SaveSetting and the property items so that values
        /// saved from the UI load back under the same keys.
        /// </summary>
        public const string en_Verbosity                        = "Verbosity";
        public const string en_ClearEvent                       = "ClearEvent";
        public const string en_SizeLimit                        = "SizeLimit";
        public const string en_HistorySize                      = "HistorySize";
        public const string en_LogFolderTemplate                = "LogFolderTemplate";

        public string LogFolderTemplate { get; set; }

        /// <summary>
        /// Missing keys fall back to Trace, FileSizeLimitExceed and the static Def_ values; the
        /// integers read are cast straight to the enum types.
        /// </summary>
        public void LoadSetting(IniFile ini, string section)
        {
            VerbosityLevel          = (IXLogger.Verbosity)ini.GetInt(    section, en_Verbosity, (int)IXLogger.Verbosity.Trace, 0);
            ClearLogEvent           = (FileLogger.ClearLogfileEvent)ini.GetInt(section, en_ClearEvent, (int)ClearLogfileEvent.FileSizeLimitExceed, 0);
            SizeLimit               = ini.GetLong(       section, en_SizeLimit, Def_SizeLimit, 0);
            HistorySize             = ini.GetInt(        section, en_HistorySize, Def_HistorySize, 0);
            LogFolderTemplate       = ini.GetString(     section, en_LogFolderTemplate, Def_LogFolderTemplate, 0);
        }

        /// <summary>
        /// Writes exactly the keys LoadSetting reads, so a save followed by a load restores the
        /// same values; the folder is saved as its template, not expanded.
        /// </summary>
        public void SaveSetting(IniFile ini, string section)
        {
            ini.SetInt(    section, en_Verbosity, (int)VerbosityLevel);
            ini.SetInt(    section, en_ClearEvent, (int)ClearLogEvent);
            ini.SetLong(   section, en_SizeLimit, SizeLimit);
            ini.SetInt(    section, en_HistorySize, HistorySize);
            ini.SetString( section, en_LogFolderTemplate, LogFolderTemplate);
        }

        /// <summary>
        /// Values shown come from the from ini, with the same fallbacks as LoadSetting; the size
        /// item is edited in megabytes, from 1 up to defFileSizeLimitMB.
        /// </summary>
        public void Set_PIL(in Controls.PropertyItemList lst, in IniFile from, string groupName = "Log", string section = "Log", int defFileSizeLimitMB = 1048575)
        {
            // Rounds to the nearest whole MB but never below 1: 16777216 gives 16.5 truncated to
            // 16, 524288 gives 1.0 and so 1, and 100000 gives about 0.6, truncated to 0 and raised
            // to 1.
            static long GetMB(long bytes)
            {
                long mb = (long)(bytes / 1048576.0 + 0.5);   // rounding
                return mb == 0 ? 1 : mb;
            }
            // Names come from LocalizedEnums, and the item's default is Trace, matching
            // LoadSetting's fallback.
            lst.AddListBox(   groupName, section, en_Verbosity, T._("Verbosity level", "Context: Logging type: Verbosity level: Verbose, Normal, Laconic"),
                                                                                                      (int)from.GetInt(section, en_Verbosity, (int)IXLogger.Verbosity.Trace, 0),
                                                                                                                 (int)IXLogger.Verbosity.Trace, LocalizedEnums.NamesOf<IXLogger.Verbosity>(LocalizedEnums.GetNameOf_LogVerbosity))
                .HelpTooltip = T._("Select the type of log created by the program. You can select between \"Verbose\", \"Regular\", and \"Laconic\"");

            // Only two choices are offered, each carrying the enum's integer as its item value.
            lst.AddListBox(   groupName, section, en_ClearEvent, T._("Create new log file after"),  (int)from.GetInt(section, en_ClearEvent, (int)ClearLogfileEvent.FileSizeLimitExceed, 0),
                                                                                                                 (int)ClearLogfileEvent.FileSizeLimitExceed, new List<Tuple<string,int>>() {
                                                                                                                    Tuple.Create(T._("File size limit exceeds", "Context: Create new log file after"), (int)ClearLogfileEvent.FileSizeLimitExceed),
                                                                                                                    Tuple.Create(T._("Every day"),                                          (int)ClearLogfileEvent.Everyday)})
                .HelpTooltip = T._("Choose when a new log file should be created (and the old log removed). You can select between \"File size limit exceeds\" and \"Every day\"");

                // Bytes from the ini are shown as MB through GetMB, with its default also
                // converted, step 1.
                lst.AddLongUpDown(groupName, section, en_SizeLimit,         T._("File size limit"),  GetMB(from.GetLong(section, en_SizeLimit, Def_SizeLimit, 0)),
                                                                                                      GetMB(Def_SizeLimit),     1, defFileSizeLimitMB,              1, "{0} " + T._("MB", "Means: megabyte"))
                .HelpTooltip = T._("Set a limit for the size of a log file");

            // lst.Last() is the size item just added, so this must stay right after it; the
            // converter turns the MB value back into bytes for storage, e.g. 16 becomes 16777216.
            lst.Last().ValueConverter += (ItemBase li) => ((UpDownItem)li).Value * 1024 * 1024;

                // History accepts 0 up to Int32.MaxValue files in steps of 1.
                lst.AddLongUpDown(groupName, section, en_HistorySize,       T._("Keep log history"), from.GetInt(section, en_HistorySize, Def_HistorySize, 0),
                                                                                                     (long)Def_HistorySize,  0, Int32.MaxValue,                      1, "{0} " + T._("file(s)"))
                .HelpTooltip = T._("Set the number of files that keep the log history");

            // ExpandMacros is handed to the picker so it can resolve the same macros the logger
            // uses.
            lst.AddFolderPicker(groupName, section, en_LogFolderTemplate, T._("Log file folder"), from.GetString(section, en_LogFolderTemplate, Def_LogFolderTemplate, 0), Def_LogFolderTemplate, ExpandMacros)
                .HelpTooltip = T._("Set path to a folder for log files. By default, it is %TEMP% which usually opens path \"C:\\Users\\[User]\\AppData\\Local\\Temp\"");
        }
        /// <summary>
        /// Saves the logger's current in-memory settings into a throwaway IniFile and builds the
        /// list from it, so the items show live values rather than a file's.
        /// </summary>
        public void Set_PIL(in Controls.PropertyItemList lst, string groupName = "Log", string section = "Log")
        {
            IniFile tmp = new();
            SaveSetting(tmp, section);
            Set_PIL(in lst, tmp, groupName, section);
        }
        #endregion

        #region Log details
        /// <summary>
        /// Values read inside the try start as empty strings; if one call throws, it and every
        /// later assignment keep "" while the header is still built. The result is escaped with
        /// ToSafeXmlElementString and wrapped in a Header element stamped with startTime in
        /// round-trip "o" format.
        /// </summary>
        protected string GetLogHeaderAsString(string? extra, string? extraAppInfo)
        {
            NativeMethods.MEMORYSTATUSEX mem = new();
            NativeMethods.GlobalMemoryStatusEx(mem);
            // Shown as whole hours plus the minute part, e.g. 50.5 hours prints "50 hours 30 min".
            TimeSpan span   = (TimeSpan)Win32.GetUpTime();
            // Returns the DPI and fills cx and cy with the monitor size, both printed in the
            // Primary monitor line.
            int dpi         = Win32.GetMonitorPropertiesFromHWND(IntPtr.Zero, out int cx, out int cy);
            bool isRemote   = Win32.IsCurrentSessionRemoteable();
            string? tmStart = "", lang = "", sessionName = "", ftarget = "";

            string? tempvar = "", homevar = "";
            try {
                tmStart         = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToString(dateFrm, CultureInfo.InvariantCulture);
                lang            = Thread.CurrentThread.CurrentUICulture.Name;
                tempvar         = Environment.ExpandEnvironmentVariables("%temp%");
                homevar         = LongPath.GetTempPath();
                sessionName     = Win32.GetSessionName();
                ftarget         = Win32.GetAssemblyTargetFramework(Assembly.GetEntryAssembly())
                                + " (TaskProc: " + Win32.GetAssemblyTargetFramework(Assembly.GetExecutingAssembly()) + ")";
            } catch {}

            #pragma warning disable
            // IntPtr.Size is 8 in a 64-bit process. extraAppInfo that is null or empty just ends
            // the line; text starting with '\n' is appended verbatim and must bring its own line
            // ending; anything else follows ", " and gets a newline. Free memory is integer
            // percent: 4 GiB free of 16 GiB gives 25.
            string text = $"Application{LogDelim}Version: {VerMajor}.{VerMinor} {(IntPtr.Size == 8 ? "x64" : "x32")}, {AppComment}, {ftarget}, "
                        + $"Start time: {tmStart}, Run as admin: {Win32.IsRunAsAdmin()}" + (IsNullOrEmpty(extraAppInfo) ? "\n" : 
                              extraAppInfo[0] == '\n'                                     ? extraAppInfo 
                                                                                          : ", " + extraAppInfo + "\n")
                        + $"Log{LogDelim}Version: 1.0, "
                        + $"Verbosity: {VerbosityLevel}, "
                        + $"Create new log file after: {ClearLogEvent}, "
                        + $"File size limit: {LanguageExtension.ByteSize2ShortString(SizeLimit)}, "
                        + $"Keep log history: {HistorySize} file(s)\n"
                        + $"Install folder{LogDelim}\"{AppContext.BaseDirectory}\"\n"
                        + $"Windows version{LogDelim}{OSVersionInfo.DetailedDescription}, {(Win32.IsGuestOSVM() ? "running as Virtual Machine or VBS" : "")}\n"
                        + $"Windows uptime{LogDelim}{(int)span.TotalHours} hours {span.Minutes} min\n"
                        + $"Virtual machine{LogDelim}{Win32.GetVMText()}\n"
                        + $"Processor{LogDelim}{Win32.GetCpuBrand().Trim('\0').Trim()}, logical processor count: {Environment.ProcessorCount}\n"
                        + $"Physical memory{LogDelim}{LanguageExtension.ByteSize2ShortString(mem.ullTotalPhys)}, {100ul*mem.ullAvailPhys/mem.ullTotalPhys}% free\n"
                        + $"Primary monitor{LogDelim}{cx} x {cy}, {dpi} DPI\n"
                        + $"Computer name{LogDelim}\"{Environment.MachineName}\"\n"
                        + $"User{LogDelim}\"{Environment.UserName}\", in admin group: {Win32.IsUserInAdminGroup()}\n"
                        + $"Remote session{LogDelim}{(isRemote ? "True, Name: \"" + sessionName + "\"" : "False")}\n"
                        + $"Locale{LogDelim}System default: {Win32.GetCurrentLangCountryPair()}, \"{AppName}\": {lang}, Time zone: \"{TimeZoneInfo.Local.DisplayName}\"\n"
                        + $"Temp folder ENV{LogDelim}\"{tempvar}\"\n"
                        + $"Temp folder{LogDelim}\"{homevar}\"\n"
                        ;
            #pragma warning restore
            // Extra text goes after every built-in line and is escaped along with them.
            if (!IsNullOrEmpty(extra))
            {
                text += extra;
            }

            text = "<Header AppName=\"" + AppName + "\" LoggingStartTime=\"" + startTime.ToString("o", CultureInfo.InvariantCulture) + "\">\n" + text.ToSafeXmlElementString() + "</Header>\n";
            return text;
        }
        /// <summary>
        /// When the log is not open nothing is gathered or written.
        /// </summary>
        public override void PrintHeader(string? extra = null, string? extraAppInfo = null)
        {
            if (IsOpened)
            {
                RawPrint(GetLogHeaderAsString(extra, extraAppInfo));
            }
        }
        /// <summary>
        /// A one-line summary of OS, uptime, VM, user and remote session, XML-escaped but not
        /// wrapped in any element; a failing session name lookup leaves the name empty.
        /// </summary>
        public string GetShortLogHeaderAsString()
        {
            TimeSpan span   = (TimeSpan)Win32.GetUpTime();
            bool isRemote   = Win32.IsCurrentSessionRemoteable();
            string? sessionName = "";
            
            try {
                sessionName     = Win32.GetSessionName();
            } catch {}

            #pragma warning disable
            string text     = $"{OSVersionInfo.Name}, {(Win32.IsGuestOSVM() ? "running as Virtual Machine or VBS, " : "")} " +
                              $"Uptime: {(int)span.TotalHours} hours {span.Minutes} min, " +
                              $"Virtual machine: {Win32.GetVMText()}, " +
                              $"User: \"{Environment.UserName}\", " +
                              $"Remote session: {(isRemote ? "True, Name: \"" + sessionName + "\"" : "False")}\n";
            #pragma warning restore

            text            = text.ToSafeXmlElementString();
            return text;
        }
        /// <summary>
        /// Items are grouped by GroupName, or GroupName/SubGroup1 when a subgroup exists, in order
        /// of first appearance. Items whose name starts with "---" are skipped, and each group's
        /// gray heading is printed only when its first item is reached. Non-default names get a
        /// yellow background and bold values, and the text goes out as one record.
        /// </summary>
        public void LogSettingsAs2ColumnTable(PropertyItemList lst, string title)
        {
            #pragma warning disable
                // Returns "<Empty>" for null or empty lists; otherwise each line becomes a gray
                // span, joined by spaces with a trailing space, e.g. ["a","b"] gives two spans and
                // a final space.
                string GetListItemValues(List<string> values_source)
                {
                    if (values_source.IsNullOrEmpty())
                        return "<Empty>";
                    var cnvrt = new List<string>();
                    foreach (var pair in values_source)
                        cnvrt.Add("<<Span Background=\"LightGray\">>" + pair + "<</Span>>");
                    return cnvrt.JoinAsString(" ") + " ";
                }
            #pragma warning restore

            StringBuilder sb = new(4096);
            var groups = lst.GroupBy(x => IsNullOrEmpty(x.SubGroup1) ? x.GroupName : x.GroupName + "/" + x.SubGroup1);
            foreach (var grp in groups)
            {
                foreach (ItemBase li in grp)
                {
                    if (li.DisplayName.StartsWith("---"))
                        continue;

                    // Compares by reference against the group's first item, so the heading appears
                    // once per group.
                    if (li == grp.First())
                    {
                        sb.Append("<<Span Background=\"LightGray\">>   ");
                        if (!IsNullOrEmpty(li.SubGroup1))
                            sb.Append(li.GroupName + "/" + li.SubGroup1);
                        else
                            sb.Append(li.GroupName);
                        sb.Append($"   <</Span>>{LogDelim}\n");
                    }

                    bool isDefault = li.IsDefault;

                    if (isDefault)
                        // just print the translated name
                        sb.Append(li.DisplayName);
                    else
                        // set the background to overridden
                        sb.Append("<<Span Background=\"#ffff80\">>" + li.DisplayName + "<</Span>>");

                    sb.Append(LogDelim);

                    // Non-default editable string lists are shown line by line as gray chips
                    // instead of their DisplayValue; default ones print DisplayValue.
                    if (li is CustomDialogPickerItem cdpi && cdpi.Dialog is EditableStringList_PickerControl )
                    {
                        var lines = ((EditableStringList_PickerControl)cdpi.Dialog).SplitIntoLines();
                        if (isDefault)
                            sb.Append(li.DisplayValue);
                        else
                            sb.Append("<<Bold>>" + GetListItemValues(lines) + "<</Bold>>");

                        sb.Append("\n");
                    }
                    else if (isDefault)
                    {
                        sb.Append(li.DisplayValue);
                        sb.Append("\n");
                    }
                    else
                    {
                        sb.Append("<<Bold>>" + li.DisplayValue + "<</Bold>>\n");
                    }
                } // foreach
            } // foreach

            Rec rec = NewRec(title, "t.dtl");
            rec.Add(sb.ToString(), "i");
            rec.Write();
        }


        /// <summary>
        /// Enumeration covers local and connected printers; if the call fails or finds none, a red
        /// notice is appended and the method returns. Otherwise names are sorted with
        /// string.CompareTo, and each line starts with LogDelim, the default printer in bold and
        /// tagged [default].
        /// </summary>
        protected void LogPrinterList(StringBuilder sb)
        {
            sb.Append($"Installed printers:{LogDelim}\n");

            if (!PrinterWrapper.TryEnumPrinters(NativeMethods.PrinterEnumFlags.PRINTER_ENUM_LOCAL | NativeMethods.PrinterEnumFlags.PRINTER_ENUM_CONNECTIONS, 4, out var prn_infos, out _)
            ||  prn_infos.IsNullOrEmpty())
            {
                sb.Append("<<Span Background=\"Red\" Foreground=\"White\">>There are no printer(s) installed<</Span>>\n");
                return;
            }
            prn_infos.Sort((PrinterWrapper.PrinterInfo a, PrinterWrapper.PrinterInfo b) => { return a.printerName.CompareTo(b.printerName); });

            string? defPrinter = PrinterWrapper.GetDefaultPrinter();
            foreach (var prn in prn_infos)
            {
                string PrnType()
                {
                    if (!prn.IsNetwork)
                        return "Local";
                    else
                        return "Network";
                }
                if (defPrinter == prn.printerName)
                    sb.Append($"{LogDelim}<<Bold>>\"{prn.printerName}\", {PrnType()} [default]<</Bold>>\n");
                else
                    sb.Append($"{LogDelim}\"{prn.printerName}\", {PrnType()}\n");
            }
        }
        #endregion
    }
}
