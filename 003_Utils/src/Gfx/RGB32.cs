/*
 * Converts, copies, reads and blends pixels held in managed arrays or raw pointers, at 8 or 16
 * bits per channel. Indexed data is expanded through a palette, either in bulk by Copy_Idx_2_RGBX
 * or one pixel at a time by RGBAGetPixel2 and TryGetPixel. Those two address a row at y times the
 * stride and then step into it by a bit, nibble or byte offset that depends on depth. Grayscale
 * palettes and the sub-byte gray types share LinearEquation to spread small sample ranges over
 * 0..255. The blend routines walk source and destination in step and overwrite the destination in
 * place. None of the pointer methods receives a buffer length, so callers must size buffers for
 * the pixels requested.
 */
namespace Utils.Gfx
{
    public static partial class Rgb
    {
        /// <summary>
        /// Maps any pixel type to the RGB or RGBA format wide enough for its samples. Up to 8 bits
        /// per sample gives the 24- or 32-bit form, and anything wider gives the 48- or 64-bit
        /// form; alpha is kept only if the source has it.
        /// </summary>
        public static PixelType GetRGBFromUnsupportedPixelType(PixelType srcPixelType) =>
            srcPixelType.PT_HasAlpha() ?
                (srcPixelType.PT_BitsPerSample() <= 8 ? PixelType.RGBA_32 : PixelType.RGBA_64) :
                (srcPixelType.PT_BitsPerSample() <= 8 ? PixelType.RGB_24 : PixelType.RGB_48);

        /// <summary>
        /// Reads the input with red in the top byte and alpha in the bottom byte, and widens each
        /// channel into its own 16-bit lane in the same order. For example, 0xFF8000C0 becomes
        /// 0xFFFF80800000C0C0.
        /// </summary>
        public static ulong RGBA32_2_RGBA64(uint rgba32)
        {
            // Repeats the byte in both halves of the lane, so 0xFF maps to 0xFFFF rather than
            // 0xFF00.
            static ulong U16(uint v) => ((ulong)v << 8) | v;
            uint r = (rgba32 >> 24) & 0xFF;
            uint g = (rgba32 >> 16) & 0xFF;
            uint b = (rgba32 >> 8) & 0xFF;
            uint a = (rgba32 >> 0) & 0xFF;
            return (U16(r) << 48) | (U16(g) << 32) | (U16(b) << 16) | U16(a);
        }

        /// <summary>
        /// Keeps only the high byte of each 16-bit lane, so it truncates rather than rounds; a lane
        /// of 0x80FF gives 0x80. Applied to the output of RGBA32_2_RGBA64, it returns the original
        /// value.
        /// </summary>
        public static uint RGBA64_2_RGBA32(ulong rgba64)
        {
            ulong r = (rgba64 >> 56) & 0xFF;
            ulong g = (rgba64 >> 40) & 0xFF;
            ulong b = (rgba64 >> 24) & 0xFF;
            ulong a = (rgba64 >> 8) & 0xFF;
            return (uint)((r << 24) | (g << 16) | (b << 8) | a);
        }

        /// <summary>
        /// Does nothing, and reports nothing, when either array is null or empty or when count
        /// exceeds either length. Otherwise it copies count pixels and overwrites each copied
        /// pixel's alpha with the given value.
        /// </summary>
        public static void Copy_RGBA32(RGBA32[] src, RGBA32[] dst, long count, byte alpha)
        {
            if (!src.IsNullOrEmpty() && !dst.IsNullOrEmpty() && count <= src.Length && count <= dst.Length)
            {
                for (long i = 0; i < count; i++)
                {
                    dst[i] = src[i];
                    dst[i].a = alpha;
                }
            }
        }

        /// <summary>
        /// Uses the same guard as the overload above, but the copied pixels keep their own alpha.
        /// </summary>
        public static void Copy_RGBA32(RGBA32[] src, RGBA32[] dst, long count)
        {
            if (!src.IsNullOrEmpty() && !dst.IsNullOrEmpty() && count <= src.Length && count <= dst.Length)
            {
                for (long i = 0; i < count; i++)
                    dst[i] = src[i];
            }
        }

