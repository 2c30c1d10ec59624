/*
 * Holds a font description: family, size and unit, weight, style flags, colour and character set.
 * Get and Set store these as eight indexed values under one ini entry whose name the caller
 * supplies, using the same index order. Clone, Assign and Equals cover all eight fields, and the
 * style flags can be turned into a System.Drawing.FontStyle. Boldness is derived from the numeric
 * weight rather than kept as its own flag.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Media;
using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_Font : Tp_Base
    {
        public string family = "Consolas";
        public decimal size = 11.0m;
        public int weight= 400;
        public uint color = 0xff000000;

            public Measurement.Unit sizeUnit = Measurement.Unit.Point_72i;
            public CharacterSet charSet = CharacterSet.DEFAULT_CHARSET;

        /// <summary>
        /// A weight of 800 or more counts as bold, so a weight of 700 read from the ini file
        /// reports false here.
        /// </summary>
        public bool IsBold {
            get => this.weight >= 800;
        }


        public bool italic;
        public bool underline;

        #region Public methods

        /// <summary>
        /// Setting bold always replaces any other weight: true gives 800 and false gives 400, so a
        /// stored 600 is lost after SetBold(false).
        /// </summary>
        public void SetBold(bool bold) { this.weight = bold ? 800 : 400; }

        public override string ToString()
        {
            // Any comma in the size is replaced by a dot, so the text is the same under cultures
            // that use a decimal comma. The colour is printed as eight hex digits.
            return $"{family}," +
                   $" {this.size.ToString().Replace(',', '.')}," +
                   $" {sizeUnit}," +
                   $" {IsBold}," +
                   $" {italic}," +
                   $" {underline}," +
                   $" 0x{this.color:X8}" +
                   $", {charSet}";
        }

        public static Tp_Font FromIni(IniFile ini, string section, string name)
        {
            var font = new Tp_Font();
            font.Get(ini, section, name);
            return font;
        }

        public Tp_Font Clone()
        {
            return new Tp_Font() {
                family      = this.family,
                size        = this.size,
                sizeUnit    = this.sizeUnit,
                weight      = this.weight,
                italic      = this.italic,
                underline   = this.underline,
                color       = this.color,
                charSet     = this.charSet
            };
        }

            public override void Get(IniFile ini, string section, string name)
            {
                // Base data is read before the font values, and indexes 0 to 7 here must match the
                // ones Set writes.
                base.Get(ini, section, name);
                family    = ini.GetString(section, name, "Consolas", 0);
                size      = ini.GetFloat (section, name, 11.0m, 1);
                weight    = ini.GetInt   (section, name, 400, 2);
                italic    = ini.GetBool  (section, name, false, 3);
                underline = ini.GetBool  (section, name, false, 4);
                color     = ini.GetUInt  (section, name, 0xFF000000, 5);
                sizeUnit  = (Measurement.Unit) ini.GetInt(section, name, (int)Measurement.Unit.Point_72i, 6);
                // Enum values are stored as plain integers, so a number that matches no member is
                // cast through unchanged.
                charSet     = (CharacterSet)ini.GetInt(section, name, (int)CharacterSet.DEFAULT_CHARSET, 7);
            }

            public  override void Set(IniFile ini, string section, string name)
            {
                // Writes the same eight indexes in the same order Get reads them, so adding a
                // field means using a new index in both methods.
                base.Set(ini, section, name);
                ini.SetString(section, name, family, 0);
                ini.SetFloat (section, name, size , 1, "0.####");
                ini.SetInt   (section, name, weight, 2);
                ini.SetBool  (section, name, italic, 3);
                ini.SetBool  (section, name, underline, 4);
                ini.SetUInt  (section, name, color, 5, "{0:X8}");

                ini.SetInt(section, name, (int)sizeUnit, 6, null);
                ini.SetInt(section, name, (int)this.charSet, 7, null);
            }

            public void Assign(in Tp_Font rhs)
            {
                // A null source leaves this font unchanged.
                if (rhs != null)
                {
                    this.family     = rhs.family;
                    this.size       = rhs.size;
                    this.sizeUnit   = rhs.sizeUnit;
                    this.weight     = rhs.weight;
                    this.italic     = rhs.italic;
                    this.underline  = rhs.underline;
                    this.color      = rhs.color;
                    this.charSet    = rhs.charSet;
                }
            }

            public bool Equals(in Tp_Font rhs) {
                // Family is compared with ==, which is case-sensitive, so "consolas" and
                // "Consolas" count as different fonts.
                return rhs != null && this.family == rhs.family 
                                   && this.size == rhs.size 
                                   && this.sizeUnit == rhs.sizeUnit
                                   && this.weight == rhs.weight 
                                   && this.italic == rhs.italic 
                                   && this.underline == rhs.underline
                                   && this.color == rhs.color
                                   && this.charSet == rhs.charSet;
            }

        #endregion
        #region Conversion to System.Drawing (2D drawing)

        public System.Drawing.FontStyle ToSystemDrawingFontStyle()
        {
                // Starts from Regular and ORs in one flag per set style, so a bold underlined font
                // gives Bold | Underline.
                System.Drawing.FontStyle fs = System.Drawing.FontStyle.Regular;
                if (this.IsBold)   fs |= System.Drawing.FontStyle.Bold;
                if (this.italic)    fs |= System.Drawing.FontStyle.Italic;
                if (this.underline) fs |= System.Drawing.FontStyle.Underline;
                return fs;
            }
        #endregion

    } // class Tp_Font
} // namespace
