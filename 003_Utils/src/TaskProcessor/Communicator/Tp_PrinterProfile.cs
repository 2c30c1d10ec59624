/*
 * Identifies a printer by name together with its raw settings blob and a profile file path, kept
 * under fixed ini keys. A profile counts as empty when it has no printer name, and the extension
 * IsNullOrEmpty also treats a null reference as empty. Set may fetch the blob from the printer
 * itself when none is held.
 */
using System.Linq;
using System.Text;
using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_PrinterProfile : Tp_Base
    {
        public string printerName;

        public byte[] devmode;

        public string profileFilepath;

        public bool IsEmpty()
        {
            return printerName.IsNullOrEmpty();
        }

        public void Assign(Tp_PrinterProfile rhs)
        {
            this.printerName     = rhs.printerName;
            // The byte array is copied so that the two profiles do not share it.
            this.devmode         = rhs.devmode?.ToArray()??null;
            this.profileFilepath = rhs.profileFilepath;
        }

        public static Tp_PrinterProfile FromIni(IniFile ini, string section)
        {
            var profile = new Tp_PrinterProfile();
            profile.Get(ini, section);
            return profile;
        }

        public override void Get(IniFile ini, string section, string name = null)
        {
            this.printerName = ini.GetString(section, "PrinterName", "");
            // No blob is read when the name is empty, so an empty profile always has a null
            // devmode after Get.
            this.devmode     = this.printerName.IsNullOrEmpty() ? null : ini.GetBlobRef(section, "PrinterRawDevmode");
            this.profileFilepath = ini.GetString(section, "ProfileFilepath", "");
        }

        public override void Set(IniFile ini, string section, string name = null)
        {
            ini.SetString(section, "PrinterName", this.printerName);
            // This fills the field itself, so the object holds the fetched blob after Set. If the
            // result is still null, the stored blob entry is removed.
            if (devmode == null) devmode = PrinterWrapper.GetDevmode(this.printerName);
            if (devmode != null) ini.SetBlob(section, "PrinterRawDevmode", this.devmode);
            else ini.RemoveEntry(section, "PrinterRawDevmode");
            ini.SetString(section, "ProfileFilepath", this.profileFilepath);
        }

        public bool Equals(in Tp_PrinterProfile rhs)
        {
            // devmode is compared by content through ByteArrayEquals, and a null profile path
            // counts as equal to an empty one.
            return rhs != null &&
                     this.printerName     == rhs.printerName 
                && this.devmode.ByteArrayEquals(rhs.devmode)
                && (this.profileFilepath.ReturnEmptyIfNull() == rhs.profileFilepath.ReturnEmptyIfNull());
        }
    }

    public static class Tp_PrinterProfileExtensions
    {
        public static bool IsNullOrEmpty(this Tp_PrinterProfile ppr)
        {
            // As an extension method, this can be called on a null reference, and it returns true
            // for one.
            return ppr == null || ppr.IsEmpty();
        }
    }
}
