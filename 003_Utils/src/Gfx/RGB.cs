/*
 * Defines 8-bit and 16-bit-per-channel RGB pixels without alpha, with conversions between them and
 * to and from RGBA32 and RGBA64. Narrowing from 16 to 8 bits keeps the high byte of each channel,
 * widening goes through Rgb.Sample_8to16, and alpha is dropped whenever an RGBA value is assigned.
 */
using System.Runtime.InteropServices;

namespace Utils.Gfx
{
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct RGB24
    {
        [FieldOffset(0)]
        public byte r;
        [FieldOffset(1)]
        public byte g;
        [FieldOffset(2)]
        public byte b;

        public RGB24(byte r, byte g, byte b)
        {
            this.r= r;
            this.g= g;
            this.b= b;
        }
        /// <summary>
        /// Keeps the high byte of each channel, so 0xABCD becomes 0xAB.
        /// </summary>
        public RGB24(RGB48 rgb)
        {
            r= (byte)(rgb.r >> 8);
            g= (byte)(rgb.g >> 8);
            b= (byte)(rgb.b >> 8);
        }
        /// <summary>
        /// Puts r in the top byte and b in the third, leaving the lowest byte zero; e.g. r=1, g=2,
        /// b=3 gives 0x01020300.
        /// </summary>
        public uint ToUInt()
        {
            return ((uint)r<<24) | ((uint)g<<16) | ((uint)b<<8);
        }
        public static RGB24 FromUInt(uint color)
        {
            // Reverses ToUInt; the lowest byte of color is ignored.
            return new RGB24((byte)(color >> 24), (byte)(color >> 16), (byte)(color >> 8));
        }
        public void Assign(RGB48 rgb48)
        {
            r= (byte)(rgb48.r >> 8);
            g= (byte)(rgb48.g >> 8);
            b= (byte)(rgb48.b >> 8);
        }
        public void Assign(RGBA32 rgba32)
        {
            r = rgba32.r;
            g = rgba32.g;
            b = rgba32.b;
        }
        /// <summary>
        /// Alpha is discarded, as in the RGBA32 overload.
        /// </summary>
        public void Assign(RGBA64 rgba64)
        {
            r= (byte)(rgba64.r >> 8);
            g= (byte)(rgba64.g >> 8);
            b= (byte)(rgba64.b >> 8);
        }

        public readonly bool IsEqual(RGB24 rhs)
        {
            return r==rhs.r && g==rhs.g && b==rhs.b;
        }
    }

    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct RGB48
    {
        [FieldOffset(0)]
        public ushort r;
        [FieldOffset(2)]
        public ushort g;
        [FieldOffset(4)]
        public ushort b;

        public RGB48(ushort r, ushort g, ushort b)
        {
            this.r= r;
            this.g= g;
            this.b= b;
        }
        /// <summary>
        /// Reads r from the top 16 bits down to b in bits 16..31; the lowest 16 bits are ignored,
        /// matching ToULong.
        /// </summary>
        public RGB48(ulong color)
        {
            r= (ushort)(color >> 48);
            g= (ushort)(color >> 32);
            b= (ushort)(color >> 16);
        }
        public ulong ToULong()
        {
            return (((ulong)r << 48) | ((ulong)g << 32) | ((ulong)b << 16));
        }
        public static RGB48 FromULong(ulong color)
        {
            return new RGB48((ushort)(color >> 48), (ushort)(color >> 32), (ushort)(color >> 16));
        }
        public readonly bool IsEqual(RGB48 rhs)
        {
            return r==rhs.r && g==rhs.g && b==rhs.b;
        }

        /// <summary>
        /// Applies Swab to each channel and returns a new value, leaving this one unchanged.
        /// </summary>
        public RGB48 Swab() // Swap order of bytes
        {
            return new RGB48()
            {
                r= r.Swab(),
                g= g.Swab(),
                b= b.Swab()
            };
        }

        /// <summary>
        /// Widens each 8-bit channel through Rgb.Sample_8to16 and drops alpha.
        /// </summary>
        public void Assign(RGBA32 rgba32)
        {
            r= Rgb.Sample_8to16(rgba32.r);
            g= Rgb.Sample_8to16(rgba32.g);
            b= Rgb.Sample_8to16(rgba32.b);
        }

        public void Assign(RGB48 rgb48)
        {
            r = rgb48.r;
            g = rgb48.g;
            b = rgb48.b;
        }

        /// <summary>
        /// Copies the 16-bit channels directly; alpha is dropped.
        /// </summary>
        public void Assign(RGBA64 rgba64)
        {
            r = rgba64.r;
            g = rgba64.g;
            b = rgba64.b;
        }
    }
}