        /// <summary>
        /// Uses the same guard as Copy_RGBA32, and fills each destination pixel by calling
        /// RGBA64.FromRGB48 on the matching RGB48 source entry.
        /// </summary>
        public static void Copy_RGBA64(RGB48[] src, RGBA64[] dst, long count)
        {
            if (!src.IsNullOrEmpty() && !dst.IsNullOrEmpty() && count <= src.Length && count <= dst.Length)
            {
                for (long i = 0; i < count; i++)
                    dst[i].FromRGB48(src[i]);
            }
        }

        //Copy Indexed pixels to RGB
        public static unsafe void Copy_Idx_2_RGBX(byte* idx, RGBA32[] pal, long count, int bpp, byte* dst, int dstBpp)
        {
            // Expands count palette indices from idx into dst, writing r, g, b and, for 32 bits, a
            // as consecutive bytes. A dstBpp other than 24 or 32 writes nothing but still consumes
            // indices. A bpp other than 1, 2, 8 or 16 writes nothing at all.
            switch (bpp)
            {
                case 1:
                    {
                        // With fewer than two palette entries, 1-bit data falls back to two fixed
                        // colors, one for clear bits and one for set bits.
                        RGBA32 cFalse = pal.Length >= 2 ? pal[0] : RGBA32.FromUInt(0xFF000000);
                        RGBA32 cTrue = pal.Length >= 2 ? pal[1] : RGBA32.FromUInt(0xFFFFFFFF);

                        for (long i = 0; i < count; i++)
                        {
                            // Bits are read most significant first: pixel i uses byte i/8 and bit
                            // 7 - i%8, so pixel 0 is the 0x80 bit of the first byte.
                            int m = (int)i % 8;
                            RGBA32 color = ((idx[i >> 3] & (1 << (7 - m))) != 0) ? cTrue : cFalse;
                            switch (dstBpp)
                            {
                                case 24:
                                    *dst++ = color.r;
                                    *dst++ = color.g;
                                    *dst++ = color.b;
                                    break;
                                case 32:
                                    *dst++ = color.r;
                                    *dst++ = color.g;
                                    *dst++ = color.b;
                                    *dst++ = color.a;
                                    break;
                            }
                        }
                        break;
                    }
                case 2:
                    {
                        RGBA32 color;
                        // Each byte holds four 2-bit indices, taken from the high pair down. count
                        // is tested after every pixel so the loop can stop in mid-byte, and idx
                        // advances only after all four pairs are used.
                        while (true)
                        {
                            color = pal[((*idx) >> 6) & 3];
                            switch (dstBpp)
                            {
                                case 24:
                                    *dst++ = color.r;
                                    *dst++ = color.g;
                                    *dst++ = color.b;
                                    break;
                                case 32:
                                    *dst++ = color.r;
                                    *dst++ = color.g;
                                    *dst++ = color.b;
                                    *dst++ = color.a;
                                    break;
                            }
                            if (--count == 0)
                                break;

                            color = pal[((*idx) >> 4) & 3];
                            switch (dstBpp)
                            {
                                case 24:
                                    *dst++ = color.r;
                                    *dst++ = color.g;
                                    *dst++ = color.b;
                                    break;
                                case 32:
                                    *dst++ = color.r;
                                    *dst++ = color.g;
                                    *dst++ = color.b;
                                    *dst++ = color.a;
                                    break;
                            }
                            if (--count == 0)
                                break;

                            color = pal[((*idx) >> 2) & 3];
                            switch (dstBpp)
                            {
                                case 24:
                                    *dst++ = color.r;
                                    *dst++ = color.g;
                                    *dst++ = color.b;
                                    break;
                                case 32:
                                    *dst++ = color.r;
                                    *dst++ = color.g;
                                    *dst++ = color.b;
                                    *dst++ = color.a;
                                    break;
                            }
                            if (--count == 0)
                                break;

                            color = pal[((*idx) >> 0) & 3];
                            switch (dstBpp)
                            {
                                case 24:
                                    *dst++ = color.r;
                                    *dst++ = color.g;
                                    *dst++ = color.b;
                                    break;
                                case 32:
                                    *dst++ = color.r;
                                    *dst++ = color.g;
                                    *dst++ = color.b;
                                    *dst++ = color.a;
                                    break;
                            }
                            if (--count == 0)
                                break;

                            idx++;
                        }//while
                        break;
                    }
                case 8:
                    {
                        // One byte per index, so pal needs an entry for every index value that
                        // occurs in the data.
                        while (count-- > 0)
                        {
                            RGBA32 color = pal[*idx++];
                            switch (dstBpp)
                            {
                                case 24:
                                    *dst++ = color.r;
                                    *dst++ = color.g;
                                    *dst++ = color.b;
                                    break;
                                case 32:
                                    *dst++ = color.r;
                                    *dst++ = color.g;
                                    *dst++ = color.b;
                                    *dst++ = color.a;
                                    break;
                            }
                        }
                        break;
                    }
                case 16:
                    {
                        // wdst reads the source as 16-bit values, and each is reduced to its high
                        // byte, so 0x12AB selects palette entry 0x12.
                        ushort* wdst = (ushort*)idx;
                        while (count-- > 0)
                        {
                            RGBA32 color = pal[(*wdst++) >> 8];
                            switch (dstBpp)
                            {
                                case 24:
                                    *dst++ = color.r;
                                    *dst++ = color.g;
                                    *dst++ = color.b;
                                    break;
                                case 32:
                                    *dst++ = color.r;
                                    *dst++ = color.g;
                                    *dst++ = color.b;
                                    *dst++ = color.a;
                                    break;
                            }
                        }
                        break;
                    }
            }//switch
        }

