/*
 * Defines RGBA pixels with 8-bit, 16-bit and float channels. The integer forms overlay their
 * channels on a packed rgba word, so writing either the word or a channel changes the other;
 * conversions narrow by keeping high bytes, widen through Rgb.RGBA32_2_RGBA64, and intensity comes
 * from GfxExtensions.
 */
using System.Runtime.InteropServices;

namespace Utils.Gfx
{
    /// <summary>
    /// r sits at offset 0, so which bits of rgba hold each channel follows the machine's byte
    /// order.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct RGBA32
    {
        [FieldOffset(0)]
        public uint rgba;
        [FieldOffset(0)]
        public byte r;
        [FieldOffset(1)]
        public byte g;
        [FieldOffset(2)]
        public byte b;
        [FieldOffset(3)]
        public byte a;

        /// <summary>
        /// The channels are zeroed so every field is assigned, then rgba overwrites all four bytes
        /// at once.
        /// </summary>
        public RGBA32(uint color)
        {
            r= 0;
            g= 0;
            b= 0;
            a= 0;
            rgba= color;
        }
        /// <summary>
        /// Each int keeps only its low byte, so 300 becomes 44.
        /// </summary>
        public RGBA32(int r, int g, int b, int a)
        {
            rgba=0;
            this.r= (byte)r;
            this.g= (byte)g;
            this.b= (byte)b;
            this.a= (byte)a;
        }

        /// <summary>
        /// Keeps the high byte of every channel, alpha included.
        /// </summary>
        public RGBA32(RGBA64 rgba64)
        {
            rgba=0;
            r= (byte)(rgba64.r >> 8);
            g= (byte)(rgba64.g >> 8);
            b= (byte)(rgba64.b >> 8);
            a= (byte)(rgba64.a >> 8);
        }

        /// <summary>
        /// GfxExtensions.ToGrayscale computes the value, which is narrowed to a byte.
        /// </summary>
        public byte GetIntensity()
        {
            return (byte)GfxExtensions.ToGrayscale(r, g, b);
        }

        public byte GetAverageIntensity()
        {
            return (byte)GfxExtensions.ToAverageGrayscale(r, g, b);
        }
        public static RGBA32 FromUInt(uint color)
        {
            return new RGBA32(color);
        }
        /// <summary>
        /// The int's bits are reused unchanged, so negative values are accepted.
        /// </summary>
        public static RGBA32 FromInt(int color)
        {
            return new RGBA32((uint)color);
        }
    }

    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct RGBA64
    {
        [FieldOffset(0)]
        public ulong rgba;
        [FieldOffset(0)]
        public ushort r;
        [FieldOffset(2)]
        public ushort g;
        [FieldOffset(4)]
        public ushort b;
        [FieldOffset(6)]
        public ushort a;

        public RGBA64(int r, int g, int b, int a)
        {
            rgba=0;
            this.r= (ushort)r;
            this.g= (ushort)g;
            this.b= (ushort)b;
            this.a= (ushort)a;
        }

        public RGBA64(ulong rgba64)
        {
            r= 0;
            g= 0;
            b= 0;
            a= 0;
            rgba= rgba64;
        }

        /// <summary>
        /// The packed word is widened as a whole by Rgb.RGBA32_2_RGBA64, which sets all four
        /// channels.
        /// </summary>
        public RGBA64(RGBA32 rgba32)
        {
            r= 0;
            g= 0;
            b= 0;
            a= 0;
            rgba = Rgb.RGBA32_2_RGBA64(rgba32.rgba);
        }

        /// <summary>
        /// Alpha is set fully opaque since RGB48 carries none.
        /// </summary>
        public RGBA64(RGB48 rgb48)
        {
            rgba=0;
            r= rgb48.r;
            g= rgb48.g;
            b= rgb48.b;
            a= 65535;
        }

        public void Assign(RGBA32 rgba32)
        {
            rgba= Rgb.RGBA32_2_RGBA64(rgba32.rgba);
        }
        public ushort GetIntensity()
        {
            return (ushort)GfxExtensions.ToGrayscale(r, g, b);
        }

        public ushort GetAverageIntensity()
        {
            return (ushort)GfxExtensions.ToAverageGrayscale(r, g, b);
        }
        /// <summary>
        /// Does in place what the RGB48 constructor does, alpha forced to 65535.
        /// </summary>
        public void FromRGB48(RGB48 color)
        {
            r= color.r;
            g= color.g;
            b= color.b;
            a= 65535;
        }
    }


    /// <summary>
    /// Holds four float channels; built from RGB96F it gets alpha 1f.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct RGBA128F
    {
        [FieldOffset(0)]
        public float r;
        [FieldOffset(4)]
        public float g;
        [FieldOffset(8)]
        public float b;
        [FieldOffset(12)]
        public float a;

        public RGBA128F(float r, float g, float b, float a)
        {
            this.r= r;
            this.g= g;
            this.b= b;
            this.a= a;
        }

        public RGBA128F(RGB96F rgb96f)
        {
            r= rgb96f.r;
            g= rgb96f.g;
            b= rgb96f.b;
            a= 1f;
        }
    }
}
