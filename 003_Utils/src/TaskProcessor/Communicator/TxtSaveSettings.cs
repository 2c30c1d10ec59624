/*
 * Holds plain-text output settings: a code page, 65001 by default, and whether to write a byte
 * order mark. Both are stored under CodePage and WriteBOM after the base's shared keys and offered
 * in the property list with the same defaults. The constructor turns off size minimisation,
 * insertion and the combined file.
 */
using Utils;
using Utils.Controls;
using Utils.Gfx;
using Utils.Localization;

namespace TaskProcessor.Communicator
{
    public class Text_SaveSettings : FormatSaveSettings
    {
        public override FileType FileType { get; protected set; } = FileType.Text;
        public int CodePage { get; set; } = 65001; // utf-8 by default
        public bool WriteBOM { get; set; } = true;

        public Text_SaveSettings()
        {
            MinSize = default;
            InsertTo = default;
            CombineFile = null;
        }
        public override void Get(IniFile ini, string section)
        {
            base.Get(ini, section);
            CodePage = ini.GetInt(section, "CodePage", 65001);
            WriteBOM = ini.GetBool(section, "WriteBOM", true);
        }
        public override void Set(IniFile ini, string section)
        {
            base.Set(ini, section);
            ini.SetInt(section, "CodePage", CodePage);
            ini.SetBool(section, "WriteBOM", WriteBOM);
        }

        public override void Set_Format_PIL(PropertyItemList lst, in IniFile from, string section, string g = null)
        {
            base.Set_Format_PIL(lst, in from, section, g);
            // The code-page choices come from Tp_DataStructExtender.GetCodepagesList; the default
            // 65001 matches the property and Get.
            lst.AddListBox(g, section, "CodePage", T._("Code page"),
                                from.GetInt(section, "CodePage", 65001), defaultValue: 65001,
                                Tp_DataStructExtender.GetCodepagesList(true));
            lst.AddBool(g, section, "WriteBOM", T._("Write BOM"),
                from.GetBool(section, "WriteBOM", true), true);

        }
    }
}
