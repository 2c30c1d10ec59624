namespace Utils.Gfx
{
    public static partial class Rgb
    {
        /// <summary>
        /// Returns the raw sample or palette index at (x, y). A null buffer, out-of-range
        /// coordinates or an unsupported bpp all yield 0, which cannot be told apart from a real
        /// index 0.
        /// </summary>
        public static unsafe int GetPixelIndex(byte* bits, long width, long height, int bpp, bool gap, long x, long y)
        {
            if (bits == null || x < 0 || x >= width || y < 0 || y >= height)
                return 0;

            // Row size comes from GetLineBytes with the gap flag, so a row may be padded beyond
            // width * bpp / 8 bytes.
            byte* pix = bits + y * width.GetLineBytes(bpp, gap);
            switch (bpp)
            {
                // Sub-byte formats put the leftmost pixel in the most significant bits. For bpp 1,
                // x = 10 reads byte 1, bit 7 - 2 = 5.
                case 1: return (pix[x >> 3] >> (7 - ((int)x & 7))) & 1;
                case 2: return (pix[x >> 2] >> (6 - (((int)x & 3) << 1))) & 3;
                // Even x takes the high nibble and odd x the low nibble.
                case 4: return (x & 1) != 0 ? pix[x >> 1] & 0x0F : pix[x >> 1] >> 4;
                case 8: return pix[x];
                case 16: return ((ushort*)pix)[x];
            }
            return 0;
        }

        /// pixel holds the samples first one highest: GRAYA_16 = g << 8 | a, RGBA_32 = r << 24 | g << 16 | b << 8 | a, RGB_48 = r << 48 | g << 32 | b << 16;
        /// indexed and gray types take the index / gray value
        public static unsafe void SetPixel64(void* bits, long width, long height, PixelType pt, long stride, long x, long y, ulong pixel)
        {
            if (bits == null || x < 0 || x >= width || y < 0 || y >= height)
                return;

            // A positive stride is used as given. Zero or a negative value derives the row size,
            // and -1 asks for the gap flag.
            var sb = stride > 0 ? stride : GfxExtensions.GetLineBytes(width, pt, stride == -1L);
            byte* pix = (byte*)bits + y * sb;
            byte* pr = pix + x * pt.PT_BytesPerPixel();
            var p16 = (ushort*)pr;
            int shift;

            switch (pt)
            {
                case PixelType.MONO:
                case PixelType.INDEXED_1:
                    // Sub-byte types address pix directly, and pr is unused for them.
                    // Read-modify-write keeps the other pixels in the same byte, and only the low
                    // bits of pixel are stored.
                    pix += x >> 3;
                    shift = 7 - ((int)x & 7);
                    *pix = (byte)((*pix & ~(1 << shift)) | (((int)pixel & 1) << shift));
                    break;
                case PixelType.GRAY_2:
                case PixelType.INDEXED_2:
                    pix += x >> 2;
                    shift = 6 - (((int)x & 3) << 1);
                    *pix = (byte)((*pix & ~(3 << shift)) | (((int)pixel & 3) << shift));
                    break;
                case PixelType.GRAY_4:
                case PixelType.INDEXED_4:
                    pix += x >> 1;
                    // Even x writes the high nibble, matching GetPixelIndex.
                    shift = (x & 1) != 0 ? 0 : 4;
                    *pix = (byte)((*pix & ~(0x0F << shift)) | (((int)pixel & 0x0F) << shift));
                    break;
                case PixelType.GRAY_8:
                case PixelType.INDEXED_8:
                    *pr = (byte)pixel;
                    break;
                case PixelType.GRAY_16:
                case PixelType.INDEXED_16:
                    *p16 = (ushort)pixel;
                    break;
                case PixelType.GRAYA_16:
                    // Samples go to memory in gray/r, g, b, a order. 16-bit samples are written as
                    // native-order ushorts.
                    pr[0] = (byte)(pixel >> 8);
                    pr[1] = (byte)pixel;
                    break;
                case PixelType.GRAYA_32:
                    p16[0] = (ushort)(pixel >> 16);
                    p16[1] = (ushort)pixel;
                    break;
                // RGB_24 takes bits 31..8, the RGBA_32 layout without alpha, not the low 24 bits:
                // 0x112233FF writes 11, 22, 33.
                case PixelType.RGB_24:
                    pr[0] = (byte)(pixel >> 24);
                    pr[1] = (byte)(pixel >> 16);
                    pr[2] = (byte)(pixel >> 8);
                    break;
                case PixelType.RGBA_32:
                    pr[0] = (byte)(pixel >> 24);
                    pr[1] = (byte)(pixel >> 16);
                    pr[2] = (byte)(pixel >> 8);
                    pr[3] = (byte)pixel;
                    break;
                case PixelType.RGB_48:
                    // RGB_48 takes the top three 16-bit fields, and bits 15..0 are ignored.
                    p16[0] = (ushort)(pixel >> 48);
                    p16[1] = (ushort)(pixel >> 32);
                    p16[2] = (ushort)(pixel >> 16);
                    break;
                case PixelType.RGBA_64:
                    p16[0] = (ushort)(pixel >> 48);
                    p16[1] = (ushort)(pixel >> 32);
                    p16[2] = (ushort)(pixel >> 16);
                    p16[3] = (ushort)pixel;
                    break;
            }
        }

        /// counterpart of TryGetPixel for the direct color types
        public static unsafe bool TrySetPixel(void* bits, long width, long height, PixelType pt, long stride, long x, long y, U16x5 pixel)
        {
            // Returns false and leaves the buffer untouched on a null buffer, out-of-range
            // coordinates or any type not listed, which includes the indexed and sub-byte gray
            // types.
            if (bits == null || x < 0 || x >= width || y < 0 || y >= height)
                return false;

            var sb = stride > 0 ? stride : GfxExtensions.GetLineBytes(width, pt, stride == -1L);
            byte* pr = (byte*)bits + y * sb + x * pt.PT_BytesPerPixel();
            var p16 = (ushort*)pr;

            switch (pt)
            {
                case PixelType.RGBA_32:
                    // 8-bit targets keep the low byte and do not scale: c1 = 0x1234 stores 0x34.
                    pr[0] = (byte)pixel.c1;
                    pr[1] = (byte)pixel.c2;
                    pr[2] = (byte)pixel.c3;
                    pr[3] = (byte)pixel.c4;
                    break;
                case PixelType.RGBA_64:
                    p16[0] = pixel.c1;
                    p16[1] = pixel.c2;
                    p16[2] = pixel.c3;
                    p16[3] = pixel.c4;
                    break;
                case PixelType.RGB_24:
                    pr[0] = (byte)pixel.c1;
                    pr[1] = (byte)pixel.c2;
                    pr[2] = (byte)pixel.c3;
                    break;
                case PixelType.RGB_48:
                    p16[0] = pixel.c1;
                    p16[1] = pixel.c2;
                    p16[2] = pixel.c3;
                    break;
                // Gray-alpha types store c1 as gray and c4 as alpha. c2 and c3 are ignored.
                case PixelType.GRAYA_16:
                    pr[0] = (byte)pixel.c1;
                    pr[1] = (byte)pixel.c4;
                    break;
                case PixelType.GRAYA_32:
                    p16[0] = pixel.c1;
                    p16[1] = pixel.c4;
                    break;
                case PixelType.GRAY_8:
                    pr[0] = (byte)pixel.c1;
                    break;
                case PixelType.GRAY_16:
                    p16[0] = pixel.c1;
                    break;
                default:
                    return false;
            }
            return true;
        }
    }
}
