/*
 * Holds a packed 32-bit CMYK pixel whose c, m, y and k bytes overlay the cmyk word, and converts
 * it to an opaque RGBA32 by scaling each inverted ink by the inverted black.
 */
using System.Runtime.InteropServices;

namespace Utils.Gfx
{
    [StructLayoutAttribute(LayoutKind.Explicit, Pack = 1)]
    public struct CMYK32
    {
        [FieldOffset(0)]
        public uint cmyk;
        [FieldOffset(0)]
        public byte c;
        [FieldOffset(1)]
        public byte m;
        [FieldOffset(2)]
        public byte y;
        [FieldOffset(3)]
        public byte k;  // 255 - max

        public readonly RGBA32 GetRGBA()
        {
            // k == 255 is black; 0 - white
            int K = 255 - k;
            // Integer division truncates; e.g. k=128, c=0 gives K=127 and r=127*255/255=127, while
            // c=255 gives r=0.
            int r = (K * (255 - c) / 255); // r = (1 - c) * (1 - k)
            int g = (K * (255 - m) / 255); // g = (1 - m) * (1 - k)
            int b = (K * (255 - y) / 255); // b = (1 - y) * (1 - k)
            return new RGBA32((byte)r, (byte)g, (byte)b, 255);
        }
    }
}
