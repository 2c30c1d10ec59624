/*
 * Holds settings for placing several source pages on one sheet: grid size, spacing, frame, booklet
 * mode and a text watermark printed per page. Get and Set map the plain fields to keys of one
 * IniFile section. The watermark's own keys go into that same section under a TextWatermark.
 * prefix, renamed through a scratch IniFile. Clone goes through Assign, which clones the watermark
 * so copies do not share it. ToString gives a short label for the layout.
 */
using System;
using System.IO.Compression;
using Microsoft.Win32;

using Utils;

namespace TaskProcessor.Communicator
{
  public class Tp_PagesCollage : Tp_Base
  {
    public enum PageOrder
    {
      Horizontal,
      HorizontalReversed,
      Vertical,
      VerticalReversed
    }

    public enum BookletBinding
    {
      Left,
      Right,
      Top,
    }

    public bool enabled = false;
    public bool startNextDocOnNewSheet = true;
    public decimal horSpace = 0.5M;
    public decimal verSpace = 0.5M;
    public bool drawFrameRect = true;
    /// <summary>
    /// Also the fallback when FrameRectColor is missing in Get.
    /// </summary>
    public const UInt32 defaultFrameRectColor = 0xff000000;
    public UInt32 frameRectColor = defaultFrameRectColor;
    /// <summary>
    /// The default template prints the source page number; Get restores it when the stored template
    /// is empty.
    /// </summary>
    public Tp_TextWatermark printTextWatermark = new Tp_TextWatermark()
      {
        template = "{SrcFilePageNo}",
      };
    public bool bookletMode = false;
    public PageOrder pageOrder = PageOrder.Horizontal;
    public int horPagesOnTheSheet = 1;
    public int verPagesOnTheSheet = 1;
    public BookletBinding bookletBinding = BookletBinding.Left;
    /// <summary>
    /// Booklet grid: Top binding puts 1 page across and 2 down, any other binding 2 across and 1
    /// down.
    /// </summary>
    public int BookletX { get { return bookletBinding == BookletBinding.Top ? 1 : 2; } }
    public int BookletY { get { return bookletBinding == BookletBinding.Top ? 2 : 1; } }

    public static Tp_PagesCollage FromIni(IniFile ini, string section = "PagesCollage")
    {
      var pp = new Tp_PagesCollage();
      pp.Get(ini, section, "");
      return pp;
    }

    public Tp_PagesCollage Clone()
    {
      var r = new Tp_PagesCollage();
      r.Assign(this);
      return r;
    }

    /// <summary>
    /// There is no null check here, so rhs must not be null.
    /// </summary>
    public virtual void Assign(Tp_PagesCollage rhs)
    {
      enabled = rhs.enabled;
      startNextDocOnNewSheet = rhs.startNextDocOnNewSheet;
      horSpace = rhs.horSpace;
      verSpace = rhs.verSpace;
      drawFrameRect = rhs.drawFrameRect;
      frameRectColor = rhs.frameRectColor;
      printTextWatermark = rhs.printTextWatermark.Clone();
      bookletMode = rhs.bookletMode;
      pageOrder = rhs.pageOrder;
      horPagesOnTheSheet = rhs.horPagesOnTheSheet;
      verPagesOnTheSheet = rhs.verPagesOnTheSheet;
      bookletBinding = rhs.bookletBinding;
    }

    public override void Get(IniFile ini, string section, string name)
    {
      enabled = ini.GetBool(section, "Enabled", false);
      startNextDocOnNewSheet = ini.GetBool(section, "StartNextDocOnNewSheet", true);
      horSpace = ini.GetFloat(section, "HorSpace", 0.5M);
      verSpace = ini.GetFloat(section, "VerSpace", 0.5M);
      drawFrameRect = ini.GetBool(section, "DrawFrameRect", true);
      frameRectColor = ini.GetUInt(section, "FrameRectColor", defaultFrameRectColor);
      // Loads the prefixed watermark keys of this section into printTextWatermark before the
      // template check below.
      Get_OldStyle(ini, section, "TextWatermark.");
      if (printTextWatermark.template.IsNullOrEmpty())
        printTextWatermark.template = "{SrcFilePageNo}";
      bookletMode = ini.GetBool(section, "BookletMode", false);
      pageOrder = (PageOrder)ini.GetInt(section, "PageOrder", (int)PageOrder.Horizontal);
      horPagesOnTheSheet = ini.GetInt(section, "HorPagesOnTheSheet", 1);
      verPagesOnTheSheet = ini.GetInt(section, "VerPagesOnTheSheet", 1);
      bookletBinding = (BookletBinding)ini.GetInt(section, "BookletBinding", (int)BookletBinding.Left);
    }

