/*
 * Holds a colour replacement for a range of pages. It stores a source colour, a tolerance, an
 * as-transparent flag, a target colour and an exact-replace flag, each under its own ini key. Both
 * colours are 64-bit values written as sixteen hex digits.
 */
using System.Text;
using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_ReplaceColor : Tp_Base
    {

        public string pageRange      = "all";
        public ulong  srcColor       = 0;
        public decimal tolerance     = 0.0m;
        public bool    asTransparent = false;
        public ulong   targetColor   = 0;

        public bool    exactReplace = true;

        #region Public methods

        public static Tp_ReplaceColor FromIni(IniFile ini, string section)
        {
            Tp_ReplaceColor profile = new Tp_ReplaceColor();
            profile.Get(ini, section);
            return profile;
        }

        public override void Get(IniFile ini, string section, string name = "")
        {
            pageRange     = ini.GetString(section, "PageRange", "all");
            // A missing colour entry reads back as 0, and a missing tolerance as 0 as well.
            srcColor      = ini.GetULong (section, "SrcColor", 0);
            tolerance     = ini.GetFloat (section, "Tolerance", 0.0m);
            asTransparent = ini.GetBool(section, "AsTransparent", false);
            targetColor   = ini.GetULong (section, "TargetColor", 0);

            // ExactReplace defaults to true when absent, matching the field initialiser.
            exactReplace = ini.GetBool(section, "ExactReplace", true);
        }

        public override void Set(IniFile ini, string section, string name = "")
        {
            ini.SetString (section, "PageRange", pageRange);
            ini.SetULong(section, "SrcColor", srcColor, 0, "{0:X16}");
            ini.SetFloat(section, "Tolerance", tolerance);
            ini.SetBool   (section, "AsTransparent", asTransparent);
            ini.SetULong(section, "TargetColor", targetColor, 0, "{0:X16}");
            ini.SetBool   (section, "ExactReplace", exactReplace);
        }
        #endregion
    } // class

} // namespace
