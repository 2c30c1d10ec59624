/*
 * Holds the settings of a barcode or QR-code watermark on top of the shared watermark settings in
 * Tp_WatermarkBase, and moves them between an IniFile section and memory. Get, Set, Assign and
 * Equals each run the base version first and then handle the barcode fields, so both sets of keys
 * live in one section. The font is kept under the name "Font" inside that same section.
 * IsDataFilledIn reports whether there is any text to encode.
 */
using System;
using System.Text;

using System.Windows;

using Utils;
using BarcodeFormat = ZXing.BarcodeFormat;
using System.Xml.Serialization;
using System.Drawing;


namespace TaskProcessor.Communicator
{
    public class Tp_BarcodeWatermark : Tp_WatermarkBase
    {
        /// <summary>
        /// Field initializers, the base ones included, run before this body, so these assignments
        /// replace the base values 0x00FFFFFF and -1. The def* fields are set too because base Get
        /// uses them as fallbacks: a section without BackgroundColor or ImageSizePercent loads as
        /// 0xFFFFFFFF and 20 here.
        /// </summary>
        public Tp_BarcodeWatermark() {
            backgroundColor = 
            defBackgroundColor = 0xFFFFFFFF;
            imageSizePercent =
            defImageSizePercent = 20;
        }
        #region ====== implementation ======
        public string contents = "";
        public BarcodeFormat format = BarcodeFormat.CODE_128;
        public decimal width = 300;
        public decimal height = 300;
        public decimal margin = 0;
        /// <summary>
        /// Font settings that Get and Set keep under the name "Font" within this watermark's
        /// section.
        /// </summary>
        public Tp_Font font = new Tp_Font() { family = "Arial", size = 5.0M };
        public bool pureBarcode = false;
        public bool GS1Format = false;
        #endregion

        public static Tp_BarcodeWatermark FromIni(IniFile ini, string section)
        {
            Tp_BarcodeWatermark _rslt = new Tp_BarcodeWatermark();
            _rslt.Get(ini, section);
            return _rslt;
        }

        public Tp_BarcodeWatermark Clone() { return this.Clone<Tp_BarcodeWatermark>(); }

        /// <summary>
        /// Does nothing when _rhs is null or not a Tp_BarcodeWatermark. The font is cloned rather
        /// than shared, so later edits to one object's font do not reach the other.
        /// </summary>
        public override void Assign(in Tp_WatermarkBase _rhs)
        {
            Tp_BarcodeWatermark rhs = _rhs as Tp_BarcodeWatermark;
            if (rhs != null)
            {
                base.Assign(rhs);
                contents = rhs.contents;
                format = rhs.format;
                width = rhs.width;
                height = rhs.height;
                margin = rhs.margin;
                pureBarcode = rhs.pureBarcode;
                GS1Format = rhs.GS1Format;
                font = rhs.font.Clone();
            }
        }

        /// <summary>
        /// This should be overridden to load additional settings
        /// Make sure to call to Tp_Base.Get in your override
        /// </summary>
        public override void Get(IniFile ini, string section, string name = "")
        {
            base.Get(ini, section, name);

            contents = ini.GetString(section, "Contents");
            // The stored integer is cast straight to BarcodeFormat; a missing entry gives
            // CODE_128.
            format = (BarcodeFormat)ini.GetInt(section, "Format", (int)BarcodeFormat.CODE_128);
            width = ini.GetFloat(section, "Width", 300);
            // An existing "Hegiht" entry takes precedence over "Height", while Set writes only
            // "Height".
            if (ini.EntryExists(section, "Hegiht"))
                height = ini.GetFloat(section, "Hegiht", 300);
            else
                height = ini.GetFloat(section, "Height", 300);
            margin = ini.GetFloat(section, "Margin");
            pureBarcode = ini.GetBool(section, "PureBarcode");
            GS1Format = ini.GetBool(section, "GS1Format");
            font.Get(ini, section, "Font");
        }

        /// <summary>
        /// This should be overridden to save additional settings
        /// Make sure to call to Tp_Base.Set in your override
        /// </summary>
        public override void Set(IniFile ini, string section, string name = "")
        {
            base.Set(ini, section, name);

            ini.SetString(section, "Contents", contents);
            ini.SetInt(section, "Format", (int)format);
            ini.SetFloat(section, "Width", width);
            ini.SetFloat(section, "Height", height);
            ini.SetFloat(section, "Margin", margin);
            ini.SetBool(section, "PureBarcode", pureBarcode);
            ini.SetBool(section, "GS1Format", GS1Format);
            // Copies this watermark's EnabledForDisplay onto the font before saving it, so the
            // font's Set sees the same flag.
            font.EnabledForDisplay = this.EnabledForDisplay;
            font.Set(ini, section, "Font");
        }

        /// <summary>
        /// Returns false for null or any type other than Tp_BarcodeWatermark; otherwise the base
        /// fields, every barcode field and the font must all match.
        /// </summary>
        public override bool Equals(in Tp_WatermarkBase _rhs)
        {
            Tp_BarcodeWatermark rhs = _rhs as Tp_BarcodeWatermark;
            return rhs != null && (
                base.Equals(rhs) &&
                this.contents == rhs.contents &&
                this.format == rhs.format &&
                this.width == rhs.width &&
                this.height == rhs.height &&
                this.margin == rhs.margin &&
                this.pureBarcode == rhs.pureBarcode &&
                this.GS1Format == rhs.GS1Format && 
                this.font.Equals(rhs.font)
            );
        }

        /// <summary>
        /// Whitespace-only contents count as empty. details stays null on success and carries the
        /// message on failure.
        /// </summary>
        public override bool IsDataFilledIn(out string details)
        {
            details = null;
            if (false == string.IsNullOrWhiteSpace(contents))
            {
                return true;
            }
            // everything is empty
            details = "You need to enter barcode/qr-code text";
            return false;
        }
    }
}