        public static unsafe void Copy_Idx_2_RGBX(byte* idx, RGBA64[] pal, long count, int bpp, byte* dst, int dstBpp)
        {
            // Only 16-bit indices are handled, and each is used whole as the palette index. For
            // 24- and 32-bit output each channel keeps its high byte and goes out through dst. For
            // 48- and 64-bit output full channels go out through sDst. Each cursor advances only
            // in its own cases.
            switch (bpp)
            {
                case 16:
                    {
                        ushort* sSrc = (ushort*)idx;
                        ushort* sDst = (ushort*)dst;

                        while (count-- > 0)
                        {
                            RGBA64 color = pal[*(sSrc)++];
                            switch (dstBpp)
                            {
                                case 24:
                                    *(dst++) = (byte)(color.r >> 8);
                                    *(dst++) = (byte)(color.g >> 8);
                                    *(dst++) = (byte)(color.b >> 8);
                                    break;
                                case 32:
                                    *(dst++) = (byte)(color.r >> 8);
                                    *(dst++) = (byte)(color.g >> 8);
                                    *(dst++) = (byte)(color.b >> 8);
                                    *(dst++) = (byte)(color.a >> 8);
                                    break;
                                case 48:
                                    *(sDst++) = color.r;
                                    *(sDst++) = color.g;
                                    *(sDst++) = color.b;
                                    break;
                                case 64:
                                    *(sDst++) = color.r;
                                    *(sDst++) = color.g;
                                    *(sDst++) = color.b;
                                    *(sDst++) = color.a;
                                    break;
                            }//switch
                        }//while
                        break;
                    }
            }//switch

        }//Copy_Idx_2_RGBX

        //Grayscale conversion based on:
        // http://en.wikipedia.org/wiki/Grayscale
        public static void SetGrayscalePalette(RGBA32[] rgb, int count, bool ascending = true)
        {
            // Leaves the palette untouched for a null or empty array, for a count larger than the
            // array or than 256, and, through the top check, for a count of 0 or 1.
            if (rgb.IsNullOrEmpty() || count > rgb.Length || count > 256) return;

            // top is the last index and the divisor for LinearEquation, so entries span exactly 0
            // to 255; a count of 4 gives 0, 85, 170 and 255.
            int top = count - 1;
            if (top <= 0) return;

            if (ascending)
            {
                for (int i = 0; i < count; i++)
                {
                    rgb[i].r = rgb[i].g = rgb[i].b = LinearEquation(i, top);
                    rgb[i].a = 255;
                }
            }
            else
            {
                // In descending order, entry top - i receives the level for i, so entry 0 gets 255
                // and the last entry gets 0. Alpha is set on entry i, so every entry still becomes
                // 255 alpha.
                for (int i = 0, j = top; i < count; i++, j--)
                {
                    rgb[j].r = rgb[j].g = rgb[j].b = LinearEquation(i, top);
                    rgb[i].a = 255;
                }
            }
        }// SetGrayscalePalette

