/*
 * Basic graphics types: a packed three-byte struct, image format identifiers that carry property
 * flags, colour and JPEG enums, and colour reference constants. PictureFormat packs two things
 * into one 64-bit value: the top byte holds property flags, and the low 32 bits tell the formats
 * apart. Callers can test a property with a bit AND and compare formats after masking off the top
 * byte. JpegMode gives each JPEG frame type two names that share one value.
 */
using System;
using System.Runtime.InteropServices;

namespace Utils
{
    #region Structs
    /// <summary>
    /// Sequential layout with Pack = 1 keeps the fields in the order a, b, c with no padding.
    /// Marshal.SizeOf is therefore 3, and an array of these maps onto tightly packed 3-byte units.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Uint24
    {
        public byte a;
        public byte b;
        public byte c;
    }
    #endregion

    namespace Gfx
    {
        #region Enums
        /// <summary>
        /// UInt64 is needed because the flag bits sit in the top byte, above the long range for
        /// MULTIPAGE. The enum has no [Flags] attribute, so ToString of a combination not declared
        /// as a member prints a number.
        /// </summary>
        public enum PictureFormat : UInt64
        {
            /// <summary>
            /// The five flags use the top byte's bits 0x80 to 0x08. In every member except Unknown,
            /// the bytes between the top byte and the low 32 bits are zero. Masking with 0xFFFFFFFF
            /// leaves only the format part: TIFF &amp; 0xFFFFFFFF is 0x54494646.
            /// </summary>
            MULTIPAGE = 0x8000000000000000,
            ANIMATING = 0x4000000000000000,
            VECTOR = 0x2000000000000000,
            PAGINALMODE = 0x1000000000000000,
            PAGESINMEM = 0x0800000000000000,

            /// <summary>
            /// Formats with no top-byte bits, such as JPEG and PNG, report no flag.
            /// </summary>
            JPEG = 0x4A504547,
            /// <summary>
            /// Top byte 0x90 is 0x80 + 0x10, so TIFF carries MULTIPAGE and PAGINALMODE.
            /// </summary>
            TIFF = 0x9000000054494646,
            /// <summary>
            /// Top byte 0xC8 is 0x80 + 0x40 + 0x08, so GIF carries MULTIPAGE, ANIMATING and
            /// PAGESINMEM. APNG and MNG have the same top byte.
            /// </summary>
            GIF = 0xC800000047494620,
            PNG = 0x504E4720,
            APNG = 0xC800000041504E47,
            MNG = 0xC80000004D4E4720,
            JNG = 0x4A4E4720,

            TGA = 0x54474120,
            PCX = 0x50435820,
            DCX = 0x9000000044435820,
            BMP = 0x424D5020,

            /// <summary>
            /// Top byte 0xB0 is 0x80 + 0x20 + 0x10, so PDF, XPS and SNP carry MULTIPAGE, VECTOR and
            /// PAGINALMODE.
            /// </summary>
            PDF = 0xB000000050444620,
            XPS = 0xB000000058505320,

            //PBM - Portable Bitmap Format
            //PGM - Portable Graymap Format
            //PPM - Portable Pixmap Format
            //PFM - Portable Float Map
            //PAM - Portable Arbitrary Map

            PBM = 0x50424D20,
            PGM = 0x50474D20,
            PPM = 0x50504D20,
            PFM = 0x50464D20,
            PAM = 0x50414D20,

            HDRI = 0x48445249,
            JXR = 0x4A585220,
            HEIF = 0x8000000048454946,

            FPX = 0x46505820,

            /// <summary>
            /// Top byte 0xC0 gives ANI MULTIPAGE and ANIMATING. ICO, CUR, HEIF and the other
            /// 0x80-only members carry MULTIPAGE alone.
            /// </summary>
            ANI = 0xC0000000414E4920,
            ICO = 0x8000000049434F20,
            CUR = 0x8000000043555220,
            CLP = 0x90000000434C5020,
            PCD = 0x50434420,
            WBMP = 0xC000000057424D50,
            GEM = 0x47454D20,

            IFF = 0x49464620,
            RAS = 0x52415320,
            SGI = 0x53474920,
            XBM = 0x58424D20,
            XPM = 0x58504D20,

            PSD = 0x50534420,
            PSP = 0x50535020,
            RLE = 0x524c4520,
            CUT = 0x43555420,

            OTA = 0x4f544120,
            J2K = 0x4a324b20,
            RAW = 0x52415720,

            JBIG = 0x4A424947,
            JBG2 = 0x800000004A424732,
            PIX = 0x50495820,
            RLA = 0x524C4120,
            DCM = 0xC000000044434D20,

            MSP = 0x4D535020,
            MAC = 0x4D414320,

            VIC = 0x56494320,
            KOA = 0x4B4F4120,

            XWD = 0x58574420,
            PDB = 0x50444220,
            
            CALS = 0x43414C53,
            SFF = 0x9000000053464620,
            SFW = 0x53465720,

            FXM = 0x8000000046584D20,
            G3 = 0x47332020,
            G4 = 0x47342020,

