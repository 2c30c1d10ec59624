/*
 * Converts one row of pixels at a time into a smaller palette, using Floyd–Steinberg error
 * diffusion or, for MONO output, a 4x4 ordered threshold matrix. Setup must run first. It records
 * the pixel formats and width, allocates or clears a native error buffer, builds the lookup tables
 * and picks one of four row routines, which ApplyRow then calls. Error carried to the next row and
 * the Bayer row counter live in the object, so rows must be passed top to bottom and one instance
 * serves one image at a time.
 */
using System;
using System.Diagnostics;
using System.Security;

namespace Utils.Gfx
{
    public class Dither
    {
        /// <summary>
        /// The Bayer matrix is used only when the target is MONO; with any other target, Setup
        /// chooses error diffusion whatever this says.
        /// </summary>
        public enum Type
        {
            FloydSteinberg,
            BayerMatrix4x4
        }
        unsafe delegate void ApplyRowDelegate(byte* dst, byte* src);
        /// <summary>
        /// Used to look up 4- and 8-bit indexed source pixels; Setup copies 2^sbpp entries, capped
        /// at 256.
        /// </summary>
        readonly RGBA32[] srcpal = new RGBA32[256];
        readonly RGBA32[] pal = new RGBA32[256];
        /// <summary>
        /// Bayer thresholds on the r+g+b scale (0..765), of which the mono routine reads only the
        /// first 16. Entry 0 also works as a flag: the constructor sets it to 1, and the built
        /// matrix has 0 there, so Setup builds the matrix once per instance.
        /// </summary>
        int[] bmatrix = new int[256];
        const int bayerOrder = 4;
        const int bayerSize = 256;
        /// <summary>
        /// Stays null until a Setup call reaches its end; while it is null, ApplyRow does nothing.
        /// </summary>
        ApplyRowDelegate FApplyRow = null;
        /// <summary>
        /// XOR mask for the Bayer routine's output bytes; 255 inverts every bit when palette entry
        /// 0 is the darker one.
        /// </summary>
        byte minIsBlack255;
        bool minIsBlack;
        public unsafe Dither()
        {
            this._err = null;
            this.bmatrix[0] = 1;
        }
        /// <summary>
        /// The native error buffer belongs to this object and is freed here, or by Setup when the
        /// width changes.
        /// </summary>
        unsafe ~Dither()
        {
            FixMemHelper.MemFree((IntPtr)this._err);
        }
        /// <summary>
        /// Returns InvalidParameter unless p_palSize is exactly 2^(destination bits per pixel), so
        /// an 8-bit target needs 256 entries; the format, width and threshold fields are already
        /// updated by then. p_threshold is used only by Floyd–Steinberg to MONO.
        /// </summary>
        public unsafe RC Setup(
            PixelType spt,
            PixelType dpt,
            long p_width,
            RGBA32[] srcPalette,
            RGBA32[] palette,
            int p_palSize,
            Type p_type = Type.FloydSteinberg,
            int p_threshold = 127)
        {
            System.Diagnostics.Debug.Assert(p_width > 0 && p_width <= int.MaxValue);
            System.Diagnostics.Debug.Assert(!srcPalette.IsNullOrEmpty());
            this.dpt = dpt;
            this.sbpp = spt.PT_BitsPerPixel();
            this.dbpp = dpt.PT_BitsPerPixel();
            // A new width frees the buffer so the allocation below resizes it; with the same width
            // the old buffer is zeroed instead, which drops error left from the previous image.
            if (this.width != p_width)
            {
                FixMemHelper.MemFree((IntPtr)this._err);
                this._err = null;
            }
            this.width = p_width;
            this.type = p_type;
            this.palSize = p_palSize;
            this.threshold = p_threshold;
            if (1 << dbpp != p_palSize)
                return RC.InvalidParameter;
            // Every case except Bayer to MONO needs error rows.
            if (type == Dither.Type.FloydSteinberg || this.dpt != PixelType.MONO)
            {
                // alloc error buffer
                if ((IntPtr)_err == IntPtr.Zero)
                {
                    this._err = (int*)FixMemHelper.MemCAlloc((long)width * 2L * 3L * sizeof(int));
                    if ((IntPtr)this._err == IntPtr.Zero)
                        return RC.OutOfMemory;
                    // Layout: rerr1 at 0, rerr2 at width, gerr1 at 2·width, gerr2 at 3·width,
                    // berr1 at 4·width, berr2 at 5·width. The *1 rows hold the current row with
                    // carried error added, and the *2 rows collect error for the row below.
                    this.rerr1 = this._err;
                    this.gerr1 = rerr1 + this.width * 2;
                    this.berr1 = gerr1 + this.width * 2;
                    this.rerr2 = rerr1 + this.width;
                    this.gerr2 = gerr1 + this.width;
                    this.berr2 = berr1 + this.width;
                    // build handy lookup tables
                    for (int i = 0; i < bayerSize; i++)
                    {
                        // rangeTable is 256 zeros, then 0..255, then 256 values of 255, so
                        // RangeLimit can clamp any sum from -256 to 511 by adding 256 to the
                        // index.
                        rangeTable[i] = 0;
                        rangeTable[i + bayerSize] = (byte)i;
                        rangeTable[i + 2 * bayerSize] = 255;
                    }
                }
                else
                {
                    NativeMethods.RtlZeroMemory((IntPtr)this._err, (UIntPtr)(ulong)(width * 2 * 3 * sizeof(int)));
                }
                if (dpt != PixelType.MONO && dpt.PT_SampleColorType() == SampleColorType.GRAY)
                {
                    // Maps gray 0..255 to the nearest of palSize evenly spaced indices; with 16
                    // entries, 128·15/255 = 7.53, and adding 0.5 gives index 8.
                    int colorsm1 = this.palSize - 1;
                    for (int i = 0; i < bayerSize; i++)
                        grayLut[i] = (int)((double)(i * colorsm1) / 255.0d + 0.5d);
                }
            }
            else if (type == Dither.Type.BayerMatrix4x4)
            {
                if (bmatrix[0] != 0)
                {
                    // build bayer matrix
                    for (int d = 0; d < bayerSize; d++)
                    {
                        int order = bayerOrder;
                        int i = d / order;
                        int j = d % order;
                        int accum = 0;
                        while (order-- > 0)
                        {
                            // Each pass appends two bits from the low bits of i and j, (i xor j)
                            // then j, so four passes interleave eight bits. For d = 1 (i 0, j 1)
                            // the passes give 3, 12, 48 and 192, and the stored threshold is 192·3
                            // = 576.
                            accum = ((accum << 1 | ((i & 1) ^ (j & 1))) << 1) | (j & 1);
                            i >>= 1;
                            j >>= 1;
                        }
                        // Multiplying by 3 puts the thresholds on the same 0..765 scale as the
                        // r+g+b sums they are compared with.
                        bmatrix[d] = (byte)accum * 3;
                    }
                }
                this.cy = 0;
            }
            Rgb.Copy_RGBA32(palette, this.pal, palSize);
            // set input palette
            if (!srcPalette.IsNullOrEmpty())
                Rgb.Copy_RGBA32(srcPalette, this.srcpal, Math.Min(bayerSize, 1 << this.sbpp));
            this.minIsBlack = pal[0].GetAverageIntensity() < pal[1].GetAverageIntensity();
            // set row make function
            if (this.dpt == PixelType.MONO)
            {
                // set min is black
                this.minIsBlack255 = minIsBlack ? (byte)255 : (byte)0;
                this.FApplyRow = type == Dither.Type.FloydSteinberg ?
                    new ApplyRowDelegate(ApplyMonoRow_FS) : new ApplyRowDelegate(ApplyMonoRow_Bayer4x4);
            }
            else if (dpt.PT_SampleColorType() == SampleColorType.GRAY)
            {
                this.FApplyRow = new ApplyRowDelegate(ApplyGrayscale_FS);
            }
            else
            {
                this.FApplyRow = new ApplyRowDelegate(ApplyRegular_FS);
            }
            return RC.Ok;
        }
        /// <summary>
        /// src and dst each hold one row of width pixels, in the formats given to Setup.
        /// </summary>
        public unsafe void ApplyRow(byte* dst, byte* src)
        {
            if (FApplyRow != null) FApplyRow(dst, src);
        }
        /// <summary>
        /// Clamps idx to 0..255 through rangeTable; this holds for idx from -256 to 511, so -20
        /// gives 0 and 300 gives 255.
        /// </summary>
        byte RangeLimit(int idx)
        {
            return rangeTable[bayerSize + idx];
        }
        /// <summary>
        /// First adds the carried error to every source pixel and clears the carry. It then walks
        /// left to right, picking the nearest palette entry and spreading the difference with
        /// weights 7/16, 3/16, 5/16 and 1/16. The first and last pixels pass on no error, so i-1
        /// and i+1 in the loop stay inside the row.
        /// </summary>
        unsafe void ApplyRegular_FS(byte* dst, byte* src)
        {
            RGBA32 rgba;
            long i = 0;
            for (; i < width; i++)
            {
                rgba = Rgb.RGBAGetPixel2(src, width, 1, 0, sbpp, srcpal, i, 0);
                // /* Add in carried error and limit values to [0,255] */
                this.rerr1[i] = RangeLimit(this.rerr2[i] + rgba.r);
                this.rerr2[i] = 0;
                this.gerr1[i] = RangeLimit(this.gerr2[i] + rgba.g);
                this.gerr2[i] = 0;
                this.berr1[i] = RangeLimit(this.berr2[i] + rgba.b);
                this.berr2[i] = 0;
            }
            // /* Set the first index */
            Rgb.SetPixel64(dst, width, 1L, this.dpt, 0L, 0L, 0L,
                this.NearestColor(this.rerr1[0], this.gerr1[0], this.berr1[0]));
            i = 1;
            for (; i < width - 1; i++)
            {
                long x = this.NearestColor(this.rerr1[i], this.gerr1[i], this.berr1[i]);
                // set pixel
                Rgb.SetPixel64(dst, width, 1, dpt, 0, i, 0, x);
                // /* Set the new error values */
                int t = this.rerr1[i] - this.pal[x].r;
                // The 7/16 share goes at once to the next pixel of this row and is clamped; the
                // other three shares go to the row below. For t = 10, FAST_SDIV16 gives 4, 2, 3
                // and 1.
                this.rerr1[i + 1] = RangeLimit(this.rerr1[i + 1] + this.FAST_SDIV16(t * 7));
                this.rerr2[i - 1] += FAST_SDIV16(t * 3);
                this.rerr2[i] += FAST_SDIV16(t * 5);
                this.rerr2[i + 1] += FAST_SDIV16(t);

                t = this.gerr1[i] - pal[x].g;
                this.gerr1[i + 1] = this.RangeLimit(this.gerr1[i + 1] + this.FAST_SDIV16(t * 7));
                this.gerr2[i - 1] += FAST_SDIV16(t * 3);
                this.gerr2[i] += FAST_SDIV16(t * 5);
                this.gerr2[i + 1] += FAST_SDIV16(t);

                t = this.berr1[i] - pal[x].b;
                berr1[i + 1] = RangeLimit(berr1[i + 1] + FAST_SDIV16(t * 7));
                this.berr2[i - 1] += FAST_SDIV16(t * 3);
                this.berr2[i] += FAST_SDIV16(t * 5);
                this.berr2[i + 1] += FAST_SDIV16(t);
            }
            // /* Set the last index */
            Rgb.SetPixel64(dst, width, 1L, this.dpt, 0L, i, 0L,
                 this.NearestColor(this.rerr1[i], this.gerr1[i], this.berr1[i]));
        }
        /// <summary>
        /// Linear search for the smallest squared RGB distance; on a tie the lower index wins,
        /// because only a strictly smaller distance replaces it.
        /// </summary>
        int NearestColor(int r, int g, int b)
        {
            int r2, g2, b2;
            r2 = pal[0].r - r; g2 = pal[0].g - g; b2 = pal[0].b - b;
            var shortest = r2 * r2 + g2 * g2 + b2 * b2;
            int shortCol = 0;
            for (int i = 1; i < this.palSize; i++)
            {
                r2 = pal[i].r - r;
                g2 = pal[i].g - g;
                b2 = pal[i].b - b;
                var ii = r2 * r2 + g2 * g2 + b2 * b2;
                if (ii < shortest)
                {
                    shortest = ii;
                    shortCol = i;
                }
            }
            return shortCol;
        }
        /// <summary>
        /// Same two passes as ApplyRegular_FS, but on gray kept in the green field and diffused
        /// through the gerr rows only. The index comes from grayLut, not from a search, so it
        /// assumes the entries are ordered by brightness. When entry 0 is the lighter one the index
        /// is mirrored, so with 16 entries level 255 maps to 15 - 15 = 0.
        /// </summary>
        unsafe void ApplyGrayscale_FS(byte* dst, byte* src)
        {
            int colorsm1 = palSize - 1;
            int NearestColor_GS(int v)
            {
                return minIsBlack ? grayLut[Math.Abs(v)] : colorsm1 - grayLut[Math.Abs(v)];
            }
            RGBA32 rgba;
            long i = 0;
            // /* Add in carried error and limit values to [0,255] */
            for (; i < width; i++)
            {
                rgba = Rgb.RGBAGetPixel2(src, width, 1, 0, sbpp, srcpal, i, 0);
                rgba.g = (byte)GfxExtensions.ToGrayscale(rgba.r, rgba.g, rgba.b);

                this.gerr1[i] = RangeLimit(this.gerr2[i] + rgba.g);
                this.gerr2[i] = 0;
            }
            // /* Set the first index */
            Rgb.SetPixel64(dst, width, 1L, this.dpt, 0L, 0L, 0L,
                 NearestColor_GS(this.gerr1[0]));

            i = 1;
            for (; i < width - 1; i++)
            {
                long x = NearestColor_GS(this.gerr1[i]);
                // set pixel
                Rgb.SetPixel64(dst, width, 1, dpt, 0, i, 0, x);
                int t = this.gerr1[i] - pal[x].g;
                this.gerr1[i + 1] = RangeLimit(this.gerr1[i + 1] + this.FAST_SDIV16(t * 7));
                this.gerr2[i - 1] += FAST_SDIV16(t * 3);
                this.gerr2[i] += FAST_SDIV16(t * 5);
                this.gerr2[i + 1] += FAST_SDIV16(t);
            }
            // /* Set the last index */
            Rgb.SetPixel64(dst, width, 1L, this.dpt, 0L, i, 0L,
                 NearestColor_GS(this.gerr1[i]));
        }

