/*
 * Describes text to remove from a range of pages: the text, how it is matched and whether case
 * counts. Each value has its own ini key, and the base data is handled first.
 */
using System;
using System.Linq;
using System.Text;
using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_RemoveText : Tp_Base
    {
        /// <summary>
        /// Modes are stored as integers by declaration order, Contains 0 through UsingRegexp 3, so
        /// reordering the members changes how saved settings are read.
        /// </summary>
        public enum Mode
        {
            Contains, StartsWith, UsingWildcards, UsingRegexp
        }

        public string pageRange = "all";
        public string text;
        public Mode mode = Mode.Contains;
        public bool caseSensitive = false;

        public static Tp_RemoveText FromIni(IniFile ini, string section)
        {
            Tp_RemoveText profile = new Tp_RemoveText();
            profile.Get(ini, section);
            return profile;
        }

        public override void Get(IniFile ini, string section, string name = "")
        {
            base.Get(ini, section, name);
            pageRange     = ini.GetString(section, "PageRange",  "all");
            // A missing entry gives an empty string rather than null.
            text       = ini.GetString(section, "text", "");
            mode       = (Mode)ini.GetInt(section, "mode", (int)Mode.Contains);
            caseSensitive     = ini.GetBool(section, "caseSensitive", false);
        }

        public override void Set(IniFile ini, string section, string name = "")
        {
            base.Set(ini, section, name);
            ini.SetString(section, "PageRange", pageRange);
            ini.SetString(section, "text", text);
            ini.SetInt(section, "mode", (int)mode);
            ini.SetBool(section, "caseSensitive", caseSensitive);
        }

        public void Assign(in Tp_RemoveText rhs)
        {
            // A null source leaves this object unchanged.
            if (rhs != null)
            {
                pageRange  = rhs.pageRange;
                text       = rhs.text;
                mode       = rhs.mode;
                caseSensitive = rhs.caseSensitive;
            }
        }

    } // class

} // namespace
