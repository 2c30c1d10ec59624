/*
 * Filters a CorePixmap in place in two ways: per-channel gamma correction through lookup tables,
 * and a 3x3 rank filter that replaces each interior pixel with its darkest, middle or brightest
 * neighbour by gray level. Gamma corrects an indexed pixmap by wrapping its palette in a temporary
 * 256x1 RGBA pixmap, correcting that, and copying the colours back. Direct-colour pixmaps of four
 * supported types are corrected directly, using 8-bit or 16-bit tables chosen by sample depth. The
 * rank filter keeps a rolling three-row copy of the source, so results written into the pixmap
 * never feed later neighbourhoods. Noise reduction chains the median filter and gamma, running
 * gamma only when the median step returns Ok.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security;
using System.Collections.Generic;
using System.Windows;
using Utils.Gfx;
using Utils;

namespace Utils.Gfx
{
    /// <summary>
    /// The class has no fields, and each call changes only the pixmap it is given.
    /// </summary>
    public class Filters
    {
        /// <summary> Pixmap must be indexed or 24, 32, 48 or 64 bits per pixel. </summary>
        public RC Gamma(CorePixmap pixmap, double r, double g, double b)
        {
            // Builds one table per channel from that channel's exponent, so r, g and b can be
            // corrected differently. Each table has 256 entries for 8-bit samples or 65536 for
            // 16-bit ones, one entry for every possible sample value.
            void Apply(CorePixmap pixmp)
            {
                // Any depth other than 8 takes the 16-bit path, so callers must first restrict the
                // pixel type.
                if (pixmp.BitsPerSample == 8)
                {
                    var rlut = Lut.GammaLUT(new byte[256], r);
                    var glut = Lut.GammaLUT(new byte[256], g);
                    var blut = Lut.GammaLUT(new byte[256], b);
                    Lut.ApplyLUT_RGBX8(
                        pixmp.Scan0,
                        pixmp.Width,
                        pixmp.Height,
                        pixmp.GetStride(),
                        pixmp.HasAlpha,
                        rlut,
                        glut,
                        blut);
                }
                else
                {
                    var rlut = Lut.GammaLUT(new ushort[65536], r);
                    var glut = Lut.GammaLUT(new ushort[65536], g);
                    var blut = Lut.GammaLUT(new ushort[65536], b);
                    Lut.ApplyLUT_RGBX16(
                        pixmp.Scan0,
                        pixmp.Width,
                        pixmp.Height,
                        pixmp.GetStride(),
                        pixmp.HasAlpha,
                        rlut,
                        glut,
                        blut);
                }
            }
            // Null or empty pixmaps are rejected before any table is built.
            if (pixmap.IsNullOrEmpty())
                return RC.InvalidParameter;
            // Palette images are corrected through their colour table rather than their indices.
            // Every pixel using an entry changes at once, and the index data is left untouched.
            if (pixmap.IsIndexed)
            {
                // Wrapping the palette as a 256x1 RGBA_32 pixmap lets the same Apply routine run
                // on it; the using block disposes the wrapper after the copy back.
                using (var pal256 = new MemoryPixmap(MemoryPixmap
                    .RGBA32_2_ByteArray(pixmap.Palette), PixelType.RGBA_32, 256, 1, 0, null))
                {
                    Apply(pal256);
                    // The copy always moves exactly 256 entries, so the palette array is expected
                    // to hold at least that many.
                    unsafe { fixed (RGBA32* pal = pixmap.Palette) Buffer.MemoryCopy((void*)pal256.Scan0, pal, 256 * sizeof(RGBA32), 256 * sizeof(RGBA32)); }   // the corrected colours back into the pixmap's palette
                }
                return RC.Ok;
            }
            else
            {
                // Any type other than these four returns NotImplementedYet without changing
                // pixels.
                switch (pixmap.PixelType)
                {
                    case PixelType.RGB_24:
                    case PixelType.RGB_48:
                    case PixelType.RGBA_32:
                    case PixelType.RGBA_64:
                        break;
                    default: return RC.NotImplementedYet;
                }
            }
            Apply(pixmap);
            return RC.Ok;
        }
        /// <summary>
        /// Lists the chains NoiseReduction can run; it has a single member.
        /// </summary>
        public enum NoiseReductionType
        {
            MedianPlusGamma
        }
        /// <remarks>
        /// https://en.wikipedia.org/wiki/Noise_reduction
        /// Signal Processing for Intelligent Sensor Systems: With MATLAB, Second Edition
        /// </remarks>
        public RC NoiseReduction(CorePixmap pixmap, NoiseReductionType type)
        {
            switch (type)
            {
                case NoiseReductionType.MedianPlusGamma:
                    // If the median step fails, it fails before touching pixels, so gamma is
                    // skipped and the pixmap stays unchanged. A pixmap smaller than 3x3 still gets
                    // Ok from the median step and is then gamma-corrected.
                    var rc = Median(pixmap);
                    if (rc == RC.Ok)
                        rc = Gamma(pixmap, 2.1, 2.1, 2.1);
                    return rc;
            }
            // Reached only for a value outside the enum, because the single named member returns
            // inside the switch.
            return RC.NotImplementedYet;
        }
        /// <summary>
        /// Scratch record for one neighbour. gray is the sort key, and the channel fields keep the
        /// original colour so the chosen neighbour is written back whole; only the 8-bit or the
        /// 16-bit fields are used, by depth.
        /// </summary>
        internal class Pair
        {
            internal int gray;
            internal byte r8, g8, b8;
            internal ushort r16, g16, b16;
        }
        /// <summary>
        /// pos is a rank among the nine sorted neighbours: 0 is the darkest, 4 the middle and 8 the
        /// brightest.
        /// </summary>
        public RC Minimum(CorePixmap pixmap)
        {
            return Morphological_3x3(pixmap, 0);
        }
        public RC Median(CorePixmap pixmap)
        {
            return Morphological_3x3(pixmap, 4);
        }
        public RC Maximum(CorePixmap pixmap)
        {
            return Morphological_3x3(pixmap, 8);
        }
        /// <summary>
        /// pos must be 0 to 8, because it indexes the sorted nine-element list.
        /// </summary>
        public unsafe RC Morphological_3x3(CorePixmap pixmap, int pos)
        {
            if (pixmap.IsNullOrEmpty())
                return RC.InvalidParameter;
            switch (pixmap.PixelType)
            {
                case PixelType.RGB_24:
                case PixelType.RGB_48:
                case PixelType.RGBA_32:
                case PixelType.RGBA_64:
                    break;
                default: return RC.NotImplementedYet;
            }
            // stride is the byte length of one row; dstride and tstride are the sizes of two and
            // three rows in the buffer.
            long width = pixmap.Width,
                height = pixmap.Height,
                stride = pixmap.GetStride(),
                dstride = stride + stride,
                tstride = stride * 3;
            // Without at least 3 rows and columns there is no pixel with a full neighbourhood.
            // Rows 0 and height-1 and columns 0 and width-1 are never written in any case.
            if (width < 3 || height < 3)
                return RC.Ok;
            // Nine Pair objects are allocated once and refilled for every pixel; sorting only
            // reorders them.
            List<Pair> pairs = new List<Pair>();
            for (int i = 0; i < 9; i++)
                pairs.Add(new Pair());
            // first row copy
            byte[] Buf = new byte[tstride];
            byte* Dsc = (byte*)pixmap.Scan0;
            // Buf receives rows 0, 1 and 2 before any output is written. All reads come from this
            // copy, so a pixel already replaced in the pixmap is never used as another pixel's
            // neighbour.
            Unsafe.LongMemCpy(Dsc, 0, tstride, Buf, 0, tstride);
            // row starts at column 1 of row 1 in the pixmap, the first pixel written. ai holds the
            // byte offsets of the nine neighbours from a centre pixel in Buf, with index 4 the
            // centre itself.
            int bpp = pixmap.BytesPerPixel;
            // buffer point
            byte* row = Dsc + stride + bpp;
            //This is 3x3 example
            // -w-1 -w -w+1
            // -1    0    1
            //  w-1  w  w+1                    
            long[] ai = new long[] {
                -stride-bpp, -stride, -stride + bpp,
                -bpp,          0,           bpp,
                 stride-bpp,  stride,  stride + bpp,
            };
            // line is the pixmap row currently being written.
            int line = 1;
            while (true)
            {
                switch (pixmap.PixelType)
                {
                    case PixelType.RGB_24:
                        fixed (byte* pBuf = Buf)
                        {
                            // pSrc is the centre pixel in Buf's middle row, at column 1 like pDst.
                            byte* pSrc = pBuf + stride + pixmap.BytesPerPixel;
                            byte* pDst = row;
                            int x = 1;
                            // Covers columns 1 through width-2; for example, width 5 gives x = 1,
                            // 2, 3.
                            while (x < width - 1)
                            {
                                for (int j = 0; j < 9; j++)
                                {
                                    byte b = *(pSrc + ai[j]),
                                        g = *(pSrc + ai[j] + 1),
                                        r = *(pSrc + ai[j] + 2);
                                    // Integer mean of the three channels, ignoring alpha. For
                                    // example, b=10, g=20, r=33 gives 63/3 = 21.
                                    pairs[j].gray = (b + g + r) / (3);
                                    pairs[j].b8 = b;
                                    pairs[j].g8 = g;
                                    pairs[j].r8 = r;
                                }
                                // Sorts ascending by gray. List.Sort is not stable, so among
                                // neighbours with equal gray any one may land at pos.
                                pairs.Sort((a, b) => a.gray - b.gray);
                                *pDst++ = pairs[pos].b8;
                                *pDst++ = pairs[pos].g8;
                                *pDst++ = pairs[pos].r8;
                                x++;
                                pSrc += 3;
                            }
                        }
                        break;
                    case PixelType.RGB_48:
                        fixed (byte* pBuf = Buf)
                        {
                            byte* pSrc = pBuf + stride + pixmap.BytesPerPixel;
                            ushort* pDst = (ushort*)row;
                            int x = 1;
                            while (x < width - 1)
                            {
                                for (int j = 0; j < 9; j++)
                                {
                                    ushort b = *(ushort*)(pSrc + ai[j]),
                                        g = *(ushort*)(pSrc + ai[j] + 2),
                                        r = *(ushort*)(pSrc + ai[j] + 4);
                                    // With 16-bit samples the sum is at most 3*65535, which fits
                                    // in int, so the key and the comparer's difference cannot
                                    // overflow.
                                    pairs[j].gray = (b + g + r) / (3);
                                    pairs[j].b16 = b;
                                    pairs[j].g16 = g;
                                    pairs[j].r16 = r;
                                }
                                pairs.Sort((a, b) => a.gray - b.gray);
                                *pDst++ = pairs[pos].b16;
                                *pDst++ = pairs[pos].g16;
                                *pDst++ = pairs[pos].r16;
                                x++;
                                pSrc += 6;
                            }
                        }
                        break;
                    case PixelType.RGBA_32:
                        fixed (byte* pBuf = Buf)
                        {
                            byte* pSrc = pBuf + stride + pixmap.BytesPerPixel;
                            byte* pDst = row;
                            int x = 1;
                            while (x < width - 1)
                            {
                                for (int j = 0; j < 9; j++)
                                {
                                    byte b = *(pSrc + ai[j]),
                                        g = *(pSrc + ai[j] + 1),
                                        r = *(pSrc + ai[j] + 2);
                                    pairs[j].gray = (b + g + r) / (3);
                                    pairs[j].b8 = b;
                                    pairs[j].g8 = g;
                                    pairs[j].r8 = r;
                                }
                                pairs.Sort((a, b) => a.gray - b.gray);
                                *pDst++ = pairs[pos].b8;
                                *pDst++ = pairs[pos].g8;
                                *pDst++ = pairs[pos].r8;
                                // Skips the alpha byte, so the pixmap keeps its original alpha;
                                // the source step of 4 keeps pSrc in line.
                                pDst++;
                                x++;
                                pSrc += 4;
                            }
                        }
                        break;
                    case PixelType.RGBA_64:
                        fixed (byte* pBuf = Buf)
                        {
                            byte* pSrc = pBuf + stride + pixmap.BytesPerPixel;
                            ushort* pDst = (ushort*)row;
                            int x = 1;
                            while (x < width - 1)
                            {
                                for (int j = 0; j < 9; j++)
                                {
                                    ushort b = *(ushort*)(pSrc + ai[j]),
                                        g = *(ushort*)(pSrc + ai[j] + 2),
                                        r = *(ushort*)(pSrc + ai[j] + 4);
                                    pairs[j].gray = (b + g + r) / (3);
                                    pairs[j].b16 = b;
                                    pairs[j].g16 = g;
                                    pairs[j].r16 = r;
                                }
                                pairs.Sort((a, b) => a.gray - b.gray);
                                *pDst++ = pairs[pos].b16;
                                *pDst++ = pairs[pos].g16;
                                *pDst++ = pairs[pos].r16;
                                // Skips the 16-bit alpha sample, leaving it unchanged, matching
                                // the source step of 8 bytes.
                                pDst++;
                                x++;
                                pSrc += 8;
                            }
                        }
                        break;
                }
                // Stops after row height-2, the last row that has a row below it. For example,
                // height 5 writes rows 1, 2 and 3, then breaks when line is 3.
                if (line >= height - 2)
                    break;
                row += stride;
                // Shifts the buffer up one row, so the old middle and bottom rows become top and
                // middle. The new middle row is the unfiltered copy taken before that row was
                // written.
                Array.Copy(Buf, stride, Buf, 0, dstride);
                // Fills the bottom slot with the row below the new current row; row + stride - bpp
                // is that row's start, and it is still unwritten. This must follow the shift, or
                // the new row would end up in the middle slot.
                Unsafe.LongMemCpy(row, stride - bpp, stride * 2, Buf, dstride, stride);
                line++;
            }
            return RC.Ok;
        }
    }
}