        /// <summary>
        /// Gray values are thresholded rather than matched, and the 0/1 indices are packed eight
        /// per byte, most significant bit first. The error is measured against the green value of
        /// the chosen entry.
        /// </summary>
        unsafe void ApplyMonoRow_FS(byte* dst, byte* src)
        {
            int off = 8;
            int acc8 = 0;
            int gray = 0;
            void GETP(long x)
            {
                // Reduces a pixel to the average of its first three samples, on a 0..255 scale;
                // 16-bit sums are also divided by 256. Direct formats advance src, while the 4-bit
                // case indexes by x and takes the high nibble for even x.
                switch (this.sbpp)
                {
                    case 24:
                        gray = (*src + src[1] + src[2]) / 3;
                        src += 3;
                        break;
                    case 4:
                        byte b = *(src + (x >> 1));
                        RGBA32 c = this.srcpal[(x & 1) != 0 ? b & 0xf : b >> 4];
                        gray = (c.r + c.g + c.b) / 3;
                        break;
                    case 8:
                        RGBA32 d = this.srcpal[*src++];
                        gray = (d.r + d.g + d.b) / 3;
                        break;
                    case 32:
                        gray = (*src + src[1] + src[2]) / 3;
                        src += 4;
                        break;
                    case 48:
                        gray = (*(ushort*)(src + 0) + *(ushort*)(src + 2) + *(ushort*)(src + 4)) / (256 * 3);
                        src += 6;
                        break;
                    case 64:
                        gray = (*(ushort*)(src + 0) + *(ushort*)(src + 2) + *(ushort*)(src + 4)) / (256 * 3);
                        src += 8;
                        break;
                }
            }
            int GETIDX(int g)
            {
                // With entry 0 darker, gray above the threshold gives 1; with entry 0 lighter,
                // gray at or below the threshold gives 1.
                return (minIsBlack ? g > threshold : g <= threshold) ? 1 : 0;
            }
            void FLUSHBITS()
            {
                // Left-aligns a partial last byte; for width 10, two bits are left with off = 6,
                // and the shift moves them to bits 7 and 6.
                if (off != 8) *dst = (byte)(acc8 << off);
            }
            void PUTBIT()
            {
                // acc8 keeps growing past eight bits, but the byte cast sends only its low eight
                // to dst.
                acc8 = (acc8 << 1) | gray;
                if (--off == 0)
                {
                    *dst++ = (byte)acc8;
                    off = 8;
                }
            }
            long i = 0;
            for (; i < width; i++)
            {
                GETP(i);
                this.gerr1[i] = RangeLimit(this.gerr2[i] + gray);
                this.gerr2[i] = 0;
            }
            // /* Set the first index */
            gray = GETIDX(gerr1[0]);
            PUTBIT();
            // /* Actually do some work here */
            i = 1;
            for (; i < width - 1; i++)
            {
                gray = GETIDX(gerr1[i]);
                PUTBIT();
                int t = this.gerr1[i] - pal[gray].g;
                this.gerr1[i + 1] = RangeLimit(this.gerr1[i + 1] + FAST_SDIV16(t * 7));
                this.gerr2[i - 1] += FAST_SDIV16(t * 3);
                this.gerr2[i] += FAST_SDIV16(t * 5);
                this.gerr2[i + 1] += FAST_SDIV16(t);
            }
            // /* Set the last index */
            gray = GETIDX(gerr1[i]);
            PUTBIT();
            // /* write back remaining bits */
            FLUSHBITS();
        }
        /// <param name="dst">Destination buffer</param>
        /// <param name="src">Source buffer</param>
        unsafe void ApplyMonoRow_Bayer4x4(byte* dst, byte* src)
        {
            int off = 8;
            int acc8 = 0;
            int gray = 0;
            void PUTBIT()
            {
                acc8 = (acc8 << 1) | gray;
                if (--off == 0)
                {
                    *dst++ = (byte)(acc8 ^ minIsBlack255);
                    off = 8;
                }
            }
            void FLUSHBITS()
            {
                if (off != 8) *dst = (byte)((acc8 << off) ^ minIsBlack255);
            }
            void GETP(long x)
            {
                switch (this.sbpp)
                {
                    case 4:
                        byte b = *(src + (x >> 1));
                        RGBA32 c = this.srcpal[(x & 1) != 0 ? b & 0xf : b >> 4];
                        gray = c.r + c.g + c.b;
                        break;
                    case 8:
                        RGBA32 d = this.srcpal[*src++];
                        gray = d.r + d.g + d.b;
                        break;
                    case 32:
                        gray = *src + src[1] + src[2];
                        src += 4;
                        break;
                    case 48:
                        // Three 16-bit samples divided by 256 give the same 0..765 scale as the
                        // 8-bit sums.
                        gray = (*(ushort*)src + *(ushort*)(src + 2) + *(ushort*)(src + 4)) / bayerSize;
                        src += 6;
                        break;
                    case 64:
                        gray = (*(ushort*)src + *(ushort*)(src + 2) + *(ushort*)(src + 4)) / bayerSize;
                        src += 8;
                        break;
                }
            }
            // Selects matrix row offset 0, 4, 8 or 12. cy advances on every call, and Setup resets
            // it on the Bayer path.
            int s = ((int)cy++ & 3) << 2;
            if (this.sbpp == 24)
            {
                for (long i = 0; i < width; i++)
                {
                    // A set bit means the sum is at or below the threshold, that is, a dark pixel.
                    // When entry 0 is darker, the XOR with minIsBlack255 flips the byte, so dark
                    // pixels become index 0.
                    acc8 = (acc8 << 1) | Bool2Int((*src + src[1] + src[2]) <= this.bmatrix[s + (i & 3)]);
                    src += 3;
                    if (--off == 0)
                    {
                        *dst++ = (byte)(acc8 ^ minIsBlack255);
                        off = 8;
                    }
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    GETP(i);
                    gray = Bool2Int(gray <= bmatrix[s + (i & 3)]);
                    PUTBIT();
                }
            }
            FLUSHBITS();
        }
        int Bool2Int(bool b)
        {
            return b ? 1 : 0;
        }
        /// <summary>
        /// Divides by 16 with an added offset, using a shift. Values at or below -8 get offset 23
        /// instead of 8, since the arithmetic shift rounds toward minus infinity; for 70,
        /// (70+8)&gt;&gt;4 = 4.
        /// </summary>
        unsafe int FAST_SDIV16(int v)
        {
            return (v + (v <= -8 ? 23 : 8)) >> 4;
        }
        /// <summary>
        /// The six channel pointers point into this block and are valid only while it stays
        /// allocated.
        /// </summary>
        unsafe int* _err = null;
        unsafe int* rerr1, gerr1, berr1, rerr2, gerr2, berr2;
        long cy; // height counter
        // configure
        Type type;
        PixelType dpt;
        long width;
        int sbpp, dbpp;
        int palSize, threshold;
        // Fast Utilities =================================================================
        readonly int[] grayLut = new int[bayerSize];
        readonly byte[] rangeTable = new byte[bayerSize * 3];

    }
}
