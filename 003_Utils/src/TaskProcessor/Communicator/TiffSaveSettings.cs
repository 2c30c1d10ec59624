/*
 * Holds TIFF output options and saves them to an IniFile section in Get and Set, after the base's
 * shared options. The options cover compression, JPEG quality and chroma sampling, bit fill order,
 * photometric setting for mono, T4 options, BigTIFF, byte order, strips or tiles, and predictor.
 * Validate adjusts the chosen compression to fit the pixel type: an automatic or out-of-range code
 * becomes fax T6 for mono and Adobe Flate for everything else, JPEG on mono becomes fax T6, and
 * fax on non-mono becomes Adobe Flate. Set_Format_PIL supplies the TIFF pixel-type choices and
 * then adds one editor item per option, using the same key names as Get and Set.
 */
using System;
using System.Collections.Generic;
using Utils;
using Utils.Controls;
using Utils.Gfx;
using Utils.Localization;

namespace TaskProcessor.Communicator
{
    public class Tiff_SaveSettings : FormatSaveSettings
    {
        /// <summary>
        /// Editor values: 0 is as is, 1 is min is white, 2 is min is black.
        /// </summary>
        public int PhotometricMono { get; set; } = 0;
        public TiffCompression Compression { get; set; } = TiffCompression.cmprsAuto;
        public int JpegQuality { get; set; } = 85;
        /// <summary>
        /// Set writes this value as eight hex digits, so 0x22212122 is stored as 22212122.
        /// </summary>
        public uint JpegSampling { get; set; } = 0x11_11_1111; // 1:1:1 (11:11:11)
        public int T4Options { get; set; }
        /// <summary>
        /// The editor lists 1 as msb to lsb and 2 as lsb to msb.
        /// </summary>
        public int FillOrder { get; set; } = 1;
        public bool IsBigTIFF { get; set; } // false
        public bool Littleendian { get; set; } = true;
        public bool MultiStrip { get; set; } = true;
        public bool Tiled { get; set; }
        public bool LZW_Flate_Predictor { get; set; } = true;
        public bool LeaveSrcColorspaceAsIs { get; set; } = true;

        public override FileType FileType { get; protected set; } = FileType.Tiff;

        public Tiff_SaveSettings()
        {
            PictureFormat = PictureFormat.TIFF;
            PixelType = DefPixelType = PixelType.RGB_24;
            FlateCompressionLevel = 70;
            // Multipage output is kept as is, splitting is by pages, InsertTo is -1, and the
            // combined output is named Combined.tif.
            MultipageType = Utils.MultipageType.AsIs;
            SplitMode = Utils.SplitMode.ByPages;
            InsertTo = -1;
            DefaultCombineFile = CombineFile = "Combined.tif";

            // Size minimisation and OCR are turned off.
            MinSize = Ocr = default;
        }

