/*
 * Holds three strings, a ';'-separated list of masks, an output folder and an output filename
 * template, and stores them in or loads them from an IniFile section. IsEmpty treats the settings
 * as unusable unless all three are filled.
 */
using System.Text;
using System.Xml.Serialization;

using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_CopyAttachmentsByMask : Tp_Base
    {
        #region ====== implementation ======
        public string masks;     // ';' delimited masks
        public string outputFolder;
        public string outputFilenameTemplate = "{*SrcFilename}.{*SrcFileExt}";
        #endregion

        public bool IsEmpty()
        {
            // True when any one of the three values is null or empty, not only when all are; for
            // example a set mask with no folder still counts as empty.
            return outputFolder.IsNullOrEmpty() || outputFilenameTemplate.IsNullOrEmpty() || masks.IsNullOrEmpty();
        }

        public static Tp_CopyAttachmentsByMask FromIni(IniFile ini, string section)
        {
            Tp_CopyAttachmentsByMask _rslt = new Tp_CopyAttachmentsByMask();
            _rslt.Get(ini, section);
            return _rslt;
        }

        public override void Get(IniFile ini, string section, string name = "")
        {
            masks = ini.GetString(section, "masks");
            outputFolder = ini.GetString(section, "outputFolder");
            // A missing entry falls back to the same template as the field initializer.
            outputFilenameTemplate = ini.GetString(section, "outputFilenameTemplate", "{*SrcFilename}.{*SrcFileExt}");
        }

        public override void Set(IniFile ini, string section, string name = "")
        {
            ini.SetString(section, "masks", masks);
            ini.SetString(section, "outputFolder", outputFolder);
            ini.SetString(section, "outputFilenameTemplate", outputFilenameTemplate);
        }

        public void Assign(Tp_CopyAttachmentsByMask rhs)
        {
            // Null and self-assignment are ignored; the base-class part is copied through
            // TpBaseAssign before the own fields.
            if (rhs != null && this != rhs)
            {
                Tp_Base rhsBase = rhs;
                this.TpBaseAssign(rhsBase);
                this.masks = rhs.masks;
                this.outputFolder = rhs.outputFolder;
                this.outputFilenameTemplate = rhs.outputFilenameTemplate;
            }
        }
    }
}
