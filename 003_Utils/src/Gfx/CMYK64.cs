/*
 * Holds a packed 64-bit CMYK pixel with 16-bit c, m, y and k overlaying the cmyk word, and
 * converts it to an opaque RGBA32 by the same inverted-ink product as the 32-bit form, then
 * keeping the high byte.
 */
using System.Runtime.InteropServices;

namespace Utils.Gfx
{
    [StructLayoutAttribute(LayoutKind.Explicit, Pack = 1)]
    public struct CMYK64
    {
        [FieldOffset(0)]
        public ulong cmyk;
        [FieldOffset(0)]
        public ushort c;
        [FieldOffset(2)]
        public ushort m;
        [FieldOffset(4)]
        public ushort y;
        [FieldOffset(6)]
        public ushort k;  // 65535 - max

        public readonly RGBA32 GetRGBA()
        {
            // k == 65535 is black; 0 - white
            int K = 65535 - k;
            // The long cast keeps K*(65535-c), up to about 4.3e9, from overflowing int; >>8 maps
            // 16 to 8 bits, so k=0, c=0 gives 65535>>8=255.
            int r = (int)(((long)K * (65535 - c) / 65535) >> 8); // r = (1 - c) * (1 - k)
            int g = (int)(((long)K * (65535 - m) / 65535) >> 8); // g = (1 - m) * (1 - k)
            int b = (int)(((long)K * (65535 - y) / 65535) >> 8); // b = (1 - y) * (1 - k)
            return new RGBA32((byte)r, (byte)g, (byte)b, 255);
        }
    }
}
