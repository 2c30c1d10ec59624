/*
 * Holds the settings every watermark type shares: whether it is on, which pages it goes on, where
 * and how large it sits, rotation, background colour, opacity, a URL and drawing order. The image,
 * text and barcode watermarks override Get, Set, Assign and Equals and call these versions first,
 * so all keys for one watermark end up in a single IniFile section. Derived constructors may
 * replace defBackgroundColor and defImageSizePercent, which Get uses as fallbacks for missing
 * entries. pageSize gives the paper size when the settings are for PDF output.
 */
using System.Text;

using System.Windows;

using Utils;
using System.Drawing;

using System.Xml.Serialization;

namespace TaskProcessor.Communicator
{
    public class Tp_WatermarkBase : Tp_Base
    {
        #region ====== implementation ====
        public bool enabled;
        /// <summary>
        /// Text form of the page range; Equals compares it through
        /// PageRangeWrapper.ArePageRangesEqual rather than as a plain string.
        /// </summary>
        public string   pageRange = "all";
        public PageRangeSelection pageRangeSelection = PageRangeSelection.All;
        /// <summary>
        /// The field default is Position.super, but Get falls back to Position.center for a missing
        /// entry, so a new object and one loaded from an empty section differ.
        /// </summary>
        public Position horPos = Position.super;
        public Position verPos = Position.super;

        public decimal horOffset = 0;
        public decimal verOffset = 0;
        public decimal boxWidth = 0;
        /// <summary>
        /// Same split as the positions: Percent here, Point_72i as Get's fallback.
        /// </summary>
        public Measurement.Unit units = Measurement.Unit.Percent;
        public int rotationAngle = 0;
        public bool rotationClockwise = true;

        public string url;
        /// <summary>
        /// Saved as eight hex digits, e.g. 0x00FFFFFF is written as "00FFFFFF".
        /// </summary>
        public uint backgroundColor = 0x00FFFFFF;
        public bool setOpacity = false;
        public int opacity = 100;
        public decimal imageSizePercent = -1;
        public bool ignoreHardMarginsOnPage = false;
        public bool forPrinting = true;
        public bool zOrderForeground = true;

        /// <summary>
        /// Read-only view of the fallback colour, which derived constructors may replace.
        /// </summary>
        public uint DefBackgroundColor => defBackgroundColor;
        protected uint defBackgroundColor = 0x00FFFFFF;
        protected int defImageSizePercent = -1;
        #endregion

        /// <summary>
        /// Returns pageFormat's paper size when rhs is a Tp_PdfOutput; for any other settings type
        /// or null it returns a default SizeF, whose width and height are 0.
        /// </summary>
        protected static SizeF pageSize(in Tp_BaseSettings rhs)
        {
            return rhs is Tp_PdfOutput pdfOut && pdfOut != null ? pdfOut.pageFormat.GetPaperSize() : default;
        }

        /// <summary>
        /// Copies the base fields only; defBackgroundColor and defImageSizePercent stay as this
        /// object's constructor set them. A null rhs changes nothing.
        /// </summary>
        public virtual void Assign(in Tp_WatermarkBase rhs)
        {
            if (rhs != null)
            {
                this.EnabledForDisplay = rhs.EnabledForDisplay;
                this.enabled = rhs.enabled;
                this.forPrinting = rhs.forPrinting;
                this.pageRange = rhs.pageRange;
                this.pageRangeSelection = rhs.pageRangeSelection;
                this.backgroundColor = rhs.backgroundColor;
                this.rotationAngle = rhs.rotationAngle;
                this.rotationClockwise = rhs.rotationClockwise;
                this.horPos = rhs.horPos;
                this.verPos = rhs.verPos;
                this.horOffset = rhs.horOffset;
                this.verOffset = rhs.verOffset;
                this.boxWidth = rhs.boxWidth;
                this.units = rhs.units;
                this.ignoreHardMarginsOnPage = rhs.ignoreHardMarginsOnPage;
                this.zOrderForeground = rhs.zOrderForeground;
                this.url = rhs.url;
                this.setOpacity = rhs.setOpacity;
                this.opacity = rhs.opacity;
                this.imageSizePercent = rhs.imageSizePercent;
            }
        }

