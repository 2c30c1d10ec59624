using System;
using System.Collections.Generic;
using Utils.Gfx;

namespace TaskProcessor.Communicator {
  /// <summary>
  /// Base class for per-format saving settings (and acquiring them
  /// from .ini)
  /// </summary>
  public abstract class FormatSaveSettings {
    /// <summary>
    /// Storage format
    /// </summary>
    public abstract Utils.FileType FileType { get; protected set; }
    /// <summary>
    /// For bitmap based formats specifies picture's format, otherwise - Unknown
    /// </summary>
    public PictureFormat PictureFormat { get; protected set; } = PictureFormat.Unknown;
    /// <summary>
    /// Pixel format to save (if the file format supports it)
    /// </summary>
    public PixelType PixelType { get; set; } = PixelType.RGB_24;
    /// <summary>
    /// Saving format's name
    /// </summary>
    public string Name => $"{FileType}";
    /// <summary>
    /// Construct settings with default values
    /// </summary>
    protected FormatSaveSettings() {
    }
    /// <summary>
    /// Read settings from .ini file
    /// </summary>
    /// <param name="ini">.ini file</param>
    /// <param name="section">.ini file section</param>
    public virtual void Get(Utils.IniFile ini, string section) {
      // A null property means the setting does not apply to this format. Get assigns only non-null
      // properties, so a property nulled in a constructor stays null and its key is never read.
      if (MinSize != null)
        MinSize = ini.GetBool(section, "MinSize", false);
      if (Ocr != null)
        Ocr = ini.GetBool(section, "Ocr", false);
      if (MultipageType != null)
        MultipageType = (Utils.MultipageType)ini.GetInt(section, "MultipageType", 2);
      if (SplitMode != null)
        SplitMode = (Utils.SplitMode)ini.GetInt(section, "SplitMode", 0);
      if (SplitStep != null)
        SplitStep = ini.GetInt(section, "SplitStep", 1);
      if (InsertTo != null)
        InsertTo = ini.GetInt(section, "InsertTo", -1);
      if (CombineFile != null)
        CombineFile = ini.GetString(section, "CombineFile", DefaultCombineFile);
      // Only bitmap-based formats (PictureFormat not Unknown) read PixelType, the quantization
      // keys and the resolutions. Document formats ignore them even if present.
      if (PictureFormat != PictureFormat.Unknown) {
        // DefPixelType is the fallback when the key is missing, so each subclass's constructor
        // choice becomes its .ini default.
        PixelType = (PixelType)ini.GetUInt(section, "PixelType", (uint)DefPixelType);
        if (FlateCompressionLevel != null)
          FlateCompressionLevel = ini.GetInt(section, "FlateCompressionLevel", 70);
        if (QuantizeColors != null)
          QuantizeColors = ini.GetInt(section, "QuantizeColors", 256);
        if (QuantizeQuality != null)
          QuantizeQuality = ini.GetInt(section, "QuantizeQuality", 8);
        if (AlphaThreshold != null)
          AlphaThreshold = ini.GetInt(section, "AlphaThreshold", 127);
        if (CreateThumbnail != null)
          CreateThumbnail = ini.GetBool(section, "CreateThumbnail", false);
        if (QuantUseAlphaChannel != null)
          QuantUseAlphaChannel = ini.GetBool(section, "QuantUseAlphaChannel", false);
        if (Dithering != null)
          Dithering = ini.GetBool(section, "Dithering", true);
        // These three are not nullable, so every bitmap format always reads them.
        WriteCreatorString = ini.GetBool(section, "WriteCreatorString", true);
        HorResolution = ini.GetInt(section, "HorResolution", -1);
        VerResolution = ini.GetInt(section, "VerResolution", -1);
      }
    }
    /// <summary>
    /// Save settings to .ini file
    /// </summary>
    /// <param name="ini">.ini file</param>
    public virtual void Set(Utils.IniFile ini, string section) {
      if (MinSize != null)
        ini.SetBool(section, "MinSize", (bool)MinSize);
      if (Ocr != null)
        ini.SetBool(section, "Ocr", (bool)Ocr);
      if (MultipageType != null) {
        ini.SetInt(section, "MultipageType", (int)MultipageType);
      }
      if (SplitMode != null) {
        ini.SetInt(section, "SplitMode", (int)SplitMode);
      }
      if (SplitStep != null) {
        ini.SetInt(section, "SplitStep", (int)SplitStep);
      }
      if (InsertTo != null) {
        ini.SetInt(section, "InsertTo", (int)InsertTo);
      }
      if (CombineFile != null)
        ini.SetString(section, "CombineFile", CombineFile);
      if (PictureFormat != PictureFormat.Unknown) {
        // Written as eight hex digits. The (uint) cast keeps ids with the top bit set as
        // non-negative numbers.
        ini.SetUInt(section, "PixelType", (uint)PixelType, 0, "{0:X8}");
        if (FlateCompressionLevel != null)
          ini.SetInt(section, "FlateCompressionLevel", (int)FlateCompressionLevel);
        if (QuantizeColors != null)
          ini.SetInt(section, "QuantizeColors", (int)QuantizeColors);
        if (QuantizeQuality != null)
          ini.SetInt(section, "QuantizeQuality", (int)QuantizeQuality);
        if (AlphaThreshold != null)
          ini.SetInt(section, "AlphaThreshold", (int)AlphaThreshold);
        if (CreateThumbnail != null)
          ini.SetBool(section, "CreateThumbnail", (bool)CreateThumbnail);
        if (QuantUseAlphaChannel != null)
          ini.SetBool(section, "QuantUseAlphaChannel", (bool)QuantUseAlphaChannel);
        if (Dithering != null)
          ini.SetBool(section, "Dithering", (bool)Dithering);
        ini.SetBool(section, "WriteCreatorString", WriteCreatorString);
        ini.SetInt(section, "HorResolution", HorResolution);
        ini.SetInt(section, "VerResolution", VerResolution);
      }
    }
    /// <summary>
    /// Ensure correctness/consistency of settings
    /// </summary>
    protected virtual void Validate() {
    }
    /// <summary>
    /// Create FormatSaveSettings from .ini
    /// </summary>
    /// <typeparam name="T">FormatSaveSettings's derivative type</typeparam>
    /// <param name="ini">.ini file</param>
    /// <returns>Newly created object</returns>
    public static T FromIni<T>(Utils.IniFile ini) where T : FormatSaveSettings, new() {
      var settings = new T();
      // Get runs before Validate so that Validate corrects the values as loaded. Reversing the
      // order would let the .ini overwrite the corrections.
      settings.Get(ini, settings.SectionName);
      settings.Validate();
      return settings;
    }
    /// <summary>
    /// Section name in .ini file
    /// </summary>
    public string SectionName => "OutFormat_" + Name;
    /// <summary>
    /// Section name in .ini file for the specified format
    /// </summary>
    /// <param name="ft">Storage format</param>
    /// <returns>Section name</returns>
    public static string MakeSectionName(Utils.FileType ft) {
      // Lets callers find a format's section without creating a settings object.
      return "OutFormat_" + ft.ToString();
    }
    /// <summary>
    /// Compression level (for Flate-based formats), from 0 (fastest but biggest file) to 100 (slowest but smallest file)
    /// </summary>
    public int? FlateCompressionLevel;
    /// <summary>
    /// Static, so one value is shared by every settings instance.
    /// </summary>
    public static bool useABC = false;