            /// <summary>
            /// Top byte 0x98 is 0x80 + 0x10 + 0x08: MULTIPAGE, PAGINALMODE and PAGESINMEM.
            /// </summary>
            IOCA = 0x98000000494F4341,

            DPX = 0x44505820,
            PIC = 0x9000000050494320,
            ICN = 0x49434E20,
            DDS = 0x8000000044445320,

            EXR = 0x45585220,
            DCR = 0x44435220,
            WBC = 0x9000000057424320,
            SCT = 0x53435420,
            PXR = 0x50585220,
            PVR = 0x50565220,
            MTV = 0x4D545620,

            /// <summary>
            /// Top byte 0x88 gives PICT MULTIPAGE and PAGESINMEM.
            /// </summary>
            PICT = 0x8800000050494354,
            WEBP = 0x8000000057454250,

            /// <summary>
            /// Top byte 0x20 is VECTOR alone, as for HPGL, WMF and WPG, so these formats are not
            /// MULTIPAGE.
            /// </summary>
            EPS = 0x2000000045505320,
            HPGL = 0x200000004850474CUL,
            WMF = 0x20000000574D4620UL,
            WPG = 0x2000000057504720UL,
            SNP = 0xB0000000534E5020,

            // error code for unknown file/stream type
            Unknown = 0xFFFFFFFFFFFFFFFF,
        }

        public enum BlendingMode
        {
            alphablend = 0,
            overdraw = 1,
            invert = 2,
            watermark = 3,
            background = 4,
        }

        public enum ColorspaceType
        {
            Rgb,
            Rgba,
            Gray,
            Indexed,
            Cmyk,
            Lab,
        }

        public enum ColorProfileAction
        {
            IgnoreProfile,
            ApplyEmbeddedProfile,
            ApplyExternalProfile,
            ApplyEmbeddedProfileNonRGBOnly,
        }

        /// <summary>
        /// The mr values are the second bytes of the JPEG start-of-frame markers, with 0xF7 the
        /// JPEG-LS frame. 0xC4, 0xC8 and 0xCC are skipped because those marker codes are not frame
        /// headers.
        /// </summary>
        public enum JpegMode
        {
            mrSOF0 = 0xC0,
            mrSOF1 = 0xC1,
            mrSOF2 = 0xC2,
            mrSOF3 = 0xC3,
            mrSOF5 = 0xC5,
            mrSOF6 = 0xC6,
            mrSOF7 = 0xC7,
            mrSOF9 = 0xC9,
            mrSOF10 = 0xCA,
            mrSOF11 = 0xCB,
            mrSOF13 = 0xCD,
            mrSOF14 = 0xCE,
            mrSOF15 = 0xCF,
            mrSOF48 = 0xF7,

            /// <summary>
            /// Each jm name repeats an mr value, so ToString or Enum.GetName on such a value may
            /// return either name. Compare JpegMode by value.
            /// </summary>
            jmBaselineSequential = mrSOF0,
            jmExtendedSequential = mrSOF1,
            jmProgressive = mrSOF2,
            jmLosslessSequential = mrSOF3,
            jmDifferentialSequential = mrSOF5,
            jmDifferentialProgressive = mrSOF6,
            jmDifferentialLossless = mrSOF7,
            jmExtendedSequentialAri = mrSOF9,
            jmProgressiveAri = mrSOF10,
            jmLosslessAri = mrSOF11,
            jmDifferentialSequentialAri = mrSOF13,
            jmDifferentialProgressiveAri = mrSOF14,
            jmDifferentialLosslessAri = mrSOF15,

            jmLOCO = mrSOF48,

            /// <summary>
            /// jmUnknown is -1, outside the marker byte range 0xC0 to 0xF7.
            /// </summary>
            jmUnknown = -1,
        }

        /// <summary>
        /// The two members are single distinct bits, 0x80 and 0x40.
        /// </summary>
        public enum ExtraSampleType
        {
            ALPHA = 0x0080,
            UNDEF = 0x0040,
        }
        #endregion

        #region Constants
        /// <summary>
        /// D50 and D65 reference-white tristimulus values in CIE XYZ, scaled so that Y is 100.
        /// These are the values a CIE XYZ-to-Lab conversion divides X, Y and Z by.
        /// </summary>
        public static class GfxConst
        {
            //D50 X0 = 96.422;Y0 = 100;Z0 = 82.521;
            //D65 X0 = 95.047;Y0 = 100;Z0 = 108.8827;

            public const float D50_X0 = 96.422f;
            public const float D50_Y0 = 100.000f;
            public const float D50_Z0 = 82.521f;

            public const float D65_X0 = 95.047f;
            public const float D65_Y0 = 100.000f;
            public const float D65_Z0 = 108.8827f;

            /// <summary>
            /// Equals ulong.MaxValue, the same all-ones pattern as PictureFormat.Unknown.
            /// </summary>
            public const UInt64 WHITE_64 = 18446744073709551615; //0xffffffffffffffff;
        }
        #endregion
    }
}