        /// grayscale conversion; https://www.w3.org/TR/AERT/#color-contrast
        public static void ToGrayscale(RGBA32[] rgb, long count)
        {
            // Replaces r, g and b with the value from GetIntensity and leaves alpha alone. count
            // must not exceed the array length, or the indexing throws.
            for (long i = 0; i < count; i++)
            {
                byte gs = rgb[i].GetIntensity();
                rgb[i].r = gs;
                rgb[i].g = gs;
                rgb[i].b = gs;
            }
        }

        /// grayscale conversion (average); https://www.w3.org/TR/AERT/#color-contrast
        public static void ToAverageGrayscale(RGBA32[] rgb, long count)
        {
            // Works like ToGrayscale but uses GetAverageIntensity.
            for (long i = 0; i < count; i++)
            {
                byte gs = rgb[i].GetAverageIntensity();
                rgb[i].r = gs;
                rgb[i].g = gs;
                rgb[i].b = gs;
            }
        }

        public static unsafe void ToGrayscale_RGBX_8(byte* rgb, long count, int bypp)
        {
            // Works in place on the first three bytes of each pixel, and leaves any fourth byte as
            // it was. bypp is the distance in bytes from one pixel to the next, such as 3 for RGB
            // or 4 for RGBA.
            for (long i = 0; i < count; i++)
            {
                byte gs = (byte)GfxExtensions.ToAverageGrayscale(*(byte*)rgb, *(byte*)(rgb + 1), *(byte*)(rgb + 2));
                *(byte*)(rgb) = gs;
                *(byte*)(rgb + 1) = gs;
                *(byte*)(rgb + 2) = gs;
                rgb += bypp;
            }//for i
        }

        public static unsafe void ToGrayscale_RGBX_16(ushort* rgb, long count, int bypp)
        {
            for (long i = 0; i < count; i++)
            {
                ushort gs = (ushort)GfxExtensions.ToAverageGrayscale(*(ushort*)rgb, *(ushort*)(rgb + 1), *(ushort*)(rgb + 2));
                *(ushort*)(rgb) = gs;
                *(ushort*)(rgb + 1) = gs;
                *(ushort*)(rgb + 2) = gs;
                // bypp is in bytes, so the pointer is stepped as a byte pointer; for 16-bit RGBA,
                // bypp is 8, which moves four ushorts.
                rgb = (ushort*)((byte*)rgb + bypp);
            }//for i
        }

        /// <summary>
        /// Pins the array only for the duration of the call and forwards to the pointer overload,
        /// with the start offset si added in bytes.
        /// </summary>
        public static unsafe int GetPixelIndex(byte[] bits, int si, long width, long height, int bpp, bool gap, long x, long y)
        {
            fixed (byte* pBits = bits)
                return GetPixelIndex(pBits + si, width, height, bpp, gap, x, y);
        }

        public static unsafe RGBA32 RGBAGetPixel2(void* bits, long width, long height, long stride, int bpp, RGBA32[] pal, long x, long y)
        {
            // Coordinates outside the image are clamped to the nearest edge instead of failing; x
            // = -3 reads column 0, and x = width + 5 reads column width - 1.
            if (x < 0)
                x = 0;
            else if (x >= width)
                x = width - 1;
            if (y < 0)
                y = 0;
            else if (y >= height)
                y = height - 1;

            // 32-bit pixels are read directly as RGBA32 structs, at y * stride bytes plus x
            // structs.
            if (bpp == 32)
                return ((RGBA32*)((nint)bits + (nint)(y * stride) + (nint)(x * sizeof(RGBA32))))[0];

            var v = (byte*)((nint)bits + (nint)(y * stride));
            switch (bpp)
            {
                // 1-bit pixels are packed most significant bit first, so x = 9 uses byte 1 and
                // shift 6.
                case 1:
                    v += x >> 3;
                    return pal[(*v >> (7 - ((int)x & 7))) & 1];
                // Even x takes the high nibble of byte x/2, and odd x takes the low nibble.
                case 4:
                    v += x >> 1;
                    return pal[(x & 1) != 0 ? *v & 0x0F : (*v >> 4)];
                case 8:
                    return pal[*(v + x)];
                // 24- and 48-bit pixels come back with alpha 255, and 48- and 64-bit channels keep
                // only their high byte.
                case 24:
                    RGB24* p24 = (RGB24*)((nint)v + (nint)(x * sizeof(RGB24)));
                    return new RGBA32(p24->r, p24->g, p24->b, 255);
                case 48:
                    RGB48* p48 = (RGB48*)((nint)v + (nint)(x * sizeof(RGB48)));
                    return new RGBA32((byte)(p48->r >> 8), (byte)(p48->g >> 8), (byte)(p48->b >> 8), 255);
                case 64:
                    RGBA64* p64 = (RGBA64*)((nint)v + (nint)(x * sizeof(RGBA64)));
                    return new RGBA32((byte)(p64->r >> 8), (byte)(p64->g >> 8), (byte)(p64->b >> 8), (byte)(p64->a >> 8));
            }

            // Depths not handled above fall through to RGBA32.FromInt(0).
            return RGBA32.FromInt(0);
        }

