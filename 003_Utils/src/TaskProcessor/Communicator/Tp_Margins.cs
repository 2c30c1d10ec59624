/*
 * Holds four page margins plus four fallback values, read from and written to four indexed numbers
 * of one ini entry in left, top, right, bottom order. The fallbacks only matter while reading,
 * because the plain Get hands them to the ini reader for missing values. They must therefore be
 * set through FromIni, SetDefaultValues or the seven-argument Get before the plain Get runs.
 * Equals compares the margins only, while Assign and Clone also carry the fallbacks.
 */
using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_Margins : Tp_Base
    {
        #region Public fields

        /// <summary>
        ///  Margins, indexes 0=Left, 1=Top, 2=Right, 3=Bottom
        /// </summary>
        public decimal left, top, right, bottom;

        /// <summary>
        /// Default values when nothing is saved in the ini file
        /// </summary>
        public decimal defLeft, defTop, defRight, defBottom;

        #endregion


        #region Constructors

        public Tp_Margins() { left = top = right = bottom = 0; }
        public Tp_Margins(decimal left, decimal top, decimal right, decimal bottom)
        { this.left = left; this.top = top; this.right = right; this.bottom = bottom; }

        #endregion

        #region Public methods

        /// <summary>
        /// Only the fallbacks are copied, and the current margins stay unchanged until the next
        /// Get. A null argument throws NullReferenceException.
        /// </summary>
        public void SetDefaultValues(Tp_Margins defaultValues)
        {
            defLeft = defaultValues.left;
            defTop = defaultValues.top;
            defRight = defaultValues.right;
            defBottom = defaultValues.bottom;
        }

        public static Tp_Margins FromIni(IniFile ini, string section, string name,
                        decimal defLeft, decimal defTop, decimal defRight, decimal defBottom)
        {
            Tp_Margins mg = new Tp_Margins();
            mg.defLeft = defLeft;
            mg.defTop = defTop;
            mg.defRight = defRight;
            mg.defBottom = defBottom;
            mg.Get(ini, section, name);
            return mg;
        }

        /// <summary>
        /// rhs is not checked for null, so a null argument throws NullReferenceException.
        /// </summary>
        public void Assign(Tp_Margins rhs)
        {
            this.left    = rhs.left;
            this.top     = rhs.top;
            this.right   = rhs.right;
            this.bottom  = rhs.bottom;
            this.defLeft = rhs.defLeft;
            this.defTop = rhs.defTop;
            this.defRight = rhs.defRight;
            this.defBottom = rhs.defBottom;
        }

        public bool Equals(in Tp_Margins rhs) 
        { 
            // Fallback values are ignored, so two margins read with different defaults but equal
            // results compare equal.
            return rhs != null && left == rhs.left && top == rhs.top && right == rhs.right && bottom == rhs.bottom; 
        }

        public Tp_Margins Clone()
        {
            return new Tp_Margins() {
                left   = this.left,
                top    = this.top,
                right  = this.right,
                bottom = this.bottom,
                defLeft   = this.defLeft,
                defTop    = this.defTop,
                defRight  = this.defRight,
                defBottom = this.defBottom
            };
        }

        public void Get(IniFile ini, string section, string name, decimal defLeft, decimal defTop, decimal defRight, decimal defBottom)
        {
            this.defLeft   = defLeft;
            this.defTop    = defTop;
            this.defRight  = defRight;
            this.defBottom = defBottom;
            // The fallbacks are stored first so that this Get uses them for any index missing from
            // the entry.
            Get(ini, section, name);
        }

        public override void Get(IniFile ini, string section, string name)
        {
            left   = ini.GetFloat(section, name, defLeft,   0);
            top    = ini.GetFloat(section, name, defTop,    1);
            right  = ini.GetFloat(section, name, defRight,  2);
            bottom = ini.GetFloat(section, name, defBottom, 3); 
        }

        public override void Set(IniFile ini, string section, string name)
        {
            // The array order matches the indexes 0 to 3 Get reads, so left 10 and top 20 come
            // back as left 10 and top 20.
            ini.SetFloats(section, name, new decimal[] { this.left, this.top, this.right, this.bottom});
        }

        #endregion
    } // class
} // namespace
