/*
 * These enums keep a base kind in the low six bits and use 128 as a flag: ALPHA for colours,
 * ByteAligned for data, so GRAYA 129 is GRAY 1 plus 128.
 */
namespace Utils.Gfx
{
    public enum SampleColorType : int
    {
        GRAY = 1,
        GRAYA = 129,
        INDEXED = 2,
        RGB = 3,
        RGBA = 131,
        /// <summary>
        /// 67 is RGB 3 plus 64.
        /// </summary>
        RGBX = 67,
        CMY = 4,
        CMYA = 132,
        CMYK = 5,
        CMYKA = 133,
        YCbCr = 6,
        YCbCrK = 7,
        YCbCrA = 134,
        HSV = 8,
        HSL = 9,
        XYZ = 10,
        Lab = 11,
        KYMC = 12,
        Unknown = 63,
        ALPHA = 128,
    }

    public enum SampleDataType : int
    {
        UINT = 1,
        UINT_BA = 129,
        SINT = 2,
        FLOAT = 3,
        Unknown = 255,
    }

    public enum SampleFlags : int
    {
        ByteAligned = 128,
    }
}