    /// <summary>
    /// Make FormatSaveSettings copy of specified object
    /// </summary>
    /// <param name="rhs">Rhs to copy</param>
    public virtual void Assign(FormatSaveSettings rhs) {
      // Self-assignment and null are no-ops.
      if (rhs == null || rhs == this)
        return;
      // Copies only base-class state: FileType, the protected defaults and every nullable setting,
      // nulls included, so this object also takes rhs's set of applicable keys. Subclass fields
      // such as Quality or Interlace are left as they are.
      FileType = rhs.FileType;
      PictureFormat = rhs.PictureFormat;
      PixelType = rhs.PixelType;
      DefPixelType = rhs.DefPixelType;
      QuantizeColors = rhs.QuantizeColors;
      QuantizeQuality = rhs.QuantizeQuality;
      AlphaThreshold = rhs.AlphaThreshold;
      HorResolution = rhs.HorResolution;
      VerResolution = rhs.VerResolution;
      WriteCreatorString = rhs.WriteCreatorString;
      CreateThumbnail = rhs.CreateThumbnail;
      QuantUseAlphaChannel = rhs.QuantUseAlphaChannel;
      Dithering = rhs.Dithering;
      FlateCompressionLevel = rhs.FlateCompressionLevel;
      MinSize = rhs.MinSize;
      Ocr = rhs.Ocr;
      MultipageType = rhs.MultipageType;
      SplitMode = rhs.SplitMode;
      SplitStep = rhs.SplitStep;
      InsertTo = rhs.InsertTo;
      CombineFile = rhs.CombineFile;
      DefaultCombineFile = rhs.DefaultCombineFile;
    }
    /// <summary>
    /// Available pixel formats availPixelTypes
    /// </summary>
    protected List<Tuple<string, int>> availPixelTypes = null;
    /// <summary>
    /// Set property list, describe format's specific settings
    /// </summary>
    /// <param name="lst">List to populate</param>
    /// <param name="from">.ini file</param>
    /// <param name="section">.ini file section</param>
    public virtual void Set_Format_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from, string section, string g = null) {
      // Which rows appear depends on this object's nulls, but each row's value comes from the
      // given .ini, not from the properties.
      if (MinSize != null) {
        lst.AddBool(g, section, "MinSize", Utils.Localization.T._("Minimize file size", ""), from.GetBool(section, "MinSize", false), false).HelpTooltip = Utils.Localization.T._("Reduce the size of output PDF files. With this feature enabled, the level of compression is about 30% (depends on the document's contents)", "");
      }
      if (Ocr != null) {
        lst.AddBool(g, section, "Ocr", Utils.Localization.T._("Make searchable (OCR)", ""), from.GetBool(section, "Ocr", false), false).HelpTooltip = Utils.Localization.T._("Apply OCR processing to make the resultant PDF documents searchable. The output files will have text, which can be copied, edited, and used somewhere else", "");
      }
      if (MultipageType != null) {
        lst.AddListBox(g, section, "MultipageType", Utils.Localization.T._("Multipage", ""), from.GetInt(section, "MultipageType", 2), 2, Utils.LocalizedEnums.NamesOf<Utils.MultipageType>(Utils.LocalizedEnums.GetNameOf_MultipageType)).HelpTooltip = Utils.Localization.T._("Merge into one file option will combine all files from the List of Files into one multipage document. Split into single pages will create a separate file for each page (whether the source files are multi-page or single-page)", "");
      }
      if (InsertTo != null) {
        lst.AddInt(g, section, "InsertTo", Utils.Localization.T._("Page index to insert", ""), from.GetInt(section, "InsertTo", -1), -1).HelpTooltip = Utils.Localization.T._("When adding new pages to the existing file, the program adds new pages to the end of an existing document. However, you can also add them to the beginning (0) or insert them somewhere in between the document (e.g., 5 – to place new pages after page 5). The default value is \"-1\".", "");
      }
      if (CombineFile != null) {
        lst.AddString(g, section, "CombineFile", Utils.Localization.T._("Combined file", ""), from.GetString(section, "CombineFile", DefaultCombineFile), DefaultCombineFile).HelpTooltip = Utils.Localization.T._("Set filename of the resultant multipage output file when Multipage: Merge into one file option is used. Default name: \"Combined.pdf\"", "");
      }
      if (PictureFormat != PictureFormat.Unknown) {
        if (availPixelTypes != null) {
          // The (int) cast maps stored unsigned values above int.MaxValue onto the negative ids
          // used in lists such as the JPEG lossless group.
          lst.AddListBox(g, section, "PixelType", Utils.Localization.T._("Pixel type", ""), (int)from.GetUInt(section, "PixelType", (uint)DefPixelType), (int)DefPixelType, availPixelTypes);
        }
        if (FlateCompressionLevel != null) {
          // The UI limits FlateCompressionLevel to 0–100 and shows it as a percentage, with 70 as
          // the default.
          lst.AddLongUpDown(g, section, "FlateCompressionLevel", Utils.Localization.T._("Flate compression level", ""), from.GetInt(section, "FlateCompressionLevel", 70), 70, 0, 100, 1, "{0}%");
        }
        if (QuantizeColors != null) {
          lst.AddInt(g, section, "QuantizeColors", Utils.Localization.T._("Quantize colors", ""), from.GetInt(section, "QuantizeColors", 256), 256);
        }
        if (QuantizeQuality != null) {
          lst.AddInt(g, section, "QuantizeQuality", Utils.Localization.T._("Quantize quality", ""), from.GetInt(section, "QuantizeQuality", 8), 8);
        }
        if (AlphaThreshold != null) {
          lst.AddInt(g, section, "AlphaThreshold", Utils.Localization.T._("Alpha threshold", ""), from.GetInt(section, "AlphaThreshold", 127), 127);
        }
        if (QuantUseAlphaChannel != null) {
          lst.AddBool(g, section, "QuantUseAlphaChannel", Utils.Localization.T._("Quantize alpha channel", ""), from.GetBool(section, "QuantUseAlphaChannel", false), false);
        }
        if (CreateThumbnail != null) {
          lst.AddBool(g, section, "CreateThumbnail", Utils.Localization.T._("Create thumbnail", ""), from.GetBool(section, "CreateThumbnail", false), false);
        }
        if (Dithering != null) {
          lst.AddBool(g, section, "Dithering", Utils.Localization.T._("Dithering", ""), from.GetBool(section, "Dithering", true), true);
        }
        lst.AddBool(g, section, "WriteCreatorString", Utils.Localization.T._("Write creator string", ""), from.GetBool(section, "WriteCreatorString", true), true);
        lst.AddInt(g, section, "HorResolution", Utils.Localization.T._("Horizontal resolution", ""), from.GetInt(section, "HorResolution", -1), -1);
        lst.AddInt(g, section, "VerResolution", Utils.Localization.T._("Vertical resolution", ""), from.GetInt(section, "VerResolution", -1), -1);
      }
    }
    /// <summary>
    /// Pixel format to save (if the file format supports it)
    /// </summary>
    protected PixelType DefPixelType { get; set; } = PixelType.RGB_24;
    /// <summary>
    /// Number of colors for quantization (Gif, BMP, and TIFF files)
    /// </summary>
    public int? QuantizeColors { get; set; } = 256;
    /// <summary>
    /// Quality of quantization (Gif, BMP, and TIFF files)
    /// </summary>
    public int? QuantizeQuality { get; set; } = 8;
    /// <summary>
    /// Alpha threshold for bilevel conversion (PNG files)
    /// </summary>
    public int? AlphaThreshold { get; set; } = 127;
    /// <summary>
    /// Horizontal resolution of saved picture, DPI or PPM (-1 – default value)
    /// </summary>
    public int HorResolution { get; set; } = -1;
    /// <summary>
    /// Vertical resolution of saved picture, DPI or PPM (-1 – default value)
    /// </summary>
    public int VerResolution { get; set; } = -1;
    /// <summary>
    /// Write creator string (format and ABCPdf library version) (PDF)
    /// </summary>
    public bool WriteCreatorString { get; set; } = true;
    /// <summary>
    /// Create a thumbnail if file contains more than one page (PDF)
    /// </summary>
    public bool? CreateThumbnail { get; set; } = false;
    /// <summary>
    /// Quantize alpha channel (Gif, BMP, and TIFF files)
    /// </summary>
    public bool? QuantUseAlphaChannel { get; set; } = false;
    /// <summary>
    /// Dithering (Gif, BMP, and TIFF files)
    /// </summary>
    public bool? Dithering { get; set; } = true;
    /// <summary>
    /// Reduce the size of output PDF files. With this feature enabled, the level of compression is about 30% (depends on the document's contents).
    /// </summary>
    public bool? MinSize { get; set; } = false;
    /// <summary>
    /// Apply OCR processing to make the resultant PDF documents searchable. The output files will have text, which can be copied, edited, and used somewhere else
    /// </summary>
    public bool? Ocr { get; set; } = false;
    /// <summary>
    /// Multipage option. Specifies how many files will be produced. Merge into one file will combine all files from the List of Files into one multipage document. Split into single pages will create a separate file for each page (whether the source files are multi-page or single-page)
    /// </summary>
    public Utils.MultipageType? MultipageType { get; set; } = Utils.MultipageType.AsIs;
    /// <summary>
    /// Split mode
    /// </summary>
    public Utils.SplitMode? SplitMode { get; set; } = Utils.SplitMode.ByPages;
    /// <summary>
    /// Split step
    /// </summary>
    public int? SplitStep { get; set; } = 1;
    /// <summary>
    /// When adding new pages to the existing file, the program adds new pages to the end of an existing document. However, you can also add them to the beginning (0) or insert them somewhere in between the document (e.g., 5 – to place new pages after page 5). The default value is “-1”.
    /// </summary>
    public int? InsertTo { get; set; } = -1;
    /// <summary>
    /// Set filename of the resultant multipage output file when Multipage: Merge into one file option is used. Default name: “Combined.pdf”
    /// </summary>
    public string CombineFile { get; set; } = "";
    /// <summary>
    /// Default multipage output filename, depends on FileType
    /// </summary>
    protected string DefaultCombineFile { get; set; } = "";

  }
  public class DocX_SaveSettings : FormatSaveSettings {
    public override Utils.FileType FileType { get; protected set; } = Utils.FileType.DocX;
    /// <summary>
    /// Construct DocX format settings
    /// </summary>
    public DocX_SaveSettings() {
      Ocr = null;
      // DefaultCombineFile is also the fallback Get uses for "CombineFile", so both start with the
      // same DOCX name.
      DefaultCombineFile = CombineFile = "Combined.docx";
    }
    public override void Set_Format_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from, string section, string g = null) {
      base.Set_Format_PIL(lst, from, section, g);
    }
  }
  /// <summary>
  /// ODS (Open Document of Spread Sheet) format settings
  /// </summary>
  public class Ods_SaveSettings : FormatSaveSettings {
    public override Utils.FileType FileType { get; protected set; } = Utils.FileType.Ods;
    /// <summary>
    /// Construct ODS format settings
    /// </summary>
    public Ods_SaveSettings() {
      // A null CombineFile, MultipageType, SplitMode, SplitStep or InsertTo removes the merge,
      // split and insert keys from Get, Set and the property list.
      Ocr = null;
      MultipageType = null;
      SplitMode = null;
      SplitStep = null;
      InsertTo = null;
      CombineFile = null;
    }
  }
  /// <summary>
  /// XLSX format settings
  /// </summary>
  public class XlsX_SaveSettings : FormatSaveSettings {
    public override Utils.FileType FileType { get; protected set; } = Utils.FileType.XlsX;
    /// <summary>
    /// Construct XLSX format settings
    /// </summary>
    public XlsX_SaveSettings() {
      Ocr = null;
      MultipageType = null;
      SplitMode = null;
      SplitStep = null;
      InsertTo = null;
      CombineFile = null;
    }
    public override void Set_Format_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from, string section, string g = null) {
      base.Set_Format_PIL(lst, from, section, g);
    }
  }
  /// <summary>
  /// DXF format settings
  /// </summary>
  public class Dxf_SaveSettings : FormatSaveSettings {
    public override Utils.FileType FileType { get; protected set; } = Utils.FileType.Dxf;
    /// <summary>
    /// Construct DXF format settings
    /// </summary>
    public Dxf_SaveSettings() {
      Ocr = null;
      MultipageType = null;
      SplitMode = null;
      SplitStep = null;
      InsertTo = null;
      CombineFile = null;
    }
  }
  /// <summary>
  /// CSV format settings
  /// </summary>
  public class Csv_SaveSettings : FormatSaveSettings {
    public override Utils.FileType FileType { get; protected set; } = Utils.FileType.Csv;
    /// <summary>
    /// Construct CSV format settings
    /// </summary>
    public Csv_SaveSettings() {
      Ocr = null;
      MultipageType = null;
      SplitMode = null;
      SplitStep = null;
      InsertTo = null;
      CombineFile = null;
    }
  }
  /// <summary>
  /// GIF format settings
  /// </summary>
  public class Gif_SaveSettings : FormatSaveSettings {
    public override Utils.FileType FileType { get; protected set; } = Utils.FileType.Gif;
    /// <summary>
    /// Colors in the palette (2, 4, 8, 16, 32, 64, 128, or 256 – default value)
    /// </summary>
    public int Colors {
      // Colors and QuantizeColors share one store. The getter falls back to 256 when
      // QuantizeColors is null, and setting Colors turns QuantizeColors non-null.
      get => QuantizeColors == null ? 256 : (int)QuantizeColors;
      set => QuantizeColors = value;
    }

    /// <summary>
    /// Interlace mode (GIF)
    /// Determines if output images will have interlaced scan lines.Interlaced images are recommended, because it speeds up network distribution of GIF images
    /// </summary>
    public bool Interlace { get; set; } = false;
    /// <summary>
    /// Create a global palette for GIF animations (GIF, BMP, and TIFF)
    /// </summary>
    public bool CreateGlobalPalette { get; set; } = true;
    /// <summary>
    /// Interpolate intermediate frames when only some frames are supplied (GIF)
    /// </summary>
    public bool NearbyFramesInterpolation { get; set; } = false;

    /// <summary>
    /// Construct Gif format settings
    /// </summary>
    public Gif_SaveSettings() {
      // Setting PictureFormat enables the bitmap-only keys in Get, Set and the property list.
      PictureFormat = PictureFormat.GIF;
      // DefPixelType is set together with PixelType so that a missing .ini key falls back to this
      // same value.
      PixelType = DefPixelType = (PixelType)33620232;
      QuantUseAlphaChannel = true;
      DefaultCombineFile = CombineFile = "Combined.gif";
      // PDF-only options do not apply to GIF.
      MinSize = null;
      Ocr = null;
    }
    public override void Get(Utils.IniFile ini, string section) {
      base.Get(ini, section);
      // Read after base.Get, so the "Colors" key overwrites the QuantizeColors value just loaded:
      // with QuantizeColors=16 and no "Colors" key, the result is 256.
      Colors = ini.GetInt(section, "Colors", 256);
      Interlace = ini.GetBool(section, "Interlace", false);
      CreateGlobalPalette = ini.GetBool(section, "CreateGlobalPalette", true);
      NearbyFramesInterpolation = ini.GetBool(section, "NearbyFramesInterpolation", false);
    }
    public override void Set(Utils.IniFile ini, string section) {
      base.Set(ini, section);
      // base.Set has already written QuantizeColors, so both keys end up holding the same value.
      ini.SetInt(section, "Colors", Colors);
      ini.SetBool(section, "Interlace", Interlace);
      ini.SetBool(section, "CreateGlobalPalette", CreateGlobalPalette);
      ini.SetBool(section, "NearbyFramesInterpolation", NearbyFramesInterpolation);
    }
    public override void Set_Format_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from, string section, string g = null) {
      // A null list makes the base method omit the pixel type row for GIF. PixelType is still read
      // and written through Get and Set.
      availPixelTypes = null;
      base.Set_Format_PIL(lst, from, section, g);
      // The UI limits Colors to 2–256, matching the palette sizes described for the property.
      lst.AddLongUpDown(g, section, "Colors", Utils.Localization.T._("Colors", ""), from.GetInt(section, "Colors", 256), 256, 2, 256, 1, null);
      lst.AddBool(g, section, "Interlace", Utils.Localization.T._("Interlace", ""), from.GetBool(section, "Interlace", false), false);
      lst.AddBool(g, section, "CreateGlobalPalette", Utils.Localization.T._("Create global palette", ""), from.GetBool(section, "CreateGlobalPalette", true), true);
      lst.AddBool(g, section, "NearbyFramesInterpolation", Utils.Localization.T._("Nearby frames interpolation", ""), from.GetBool(section, "NearbyFramesInterpolation", false), false);
    }
  }
  /// <summary>
  /// JPEG format settings
  /// </summary>
  public class Jpeg_SaveSettings : FormatSaveSettings {
    public override Utils.FileType FileType { get; protected set; } = Utils.FileType.Jpeg;
    public JpegMode Mode { get; set; } = JpegMode.mrSOF0;
    /// <summary>
    ///  compression Quality, from 25% (lowest quality but smallest file) to 100% (highest quality but biggest file)
    /// </summary>
    public int Quality { get; set; } = 85;
    /// <summary>
    /// Default equals the first "1:1:1" entry offered in the sampling list.
    /// </summary>
    public uint Sampling { get; set; } = 0x11111111;
    /// <summary>
    /// Jpeg Huffman tables are either optimized (True) according to the image being compressed or a generic Huffman codes (False), thus affecting the resultant file size.
    /// </summary>
    public bool Opthuff { get; set; } = false;
    public bool Interleaved { get; set; } = true;
    /// <summary>
    /// Construct JPEG format settings
    /// </summary>
    public Jpeg_SaveSettings() {
      PictureFormat = PictureFormat.JPEG;
      // Same value as the "24 (True color, YCbCr)" entry in the pixel type list, and the fallback
      // used when the .ini has no PixelType.
      PixelType = DefPixelType = (PixelType)100729608;
      MinSize = null;
      Ocr = null;
      MultipageType = null;
      SplitMode = null;
      SplitStep = null;
      InsertTo = null;
      CombineFile = null;
      // JPEG takes no quantization, alpha or dithering settings, so these keys are skipped even
      // though PictureFormat is set.
      QuantizeColors = null;
      QuantizeQuality = null;
      AlphaThreshold = null;
      QuantUseAlphaChannel = null;
      Dithering = null;
    }
    public override void Get(Utils.IniFile ini, string section) {
      base.Get(ini, section);
      Mode = (JpegMode)ini.GetInt(section, "Mode", (int)JpegMode.mrSOF0);
      Quality = ini.GetInt(section, "Quality", 85);
      Sampling = ini.GetUInt(section, "Sampling", (uint)0x11111111);
      Opthuff = ini.GetBool(section, "Opthuff", false);
      Interleaved = ini.GetBool(section, "Interleaved", true);
    }
    public override void Set(Utils.IniFile ini, string section) {
      base.Set(ini, section);
      // Mode is written in hex.
      ini.SetInt(section, "Mode", (int)Mode, 0, "{0:X}");
      ini.SetInt(section, "Quality", Quality);
      ini.SetUInt(section, "Sampling", Sampling, 0, "{0:X8}");
      ini.SetBool(section, "Opthuff", Opthuff);
      ini.SetBool(section, "Interleaved", Interleaved);
    }

    /// <summary>
    /// Forces Mode to agree with the pixel type after loading. GRAY_12 moves from Baseline to
    /// Extended Sequential, and YCbCr_36 or YCbCrK_48 in any mode other than Extended or
    /// Progressive (including Lossless) becomes Extended Sequential.
    /// </summary>
    protected override void Validate() {
      switch (PixelType) {
      case PixelType.GRAY_12:
        if (Mode == JpegMode.mrSOF0)
          Mode = JpegMode.mrSOF1;
        break;
      case PixelType.YCbCr_36:
      case PixelType.YCbCrK_48:
        if (Mode != JpegMode.mrSOF1 && Mode != JpegMode.mrSOF2)
          Mode = JpegMode.mrSOF1;
        break;
      }
    }

    public override void Set_Format_PIL(Utils.Controls.PropertyItemList lst, in Utils.IniFile from, string section, string g = null) {
      // Must be assigned before the base call below, because base.Set_Format_PIL reads
      // availPixelTypes to build the pixel type row. Entries valued -1 with an "n--" label start
      // each group, and the same value can appear in several groups.
      availPixelTypes = new List<Tuple<string, int>> {
        new Tuple<string, int>("n--Baseline", -1),
        new Tuple<string, int>("32 (True color, YCbCrK)", 117507080),
        new Tuple<string, int>("24 (True color, YCbCr)", 100729608),
        new Tuple<string, int>("32 (True color, CMYK)", 83952648),
        new Tuple<string, int>("8 (Grayscale)", 16843016),
        
        new Tuple<string, int>("n--Extended Sequential/Progressive", -1),
        new Tuple<string, int>("48 (True color, YCbCrK)", 117507084),
        new Tuple<string, int>("32 (True color, YCbCrK)", 117507080),
        new Tuple<string, int>("36 (True color, YCbCr 12)", 100729612),
        new Tuple<string, int>("24 (True color, YCbCr)", 100729608),
        new Tuple<string, int>("32 (True color, CMYK)", 83952648),
        new Tuple<string, int>("36 (True color, RGB)", 50397964),
        new Tuple<string, int>("24 (True color, RGB)", 50397960),
        new Tuple<string, int>("12 (Grayscale)", 16843020),
        new Tuple<string, int>("8 (Grayscale)", 16843016),
        
        new Tuple<string, int>("n--Lossless", -1),
        new Tuple<string, int>("64 (True color, RGBA)", -2097085424),
        new Tuple<string, int>("32 (True color, RGBA)", -2097085432),
        new Tuple<string, int>("48 (True color, RGB)", 50397968),
        new Tuple<string, int>("36 (True color, RGB)", 50397964),
        new Tuple<string, int>("24 (True color, RGB)", 50397960),
        new Tuple<string, int>("16 (Grayscale)", 16843024),
        new Tuple<string, int>("12 (Grayscale)", 16843020),
        new Tuple<string, int>("8 (Grayscale)", 16843016),
      };
      base.Set_Format_PIL(lst, from, section, g);
      // Lossless is the only mode Validate never assigns by itself.
      var modes = new List<Tuple<string, int>> { new Tuple<string, int>("Baseline", (int)JpegMode.mrSOF0),
        new Tuple<string, int>("Extended Sequential", (int)JpegMode.mrSOF1),
        new Tuple<string, int>("Progressive", (int)JpegMode.mrSOF2),
        new Tuple<string, int>("Lossless", (int)JpegMode.mrSOF3),
      };
      lst.AddListBox(g, section, "Mode", Utils.Localization.T._("Mode", ""), from.GetInt(section, "Mode", (int)JpegMode.mrSOF0), (int)JpegMode.mrSOF0, modes);
      var sampling = new List<Tuple<string, int>> {
        new Tuple<string, int>("1:1:1 (11:11:11)", 0x11111111),
        new Tuple<string, int>("4:2:2 (22:21:21)", 0x22212122),
        new Tuple<string, int>("4:2:2 (22:21:12)", 0x22211222),
        new Tuple<string, int>("4:2:2 (22:12:21)", 0x22122122),
        new Tuple<string, int>("4:2:2 (22:12:12)", 0x22121222),
        new Tuple<string, int>("4:2:1 (22:21:11)", 0x22211122),
        new Tuple<string, int>("4:2:1 (22:12:11)", 0x22121122),
        new Tuple<string, int>("4:1:2 (22:11:21)", 0x22112122),
        new Tuple<string, int>("4:1:2 (22:11:12)", 0x22111222),
        new Tuple<string, int>("4:4:2 (22:22:21)", 0x22222122),
        new Tuple<string, int>("4:4:2 (22:22:12)", 0x22221222),
        new Tuple<string, int>("4:4:1 (22:22:11)", 0x22221122),
        new Tuple<string, int>("4:1:1 (22:11:11)", 0x22111122),
        new Tuple<string, int>("2:1:1 (21:11:11)", 0x21111121),
        new Tuple<string, int>("2:1:1 (12:11:11)", 0x12111112),
        new Tuple<string, int>("2:2:2 (21:21:21)", 0x21212121),
      };
      lst.AddListBox(g, section, "Sampling", Utils.Localization.T._("Sampling", ""), from.GetInt(section, "Sampling", 0x11111111), 0x11111111, sampling);
      // The UI limits Quality to 25–100 in steps of 1, with 85 as the default.
      lst.AddLongUpDown(g, section, "Quality", Utils.Localization.T._("Quality", ""), from.GetInt(section, "Quality", 85), 85, 25, 100, 1, "{0}%");
      lst.AddBool(g, section, "Opthuff", Utils.Localization.T._("Optimize huffman tables", ""), from.GetBool(section, "Opthuff", false), false);
      lst.AddBool(g, section, "Interleaved", Utils.Localization.T._("Interleaved", ""), from.GetBool(section, "Interleaved", true), true);
    }
  }
}
