/*
 * Holds how a file is to be split: a SplitMode plus the option each mode uses, which is a page
 * step, a keyword or a set of barcode ids. Get and Set map these to an IniFile section, and Assign
 * copies them with a private copy of the id array. Equals compares only the option that belongs to
 * the current mode.
 */
using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_SplitFileByPages : Tp_Base
    {
        public SplitMode mode = SplitMode.ByPages;

        /// <summary>
        /// Used in ByPages mode; defaults to 1 both here and in Get.
        /// </summary>
        public int splitStep = 1;
        // for ByKeyword mode
        public string keyword;

        // options for ByBarcode mode
        public int[] enabledBarcodeIds = null;

        public static Tp_SplitFileByPages FromIni(IniFile ini, string section)
        {
            Tp_SplitFileByPages _rslt = new Tp_SplitFileByPages();
            _rslt.Get(ini, section);
            return _rslt;
        }

        public override void Get(IniFile ini, string section, string name = "")
        {
            mode = (SplitMode)ini.GetInt(section, "mode");
            splitStep = ini.GetInt(section, "splitStep", 1);
            keyword = ini.GetString(section, "keyword");
            // The ?. keeps enabledBarcodeIds null when GetIntList returns null.
            enabledBarcodeIds = ini.GetIntList(section, "enabledBarcodeIds")?.ToArray();
        }

        public override void Set(IniFile ini, string section, string name = "")
        {
            ini.SetInt(section, "mode", (int)mode);
            ini.SetInt(section, "splitStep", splitStep);
            ini.SetString(section, "keyword", keyword);
            // The entry is removed first so ids saved earlier do not survive when the array is now
            // null or empty.
            ini.RemoveEntry(section, "enabledBarcodeIds");
            if (!enabledBarcodeIds.IsNullOrEmpty()) ini.SetInts(section, "enabledBarcodeIds", enabledBarcodeIds);
        }

        public void Assign(Tp_SplitFileByPages rhs)
        {
            if (rhs != null && this != rhs)
            {
                Tp_Base rhsBase = rhs;
                this.TpBaseAssign(rhsBase);
                this.mode = rhs.mode;
                this.splitStep = rhs.splitStep;
                this.keyword = rhs.keyword;
                // Cloning the array keeps later edits to one object's ids from showing in the
                // other.
                this.enabledBarcodeIds = (int[])rhs.enabledBarcodeIds?.Clone();
            }
        }


        /// <summary>
        /// Two objects in the same mode compare equal if that mode's option matches, whatever the
        /// other fields hold; for example two ByPages objects with splitStep 2 are equal even with
        /// different keywords. ByBookmarks and ByBlankPages need nothing more, and a null rhs gives
        /// false.
        /// </summary>
        public bool Equals(in Tp_SplitFileByPages rhs)
        {
            if (rhs != null)
            {
                if (mode != rhs.mode) return false;
                switch (mode)
                {
                    case SplitMode.ByPages:
                        return splitStep == rhs.splitStep;
                    case SplitMode.ByBookmarks:
                        return true;
                    case SplitMode.ByKeyword:
                        return keyword.ReturnEmptyIfNull() == rhs.keyword.ReturnEmptyIfNull();
                    case SplitMode.ByBarcode:
                        return enabledBarcodeIds?.IsEquals(rhs.enabledBarcodeIds) == true;
                    case SplitMode.ByBlankPages:
                        return true;
                }
            }
            return false;
        }
    }
}