        /// <summary>
        /// This should be overridden to load additional settings
        /// Make sure to call to Tp_Base.Get in your override
        /// </summary>
        public override void Get(IniFile ini, string section, string name = "")
        {
            base.Get(ini, section, name);

            enabled = ini.GetBool(section, "Enabled");
            pageRange = ini.GetString(section, "PageRange", "all");
            pageRangeSelection = (PageRangeSelection)ini.GetInt(section, "PageRangeSelection");
            // The fallback is defBackgroundColor, so a derived class that changed it in its
            // constructor gets its own default.
            backgroundColor = ini.GetUInt(section, "BackgroundColor", defBackgroundColor);
            rotationAngle = ini.GetInt(section, "RotationAngle");
            rotationClockwise = ini.GetBool(section, "RotationClockwise", true);
            horPos = (Position)ini.GetInt(section, "HorPos", (int)Position.center);
            verPos = (Position)ini.GetInt(section, "VerPos", (int)Position.center);
            horOffset = ini.GetFloat(section, "HorOffset");
            verOffset = ini.GetFloat(section, "VerOffset");
            boxWidth = ini.GetFloat(section, "Size");
            units = (Measurement.Unit)ini.GetInt(section, "Units", (int)Measurement.Unit.Point_72i);
            zOrderForeground = ini.GetBool(section, "ZOrderForeground", true);
            url = ini.GetString(section, "Url", null);
            setOpacity = ini.GetBool(section, "SetOpacity");
            opacity = ini.GetInt(section, "Opacity", 100);
            imageSizePercent = ini.GetFloat(section, "ImageSizePercent", defImageSizePercent);
            // forPrinting is read before ignoreHardMarginsOnPage because that flag is loaded only
            // when forPrinting is true; otherwise it keeps its current value.
            this.forPrinting = ini.GetBool(section, "ForPrinting", true);
            if (this.forPrinting) 
            {
                ignoreHardMarginsOnPage = ini.GetBool(section, "IgnoreHardMarginsOnPage");
            }
        }

        /// <summary>
        /// This should be overridden to save additional settings
        /// Make sure to call to Tp_Base.Set in your override
        /// </summary>
        public override void Set(IniFile ini, string section, string name = "")
        {
            base.Set(ini, section, name);

            ini.SetBool(section, "Enabled", enabled);
            ini.SetString(section, "PageRange", pageRange);
            ini.SetInt(section, "PageRangeSelection", (int)pageRangeSelection);
            ini.SetUInt(section, "BackgroundColor", backgroundColor, 0, "{0:X8}");
            ini.SetInt(section, "RotationAngle", rotationAngle);
            ini.SetBool(section, "RotationClockwise", rotationClockwise);
            ini.SetInt(section, "HorPos", (int)horPos);
            ini.SetInt(section, "VerPos", (int)verPos);
            ini.SetFloat(section, "HorOffset", horOffset);
            ini.SetFloat(section, "VerOffset", verOffset);
            ini.SetFloat(section, "Size", boxWidth);
            ini.SetInt(section, "Units", (int)units);
            ini.SetBool(section, "ZOrderForeground", zOrderForeground);
            ini.SetString(section, "Url", url);
            ini.SetBool(section, "SetOpacity", setOpacity);
            ini.SetInt(section, "Opacity", opacity);
            ini.SetFloat(section, "ImageSizePercent", imageSizePercent);
            ini.SetBool(section, "ForPrinting", forPrinting);
            // Mirrors Get: the hard-margins flag is written only when forPrinting is true, so with
            // it false any value already in the file stays as it was.
            if (this.forPrinting) 
            {
                ini.SetBool(section, "IgnoreHardMarginsOnPage", ignoreHardMarginsOnPage);
            }
        }

        /// <summary>
        /// Compares the base fields including EnabledForDisplay, with url going through
        /// StringExtensions.StatesEqual instead of ==; the def* fallbacks are not compared. Derived
        /// overrides call this once they have cast rhs to their own type.
        /// </summary>
        public virtual bool Equals(in Tp_WatermarkBase rhs)
        {
            return rhs != null && (
                this.EnabledForDisplay == rhs.EnabledForDisplay &&
                this.enabled == rhs.enabled &&
                this.forPrinting == rhs.forPrinting &&
                PageRangeWrapper.ArePageRangesEqual(this.pageRange, rhs.pageRange) &&
                this.pageRangeSelection == rhs.pageRangeSelection &&
                this.backgroundColor == rhs.backgroundColor &&
                this.rotationAngle == rhs.rotationAngle &&
                this.rotationClockwise == rhs.rotationClockwise &&
                this.horPos == rhs.horPos &&
                this.verPos == rhs.verPos &&
                this.horOffset == rhs.horOffset &&
                this.verOffset == rhs.verOffset &&
                this.boxWidth == rhs.boxWidth &&
                this.units == rhs.units &&
                this.ignoreHardMarginsOnPage == rhs.ignoreHardMarginsOnPage &&
                this.zOrderForeground == rhs.zOrderForeground &&
                Utils.StringExtensions.StatesEqual(url, rhs.url) &&
                this.setOpacity == rhs.setOpacity &&
                this.opacity == rhs.opacity &&
                this.imageSizePercent == rhs.imageSizePercent
            );
        }
    }
}