        public override void Get(IniFile ini, string section)
        {
            base.Get(ini, section);
            // A missing key falls back to cmprsAuto, which Validate turns into a concrete scheme.
            Compression = (TiffCompression)ini.GetInt(section, "Compression", (int)TiffCompression.cmprsAuto);
            JpegQuality = ini.GetInt(section, "JpegQuality", 85);
            // Read as an unsigned value; Set writes this key in hex.
            JpegSampling = ini.GetUInt(section, "JpegSampling", 0x11_11_1111u);
            FillOrder = ini.GetInt(section, "FillOrder", 1);
            PhotometricMono = ini.GetInt(section, "PhotometricMono", 0);
            T4Options = ini.GetInt(section, "T4Options", 0);
            IsBigTIFF = ini.GetBool(section, "IsBigTIFF", false);
            Littleendian = ini.GetBool(section, "Littleendian", true);
            Tiled = ini.GetBool(section, "Tiled", false);
            MultiStrip = ini.GetBool(section, "MultiStrip", true);
            LZW_Flate_Predictor = ini.GetBool(section, "LZW_Flate_Predictor", true);
            LeaveSrcColorspaceAsIs = ini.GetBool(section, "LeaveSrcColorspaceAsIs", false);
        }
        public override void Set(IniFile ini, string section)
        {
            base.Set(ini, section);
            ini.SetInt(section, "Compression", (int)Compression);
            ini.SetInt(section, "JpegQuality", JpegQuality);
            // The {0:X8} format writes eight uppercase hex digits, for example 11111111 for the
            // default.
            ini.SetUInt(section, "JpegSampling", JpegSampling, 0, "{0:X8}");
            ini.SetInt(section, "FillOrder", FillOrder);
            ini.SetInt(section, "PhotometricMono", PhotometricMono);
            ini.SetInt(section, "T4Options", T4Options);
            ini.SetBool(section, "IsBigTIFF", IsBigTIFF);
            ini.SetBool(section, "Littleendian", Littleendian);
            ini.SetBool(section, "Tiled", Tiled);
            ini.SetBool(section, "MultiStrip", MultiStrip);
            ini.SetBool(section, "LZW_Flate_Predictor", LZW_Flate_Predictor);
            ini.SetBool(section, "LeaveSrcColorspaceAsIs", LeaveSrcColorspaceAsIs);
        }
        protected override void Validate()
        {
            // These local helpers group the three fax schemes and the two JPEG schemes.
            bool IsFaxCmprs() => Compression is TiffCompression.cmprsFAX_MH or TiffCompression.cmprsFAX_T4 or TiffCompression.cmprsFAX_T6;
            bool IsJpgCmprs() => Compression is TiffCompression.cmprsOJPEG or TiffCompression.cmprsJPEG;
            // Because && binds tighter than ||, the reset applies when Compression is cmprsAuto,
            // or when it lies outside 1..8 and is also none of Flate, FAX_MH_WA, Packbits and
            // JBIG. For example, LZW (5) and Packbits go on to the switch, while cmprsAuto is
            // reset.
            if (Compression == TiffCompression.cmprsAuto
                || ((int)Compression < 1 || (int)Compression > 8) && Compression != TiffCompression.cmprsFlate
                    && Compression is not (TiffCompression.cmprsFAX_MH_WA or TiffCompression.cmprsPackbits or TiffCompression.cmprsJBIG))
            {
                // The reset returns right away, so the pixel-type checks below are skipped; the
                // two values chosen here already suit their pixel types.
                Compression = PixelType == PixelType.MONO ? TiffCompression.cmprsFAX_T6 : TiffCompression.cmprsAdobeFlate;
                return;
            }
            switch (PixelType)
            {
                case PixelType.MONO:
                    // JPEG (codes 6 and 7 in the editor list) on a MONO image becomes fax T6;
                    // every other scheme is kept.
                    if (IsJpgCmprs()) // JPEG is not possible for 1 bit tiff
                        Compression = TiffCompression.cmprsFAX_T6;
                    break;

                default:
                    // Any of the three fax schemes on a non-mono pixel type becomes Adobe Flate.
                    if (IsFaxCmprs())
                        Compression = TiffCompression.cmprsAdobeFlate;
                    break;
            }
        }


