/*
 * Option enums for printing, thumbnail scaling, document splitting, attachments, mail security and
 * macro handling. Most members are plain named values. Where a member has an explicit number, that
 * number is its stored integer no matter where the member sits in the list. Where a member has no
 * number, reordering the members changes the integers the enum stores.
 */
using System;
using System.ComponentModel;

namespace Utils
{
    // user properties (watchers)
    public enum PrintPageRangeType
    {
        All,
        Custom,
        CurrentPage,
    }

    public enum ReversePrintOrderMode
    {
        Direct = 0,
        Reverse = 1,
        ReverseDuplexSpecial = 2,
    }

    /// <summary>
    /// All members are negative, so zero and every positive integer are undeclared.
    /// default(SourceTrayId) is 0, which matches no member.
    /// </summary>
    public enum SourceTrayId
    {
        AsInPrinter = -1,
        PageSizeBased = -2,
        AsInDocument = -3,
    }

    /// <summary>
    /// Medium and OCRRasterization share 200, so ToString on 200 may return either name; compare
    /// these by value. Min 54 and Max 16384 bound the declared range.
    /// </summary>
    public enum StdDPI
    {
        Min = 54,
        Max = 16384,
        Default = 96,
        Medium = 200,
        OCRRasterization = 200,
        Rasterization = 300,
    }

    // image thumbnail
    public enum ScaleMode
    {
        /// <summary>
        /// Booklet jumps to 7, leaving 4 to 6 undeclared.
        /// </summary>
        Shrink = 0,

        /// <summary>
        /// Limit dimension to max thumb size
        /// </summary>
        Fit = 1,

        /// <summary>
        /// Without any changes
        /// </summary>
        AsIs = 2,

        /// <summary>
        /// Fill the entire thumbnail without empty space. Automatic clipping of excess picture.
        /// </summary>
        Fill = 3,

        /// <summary>
        /// Page size
        /// </summary>
        Booklet = 7,
        ZoomLevel = 8,
    }
    public enum ScaleType
    {
        NearestNeighbor = 0,
        Bilinear = 1,
        Bicubic = 2,
        /// <summary>
        /// Lanczos jumps to 8, leaving 3 to 7 undeclared.
        /// </summary>
        Lanczos = 8,
    }

    // split to pages
    public enum SplitMode
    {
        ByPages,
        ByBookmarks,
        ByKeyword,
        ByBarcode,
        ByBlankPages,
    }

    public enum DatePart
    {
        Day,
        Month,
        Year,
    }

    public enum UserResourceShareMode
    {
        OneForAllUsers,
        SeparateForEachUser,
        Auto,
        Reserved,
    }

    public enum SslMode
    {
        None,
        Implicit,
        Explicit,
        /// <summary>
        /// Auto is -1 while None, Implicit and Explicit take 0, 1 and 2, so default(SslMode) is
        /// None, not Auto.
        /// </summary>
        Auto = -1,
    }

    public enum XlsPrintCommentsLocation
    {
        PrintNoComments = -4142,    //xlPrintNoComments
        PrintSheetEnd = 1,          //xlPrintSheetEnd
        PrintInPlace = 16,          //xlPrintInPlace
    }

    public enum CustomActionOverData
    {
        Unknown,
        Exists,
        Clear,
        NotExists,
    }

    // attachments
    public enum SortAttachments
    {
        /// <summary>
        /// Each descending member is the negated ascending one: Size = 3 and SizeDescending = -3.
        /// The sign gives the direction and the absolute value gives the key. Unsorted is 0, its
        /// own negation.
        /// </summary>
        Unsorted = 0,
        Name = 1,
        Type = 2,
        Size = 3,
        Date = 4,
        NameDescending = -1,
        TypeDescending = -2,
        SizeDescending = -3,
        DateDescending = -4,
    }

    public enum TreatAttachments
    {
        Ignore = 0,
        Separate = 1,
        Combine = 2,
        ConvertOnlyAttachments = 3,
        Combine_BeforeMainDocument = 4,
        Combine_OnlyAttachments = 5,
        Separate_DocumentAndAttachments_SaveAttachmentsAsIs = 6,
        Convert_DocumentWithOriginalAttachments = 7,
    }

    public enum UnknownAttachmentAction
    {
        Ignore = 0,
        ReplaceWithPlaceholder = 1,
        TryToProcess = 2,
    }

    // macros
    public enum WhatToDoWithUnresolvedMacros
    {
        /// <summary>
        /// These Description attributes hold display text; code can read them only through
        /// reflection on the member.
        /// </summary>
        [Description("Leave the macro name")]
        LeaveTheMacroName = 0,
        [Description("Replace with an empty string")]
        ReplaceWithAnEmptyString = 1,
    }
}
