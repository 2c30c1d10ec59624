/*
 * Result codes as a uint-backed enum. Each member has an RCDescription attribute holding its
 * display text and an RCFlags severity. The severity lives only in that attribute, because the
 * numbers are not grouped by class: Error is 0x0001, while the Internal code OkLoadedAnotherFilter
 * is 0x4F6B4146. Code that needs to know whether a result is success, info, warning or error must
 * read the attribute, not compare ranges. RCFlags lists the severities with values 0 to 7, plus
 * Unknown at -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Utils
{
    /// <summary>
    /// Because the enum is backed by uint, any 32-bit unsigned number casts to RC without error,
    /// even when no member has that value. Such a value has no RCDescription and therefore no
    /// severity. A new member needs a value no other member uses. If two names shared a value,
    /// ToString and Enum.GetName could return either one, and the two descriptions could not be
    /// told apart by value.
    /// </summary>
    public enum RC : uint
    {
        /// <summary>
        /// Ok is the only member valued 0 and the only one flagged Success. default(RC) is
        /// therefore Ok, so an RC field or return value that is never assigned reads as success.
        /// </summary>
        [RCDescription("Ok", RCFlags.Success)]
        Ok = 0x0000,

        /// <summary>
        /// The three Info members are 0x1001 to 0x1003. The NoErr_ prefix does not set severity:
        /// TokenAlreadyExists has no prefix and is also Info.
        /// </summary>
        [RCDescription("Info:Nothing to do", RCFlags.Info)]
        NoErr_NothingToDo = 0x1001,
        [RCDescription("Info:Object not found", RCFlags.Info)]
        NoErr_ObjectNotFound = 0x1002,
        [RCDescription("Info:Token already exists", RCFlags.Info)]
        TokenAlreadyExists = 0x1003,
        /// <summary>
        /// NoErr_CallbackData is 0x1000, just below the Info codes, but it is flagged Internal. A
        /// numeric test such as 0x1000 to 0x1FFF meaning Info would misclassify it.
        /// </summary>
        [RCDescription("Inner:NoErr CallbackData", RCFlags.Internal)]
        NoErr_CallbackData = 0x1000,
        /// <summary>
        /// This and the next two Internal members use large four-byte constants, like most error
        /// codes. Magnitude cannot separate internal signals from errors.
        /// </summary>
        [RCDescription("Inner:OkLoadedAnotherFilter", RCFlags.Internal)]
        OkLoadedAnotherFilter = 0x4F6B4146,
        [RCDescription("Inner:ChangeFilter", RCFlags.Internal)]
        ChangeFilter = 0x43466C74,
        [RCDescription("Inner:SpecialCase", RCFlags.Internal)]
        SpecialCase = 0x53704373,

        /// <summary>
        /// Error is the only error member with a small value, 0x0001. Every other error uses a
        /// large four-byte constant, so a check like value &gt; Ok includes Info and Internal codes
        /// too.
        /// </summary>
        [RCDescription("General error", RCFlags.Error)]
        Error = 0x0001,
        [RCDescription("Undefined error", RCFlags.Error)]
        UndefinedError = 0x55457272,
        [RCDescription("Internal error", RCFlags.Error)]
        InternalError = 0x49457272,
        [RCDescription("That should not be the case", RCFlags.Error)]
        AmbigiousError = 0x416D4572,
        /// <summary>
        /// SomeFailed is flagged Error, while PartialSuccess further down is only a Warning. The
        /// two partial outcomes fall into different severity classes.
        /// </summary>
        [RCDescription("Task partially not completed", RCFlags.Error)]
        SomeFailed = 0x53466C64,

        [RCDescription("Unsupported feature", RCFlags.Error)]
        UnsupportedFeature = 0x556E7346,
        [RCDescription("Unsupported framework version", RCFlags.Error)]
        UnsupportedFrameworkVersion = 0x5546566E,
        [RCDescription("Not implemented yet", RCFlags.Error)]
        NotImplementedYet = 0x4E744959,
        [RCDescription("Disabled feature", RCFlags.Error)]
        DisabledFeature = 0x44697346,

        /// <summary>
        /// The members are grouped by topic under headings, but the headings are only comments.
        /// Neither a member's place in the list nor its heading affects its value or severity.
        /// </summary>
        [RCDescription("Read error", RCFlags.Error)]
        ReadError = 0x52457272,
        [RCDescription("Write error", RCFlags.Error)]
        WriteError = 0x57457272,
        [RCDescription("Out of memory", RCFlags.Error)]
        OutOfMemory = 0x4F4D656D,
        [RCDescription("Insufficient disk space", RCFlags.Error)]
        InsufficientDiskSpace = 0x49445370,
        [RCDescription("Access denied", RCFlags.Error)]
        AccessDenied = 0x4143444E,
        [RCDescription("Caller not allowed", RCFlags.Error)]
        CallerNotAllowed = 0x434E4164,
        [RCDescription("Not initialized", RCFlags.Error)]
        NotInitialized = 0x4E496E69,
        [RCDescription("Invalid data exchange ptr", RCFlags.Error)]
        InvalidDataExchangePtr = 0x49444550,
        [RCDescription("Empty range", RCFlags.Error)]
        EmptyRange = 0x456D7452,
        [RCDescription("Empty list", RCFlags.Error)]
        EmptyList = 0x456D744C,
        [RCDescription("Invalid parameter", RCFlags.Error)]
        InvalidParameter = 0x496E7650,
        [RCDescription("InvalidOperation: when a method call is invalid for the object's current state", RCFlags.Error)]
        InvalidOperation = 0x496E764F,
        [RCDescription("Bad number of parameters", RCFlags.Error)]
        BadNumberOfParameters = 0x4261644E,
        [RCDescription("Undefined action", RCFlags.Error)]
        UndefinedAction = 0x556E6441,
        [RCDescription("License error", RCFlags.Error)]
        LicenseError = 0x4C494345,

        [RCDescription("Incorrect password", RCFlags.Error)]
        IncorrectPassword = 0x49507377,
        [RCDescription("Needs password", RCFlags.Error)]
        NeedsPassword = 0x4E507377,
        [RCDescription("Reject not encrypt file password", RCFlags.Error)]
        RejectNotEncryptFilePsw = 0x524E4546,
        [RCDescription("Security restriction", RCFlags.Error)]
        SecurityRestriction = 0x5379526E,
        [RCDescription("Barcode/QR code content is empty", RCFlags.Error)]
        BarcodeContentIsEmpty = 0x42434945,
        [RCDescription("File is encrypted but page isn't", RCFlags.Error)]
        FileIsEncryptedButPageIsnt = 0x46494542,
        [RCDescription("Different permission", RCFlags.Error)]
        DifferentPermission = 0x44696650,

        [RCDescription("Bad data", RCFlags.Error)]
        BadData = 0x42616444,
        [RCDescription("CRC error", RCFlags.Error)]
        CRCError = 0x43454352,
        [RCDescription("Bad open", RCFlags.Error)]
        BadOpen = 0x4261644F,
        [RCDescription("Unsupported windows version", RCFlags.Error)]
        UnsupportedWindowsVersion = 0x554E5756,
        [RCDescription("Unknown encoding", RCFlags.Error)]
        UnknownEncoding = 0x556E456E,
        [RCDescription("Unsupported encoding", RCFlags.Error)]
        UnsupportedEncoding = 0x5564456E,
        [RCDescription("Item not found", RCFlags.Error)]
        ItemNotFound = 0x494E466E,
        [RCDescription("Bookmark not found", RCFlags.Error)]
        BookmarkNotFound = 0x424D4E46,
        [RCDescription("End of input stream", RCFlags.Error)]
        EndOfInputStream = 0x454F4953,
        [RCDescription("Output stream overflow", RCFlags.Error)]
        OutputStreamOverflow = 0x4F534F56,
        [RCDescription("Object busy", RCFlags.Error)]
        ObjectBusy = 0x4F624279,
        [RCDescription("Process busy", RCFlags.Error)]
        ProcessBusy = 0x50724275,
        [RCDescription("Failed to create process", RCFlags.Error)]
        CreateProcessFailed = 0x43504664,
        [RCDescription("Process unexpectedly exited", RCFlags.Error)]
        ProcessUnexpectedlyExited = 0x50554564,
        /// <summary>
        /// Cancel, UserAbort and UserRetry are flagged Error. Code that splits results by severity
        /// alone will group a user's cancel or retry with real failures. Only matching these
        /// members by value tells them apart.
        /// </summary>
        [RCDescription("Cancel", RCFlags.Error)]
        Cancel = 0x436E636C,
        [RCDescription("User abort", RCFlags.Error)]
        UserAbort = 0x41627274,
        [RCDescription("User retry", RCFlags.Error)]
        UserRetry = 0x52747279,

        // -----------------------------------------------
        // general
        [RCDescription("Input file(s) missing", RCFlags.Error)]
        InputFileMissing = 0x49464D69,
        [RCDescription("Append file(s) missing", RCFlags.Error)]
        AppendFileMissing = 0x41464D69,

        /// <summary>
        /// FileNotExists, FileNotFound and FilesNotFound are separate values with close
        /// descriptions. A check against one of them does not match the others.
        /// </summary>
        [RCDescription("File not exists", RCFlags.Error)]
        FileNotExists = 0x464E4578,
        [RCDescription("File already exists", RCFlags.Error)]
        FileAlreadyExists = 0x46414578,

        [RCDescription("Unknown file format", RCFlags.Error)]
        UnknownFileFormat = 0x55774654,
        [RCDescription("File format not supported", RCFlags.Error)]
        FileFormatNotSupported = 0x46464E53,
        [RCDescription("Archive file format not supported", RCFlags.Error)]
        ArchiveFileFormatNotSupported = 0x41464E53,
        [RCDescription("Archive file error", RCFlags.Error)]
        ArchiveFileError = 0x41724645,
        [RCDescription("Archive file is corrupt or empty", RCFlags.Error)]
        ArchiveFileIsCorruptOrEmpty = 0x41464345,
        /// <summary>
        /// MaxFileSizeExceeded and MaxFileSizeExceededAndTrunc are distinct Error values. Only the
        /// member, not the severity, shows whether the data was truncated.
        /// </summary>
        [RCDescription("Maximum file size exceeded", RCFlags.Error)]
        MaxFileSizeExceeded = 0x4D465345,
        [RCDescription("Maximum file size exceeded & truncated", RCFlags.Error)]
        MaxFileSizeExceededAndTrunc = 0x4D534654,
        [RCDescription("Invalid file size", RCFlags.Error)]
        InvalidFileSize = 0x4946537A,
        [RCDescription("Bad filename", RCFlags.Error)]
        BadFilename = 0x42464E61,
        [RCDescription("File IO error", RCFlags.Error)]
        FileIOError = 0x46494F45,
        [RCDescription("File has zero length", RCFlags.Error)]
        FileHasZeroLength = 0x46485A4C,
        [RCDescription("File not found", RCFlags.Error)]
        FileNotFound = 0x464E4644,
        [RCDescription("Files not found", RCFlags.Error)]
        FilesNotFound = 0x46534E46,
        [RCDescription("File access denied", RCFlags.Error)]
        FileAccessDenied = 0x46416344,
        [RCDescription("File is locked", RCFlags.Error)]
        FileIsLocked = 0x46494C6B,
        [RCDescription("Can't create file", RCFlags.Error)]
        CantCreateFile = 0x43434669,
        [RCDescription("Can't create log file", RCFlags.Error)]
        CantCreateLogFile = 0x43434C46,
        [RCDescription("File processing error", RCFlags.Error)]
        FileProcessingError = 0x46504572,
        [RCDescription("Can't create output folder", RCFlags.Error)]
        CantCreateOutputFolder = 0x43434F46,
        [RCDescription("Can't create folder", RCFlags.Error)]
        CantCreateFolder = 0x4343466F,
        [RCDescription("Invalid or missing start folder", RCFlags.Error)]
        InvalidStartFolder = 0x49535446,
        [RCDescription("File loading failed", RCFlags.Error)]
        FileLoadingFailed = 0x464C4661,
        [RCDescription("File saving failed", RCFlags.Error)]
        FileSavingFailed = 0x46534661,
        [RCDescription("File converting failed", RCFlags.Error)]
        FileConvertingFailed = 0x46434661,
        [RCDescription("File signing failed", RCFlags.Error)]
        FileSigningFailed = 0x46534664,
        [RCDescription("File type disabled", RCFlags.Error)]
        FileTypeDisabled = 0x46544469,
        [RCDescription("Copy file failed", RCFlags.Error)]
        CopyFileFailed = 0x43464664,

        [RCDescription("Internet error", RCFlags.Error)]
        InetError = 0x496E6545,
        [RCDescription("Http error", RCFlags.Error)]
        HttpError = 0x48747045,
        [RCDescription("Ftp error", RCFlags.Error)]
        FtpError = 0x46747045,
        [RCDescription("Ftp download failed", RCFlags.Error)]
        FtpDownloadFailed = 0x46744446,
        [RCDescription("Ftp upload failed", RCFlags.Error)]
        FtpUploadFailed = 0x46745546,
        [RCDescription("Can't create FTP folder", RCFlags.Error)]
        CantCreateFtpFolder = 0x43634666,
        [RCDescription("Connect failed", RCFlags.Error)]
        ConnectFailed = 0x436E466C,
        [RCDescription("Upload failed", RCFlags.Error)]
        UploadFailed = 0x55704664,
        [RCDescription("Get Email failed", RCFlags.Error)]
        GetEMailFailed = 0x464D4547,
        [RCDescription("Send Email failed", RCFlags.Error)]
        SendEMailFailed = 0x464D4553,
        [RCDescription("Email action failed", RCFlags.Error)]
        EMailActionFailed = 0x454D4146,
        [RCDescription("Smtp connect failed", RCFlags.Error)]
        SmtpConnectFailed = 0x536D4346,
        [RCDescription("Smtp disconnect failed", RCFlags.Error)]
        SmtpDisconnectFailed = 0x536D4446,
        [RCDescription("Smtp authentication failed", RCFlags.Error)]
        SmtpAuthenticationFailed = 0x536D4146,
        [RCDescription("Smtp send failed", RCFlags.Error)]
        SmtpSendFailed = 0x536D5346,
        [RCDescription("Generate OAuth 2.0 access token failed", RCFlags.Error)]
        GenerateOAuth20AccessTokenFailed = 0x474F5446,
        /// <summary>
        /// Flagged Error even though its description asks for the token to be acquired again. Code
        /// that should reacquire instead of failing has to match this member itself.
        /// </summary>
        [RCDescription("OAuth 2.0 token not in cache or expired: must be acquired again", RCFlags.Error)]
        CacheForcesOAuth2Reacquire = 0x4F415271,

        [RCDescription("Shell exec error", RCFlags.Error)]
        ShellExecError = 0x53454572,
        [RCDescription("Exe launch error", RCFlags.Error)]
        ExeLaunchError = 0x45784C45,

        [RCDescription("File printing failed", RCFlags.Error)]
        FilePrintingFailed = 0x46504664,
        [RCDescription("Print error", RCFlags.Error)]
        PrintError = 0x50726E45,
        [RCDescription("Printer error", RCFlags.Error)]
        PrinterError = 0x50724572,
        [RCDescription("Invalid printer name", RCFlags.Error)]
        InvalidPrinterName = 0x49504E61,
        [RCDescription("Open printer error", RCFlags.Error)]
        OpenPrinterError = 0x4F504572,
        [RCDescription("Set printer settings failed", RCFlags.Error)]
        SetPrinterSettingsFailed = 0x53505346,
        [RCDescription("No printers found", RCFlags.Error)]
        NoPrintersFound = 0x4E507366,
        [RCDescription("Printer selection error", RCFlags.Error)]
        PrinterSelectionError = 0x50534572,
        /// <summary>
        /// SomeDocumentsPrintError and AllDocumentsPrintError have the same Error severity. Only
        /// the member shows whether some documents printed or none did.
        /// </summary>
        [RCDescription("Some documents print error", RCFlags.Error)]
        SomeDocumentsPrintError = 0x53647045,
        [RCDescription("All documents print error", RCFlags.Error)]
        AllDocumentsPrintError = 0x41647045,
        [RCDescription("Set selected printer error", RCFlags.Error)]
        SetSelectedPrinterError = 0x53535045,
        [RCDescription("Print page range is missing from the file", RCFlags.Error)]
        PrintPageRangeIsMissingFromFile = 0x50524D46,
        [RCDescription("Digital tachograph print: resize to fit not supported", RCFlags.Error)]
        DigitalTachoPrintNoResizeToFit = 0x44544E52,
        [RCDescription("E-logbook print: resize to fit not supported", RCFlags.Error)]
        ELogbookPrintNoResizeToFit = 0x454C4E52,

        [RCDescription("COM exception", RCFlags.Error)]
        COMExcept = 0x436F6D45,
        [RCDescription("COM Server lost", RCFlags.Error)]
        COMServerLost = 0x436F6D53,
        [RCDescription("COM Server creation failed", RCFlags.Error)]
        COMServerCreationFailed = 0x436F6D43,
        [RCDescription("COM Server configuration failed", RCFlags.Error)]
        COMServerConfigurationFailed = 0x436F6D47,
        [RCDescription("Create dispatch error", RCFlags.Error)]
        CreateDispatchError = 0x44737045,
        [RCDescription("DDE error", RCFlags.Error)]
        DDEError = 0x44646545,

        /// <summary>
        /// QueueIsEmpty, ConditionIsFalse and ConditionIsTrue are all flagged Error. Both outcomes
        /// of a condition therefore share one severity, and callers must branch on the member.
        /// </summary>
        [RCDescription("Queue is empty", RCFlags.Error)]
        QueueIsEmpty = 0x51497345,
        [RCDescription("Condition is false", RCFlags.Error)]
        ConditionIsFalse = 0x43494665,
        [RCDescription("Condition is true", RCFlags.Error)]
        ConditionIsTrue = 0x43495465,

        [RCDescription("Launch script error", RCFlags.Error)]
        LaunchScriptError = 0x4C537245,
        [RCDescription("Compilation script error", RCFlags.Error)]
        CompilationScriptError = 0x43537245,
        [RCDescription("Execute script error", RCFlags.Error)]
        ExecuteScriptError = 0x45537245,
        [RCDescription("Syntax error", RCFlags.Error)]
        SyntaxError = 0x53457272,

        [RCDescription("Thumbnail missing", RCFlags.Error)]
        ThumbnailMissing = 0x544D6973,
        [RCDescription("Thumbnail not supported", RCFlags.Error)]
        ThumbnailNotSupported = 0x544D6E73,
        [RCDescription("Bad image file", RCFlags.Error)]
        BadImageFile = 0x42616449,
        [RCDescription("Bad image thumbnail", RCFlags.Error)]
        BadImageThumbnail = 0x42616454,
        [RCDescription("Image data missing", RCFlags.Error)]
        ImageDataMissing = 0x49444D69,
        [RCDescription("Image editing error", RCFlags.Error)]
        ImageEditingError = 0x49454572,
        [RCDescription("Rasterization error", RCFlags.Error)]
        RasterizationError = 0x52614572,
        [RCDescription("Get page info failed", RCFlags.Error)]
        GetPageInfoFailed = 0x47504946,
        [RCDescription("Border not found", RCFlags.Error)]
        BorderNotFound = 0x42724E66,
        [RCDescription("Solid border color", RCFlags.Error)]
        SolidBorderColor = 0x53427243,
        [RCDescription("Size or position mismatch", RCFlags.Error)]
        SizeOrPositionMismatch = 0x534F504D,
        [RCDescription("Invalid watermark", RCFlags.Error)]
        InvalidWatermark = 0x4957726B,
        [RCDescription("Unsupported colorspace", RCFlags.Error)]
        UnsupportedColorspace = 0x55734373,

        // -----------------------------------------------
        // install-packaging
        [RCDescription("Incompatible app version", RCFlags.Error)]
        IncompatibleAppVersion = 0x49417056,
        [RCDescription("Unsupported app version", RCFlags.Error)]
        UnsupportedAppVersion = 0x55417056,
        [RCDescription("Unsupported OS version", RCFlags.Error)]
        UnsupportedOSVersion = 0x554F5356,
        [RCDescription("Unsupported format for app", RCFlags.Error)]
        UnsupportedFormatForApp = 0x49464641,
        [RCDescription("Application is not installed", RCFlags.Error)]
        ApplicationIsNotInstalled = 0x41704E49,

        // -----------------------------------------------
        // processor
        [RCDescription("Bad file list", RCFlags.Error)]
        BadFileList = 0x4261466C,
        [RCDescription("File extension isn't in list", RCFlags.Error)]
        FileExtensionIsntInList = 0x46454949,
        [RCDescription("File list is empty", RCFlags.Error)]
        FileListIsEmpty = 0x464C4945,
        [RCDescription("Extract embedded file list error", RCFlags.Error)]
        ExtractEmbeddedFileListError = 0x45464C45,
        /// <summary>
        /// This is the only Warning in the processor group. The members around it are all Error, so
        /// the group gives no hint of severity.
        /// </summary>
        [RCDescription("Attachments with dark watermark found", RCFlags.Warning)]
        AttachmentsWithDarkWatermarkFound = 0x41445746,

        // -----------------------------------------------
        // conversion
        [RCDescription("Bad document file", RCFlags.Error)]
        BadDocumentFile = 0x42614446,
        [RCDescription("Unsupported document type", RCFlags.Error)]
        UnsupportedDocumentType = 0x556E4454,
        [RCDescription("Bad or missing settings file", RCFlags.Error)]
        BadOrMissingSettingsFile = 0x424F4D53,
        [RCDescription("Invalid conversion", RCFlags.Error)]
        InvalidConversion = 0x49436E76,
        [RCDescription("Impossible operation", RCFlags.Error)]
        ImpossibleOperation = 0x494D504F,

        [RCDescription("Object is off", RCFlags.Error)]
        ObjectIsOff = 0x4F494F66,

        [RCDescription("Document conversion error", RCFlags.Error)]
        DocumentConversionError = 0x44636E45,
        [RCDescription("Delete document error", RCFlags.Error)]
        DeleteDocumentError = 0x44444572,
        [RCDescription("Stamp file loading failed", RCFlags.Error)]
        StampFileLoadingFailed = 0x53464C46,

        [RCDescription("Installation error", RCFlags.Error)]
        InstallationError = 0x49737445,
        [RCDescription("No pages in range", RCFlags.Error)]
        NoPagesInRange = 0x4E504952,
        [RCDescription("Invalid page range", RCFlags.Error)]
        InvalidPageRange = 0x49505247,

        // -----------------------------------------------
        //main process
        [RCDescription("Unknown or disabled helper", RCFlags.Error)]
        UnknownOrDisabledHelper = 0x554F4448,
        [RCDescription("Unknown plugin", RCFlags.Error)]
        UnknownPlugin = 0x556E5067,
        [RCDescription("Plugin launch error", RCFlags.Error)]
        PluginLaunchError = 0x504C4572,
        [RCDescription("Plugin terminated unexpectedly", RCFlags.Error)]
        PluginTerminatedUnexpectedly = 0x50545579,
        [RCDescription("Plugin may be damaged", RCFlags.Error)]
        PluginMayBeDamaged = 0x504D4244,
        [RCDescription("Plugin internal error", RCFlags.Error)]
        PluginInternalError = 0x50674945,
        [RCDescription("Plugin parameters error", RCFlags.Error)]
        PluginParametersError = 0x50675045,
        [RCDescription("Plugin timeout", RCFlags.Error)]
        PluginTimeout = 0x50675469,
        [RCDescription("Plugin restart request", RCFlags.Error)]
        PluginRestartRequest = 0x50525271,

        [RCDescription("Folder watcher error", RCFlags.Error)]
        FolderWatcherError = 0x466C5745,
        [RCDescription("Queue extract error", RCFlags.Error)]
        QueueExtractError = 0x51454572,
        /// <summary>
        /// AllActionsFailed and SomeActionsFailed are both Error. Only the member shows whether any
        /// action succeeded.
        /// </summary>
        [RCDescription("All actions failed", RCFlags.Error)]
        AllActionsFailed = 0x4141466C,
        [RCDescription("Some actions failed", RCFlags.Error)]
        SomeActionsFailed = 0x5341466C,
        [RCDescription("Rules chain break by condition", RCFlags.Error)]
        RulesChainBreakByCondition = 0x52434242,
        [RCDescription("Move from input folder error", RCFlags.Error)]
        MoveFromInputFolderError = 0x4D464946,

        // -----------------------------------------------
        // plugins
        [RCDescription("Plugin settings file read error", RCFlags.Error)]
        PluginSettingsFileReadError = 0x70675352,
        [RCDescription("Plugin settings file write error", RCFlags.Error)]
        PluginSettingsFileWriteError = 0x70675357,

        [RCDescription("Rule load error", RCFlags.Error)]
        RuleLoadError = 0x524C4572,
        [RCDescription("Rules list is empty", RCFlags.Error)]
        RulesListIsEmpty = 0x524C4945,

        [RCDescription("TaskProc init failed", RCFlags.Error)]
        TaskProcInitFailed = 0x54504946,

        // -----------------------------------------------
        // watcher rule process (warning)
        [RCDescription("Rule disabled", RCFlags.Warning)]
        Warning_RuleDisabled = 0x52446957,
        [RCDescription("Rule idle", RCFlags.Warning)]
        Warning_RuleIdle = 0x5249646C,
        [RCDescription("Rule paused", RCFlags.Warning)]
        Warning_RulePaused = 0x52537470,

        // -----------------------------------------------
        // License system
        [RCDescription("Limitation of the free or unactivated version", RCFlags.Warning)]
        FreeVersionLimit = 0x46564C69,

        // -----------------------------------------------
        // Critical and fatal errors
        [RCDescription("Partial success", RCFlags.Warning)]
        PartialSuccess = 0x50537563,
        /// <summary>
        /// FailedToLoadProductDll is the only member flagged Fatal. No member uses Critical,
        /// Reserved or Unknown.
        /// </summary>
        [RCDescription("Failed to load product .DLL", RCFlags.Fatal)]
        FailedToLoadProductDll = 0x464C5044,
    }

    /// <summary>
    /// In declared order the values run from Success at 0 to Fatal at 7. Unknown is -1, below all
    /// of them, so any numeric greater-than comparison ranks Unknown lowest.
    /// </summary>
    public enum RCFlags
    {
        Success = 0,
        Info = 1,
        Internal = 2,
        Reserved = 3,
        Warning = 4,
        Error = 5,
        Critical = 6,
        Fatal = 7,
        Unknown = -1,
    }
}