    public override void Set(IniFile ini, string section, string name)
    {
      ini.SetBool(section, "Enabled", enabled);
      ini.SetBool(section, "StartNextDocOnNewSheet", startNextDocOnNewSheet);
      ini.SetFloat(section, "HorSpace", horSpace);
      ini.SetFloat(section, "VerSpace", verSpace);
      ini.SetBool(section, "DrawFrameRect", drawFrameRect);
      ini.SetUInt(section, "FrameRectColor", frameRectColor);
      Set_OldStyle(ini, section, "TextWatermark.");
      ini.SetBool(section, "BookletMode", bookletMode);
      ini.SetInt(section, "PageOrder", (int)pageOrder);
      ini.SetInt(section, "HorPagesOnTheSheet", horPagesOnTheSheet);
      ini.SetInt(section, "VerPagesOnTheSheet", verPagesOnTheSheet);
      ini.SetInt(section, "BookletBinding", (int)bookletBinding);
    }

    public virtual bool Equals(in Tp_PagesCollage rhs)
    {
      if (rhs == null)
        return false;

      return
        enabled == rhs.enabled
        && startNextDocOnNewSheet == rhs.startNextDocOnNewSheet
        && horSpace == rhs.horSpace
        && verSpace == rhs.verSpace
        && drawFrameRect == rhs.drawFrameRect
        && frameRectColor == rhs.frameRectColor
        && printTextWatermark.Equals(rhs.printTextWatermark)
        && bookletMode == rhs.bookletMode
        && pageOrder == rhs.pageOrder
        && horPagesOnTheSheet == rhs.horPagesOnTheSheet
        && verPagesOnTheSheet == rhs.verPagesOnTheSheet
        && bookletBinding == rhs.bookletBinding;
    }

    public override string ToString()
    {
      // Disabled takes precedence over booklet mode; otherwise the grid is shown as across x down,
      // for example "2 x 3".
      if (!enabled)
        return "Do not rearrange pages";
      if (bookletMode)
        return "Booklet";
      return string.Format("{0} x {1}", horPagesOnTheSheet, verPagesOnTheSheet);
    }

    public void Get_OldStyle(IniFile ini, string section, string entryNamePrefix)
    {
      // Each returned name is still checked for the prefix below before it is copied.
      var names = ini.EnumNames(section, entryNamePrefix);

      if (names != null)
      {
        // A scratch IniFile receives the entries with the prefix stripped, so TextWatermark.X
        // becomes X and the watermark's own Get can read them under its usual names.
        var iniSub = new IniFile();
        foreach (var nm in names)
        {
          if (!nm.StartsWith(entryNamePrefix))
            continue;
          iniSub.CopyEntryFrom(ini, section, nm, section, nm.TrimStart(entryNamePrefix, true));
        }        

        // When EnumNames returns null this call is skipped and the watermark keeps its current
        // values.
        printTextWatermark.Get(iniSub, section, "");
      }
    }

    public void Set_OldStyle(IniFile ini, string section, string entryNamePrefix)
    {
      // The reverse of Get_OldStyle: the watermark writes its keys into a scratch IniFile, and
      // each key is copied into the real section with the prefix added.
      var iniSub = new IniFile();
      printTextWatermark.Set(iniSub, section);

      var names = iniSub.EnumNames(section);
      if (names != null)
      {
        foreach (var nm in names)
        {
          ini.CopyEntryFrom(iniSub, section, nm, section, entryNamePrefix + nm);
        }
      }
    }

  }
}
