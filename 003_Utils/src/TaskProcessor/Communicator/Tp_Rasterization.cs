/*
 * Holds settings for turning pages into images: page range, resolution, JPEG quality, and
 * antialiasing and lossy-encoding flags. The page range has its own PageRange key, while the other
 * four are indexed values 0 to 3 of one entry named by entryName. Base class data is read and
 * written before these values.
 */
using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_Rasterization : Tp_Base
    {
        public string pageRange          = "all";
        public int    resolution         = 72;   // dpi
        public int    jpegQuality        = 75;   // 1-100 (100 = max quality, no compression)
        public bool   useAntialiasing    = true;
        public bool   lossyEncoding      = true;

        public string entryName = "Rasterization";


        #region Public methods

        public override void Get(IniFile ini, string section, string name = "")
        {
            base.Get(ini, section, name);
            pageRange         = ini.GetString(section, "PageRange",        "all");
            // Indexes 0 to 3 here must match the ones Set writes.
            resolution        = ini.GetInt   (section, entryName, 72, 0);
            jpegQuality       = ini.GetInt   (section, entryName, 75, 1);
            useAntialiasing   = ini.GetBool  (section, entryName, true, 2);
            lossyEncoding     = ini.GetBool  (section, entryName, true, 3);
        }

        public override void Set(IniFile ini, string section, string name = "")
        {
            base.Set(ini, section, name);
            ini.SetString(section, "PageRange",       pageRange);
            ini.SetInt   (section, entryName, resolution, 0);
            ini.SetInt   (section, entryName, jpegQuality, 1);
            ini.SetBool  (section, entryName, useAntialiasing, 2);
            ini.SetBool  (section, entryName, lossyEncoding, 3);
        }

        public static Tp_Rasterization FromIni(IniFile ini, string section)
        {
            Tp_Rasterization profile = new Tp_Rasterization();
            profile.Get(ini, section);
            return profile;
        }

        /// <summary>
        /// Clone copies entryName as well, while Assign leaves the target's entryName unchanged.
        /// </summary>
        public Tp_Rasterization Clone()
        {
            return new Tp_Rasterization() {
                pageRange       = this.pageRange,
                resolution      = this.resolution,
                jpegQuality     = this.jpegQuality,
                useAntialiasing = this.useAntialiasing,
                lossyEncoding   = this.lossyEncoding,
                entryName       = this.entryName
            };
        }

        public void Assign(in Tp_Rasterization rhs)
        {
            // A null source leaves this object unchanged.
            if (rhs != null)
            {
                this.pageRange      = rhs.pageRange;
                this.resolution     = rhs.resolution;
                this.jpegQuality    = rhs.jpegQuality;
                this.useAntialiasing= rhs.useAntialiasing;
                this.lossyEncoding  = rhs.lossyEncoding;
            }
        }

        #endregion
    }

} // namespace