        public override void Set_Format_PIL(PropertyItemList lst, in IniFile from, string section, string g = null)
        {
            // TIFF-specific pixel-type choices replace the inherited list before the base call;
            // the numbers are kept exactly as given.
            availPixelTypes = new List<Tuple<string, int>>() {
                Tuple.Create("64 (True color, RGBA)", (int)-2097085424), Tuple.Create("48 (True color, RGB)", 50397968), Tuple.Create("32 (True color, RGBA)", (int)-2097085432),
                Tuple.Create("32 (True color, CMYK)", 83952648), Tuple.Create("24 (True color, RGB)", 50397960), Tuple.Create("8 (Indexed)", 33620232),
                Tuple.Create("4 (Indexed)", 33620228), Tuple.Create("8 (Grayscale)", 16843016), Tuple.Create("4 (Grayscale)", 16843012),
                Tuple.Create("1 (Mono)", 16843009)
            };
            base.Set_Format_PIL(lst, in from, section, g);
            // The start value comes from this object's LeaveSrcColorspaceAsIs property, while the
            // items below read theirs from the ini; the reset default is false.
            lst.AddBool(g, section, "LeaveSrcColorspaceAsIs",
                T._("Keep the color space of the original image as it is (if possible)"),
                LeaveSrcColorspaceAsIs, false);

            // cmprsAuto heads the list as -Default-; codes 1 to 8 form the range that Validate
            // accepts without checking the exception list.
            List<Tuple<string, int>> cmpValues = new()
            {
                Tuple.Create("-Default-", (int)TiffCompression.cmprsAuto),
                Tuple.Create("None", 1), Tuple.Create("CCITT RLE (T.4)", 2), Tuple.Create("CCITT RLE word aligned", 0x80_03),
                Tuple.Create("CCITT Fax3 (T.4)", 3), Tuple.Create("CCITT Fax4 (T.6)", 4), Tuple.Create("LZW", 5), Tuple.Create("JPEG; rev 6.0", 6),
                Tuple.Create("JPEG; rev 6.0+", 7), Tuple.Create("Packbits", 0x80_05), Tuple.Create("Flate", 8), Tuple.Create("JBIG", 0x87_65)
            };
            lst.AddListBox(g, section, "Compression", T._("Compression"), from.GetInt(section, "Compression", (int)TiffCompression.cmprsAuto), (int)TiffCompression.cmprsAuto, cmpValues);
            // Ranges from 25 to 100 in steps of 1 and is shown with a percent sign; the default 85
            // matches Get.
            lst.AddLongUpDown(g, section, "JpegQuality", T._("JPEG quality"), from.GetInt(section, "JpegQuality", 85), 85L, 25, 100, 1, format: "{0}%");

            // Each label shows a ratio followed by the digit groups of its value, in the same
            // grouping as the eight hex digits Set writes.
            var chromaSubsampling = new List<Tuple<string, int>>{
                Tuple.Create("1:1:1 (11:11:11)", 0x11_11_1111),
                Tuple.Create("4:2:2 (22:21:21)", 0x22_21_2122),
                Tuple.Create("4:2:2 (22:21:12)", 0x22_21_1222),
                Tuple.Create("4:2:2 (22:12:21)", 0x22_12_2122),
                Tuple.Create("4:2:2 (22:12:12)", 0x22_12_1222),
                Tuple.Create("4:2:1 (22:21:11)", 0x22_21_1122),
                Tuple.Create("4:2:1 (22:12:11)", 0x22_12_1122),
                Tuple.Create("4:1:2 (22:11:21)", 0x22_11_2122),
                Tuple.Create("4:1:2 (22:11:12)", 0x22_11_1222),
                Tuple.Create("4:4:2 (22:22:21)", 0x22_22_2122),
                Tuple.Create("4:4:2 (22:22:12)", 0x22_22_1222),
                Tuple.Create("4:4:1 (22:22:11)", 0x22_22_1122),
                Tuple.Create("4:1:1 (22:11:11)", 0x22_11_1122),
                Tuple.Create("2:1:1 (21:11:11)", 0x21_11_1121),
                Tuple.Create("2:1:1 (12:11:11)", 0x12_11_1112),
                Tuple.Create("2:2:2 (21:21:21)", 0x21_21_2121),
            };
            // Read here with GetInt and a cast, while Get uses GetUInt; every value in the list
            // fits in a positive int.
            lst.AddListBox(g, section, "JpegSampling", T._("JPEG sampling"), from.GetInt(section, "JpegSampling", (int)0x11_11_1111), 0x11_11_1111, chromaSubsampling);

            lst.AddListBox(g, section, "FillOrder", T._("Fill order"), from.GetInt(section, "FillOrder", 1), 1, new List<Tuple<string, int>> {
                Tuple.Create("msb to lsb", 1), Tuple.Create("lsb tp msb", 2)});
            // The list order differs from the value order: min is black is 2 and min is white is
            // 1.
            lst.AddListBox(g, section, "PhotometricMono", T._("Photometric mono"), from.GetInt(section, "PhotometricMono", 0), 0, new List<Tuple<string, int>> {
                Tuple.Create("as is",  0), Tuple.Create("min is black", 2), Tuple.Create("min is white", 1)});
            lst.AddInt(g, section, "T4Options", T._("T4 options"), from.GetInt(section, "T4Options", 0), 0);
            lst.AddBool(g, section, "IsBigTIFF", T._("Is big TIFF"), from.GetBool(section, "IsBigTIFF", false), false);
            lst.AddBool(g, section, "Littleendian", T._("Little-endian"), from.GetBool(section, "Littleendian", true), true);
            lst.AddBool(g, section, "Tiled", T._("Tiled"), from.GetBool(section, "Tiled", false), false);
            lst.AddBool(g, section, "MultiStrip", T._("Multi strip"), from.GetBool(section, "MultiStrip", true), true);
            lst.AddBool(g, section, "LZW_Flate_Predictor", T._("Use LZW/Flate predictor"), from.GetBool(section, "LZW_Flate_Predictor", true), true);
        }
    }
}
