/*
 * Adds a text template, font, margins and text options to the shared watermark settings and keeps
 * them in an IniFile section. Get, Set, Assign and Equals each run the base version first and then
 * handle these fields. The font and margins are kept under the names "Font" and "Margins" inside
 * the same section. IsDataFilledIn requires a template with some non-whitespace text.
 */
using System;
using System.Text;

using System.Windows;

using Utils;
using System.Drawing;


using System.Xml.Serialization;

namespace TaskProcessor.Communicator
{
    public class Tp_TextWatermark : Tp_WatermarkBase
    {
        #region ===== implementation ======
        public string template = "";
        /// <summary>
        /// Font and margins are created here, and Assign and Get change these instances in place
        /// rather than replacing them.
        /// </summary>
        public Tp_Font font = new Tp_Font();
        public Tp_Margins margins = new Tp_Margins();
        public bool embedFont = false;
        public bool textWrap = true;
        #endregion

        public static Tp_TextWatermark FromIni(IniFile ini, string section)
        {
            Tp_TextWatermark _rslt = new Tp_TextWatermark();
            _rslt.Get(ini, section);
            return _rslt;
        }

        public Tp_TextWatermark Clone() { return this.Clone<Tp_TextWatermark>(); }

        /// <summary>
        /// Does nothing for null or for a watermark of another type.
        /// </summary>
        public override void Assign(in Tp_WatermarkBase _rhs)
        {
            Tp_TextWatermark rhs = _rhs as Tp_TextWatermark;
            if (rhs != null)
            {
                base.Assign(rhs);
                template = rhs.template;
                font.Assign(rhs.font);
                margins.Assign(rhs.margins);
                embedFont = rhs.embedFont;
                textWrap = rhs.textWrap;
            }
        }

        /// <summary>
        /// This should be overridden to load additional settings
        /// Make sure to call to Tp_Base.Get in your override
        /// </summary>
        public override void Get(IniFile ini, string section, string name = "")
        {
            base.Get(ini, section, name);

            template = ini.GetString(section, "Template");
            font.Get(ini, section, "Font");
            margins.Get(ini, section, "Margins");
            embedFont = ini.GetBool(section, "EmbedFont");
            // A missing TextWrap entry gives true, matching the field initializer.
            textWrap = ini.GetBool(section, "TextWrap", true);
        }

        /// <summary>
        /// This should be overridden to save additional settings
        /// Make sure to call to Tp_Base.Set in your override
        /// </summary>
        public override void Set(IniFile ini, string section, string name = "")
        {
            base.Set(ini, section, name);

            ini.SetString(section, "Template", template);
            // Font and margins receive this watermark's EnabledForDisplay before saving, so their
            // Set calls see the same flag.
            font.EnabledForDisplay = this.EnabledForDisplay;
            font.Set(ini, section, "Font");
            margins.EnabledForDisplay = this.EnabledForDisplay;
            margins.Set(ini, section, "Margins");
            ini.SetBool(section, "EmbedFont", embedFont);
            ini.SetBool(section, "TextWrap", textWrap);
        }

        /// <summary>
        /// Returns false for null or another type; the base fields, template, font, margins and
        /// both flags must all match.
        /// </summary>
        public override bool Equals(in Tp_WatermarkBase _rhs)
        {
            Tp_TextWatermark rhs = _rhs as Tp_TextWatermark;
            return rhs != null && (
                base.Equals(rhs) &&
                this.template == rhs.template &&
                this.font.Equals(rhs.font) &&
                this.margins.Equals(rhs.margins) &&
                this.embedFont == rhs.embedFont &&
                this.textWrap == rhs.textWrap
            );
        }

        /// <summary>
        /// A whitespace-only template counts as empty; details stays null on success.
        /// </summary>
        public override bool IsDataFilledIn(out string details)
        {
            details = null;
            if (false == string.IsNullOrWhiteSpace(template))
            {
                return true;
            }
            // everything is empty
            details = "You need to enter text";
            return false;
        }
    }
}
