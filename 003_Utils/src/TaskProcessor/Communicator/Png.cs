/*
 * Defines the save settings for PNG and BMP output. Each constructor sets the picture format, uses
 * 24-bit RGB as both the current and default pixel type, and turns off the shared options for size
 * reduction, OCR, multipage, splitting, insertion, combined file and thumbnails. Get and Set only
 * pass through to the base, so neither format stores keys of its own. For PNG, a format-specific
 * list of pixel-type choices is set before calling the base Set_Format_PIL.
 */
using System;
using Utils;
using Utils.Controls;
using Utils.Gfx;

namespace TaskProcessor.Communicator
{
    public class Png_SaveSettings : FormatSaveSettings
    {
        public override FileType FileType { get; protected set; } = FileType.Png;

        public Png_SaveSettings()
        {
            PictureFormat = PictureFormat.PNG;
            PixelType = DefPixelType = PixelType.RGB_24;
            // PNG starts with Flate compression level 70, while BMP sets this to its default.
            FlateCompressionLevel = 70;

            MinSize = Ocr = default;
            MultipageType = default;
            SplitMode = default;
            SplitStep = InsertTo = default;
            CombineFile = null;
            CreateThumbnail = default;
        }
        public override void Get(IniFile ini, string section)
        {
            base.Get(ini, section);
        }

        public override void Set(IniFile ini, string section)
        {
            base.Set(ini, section);
        }

        public override void Set_Format_PIL(PropertyItemList lst, in IniFile from, string section, string g = null)
        {
            // These labelled values replace the inherited availPixelTypes before the base call
            // runs; the numbers are kept exactly as given.
            availPixelTypes = new()
            {
                Tuple.Create("64 (True color, RGBA)", (int)-2097085424), Tuple.Create("48 (True color, RGB)", 50397968), Tuple.Create("32 (True color, RGBA)", (int)-2097085432),
                Tuple.Create("24 (True color, RGB)", 50397960), Tuple.Create("8 (Indexed)", 33620232), Tuple.Create("4 (Indexed)", 33620228),
                Tuple.Create("2 (Indexed)", 33620226), Tuple.Create("1 (Indexed)", 33620225), Tuple.Create("32 (Gray Alpha)", (int)-2130640368),
                Tuple.Create("16 (Gray Alpha)", (int)-2130640376), Tuple.Create("16 (Grayscale)", 16843024), Tuple.Create("8 (Grayscale)", 16843016),
                Tuple.Create("4 (Grayscale)", 16843012), Tuple.Create("2 (Grayscale)", 16843010), Tuple.Create("1 (Mono)", 16843009),
            };
            base.Set_Format_PIL(lst, in from, section, g);
        }
    }

    public class Bmp_SaveSettings : FormatSaveSettings
    {
        public override FileType FileType { get; protected set; } = FileType.Bmp;

        public Bmp_SaveSettings()
        {
            PictureFormat = PictureFormat.BMP;
            PixelType = DefPixelType = PixelType.RGB_24;
            FlateCompressionLevel = default;

            MinSize = Ocr = default;
            MultipageType = default;
            SplitMode = default;
            SplitStep = InsertTo = default;
            CombineFile = null;
            CreateThumbnail = default;
        }
        public override void Get(IniFile ini, string section)
        {
            base.Get(ini, section);
        }

        public override void Set(IniFile ini, string section)
        {
            base.Set(ini, section);
        }
    }
}
