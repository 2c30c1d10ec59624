/*
 * Converter is a TaskInvoker specialisation that adds per-output-format settings persistence and a
 * fallback helper rule. Output-format entries in ofms are read from or written to INI sections
 * named by a caller-supplied prefix plus each entry's Name, optionally limited to one FileType.
 * Global settings additionally carry two SHX font options.
 */
using System;
using Utils;

namespace TaskProcessor.Communicator
{
    public class Converter : TaskInvoker
    {
        public Converter()
            : base()
        {
        }

        public override void LoadCommunicatorSetting(IniFile ini, string section, bool iniFileReadenOk)
        {
            base.LoadCommunicatorSetting(ini, section, iniFileReadenOk);
            // When the INI could not be read and the base left no helper disabled, Acrobat is
            // disabled by default; a readable INI with an empty list keeps every helper enabled.
            if (disabledHelpers.IsEmpty() && !iniFileReadenOk)
            {
                disabledHelpers.Add(HelperId.Acrobat);
            }
        }

        public override void LoadAdditionalSettings(IniFile ini)
        {
            base.LoadAdditionalSettings(ini);
        }

        public override void SaveAdditionalSettings(IniFile ini)
        {
            base.SaveAdditionalSettings(ini);
        }

        /// <summary>
        /// With ftype null every entry in ofms is loaded; otherwise only entries whose FileType
        /// matches. For prefix "Out_" and an entry named "Pdf" the section is "Out_Pdf".
        /// </summary>
        public void LoadOutFormatSettings(IniFile ini, string sectionNamePrefix, FileType? ftype = null)
        {
            foreach (var p in ofms.Values)
            {
                if (ftype.HasValue)
                {
                    if (ftype == p.FileType)
                        p.Get(ini, sectionNamePrefix + p.Name);
                }
                else
                    p.Get(ini, sectionNamePrefix + p.Name);
            }
        }

        /// <summary>
        /// Mirror of LoadOutFormatSettings with the same section naming and FileType filter, so a
        /// load and a save with the same arguments touch the same sections.
        /// </summary>
        public void SaveOutFormatSettings(IniFile ini, string sectionNamePrefix, FileType? ftype = null)
        {
            foreach (var p in ofms.Values)
            {
                if (ftype.HasValue)
                {
                    if (ftype == p.FileType)
                        p.Set(ini, sectionNamePrefix + p.Name);
                }
                else
                    p.Set(ini, sectionNamePrefix + p.Name);
            }
        }

        /// <summary>
        /// Writes the two SHX font options under [Settings] after the base has filled its own
        /// global values.
        /// </summary>
        protected override void OnFillGlobalSettings(IniFile ini)
        {
            base.OnFillGlobalSettings(ini);
            ini.SetBool("Settings", "TryUseSHXFonts", cad_tryUseSHXFonts);
            ini.SetStringList("Settings", "SHXFontFolders", cad_SHXFontFolders);
        }
    }
}