        public static unsafe bool TryGetPixel(void* bits, long width, long height, PixelType pt, long stride, long x, long y, RGBA32[] palette, ref U16x5 pixel)
        {
            // Returns false, leaving pixel as it was, for a null buffer, coordinates outside the
            // image, or a pixel type without a case below.
            if (bits == null || x < 0 || x >= width || y < 0 || y >= height)
                return false;

            // A positive stride is used as given; otherwise the row length comes from
            // GetLineBytes, which is told whether stride was -1.
            var sb = stride > 0 ? stride : GfxExtensions.GetLineBytes(width, pt, stride == -1L);
            var di = y * sb;
            byte* pix = (byte*)bits + di;
            // xb is the byte offset for whole-byte types. The packed types below ignore pr and
            // instead step from the row start by a shifted x.
            var xb = x * pt.PT_BytesPerPixel(); //sizeof pixel
            var pr = pix + xb; //pixel
            var p16 = (ushort*)pr; //pixel as ushort

            switch (pt)
            {
                // Channels are stored at their native range: 0..255 for 8-bit types and 0..65535
                // for 16-bit types. Types without alpha get the maximum of that range in c4.
                case PixelType.RGBA_32:
                    pixel.c1 = pr[0];
                    pixel.c2 = pr[1];
                    pixel.c3 = pr[2];
                    pixel.c4 = pr[3];
                    break;
                case PixelType.RGBA_64:
                    pixel.c1 = p16[0];
                    pixel.c2 = p16[1];
                    pixel.c3 = p16[2];
                    pixel.c4 = p16[3];
                    break;
                case PixelType.RGB_24:
                    pixel.c1 = pr[0];
                    pixel.c2 = pr[1];
                    pixel.c3 = pr[2];
                    pixel.c4 = 255;
                    break;
                case PixelType.RGB_48:
                    pixel.c1 = p16[0];
                    pixel.c2 = p16[1];
                    pixel.c3 = p16[2];
                    pixel.c4 = 65535;
                    break;
                // Gray-alpha pixels copy the gray sample into c1, c2 and c3, and the alpha sample
                // into c4.
                case PixelType.GRAYA_16:
                    pixel.c3 = pixel.c2 = pixel.c1 = pr[0];
                    pixel.c4 = pr[1];
                    break;
                case PixelType.GRAYA_32:
                    pixel.c3 = pixel.c2 = pixel.c1 = p16[0];
                    pixel.c4 = p16[1];
                    break;
                case PixelType.GRAY_8:
                    pixel.c3 = pixel.c2 = pixel.c1 = pr[0];
                    pixel.c4 = 255;
                    break;
                case PixelType.GRAY_16:
                    pixel.c3 = pixel.c2 = pixel.c1 = p16[0];
                    pixel.c4 = 65535;
                    break;
                // Palette colors supply r, g and b only; c4 is set to 255 whatever the entry's
                // alpha.
                case PixelType.INDEXED_8:
                    pixel.c1 = palette[pr[0]].r;
                    pixel.c2 = palette[pr[0]].g;
                    pixel.c3 = palette[pr[0]].b;
                    pixel.c4 = 255;
                    break;
                case PixelType.INDEXED_4:
                    pix += (x >> 1);
                    var of4 = ((x & 1) != 0) ? ((*pix) & 0x0F) : ((*pix) >> 4);
                    pixel.c1 = palette[of4].r;
                    pixel.c2 = palette[of4].g;
                    pixel.c3 = palette[of4].b;
                    pixel.c4 = 255;
                    break;
                // 4-bit gray is scaled to 0..255 by LinearEquation, so sample 15 gives 255 and
                // sample 8 gives 136.
                case PixelType.GRAY_4:
                    pix += (x >> 1);
                    var n4 = ((x & 1) != 0) ? ((*pix) & 0x0F) : ((*pix) >> 4);
                    pixel.c3 = pixel.c2 = pixel.c1 = LinearEquation(n4, 15);
                    pixel.c4 = 255;
                    break;
                // Each byte holds four 2-bit values, with the first pixel in the top two bits; x =
                // 6 reads bits 3 to 2 of byte 1.
                case PixelType.INDEXED_2:
                    pix += (x >> 2);
                    uint v2;
                    switch (x & 3)
                    {
                        case 0: v2 = (((uint)*pix) >> 6) & 3; break;
                        case 1: v2 = (((uint)*pix) >> 4) & 3; break;
                        case 2: v2 = (((uint)*pix) >> 2) & 3; break;
                        default: v2 = ((uint)*pix) & 3; break;
                    }
                    pixel.c1 = palette[v2].r;
                    pixel.c2 = palette[v2].g;
                    pixel.c3 = palette[v2].b;
                    pixel.c4 = 255;
                    break;
                case PixelType.GRAY_2:
                    pix += (x >> 2);
                    switch (x & 3)
                    {
                        case 0: v2 = (((uint)*pix) >> 6) & 3; break;
                        case 1: v2 = (((uint)*pix) >> 4) & 3; break;
                        case 2: v2 = (((uint)*pix) >> 2) & 3; break;
                        default: v2 = ((uint)*pix) & 3; break;
                    }
                    // 2-bit gray levels 0 to 3 map to 0, 85, 170 and 255.
                    pixel.c3 = pixel.c2 = pixel.c1 = LinearEquation((int)v2, 3);
                    pixel.c4 = 255;
                    break;
                case PixelType.INDEXED_1:
                    pix += (x >> 3);
                    uint n9 = ((((int)*pix) >> (7 - ((int)x & 7))) & 1) != 0 ? 1U : 0U;
                    pixel.c1 = palette[n9].r;
                    pixel.c2 = palette[n9].g;
                    pixel.c3 = palette[n9].b;
                    pixel.c4 = 255;
                    break;
                // MONO is read like INDEXED_1 but puts 0 or 65535 directly into c1 to c3, with c4
                // at 65535 rather than 255.
                case PixelType.MONO:
                    pix += (x >> 3);
                    pixel.c3 = pixel.c2 = pixel.c1 = ((((int)*pix) >> (7 - ((int)x & 7))) & 1) != 0 ? (ushort)65535 : (ushort)0;
                    pixel.c4 = 65535;
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Integer division truncates, so sample 1 of 3 gives 85. Every caller here passes a
        /// maxInSample above zero.
        /// </summary>
        private static byte LinearEquation(int sample, int maxInSample)
        {
            return (byte)((sample * 255) / maxInSample);
        }

        /// <summary>
        /// Pins the array for the call and forwards to the pointer overload with the start offset
        /// si.
        /// </summary>
        public static unsafe void SetPixel64(byte[] bits, int si, long width, long height, PixelType pt, long stride, long x, long y, ulong pixel)
        {
            fixed (byte* pBits = bits)
                SetPixel64(pBits + si, width, height, pt, stride, x, y, pixel);
        }

        /// <summary>
        /// Reinterprets the signed value as its unsigned bit pattern, so -1 becomes all ones.
        /// </summary>
        public static unsafe void SetPixel64(void* bits, long width, long height, PixelType pt, long stride, long x, long y, long pixel) =>
            SetPixel64(bits, width, height, pt, stride, x, y, (ulong)pixel);

        public static unsafe RGBA64 GetPixel64(void* bits, long width, long height, long stride, int bpp, long x, long y)
        {
            // Outside the image the result has every channel zero rather than throwing.
            if (x < 0 || x >= width || y < 0 || y >= height)
                return new RGBA64(0, 0, 0, 0);

            // At 64 bpp, rows are addressed as width RGBA64 structs, which treats them as tightly
            // packed. Every other bpp is read as RGB48 at y * stride and converted by the RGBA64
            // constructor.
            if (bpp == 64)
                return ((RGBA64*)((nint)bits + (y * width * sizeof(RGBA64)) + (nint)(x * sizeof(RGBA64))))[0];

            var p = (RGB48*)((nint)bits + (nint)(y * stride));
            p += x;
            return new RGBA64(*p);
        }

        public static unsafe RGBA128F GetPixel128F(void* bits, long width, long height, long stride, int bpp, long x, long y)
        {
            if (x < 0 || x >= width || y < 0 || y >= height)
                return new RGBA128F(0, 0, 0, 0);

            // Both branches address rows as width pixels of their struct size, so rows are treated
            // as tightly packed. At 128 bpp RGBA128F is read directly; any other value reads
            // RGB96F and converts it.
            if (bpp == 128)
                return ((RGBA128F*)((nint)bits + (y * width * sizeof(RGBA128F)) + (nint)(x * sizeof(RGBA128F))))[0];

            var p = (RGB96F*)((nint)bits + (y * width * sizeof(RGB96F)) + (nint)(x * sizeof(RGB96F)));
            return new RGBA128F(*p);
        }

        public static int GetNearestColor(RGBA32 value, RGBA32[] pal, long size)
        {
            // Seeds the best match with entry 0, so pal must hold at least one entry, and a size
            // of 0 or 1 returns 0.
            int dr = value.r - pal[0].r;
            int dg = value.g - pal[0].g;
            int db = value.b - pal[0].b;
            // Uses squared distance over r, g and b only, ignoring alpha. The largest value, 3 *
            // 255 * 255 = 195075, fits in an int.
            int dist = dr * dr + dg * dg + db * db;
            int distTemp;
            int match = 0;
            for (int i = 1; i < size; i++)
            {
                dr = value.r - pal[i].r;
                dg = value.g - pal[i].g;
                db = value.b - pal[i].b;
                // Strict less-than keeps the lowest index among equally near entries.
                if ((distTemp = dr * dr + dg * dg + db * db) < dist)
                {
                    dist = distTemp;
                    match = i;
                }
            }
            return match;
        }

        public static unsafe void RGB32BlendAlpha_UseSrcAlpha(RGBA32* src, RGBA32* dst, long length)
        {
            while (length-- > 0)
            {
                // Moves each channel from dst toward src by src alpha / 255. With dst 0, src 200
                // and alpha 128, the result is 0 + 200 * 128 / 255 = 100. The result alpha is
                // simply the source alpha.
                dst->r = (byte)((int)dst->r + ((int)src->r - (int)dst->r) * src->a / 255);
                dst->g = (byte)((int)dst->g + ((int)src->g - (int)dst->g) * src->a / 255);
                dst->b = (byte)((int)dst->b + ((int)src->b - (int)dst->b) * src->a / 255);
                dst->a = src->a;
                dst++; src++;
            }
        }

        public static unsafe void RGB32BlendAlpha(RGBA32* src, RGBA32* dst, long length)
        {
            while (length-- > 0)
            {
                //http://www.codeproject.com/Articles/6765/Porter-Duff-For-GDI-Part-II
                //Ca = As x Dca = (255-Cb)*Ca + Cb*Cb
                //Aa = Ab x Da = Ab + (255-Cb)*Ca
                int a, dalpha = dst->a - (src->a * dst->a) / 255;
                // dalpha is the destination alpha left uncovered by the source, Ad - As*Ad/255,
                // and a is its complement, used as the source color weight. With As = 255, dalpha
                // is 0 and the source color replaces dst. With As = 0 and Ad = 255, dst is
                // unchanged. The result alpha is As + dalpha, clamped to 255.
                a = 255 - dalpha;
                dst->r = (byte)(((int)src->r * a + (int)dst->r * dalpha) / 255);
                dst->g = (byte)(((int)src->g * a + (int)dst->g * dalpha) / 255);
                dst->b = (byte)(((int)src->b * a + (int)dst->b * dalpha) / 255);
                dst->a = (byte)((int)(src->a + dalpha).Clamp(0, 255));

                dst++; src++;
            }
        }

        public static unsafe void RGB64BlendAlpha(RGBA64* src, RGBA64* dst, long length)
        {
            while (length-- > 0)
            {
                // An opaque source or a fully transparent destination simply copies the source
                // pixel.
                if (src->a == 0xFFFF || dst->a == 0)
                    *dst = *src;
                else
                {
                    long a, da;
                    //da = Ad - (As*Ad)
                    da = dst->a - (((long)src->a * dst->a) / 65535L);
                    // Uses the same weighting as RGB32BlendAlpha at 16-bit scale, done in long so
                    // products up to 65535 * 65535 do not overflow. Here, though, the result alpha
                    // is the plain sum of both alphas, capped at 0xFFFF.
                    a = 65535L - da;
                    dst->r = (ushort)(((long)src->r * a + (long)dst->r * da) / 65535L);
                    dst->g = (ushort)(((long)src->g * a + (long)dst->g * da) / 65535L);
                    dst->b = (ushort)(((long)src->b * a + (long)dst->b * da) / 65535L);
                    dst->a = (ushort)((int)(dst->a + src->a).Clamp(0, 0xFFFF));
                }
                dst++; src++;
            }
        }

        public static unsafe void GRAYA16BlendAlpha(byte* src, byte* dst, long length)
        {
            while (length-- > 0)
            {
                // Each pixel is two bytes, gray then alpha. The shortcut and weighting follow
                // RGB64BlendAlpha at 8-bit scale, and the new alpha is the sum of both alphas
                // capped at 255.
                if (*(src + 1) == 255 || *(dst + 1) == 0)
                {
                    *(dst) = *(src);
                    *(dst + 1) = *(src + 1);
                }
                else
                {
                    int a, da;
                    //da = Ad - (As*Ad)
                    da = *(dst + 1) - ((*(src + 1) * *(dst + 1)) / 255);
                    a = 255 - da;
                    *dst = (byte)(((int)*src * a + (int)*dst * da) / 255);
                    *(dst + 1) = (byte)((int)(*(dst + 1) + *(src + 1))).Clamp(0, 255);
                }
                dst += 2; src += 2;
            }
        }

        public static unsafe void GRAYA32BlendAlpha(ushort* src, ushort* dst, long length)
        {
            while (length-- > 0)
            {
                // Each pixel is two ushorts, gray then alpha, blended as in GRAYA16BlendAlpha but
                // at 16-bit scale with long intermediates.
                if (*(src + 1) == 0xFFFF || *(dst + 1) == 0)
                {
                    *(dst) = *(src);
                    *(dst + 1) = *(src + 1);
                }
                else
                {
                    long a, da;
                    //da = Ad - (As*Ad)
                    da = *(dst + 1) - (((long)*(src + 1) * *(dst + 1)) / 65535L);
                    a = 65535L - da;
                    *dst = (ushort)(((long)*src * a + (long)*dst * da) / 65535L);
                    *(dst + 1) = (ushort)((int)(*(dst + 1) + *(src + 1))).Clamp(0, 65535);
                }
                dst += 2; src += 2;
            }
        }

        #region set alpha
        /// Sets alpha to all pixels in RGBA32 buffer
        public static unsafe void SetAlpha(RGBA32* dst, long count, byte alpha)
        {
            // Only alpha is written; a count of zero or less leaves the buffer untouched.
            while (count-- > 0)
            {
                dst->a = alpha;
                dst++;
            }
        }

        /// Sets alpha to all pixels in RGBA64 buffer
        public static unsafe void SetAlpha(RGBA64* dst, long count, ushort alpha)
        {
            // Works like the RGBA32 overload but with a 16-bit alpha.
            while (count-- > 0)
            {
                dst->a = alpha;
                dst++;
            }
        }
        #endregion //set alpha

    }//class Rgb

}//namespace Utils.Gfx
