/*
 * Converts an image one scanline at a time from one pixel layout to another, for example indexed,
 * gray, RGB, CMYK, YCbCr or float samples into 8-, 12- or 16-bit RGB, gray or CMYK rows. Set
 * checks the source and destination formats, works out sample sizes, row strides and palette
 * tables, pins a one-row output buffer, and stores the matching per-row routine in the FCnv
 * delegate. GetScanline then points cur at the requested source row and idx at the output row and
 * calls FCnv. Each Cnv_ routine reads from cur, writes to idx and loops over width pixels. All of
 * these routines share the fields that Set fills, so Set must succeed before any row is read. The
 * public flags have to be set before Set when they change which routine is picked.
 */
using System;
using System.Runtime.InteropServices;

namespace Utils.Gfx
{
    public partial class LineConverter
    {
        /// <summary>
        /// Collects the reasons Set gave for a failure; most paths add a line through AddNewLine,
        /// while a missing conversion routine replaces the whole text.
        /// </summary>
        public string errorDetails;
        /// <summary>
        /// Set makes this true only when it refuses to reduce more than 8 bits per pixel down to 8
        /// or fewer, so a caller can tell that the image needs palette quantization first and not a
        /// different converter.
        /// </summary>
        public bool needColorQuantize;
        /// <summary>
        /// Delegate equality compares the target and the method, so this is true only when Set fell
        /// back to a plain byte copy of each row. Wrapping with the fill-alpha routine makes it
        /// false.
        /// </summary>
        public bool NothingToDo { get => FCnv == (Action)SimpleCopy; }

        /// <summary>
        /// idx is the output row of the current GetScanline call, src is the first source row, cur
        /// is the start of the source row being converted, and dst points into the pinned _dst
        /// buffer.
        /// </summary>
        unsafe byte* idx, src, cur, dst = null;
        byte[] _dst;
        GCHandle _dstPin;   // holds _dst in place while dst points into it
        /// <summary>
        /// Maps each source palette index to the nearest level of a gray palette. Set fills it only
        /// when the destination is gray with 2 to 7 bits per pixel and the source has at most 8.
        /// </summary>
        readonly byte[] redir = new byte[256];
        /// <summary>
        /// Private copy of the source palette with up to 256 entries. When grayscale is set it is
        /// turned gray in place, so indexed routines that read it give gray output.
        /// </summary>
        readonly RGBA32[] pal = new RGBA32[256];
        PixelType _dstPixelType;
        /// <summary>
        /// slw and dlw are the byte lengths of a source and a destination row. mlw is the smaller
        /// of the two and is what SimpleCopy moves, so neither row is overrun.
        /// </summary>
        long width, height, slw, dlw, mlw;
        /// <summary>
        /// srcBitsPerSample is rounded up to 8, 16 or 32 unless the format is packed.
        /// srcBitsPerSample_unaligned keeps the real bit count, which the bit-reader routines need
        /// to find sample borders.
        /// </summary>
        int srcBitsPerSample, srcSamplesPerPixel, srcBitsPerSample_unaligned;
        int dstBitsPerSample, dstSamplesPerPixel, srcBpp, dstBpp;
        /// <summary>
        /// Scale factors for float samples in 0..1: kf8 maps to the 0..255 range and kf16 to the
        /// 0..65535 range.
        /// </summary>
        float kf8, kf16;

        /// <summary>
        /// Read only while Set builds the gray palette for small gray destinations, so a change has
        /// no effect until Set runs again.
        /// </summary>
        public bool minIsBlack;
        /// <summary>
        /// When true and the destination has an alpha channel, Set wraps the chosen routine in
        /// Cnv_with_FillAlpha.
        /// </summary>
        public bool fillAlpha;
        /// <summary>
        /// Read at two points: in Set, where it forces a real conversion between identical RGB
        /// formats, and inside many routines on every row, where it swaps the first and third
        /// channels.
        /// </summary>
        public bool swapRB;
        public bool grayscale;
        public bool dither;
        /// <summary>
        /// Table for 16-bit indexed sources. Set picks the INDEXED_16 to RGB_24 routine only if
        /// this holds exactly 65536 entries, so it must be assigned before Set.
        /// </summary>
        public RGBA64[] pal16bit;
        /// <summary>
        /// FCnv is the routine that GetScanline runs for each row. FCnv0 keeps the inner routine
        /// when FCnv has been replaced by the fill-alpha wrapper.
        /// </summary>
        Action FCnv0, FCnv;

        /// <summary>
        /// Leaves FCnv null, so GetScanline returns null until the public Set taking a CorePixmap
        /// has been called.
        /// </summary>
        public unsafe LineConverter()
        {
            InitFlags();
        }

        /// <summary>
        /// Frees the pinning handle so the GC can move and collect _dst again. Set also frees an
        /// old handle before it pins a new buffer.
        /// </summary>
        ~LineConverter() { if (_dstPin.IsAllocated) _dstPin.Free(); }

        /// <summary>
        /// InitFlags runs first so that Set sees the default flags. The RC from Set is discarded,
        /// so a failure here shows up only through errorDetails, needColorQuantize and GetScanline
        /// returning null.
        /// </summary>
        public unsafe LineConverter(byte* srcBits, long srcWidth, long srcHeight, long srcStride, PixelType srcPixelType, RGBA32[] srcPalette, PixelType dstPixelType, long dstStride, bool grayscale, bool dither)
        {
            InitFlags();
            Set(srcBits, srcWidth, srcHeight, srcStride, srcPixelType, srcPalette, dstPixelType, dstStride, grayscale, dither);
        }

        /// <summary>
        /// Same as the pointer constructor, but takes the bits, size, stride, pixel type and
        /// palette from the pixmap. Its RC is discarded as well.
        /// </summary>
        public unsafe LineConverter(CorePixmap srcbmp, PixelType dstPixelType, long dstStride, bool grayscale, bool dither)
        {
            InitFlags();
            Set(srcbmp, dstPixelType, dstStride, grayscale, dither);
        }

        /// <summary>
        /// Public entry point: unpacks the pixmap and forwards it to the pointer overload. Call it
        /// again after changing minIsBlack, swapRB, grayscale, fillAlpha or pal16bit, so that the
        /// routine choice matches the new flags.
        /// </summary>
        public unsafe RC Set(CorePixmap srcbmp, PixelType dstPixelType, long dstStride, bool grayscale, bool dither)
        {
            return Set((byte*)srcbmp.Scan0, srcbmp.Width, srcbmp.Height, srcbmp.GetStride(), srcbmp.PixelType,
                srcbmp.Palette, dstPixelType, dstStride, grayscale, dither);
        }

        /// <summary>
        /// Checks the source and destination formats step by step and returns early on the first
        /// problem. When every check passes it leaves src, width, height, the strides, the
        /// palettes, the output buffer and FCnv ready for GetScanline.
        /// </summary>
        unsafe RC Set(byte* srcBits, long srcWidth, long srcHeight, long srcStride, PixelType srcPixelType,
            RGBA32[] srcPalette, PixelType dstPixelType, long dstStride, bool grayscale, bool dither)
        {
            // Clears the results of any earlier Set. Any early return therefore leaves FCnv null,
            // and GetScanline refuses to run.
            dst = null; FCnv = null; this.grayscale = grayscale; this.dither = dither; needColorQuantize = false;
            SampleColorType srcSCT = srcPixelType.PT_SampleColorType();
            SampleColorType dstSCT = dstPixelType.PT_SampleColorType();
            // Both color models are checked, so that one call reports every unsupported side
            // before returning.
            if (!SupportedSCT(srcSCT) || !SupportedSCT(dstSCT))
            {
                if (!SupportedSCT(srcSCT))
                    errorDetails = errorDetails.AddNewLine($"Source colorspace is not supported: {srcSCT}");
                if (!SupportedSCT(dstSCT))
                    errorDetails = errorDetails.AddNewLine($"Destination colorspace is not supported: {dstSCT}");
                return RC.UnsupportedFeature;
            }
            // Either side being indexed needs srcPalette. An indexed destination is still checked
            // against the source palette, since that is the only palette this class keeps.
            if (srcSCT == SampleColorType.INDEXED || dstSCT == SampleColorType.INDEXED)
            {
                if (srcPalette.IsNullOrEmpty())
                {
                    errorDetails = errorDetails.AddNewLine("Palette is missing for Indexed colorspace");
                    return RC.InvalidParameter;
                }
            }
            // Only integer, float and UINT_BA samples are handled, on both sides. Any other
            // pairing returns UnsupportedFeature before any field describing the image is touched.
            switch (srcPixelType.PT_SampleDataType())
            {
                default:
                    errorDetails = errorDetails.AddNewLine($"Unsupported sample data type: {srcPixelType.PT_SampleDataType()}");
                    return RC.UnsupportedFeature;
                case SampleDataType.UINT:
                case SampleDataType.FLOAT:
                case SampleDataType.UINT_BA:
                    switch (dstPixelType.PT_SampleDataType())
                    {
                        default:
                            errorDetails = errorDetails.AddNewLine($"Sample data type {srcPixelType.PT_SampleDataType()} -> {dstPixelType.PT_SampleDataType()} is not supported");
                            return RC.UnsupportedFeature;
                        case SampleDataType.UINT:
                        case SampleDataType.FLOAT:
                        case SampleDataType.UINT_BA:
                            srcSamplesPerPixel = srcPixelType.PT_SamplesPerPixel();
                            srcBitsPerSample = srcPixelType.PT_BitsPerSample();
                            srcBitsPerSample_unaligned = srcBitsPerSample;
                            // Unpacked samples are rounded up to whole storage units: 6 bits
                            // becomes 8, 10 or 12 bits becomes 16, and 24 bits becomes 32. Packed
                            // types keep their 1, 2 or 4 bits, so a three-sample 12-bit RGB gives
                            // srcBpp 48 while INDEXED_4 stays at 4.
                            if (!IsPacked(srcPixelType))
                            {
                                if (srcBitsPerSample <= 8) srcBitsPerSample = 8;
                                else if (srcBitsPerSample > 16) srcBitsPerSample = 32;
                                else srcBitsPerSample = 16;
                            }
                            dstSamplesPerPixel = dstPixelType.PT_SamplesPerPixel();
                            dstBitsPerSample = dstPixelType.PT_BitsPerSample();
                            if (!IsPacked(dstPixelType))
                            {
                                if (dstBitsPerSample <= 8) dstBitsPerSample = 8;
                                else if (dstBitsPerSample > 16) dstBitsPerSample = 32;
                                else dstBitsPerSample = 16;
                            }
                            srcBpp = srcBitsPerSample * srcSamplesPerPixel;
                            dstBpp = dstBitsPerSample * dstSamplesPerPixel;
                            // The palette size is 2 to the power bpp, capped at 256: 1 bpp gives
                            // 2, 4 gives 16, 8 or more gives 256. C# masks an int shift count to
                            // five bits, so at exactly 32 bpp the shift gives 1 and so does the
                            // count.
                            int srcPaletteCount = Math.Min(256, 1 << srcBpp);
                            int dstPaletteCount = Math.Min(256, 1 << dstBpp);
                            src = srcBits; width = srcWidth; height = srcHeight; _dstPixelType = dstPixelType;
                            // Only srcPaletteCount entries are copied, but the gray conversion
                            // runs over all 256 slots of pal.
                            if (srcPalette != null)
                            {
                                Rgb.Copy_RGBA32(srcPalette, pal, srcPaletteCount);
                                if (grayscale) Rgb.ToGrayscale(pal, 256);
                            }
                            // Going from more than 8 to at most 8 bits per pixel is allowed only
                            // as a gray reduction. Without grayscale it must be gray to gray, and
                            // with grayscale plus dither the destination must be a full 8 bits.
                            // For example, RGB_24 to INDEXED_8 with grayscale off sets
                            // needColorQuantize and returns InvalidParameter.
                            if (dstBpp <= 8 && srcBpp > 8)
                            {
                                if ((!grayscale && !(srcSCT == SampleColorType.GRAY && dstSCT == SampleColorType.GRAY)) ||
                                    (grayscale && dither && dstBpp < 8))
                                {
                                    errorDetails = errorDetails.AddNewLine("Color quantization required");
                                    needColorQuantize = true;
                                    return RC.InvalidParameter;
                                }
                            }
                            // A positive stride is used as given. Zero or a negative value makes
                            // the row length be computed from width and bits per pixel, and -1
                            // passes true as GetLineBytes' second argument.
                            if (srcStride > 0) slw = srcStride;
                            else slw = width.GetLineBytes(srcBpp, srcStride == -1);
                            if (dstStride > 0) dlw = dstStride;
                            else dlw = width.GetLineBytes(dstBpp, dstStride == -1);
                            mlw = Math.Min(slw, dlw);
                            // The one-row output buffer is made and pinned only when there is
                            // source data. Any older pin is freed first, so calling Set again does
                            // not leave a handle pinned.
                            if (src != null)
                            {
                                _dst = new byte[dlw];
                                if (_dstPin.IsAllocated) _dstPin.Free();
                                _dstPin = GCHandle.Alloc(_dst, GCHandleType.Pinned);
                                dst = (byte*)_dstPin.AddrOfPinnedObject();
                            }
                            // Identical RGB_24 or RGBA_32 layouts get a real routine only when
                            // channels must be swapped or made gray. Otherwise they fall through
                            // to SimpleCopy further down.
                            bool forceCnv_X_to_RGB = swapRB || grayscale;
                            if (dstSCT == SampleColorType.GRAY)
                            {
                                // For a 2- to 7-bit gray destination, this builds a gray palette
                                // with dstPaletteCount levels (a 4-bit destination gives 16) and
                                // records in redir the closest level for each source palette
                                // entry.
                                if (srcBpp <= 8 && dstBpp > 1 && dstBpp < 8)
                                {
                                    RGBA32[] grayscalePalette = new RGBA32[256];
                                    Rgb.SetGrayscalePalette(grayscalePalette, dstPaletteCount, minIsBlack);
                                    for (int i = 0; i < srcPaletteCount; i++)
                                        redir[i] = (byte)Rgb.GetNearestColor(pal[i], grayscalePalette, dstPaletteCount);
                                }
                            }
                            // Chooses the per-row routine by destination type and then by source
                            // type. Cases that set null, and the default arms, leave no routine,
                            // so same-type pairs can still fall back to a copy below. In C# the
                            // position of a default label inside a switch does not change which
                            // case matches.
                            switch (dstPixelType)
                            {
                                // Indexed 4-bit output is built only from 1-bit and 8-bit index
                                // sources, which are repacked into nibbles without any palette
                                // lookup.
                                case PixelType.INDEXED_4: switch (srcPixelType)
                                    {
                                        case PixelType.MONO:
                                        case PixelType.INDEXED_1: FCnv = Cnv_From_MONO_To_INDEXED4; break;
                                        case PixelType.INDEXED_8: FCnv = Cnv_From_INDEXED8_To_INDEXED4; break;
                                        default: FCnv = null; break;
                                    }
                                    break;
                                case PixelType.GRAY_8: switch (srcPixelType)
                                    {
                                        case PixelType.MONO:      
                                        case PixelType.INDEXED_1: FCnv = null; break;
                                        case PixelType.INDEXED_4: FCnv = null; break;
                                        case PixelType.INDEXED_8: FCnv = null; break;
                                        case PixelType.GRAY_16: FCnv = Cnv_From_GRAY16_To_GRAY8; break;
                                        case PixelType.RGB_24: FCnv = Cnv_From_RGB24_To_GRAY8; break;
                                        case PixelType.RGB_48: FCnv = null; break; default: FCnv = null; break;
                                        case PixelType.RGBA_32: FCnv = null; break;
                                        case PixelType.RGBA_64: FCnv = null; break;
                                        case PixelType.RGB_96F: FCnv = null; break;
                                        case PixelType.RGBA_128F: FCnv = null; break;
                                    }
                                    break;
                                case PixelType.GRAY_16: switch (srcPixelType)
                                    {
                                        case PixelType.MONO:      
                                        case PixelType.INDEXED_1: FCnv = null; break;
                                        case PixelType.INDEXED_4: FCnv = null; break;
                                        case PixelType.INDEXED_8: FCnv = null; break;
                                        case PixelType.GRAY_8: FCnv = Cnv_From_GRAY8_To_GRAY16; break;
                                        case PixelType.GRAYA_16: FCnv = Cnv_From_GRAYA16_To_GRAY16; break;
                                        case PixelType.RGB_24: FCnv = null; break;
                                        case PixelType.RGB_48: FCnv = null; break; default: FCnv = null; break;
                                        case PixelType.RGBA_32: FCnv = null; break;
                                        case PixelType.RGBA_64: FCnv = null; break;
                                        case PixelType.RGB_96F: FCnv = null; break;
                                        case PixelType.RGBA_128F: FCnv = null; break;
                                    }
                                    break;
                                case PixelType.GRAYA_32: switch (srcPixelType)
                                    {
                                        case PixelType.MONO:      
                                        case PixelType.INDEXED_1: 
                                        case PixelType.INDEXED_4: 
                                        // Every index width shares one routine, which pulls each
                                        // index out of the packed row using srcBpp.
                                        case PixelType.INDEXED_8: FCnv = Cnv_From_INDEXED_To_GRAYA32; break;
                                        case PixelType.RGB_24: FCnv = Cnv_From_RGB24_To_GRAYA32; break;
                                        case PixelType.RGBA_32: FCnv = Cnv_From_RGBA32_To_GRAYA32; break;
                                        case PixelType.RGB_48: FCnv = null; break; default: FCnv = null; break;
                                        case PixelType.RGBA_64: FCnv = null; break;
                                        case PixelType.RGB_96F: FCnv = null; break;
                                        case PixelType.RGBA_128F: FCnv = null; break;
                                    }
                                    break;
                                case PixelType.GRAYA_16: switch (srcPixelType)
                                    {
                                        case PixelType.MONO:      
                                        case PixelType.INDEXED_1: 
                                        case PixelType.INDEXED_4: 
                                        case PixelType.INDEXED_8: FCnv = null; break;
                                        case PixelType.RGB_24: FCnv = Cnv_From_RGB24_To_GRAYA16; break;
                                        case PixelType.RGBA_32: FCnv = Cnv_From_RGBA32_To_GRAYA16; break;
                                        case PixelType.RGB_48: FCnv = null; break; default: FCnv = null; break;
                                        case PixelType.GRAYA_32: FCnv = Cnv_From_GRAYA32_To_GRAYA16; break;
                                        case PixelType.RGBA_64: FCnv = null; break;
                                        case PixelType.RGB_96F: FCnv = null; break;
                                        case PixelType.RGBA_128F: FCnv = null; break;
                                    }
                                    break;
                                case PixelType.RGB_24: switch (srcPixelType)
                                    {
                                        case PixelType.MONO:      
                                        case PixelType.INDEXED_1: 
                                        case PixelType.INDEXED_4: 
                                        case PixelType.INDEXED_8: FCnv = Cnv_From_INDEXED_To_RGB24; break;
                                        // The routine is set only when the 16-bit table is
                                        // complete. Otherwise FCnv stays null from the reset and
                                        // Set reports a missing routine.
                                        case PixelType.INDEXED_16: if (pal16bit?.Length == 65536) FCnv = Cnv_From_INDEXED16_To_RGB24; break;
                                        // With no swap and no gray conversion FCnv stays null
                                        // here, and the same-type fallback below turns this into a
                                        // plain byte copy.
                                        case PixelType.RGB_24: if (forceCnv_X_to_RGB) FCnv = Cnv_From_RGB24_To_RGB24; break;
                                        case PixelType.RGBX_32:
                                        case PixelType.RGBA_32: FCnv = Cnv_From_RGBA32_To_RGB24; break;
                                        default: FCnv = null; break;
                                        // GRAY_2 goes through the palette copy, so it relies on
                                        // the palette check made earlier for indexed formats.
                                        case PixelType.GRAY_2: FCnv = Cnv_From_GRAY2_To_RGB24; break;
                                        case PixelType.GRAY_6:
                                        case PixelType.GRAY_10:
                                        case PixelType.GRAY_12:
                                        case PixelType.GRAY_14: FCnv = Cnv_From_GRAY_N_To_RGB24; break;
                                        case PixelType.GRAY_8: FCnv = Cnv_From_GRAY8_To_RGB24; break;
                                        case PixelType.GRAY_12_BA: FCnv = Cnv_From_GRAY12_BA_To_RGB24; break;
                                        case PixelType.GRAY_24: FCnv = Cnv_From_GRAY24_To_RGB24; break;
                                        case PixelType.GRAY_32: FCnv = Cnv_From_GRAY32_To_RGB24; break;
                                        case PixelType.GRAYA_32: FCnv = Cnv_From_GRAYA32_To_RGB24; break;
                                        // Sub-byte RGB samples are read with a bit reader; RGB
                                        // formats wider than 8 bits per sample use the shifting
                                        // routine on the next case.
                                        case PixelType.RGB_6:
                                        case PixelType.RGB_12: FCnv = Cnv_From_RGB_BpsLess8_To_RGB24; break;
                                        case PixelType.RGB_30:
                                        case PixelType.RGB_36:
                                        case PixelType.RGB_42:
                                        case PixelType.RGB_72: FCnv = Cnv_From_RGB_BpsMore8_To_RGB24; break;
                                        case PixelType.RGB_96: FCnv = Cnv_From_RGB96_To_RGB24; break;
                                        case PixelType.RGB_48: FCnv = Cnv_From_RGB48_To_RGB24; break;
                                        case PixelType.RGB_96F: FCnv = Cnv_From_RGB96F_To_RGB24; break;
                                        case PixelType.RGB_192D: FCnv = Cnv_From_RGB192D_To_RGB24; break;
                                        case PixelType.RGBX_64:
                                        case PixelType.RGBA_64: FCnv = Cnv_From_RGBX64_To_RGB24; break;
                                        case PixelType.YCbCr_24:   FCnv = Cnv_From_YCbCr24_To_RGB24; break;
                                        case PixelType.YCbCr_36_BA: FCnv = Cnv_From_YCbCr36_BA_To_RGB24; break;
                                        case PixelType.CMY_24:   FCnv = Cnv_From_CMY24_To_RGB24; break;
                                        case PixelType.CMYK_32:  FCnv = Cnv_From_CMYK32_To_RGB24; break;
                                        case PixelType.CMYKX_40: FCnv = Cnv_From_CMYKX40_To_RGB24; break;
                                        case PixelType.CMYK_64:  FCnv = Cnv_From_CMYK64_To_RGB24; break;
                                    }
                                    break;
                                case PixelType.RGB_48: switch (srcPixelType)
                                    {
                                        case PixelType.MONO:      
                                        case PixelType.INDEXED_1: 
                                        case PixelType.INDEXED_4: 
                                        case PixelType.INDEXED_8: FCnv = null; break;
                                        case PixelType.RGB_24: FCnv = Cnv_From_RGB24_To_RGB48; break;
                                        case PixelType.RGBA_32: FCnv = Cnv_From_RGBA32_To_RGB48; break;
                                        case PixelType.RGB_48: FCnv = null; break;  default: FCnv = null; break;
                                        case PixelType.RGBA_64: FCnv = null; break;
                                        case PixelType.RGB_96F: FCnv = null; break;
                                        case PixelType.RGBA_128F: FCnv = null; break;
                                        case PixelType.YCbCr_36_BA: FCnv = Cnv_From_YCbCr36_BA_To_RGB48; break;
                                    }
                                    break;
                                case PixelType.RGBX_32:
                                case PixelType.RGBA_32: switch (srcPixelType)
                                    {
                                        case PixelType.MONO:      
                                        case PixelType.INDEXED_1: 
                                        case PixelType.INDEXED_4: 
                                        case PixelType.INDEXED_8: FCnv = Cnv_From_INDEXED_To_RGBA32; break;
                                        case PixelType.GRAYA_16: FCnv = Cnv_From_GRAYA16_To_RGBA32; break;
                                        case PixelType.GRAYA_32: FCnv = Cnv_From_GRAYA32_To_RGBA32; break;
                                        case PixelType.RGB_24: FCnv = Cnv_From_RGB24_To_RGBA32; break;
                                        // As with RGB_24, an RGBA_32 to RGBA_32 request without
                                        // swap or gray ends up as a plain byte copy.
                                        case PixelType.RGBA_32: if (forceCnv_X_to_RGB) FCnv = Cnv_From_RGBA32_To_RGBA32; break;
                                        case PixelType.RGB_48: FCnv = null; break; default: FCnv = null; break;
                                        case PixelType.RGBA_64: FCnv = Cnv_From_RGBA64_To_RGBA32; break;
                                        case PixelType.RGB_96F: FCnv = null; break;
                                        case PixelType.RGBA_128F: FCnv = null; break;
                                        case PixelType.CMYKA_40: FCnv = Cnv_From_CMYKA40_To_RGBA32; break;
                                    }
                                    break;
                                case PixelType.RGBA_48:
                                    switch (srcPixelType)
                                    {
                                        case PixelType.MONO:      
                                        case PixelType.INDEXED_1: 
                                        case PixelType.INDEXED_4: 
                                        case PixelType.INDEXED_8: FCnv = null; break;
                                        case PixelType.RGB_24: FCnv = Cnv_From_RGB24_To_RGBA48; break;
                                        case PixelType.RGBA_32: FCnv = null; break; 
                                        case PixelType.RGB_48: FCnv = Cnv_From_RGB48_To_RGBA48; break; default: FCnv = null; break;
                                        case PixelType.RGBA_64: FCnv = null; break;
                                        case PixelType.RGB_96F: FCnv = null; break;
                                        case PixelType.RGBA_128F: FCnv = null; break;
                                        case PixelType.CMYK_32: FCnv = Cnv_From_CMYK32_To_RGBA48; break;
                                    }
                                    break;
                                case PixelType.RGBA_64: switch (srcPixelType)
                                    {
                                        case PixelType.MONO:      
                                        case PixelType.INDEXED_1: 
                                        case PixelType.INDEXED_4: 
                                        case PixelType.INDEXED_8: FCnv = null; break;
                                        case PixelType.RGB_24: FCnv = Cnv_From_RGB24_To_RGBA64; break;
                                        case PixelType.RGBA_32: FCnv = Cnv_From_RGBA32_To_RGBA64; break;
                                        case PixelType.RGB_48: FCnv = null; break; default: FCnv = null; break;
                                        case PixelType.GRAYA_32: FCnv = Cnv_From_GRAYA_32_To_RGBA64; break;
                                        case PixelType.RGBA_64: FCnv = null; break;
                                        case PixelType.RGB_96F: FCnv = null; break;
                                        case PixelType.RGBA_128F: FCnv = null; break;
                                    }
                                    break;
                                case PixelType.CMY_24: switch (srcPixelType)
                                    {
                                        case PixelType.RGB_24: FCnv = Cnv_From_RGB24_To_CMY24; break;
                                        default: FCnv = null; break;
                                    }
                                    break;
                                case PixelType.CMYK_32: switch (srcPixelType)
                                    {
                                        case PixelType.RGB_24: FCnv = Cnv_From_RGB24_To_CMYK32; break;
                                        case PixelType.RGBA_32: FCnv = null; break;   
                                        case PixelType.CMYKX_40: FCnv = null; break;  default: FCnv = null; break;
                                    }
                                    break;
                                case PixelType.CMYK_64: switch (srcPixelType)
                                    {
                                        case PixelType.RGB_24: FCnv = Cnv_From_RGB24_To_CMYK64; break;
                                        case PixelType.CMYK_32: FCnv = Cnv_From_CMYK32_To_CMYK64; break;
                                        default: FCnv = null; break;
                                    }
                                    break;
                                case PixelType.CMYK_48_BA: switch (srcPixelType)
                                    {
                                        case PixelType.CMYK_32: FCnv = Cnv_From_CMYK32_To_CMYK48_BA; break;
                                        default: FCnv = null; break;
                                    }
                                    break;
                                case PixelType.YCbCr_24: switch (srcPixelType)
                                    {
                                        case PixelType.RGB_24: FCnv = null; break;
                                        default: FCnv = null; break;
                                    }
                                    break;
                            }
                            // Same-format pairs with no specific routine are copied byte for byte,
                            // using mlw bytes per row.
                            if (FCnv == null && srcPixelType == dstPixelType) FCnv = SimpleCopy;
                            // The wrapper keeps the chosen routine in FCnv0. Because FCnv no
                            // longer equals SimpleCopy, NothingToDo then reads false.
                            if (fillAlpha && (dstSCT & SampleColorType.ALPHA) != 0)
                            {
                                FCnv0 = FCnv;
                                FCnv = Cnv_with_FillAlpha;
                            }
                            // Reaching this point with no routine means the pair is not handled.
                            // Unlike the earlier messages, this one overwrites errorDetails.
                            if (FCnv == null)
                            {
                                errorDetails = $"Convert function for {srcPixelType.PT_ToShortString()} -> {dstPixelType.PT_ToShortString()} is missing";
                                return RC.UnsupportedFeature;
                            }
                            return RC.Ok;
                    }
            }
        }

        /// <summary>
        /// Lists the twelve color models Set accepts on either side. Any other value makes Set
        /// return UnsupportedFeature.
        /// </summary>
        static bool SupportedSCT(SampleColorType sct)
        {
            switch (sct)
            {
                default:
                    return false;
                case SampleColorType.GRAY:
                case SampleColorType.INDEXED:
                case SampleColorType.RGB:
                case SampleColorType.CMY:
                case SampleColorType.CMYK:
                case SampleColorType.YCbCr:
                case SampleColorType.KYMC:
                case SampleColorType.RGBX:
                case SampleColorType.GRAYA:
                case SampleColorType.RGBA:
                case SampleColorType.CMYA:
                case SampleColorType.CMYKA:
                    return true;
            }
        }

        /// <summary>
        /// Formats whose samples are narrower than a byte and packed several to a byte. Set keeps
        /// their exact bit count instead of rounding it up.
        /// </summary>
        static bool IsPacked(PixelType pt)
        {
            switch (pt)
            {
                default: return false;
                case PixelType.MONO:
                case PixelType.GRAY_2:
                case PixelType.GRAY_4:
                case PixelType.INDEXED_1:
                case PixelType.INDEXED_2:
                case PixelType.INDEXED_4: return true;
            }
        }

        /// <summary>
        /// Returns a pointer to the converted row y, or null when y is at or past height or no
        /// routine was chosen. For y = 3 and slw = 1200 the source row starts 3600 bytes after src.
        /// Without dstrow the internal buffer is used, so the returned row is overwritten by the
        /// next call.
        /// </summary>
        public unsafe byte* GetScanline(long y, byte* dstrow)
        {
            if (y >= height || FCnv == null) return null;
            cur = src + y * slw;
            idx = dstrow != null ? dstrow : dst;
            FCnv();
            return idx;
        }

        /// <summary>
        /// Defaults for the public flags and the float scale factors. The constructors run it
        /// before Set, so Set sees these values unless the caller changes them and calls Set again.
        /// </summary>
        void InitFlags()
        {
            minIsBlack = true;
            fillAlpha = false;
            swapRB = false;
            grayscale = false;
            kf8 = 255F;
            kf16 = 65535F;
        }

        #region Local Utility Methods

        /// <summary>
        /// Scales a 0..1 float to a byte with rounding: 0.5 becomes 0.5*255 + 0.5 = 128. Values
        /// outside the range go through Clamp8Bit, so 1.2 gives 306 before clamping.
        /// </summary>
        byte F2U8(float v)
        {
            return ((int)(v * kf8 + 0.5F)).Clamp8Bit();
        }

        /// <summary>
        /// The 16-bit version of F2U8: 0.5 becomes 0.5*65535 + 0.5 = 32768, then Clamp16Bit is
        /// applied.
        /// </summary>
        ushort F2U16(float v)
        {
            return ((int)(v * kf16 + 0.5F)).Clamp16Bit();
        }

        /// <summary>
        /// Copies mlw bytes, the shorter of the two row lengths, from the source row to the output
        /// row.
        /// </summary>
        unsafe void SimpleCopy()
        {
            NativeMethods.CopyMemory((IntPtr)idx, (IntPtr)cur, (uint)mlw);
        }

        void Cnv_with_FillAlpha()
        {

        }

        /// <summary>
        /// Keeps the high byte of each 16-bit gray sample, so 0xABCD becomes 0xAB.
        /// </summary>
        unsafe void Cnv_From_GRAY16_To_GRAY8()
        {
            ushort* src = (ushort*)cur;
            byte* dst = idx;
            for (int i = 0; i < width; i++) *dst++ = (byte)(*src++ >> 8);
        }

        /// <summary>
        /// Three bytes in, one gray byte out per pixel, using the ToGrayscale extension on the
        /// first byte with the next two.
        /// </summary>
        unsafe void Cnv_From_RGB24_To_GRAY8()
        {
            byte* s = cur, d = idx;
            for (int i = 0; i < width; i++)
            {
                *d++ = (byte)(*s).ToGrayscale(s[1], s[2]);
                s += 3;
            }
        }

        /// <summary>
        /// Widens each 8-bit gray sample to 16 bits through Rgb.Sample_8to16.
        /// </summary>
        unsafe void Cnv_From_GRAY8_To_GRAY16()
        {
            byte* src = cur;
            ushort* dst = (ushort*)idx;
            for (int i = 0; i < width; i++) *dst++ = Rgb.Sample_8to16(*src++);
        }

        /// <summary>
        /// The source is read as two bytes per pixel. The first byte is widened to 16 bits and the
        /// second byte is skipped.
        /// </summary>
        unsafe void Cnv_From_GRAYA16_To_GRAY16()
        {
            byte* src = cur;
            ushort* dst = (ushort*)idx;
            for (long i = 0; i < width; i++) {
                *dst++ = Rgb.Sample_8to16(*src); src += 2;
            }
        }

        /// <summary>
        /// Each pixel holds two 16-bit samples, gray and alpha. Both are cut to their high bytes,
        /// so 0xFFFF alpha becomes 0xFF.
        /// </summary>
        unsafe void Cnv_From_GRAYA32_To_GRAYA16()
        {
            ushort* src = (ushort*)cur;
            byte* dst = idx;
            for (long i = 0; i < width; i++)
            {
                *dst++ = (byte)(*src++ >> 8);
                *dst++ = (byte)(*src++ >> 8);
            }
        }

        /// <summary>
        /// Gray from three RGB bytes, followed by a fully opaque alpha byte of 255.
        /// </summary>
        unsafe void Cnv_From_RGB24_To_GRAYA16()
        {
            byte* src = cur, dst = idx;
            for (long i = 0; i < width; i++)
            {
                *dst++ = (byte)(*src).ToGrayscale(src[1], src[2]);
                *dst++ = 255;
                src += 3;
            }
        }

        /// <summary>
        /// Like the RGB24 version, but the fourth source byte is copied as the alpha.
        /// </summary>
        unsafe void Cnv_From_RGBA32_To_GRAYA16()
        {
            byte* src = cur, dst = idx;
            for (long i = 0; i < width; i++)
            {
                *dst++ = (byte)(*src).ToGrayscale(src[1], src[2]);
                *dst++ = src[3];
                src += 4;
            }
        }

        /// <summary>
        /// Each pixel's index is read from the packed row at position i using srcBpp. The palette
        /// entry's intensity is widened to 16 bits and alpha is set to 65535.
        /// </summary>
        unsafe void Cnv_From_INDEXED_To_GRAYA32()
        {
            ushort* dst = (ushort*)idx;
            for (long i = 0; i < width; i++)
            {
                int c = Rgb.GetPixelIndex(cur, width, 1, srcBpp, false, i, 0);
                *dst++ = Rgb.Sample_8to16(pal[c].GetIntensity());
                *dst++ = 65535;
            }
        }

        /// <summary>
        /// Gray is computed at 8 bits and then widened. Alpha is fully opaque at 65535.
        /// </summary>
        unsafe void Cnv_From_RGB24_To_GRAYA32()
        {
            byte* src = cur; ushort* dst = (ushort*)idx;
            for (long i = 0; i < width; i++)
            {
                *dst++ = Rgb.Sample_8to16((byte)(*src).ToGrayscale(src[1], src[2]));
                *dst++ = 65535;
                src += 3;
            }
        }

        /// <summary>
        /// Gray and the source alpha are both widened from 8 to 16 bits.
        /// </summary>
        unsafe void Cnv_From_RGBA32_To_GRAYA32()
        {
            byte* src = cur; ushort* dst = (ushort*)idx;
            for (long i = 0; i < width; i++)
            {
                *dst++ = Rgb.Sample_8to16((byte)(*src).ToGrayscale(src[1], src[2]));
                *dst++ = Rgb.Sample_8to16(src[3]);
                src += 4;
            }
        }

        /// <summary>
        /// Packs two 1-bit pixels into each output byte, first pixel in the high nibble, as index 1
        /// for a set bit and 0 for a clear one. The mask x walks 0x80 down to 0x01 before moving to
        /// the next source byte. With width 5, two loop passes fill two bytes and the last pixel
        /// goes in the high nibble of a third.
        /// </summary>
        unsafe void Cnv_From_MONO_To_INDEXED4() // for monochrome imgs only
        {
            byte* src = cur, dst = idx;
            int x = 0x80;
            for (long j = width >> 1; j-- > 0;)
            {
                *dst = (byte)((*src & x) != 0 ? 0x10 : 0);
                x >>= 1;
                *dst++ |= (byte)((*src & x) != 0 ? 0x01 : 0);
                x >>= 1;
                if (x == 0) { x = 0x80; src++; }
            }
            if ((width & 1) != 0) *dst = (byte)(((*src & x) != 0 ? 0x10 : 0));
        }

        /// <summary>
        /// Packs two 8-bit indexes into one byte with the first one in the high nibble, so 3 and 7
        /// give 0x37. An odd last pixel leaves the low nibble at zero.
        /// </summary>
        unsafe void Cnv_From_INDEXED8_To_INDEXED4()
        {
            byte* src = cur, dst = idx;
            for (long j = width >> 1; j-- > 0;)
            {
                *dst++ = (byte)((*src << 4) | src[1]);
                src += 2;
            }
            if ((width & 1) != 0) *dst = (byte)(*src << 4);
        }

        /// <summary>
        /// 2-bit gray is handled like an indexed image, each value being looked up in pal and
        /// written as a 3-byte pixel.
        /// </summary>
        unsafe void Cnv_From_GRAY2_To_RGB24()
        {
            Rgb.Copy_Idx_2_RGBX(cur, pal, width, srcBpp, idx, 24);
        }

        /// <summary>
        /// Looks up each packed index in pal to write 3-byte pixels. The optional gray pass then
        /// rewrites the row in place with a 3-byte pixel step.
        /// </summary>
        unsafe void Cnv_From_INDEXED_To_RGB24()
        {
            Rgb.Copy_Idx_2_RGBX(cur, pal, width, srcBpp, idx, 24);
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }


        /// <summary>
        /// Same as the 8-bit indexed routine but looks up pal16bit, which Set has checked to hold
        /// 65536 entries.
        /// </summary>
        unsafe void Cnv_From_INDEXED16_To_RGB24()
        {
            Rgb.Copy_Idx_2_RGBX(cur, pal16bit, width, srcBpp, idx, 24);
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }

        /// <summary>
        /// Drops the fourth byte of each source pixel. With swapRB the first and third bytes change
        /// places.
        /// </summary>
        unsafe void Cnv_From_RGBA32_To_RGB24()
        {
            byte* s = cur, d = idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    d[0] = s[2];
                    d[1] = s[1];
                    d[2] = s[0];
                    s += 4;
                    d += 3;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    d[0] = s[0];
                    d[1] = s[1];
                    d[2] = s[2];
                    s += 4;
                    d += 3;
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }

        /// <summary>
        /// Reads three samples of srcBitsPerSample_unaligned bits each and scales them to bytes
        /// with SmartClamp8Bit. j is the number of bits in any samples past the third, and they are
        /// skipped; for example, four 3-bit samples per pixel give j = 3.
        /// </summary>
        unsafe void Cnv_From_RGB_BpsLess8_To_RGB24() // 6-12 bps, bps1 <= 8 bits
        {
            byte* dst = idx;
            long j = srcBitsPerSample_unaligned * (srcSamplesPerPixel - 3);
            byte r, g, b;
            BitReader br = new BitReader(cur, slw);
            for (long i = width; i-- > 0;)
            {
                r = br.GetBits(srcBitsPerSample_unaligned).SmartClamp8Bit(srcBitsPerSample_unaligned);
                g = br.GetBits(srcBitsPerSample_unaligned).SmartClamp8Bit(srcBitsPerSample_unaligned);
                b = br.GetBits(srcBitsPerSample_unaligned).SmartClamp8Bit(srcBitsPerSample_unaligned);
                if (swapRB)
                {
                    *dst++ = b;
                    *dst++ = g;
                    *dst++ = r;
                }
                else
                {
                    *dst++ = r;
                    *dst++ = g;
                    *dst++ = b;
                }
                if (j != 0) br.GetBits((int)j);
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }

        /// <summary>
        /// Keeps the top 8 bits of each wide sample by shifting down by k = bits - 8, so a 10-bit
        /// 0x3FF shifted by 2 gives 0xFF. Extra samples past the third are skipped by bit count, as
        /// in the narrower routine.
        /// </summary>
        unsafe void Cnv_From_RGB_BpsMore8_To_RGB24() // 30+ bps, bps1 > 8 bits
        {
            byte* dst = idx;
            long j = srcBitsPerSample_unaligned * (srcSamplesPerPixel - 3);
            byte r, g, b;
            int k = srcBitsPerSample_unaligned - 8;
            BitReader br = new BitReader(cur, slw);
            for (long i = width; i-- > 0;)
            {
                r = (byte)(br.GetBits(srcBitsPerSample_unaligned) >> k);
                g = (byte)(br.GetBits(srcBitsPerSample_unaligned) >> k);
                b = (byte)(br.GetBits(srcBitsPerSample_unaligned) >> k);
                if (swapRB)
                {
                    *dst++ = b;
                    *dst++ = g;
                    *dst++ = r;
                }
                else
                {
                    *dst++ = r;
                    *dst++ = g;
                    *dst++ = b;
                }
                if (j != 0) br.GetBits((int)j);
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }

        /// <summary>
        /// Each channel is a 32-bit integer and only its top byte is kept: 0x80000000 becomes 0x80.
        /// </summary>
        unsafe void Cnv_From_RGB96_To_RGB24()
        {
            uint* src = (uint*)cur;
            byte* dst = idx;
            byte r, g, b;
            for (long i = width; i-- > 0;)
            {
                r = (byte)(*src++ >> 24);
                g = (byte)(*src++ >> 24);
                b = (byte)(*src++ >> 24);
                if (swapRB)
                {
                    *dst++ = b;
                    *dst++ = g;
                    *dst++ = r;
                }
                else
                {
                    *dst++ = r;
                    *dst++ = g;
                    *dst++ = b;
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }

        /// <summary>
        /// Only chosen when swapRB or grayscale is set. The unchanged case is a plain copy instead.
        /// </summary>
        unsafe void Cnv_From_RGB24_To_RGB24()
        {
            byte* s = cur, d = idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    *d++ = s[2];
                    *d++ = s[1];
                    *d++ = *s;
                    s += 3;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    *d++ = *s;
                    *d++ = s[1];
                    *d++ = s[2];
                    s += 3;
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }

        /// <summary>
        /// Converts each float channel through F2U8. With swapRB the red and blue floats trade
        /// places.
        /// </summary>
        unsafe void Cnv_From_RGB96F_To_RGB24() // 96-bit RGB F (32-bit per color)
        {
            RGB96F* src = (RGB96F*)cur;
            RGB24* dst = (RGB24*)idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    dst->r = F2U8(src->b);
                    dst->g = F2U8(src->g);
                    dst->b = F2U8(src->r);
                    src++; dst++;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    dst->r = F2U8(src->r);
                    dst->g = F2U8(src->g);
                    dst->b = F2U8(src->b);
                    src++; dst++;
                }
            }
        }

        /// <summary>
        /// Each 3-byte YCbCr pixel is converted by the YCbCr helper, which also receives the swap
        /// flag.
        /// </summary>
        unsafe void Cnv_From_YCbCr24_To_RGB24()
        {
            byte* src = cur; RGB24* dst = (RGB24*)idx;
            for (long i = 0; i < width; i++)
            {
                *(dst + i) = YCbCr.YCbCr24_to_RGB24(*src, src[1], src[2], swapRB);
                src += 3;
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }

        /// <summary>
        /// Reads three 16-bit values per pixel and lets the YCbCr helper turn them into 8-bit RGB.
        /// </summary>
        unsafe void Cnv_From_YCbCr36_BA_To_RGB24() // YCbCr 48-bit, lower bits not in use
        {
            ushort* src = (ushort*)cur; RGB24* dst = (RGB24*)idx;
            for (long i = 0; i < width; i++)
            {
                *(dst + i) = YCbCr.YCbCr36_BA_to_RGB24(*src, src[1], src[2], swapRB);
                src += 3;
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }

        /// <summary>
        /// Five bytes per pixel, of which the fifth is skipped. Each channel becomes (255 - K) *
        /// (255 - ink) / 255, so C = 0 with K = 51 gives 204 * 255 / 255 = 204.
        /// </summary>
        unsafe void Cnv_From_CMYKX40_To_RGB24()
        {
            byte* src = cur, dst = idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    int d = 255 - src[3];
                    dst[0] = (byte)(d * (255 - src[2]) / 255);
                    dst[1] = (byte)(d * (255 - src[1]) / 255);
                    dst[2] = (byte)(d * (255 - src[0]) / 255);
                    src += 5;
                    dst += 3;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    int d = 255 - src[3];
                    dst[0] = (byte)(d * (255 - src[0]) / 255);
                    dst[1] = (byte)(d * (255 - src[1]) / 255);
                    dst[2] = (byte)(d * (255 - src[2]) / 255);
                    src += 5;
                    dst += 3;
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }

        /// <summary>
        /// Inverts each byte, so cyan 200 becomes red 55. This routine does not read the swapRB
        /// flag.
        /// </summary>
        unsafe void Cnv_From_CMY24_To_RGB24()
        {
            byte* src = cur, dst = idx;
            for (long i = width; i-- > 0;)
            {
                *dst++ = (byte)(255 - *src++);
                *dst++ = (byte)(255 - *src++);
                *dst++ = (byte)(255 - *src++);
            }
        }

        /// <summary>
        /// Multiplies each of the first three bytes by the fourth and divides by 255, so 255 with a
        /// fourth byte of 128 gives 128. With swapRB the output order is reversed.
        /// </summary>
        unsafe void Cnv_From_InvCMYK32_To_RGB24()
        {
            byte* src = cur, dst = idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    int k = src[3];
                    dst[2] = (byte)(k * src[0] / 255);
                    dst[1] = (byte)(k * src[1] / 255);
                    dst[0] = (byte)(k * src[2] / 255);
                    src += 4;
                    dst += 3;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    int k = src[3];
                    dst[0] = (byte)(k * src[0] / 255);
                    dst[1] = (byte)(k * src[1] / 255);
                    dst[2] = (byte)(k * src[2] / 255);
                    src += 4;
                    dst += 3;
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }

        /// <summary>
        /// Each pixel is three 16-bit values turned into 16-bit RGB by the helper. The optional
        /// gray pass then uses 16-bit samples with a 6-byte pixel step.
        /// </summary>
        unsafe void Cnv_From_YCbCr36_BA_To_RGB48() // 36-bit YCbCr encoded in 48 bits but uses only 36
        {
            ushort* src = (ushort*)cur;
            RGB48* dst = (RGB48*)idx;
            for (long i = 0; i < width; i++)
            {
                *(dst + i) = YCbCr.YCbCr36_BA_to_RGB48(*src, src[1], src[2], swapRB);
                src += 3;
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_16((ushort*)idx, width, sizeof(RGB48));
        }

        /// <summary>
        /// Palette lookup into 4-byte pixels, followed by the optional gray pass with a 4-byte
        /// pixel step.
        /// </summary>
        unsafe void Cnv_From_INDEXED_To_RGBA32()
        {
            Rgb.Copy_Idx_2_RGBX(cur, pal, width, srcBpp, idx, 32);
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGBA32));
        }

        /// <summary>
        /// Keeps the high byte of all four 16-bit channels, alpha included. swapRB exchanges only
        /// red and blue.
        /// </summary>
        unsafe void Cnv_From_RGBA64_To_RGBA32()
        {
            ushort* src = (ushort*)cur;
            byte* dst = idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    *dst++ = (byte)(src[2] >> 8);
                    *dst++ = (byte)(src[1] >> 8);
                    *dst++ = (byte)(*src >> 8);
                    *dst++ = (byte)(src[3] >> 8);
                    src += 4;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    *dst++ = (byte)(*src >> 8);
                    *dst++ = (byte)(src[1] >> 8);
                    *dst++ = (byte)(src[2] >> 8);
                    *dst++ = (byte)(src[3] >> 8);
                    src += 4;
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGBA32));
        }

        /// <summary>
        /// Same ink-to-RGB formula as the CMYKX40 routine, but the fifth byte is copied as alpha.
        /// </summary>
        unsafe void Cnv_From_CMYKA40_To_RGBA32()
        {
            byte* src = cur, dst = idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    int d = 255 - src[3];
                    dst[0] = (byte)(d * (255 - src[2]) / 255);
                    dst[1] = (byte)(d * (255 - src[1]) / 255);
                    dst[2] = (byte)(d * (255 - src[0]) / 255);
                    dst[3] = src[4];
                    src += 5;
                    dst += 4;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    int d = 255 - src[3];
                    dst[0] = (byte)(d * (255 - src[0]) / 255);
                    dst[1] = (byte)(d * (255 - src[1]) / 255);
                    dst[2] = (byte)(d * (255 - src[2]) / 255);
                    dst[3] = src[4];
                    src += 5;
                    dst += 4;
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGBA32));
        }

        /// <summary>
        /// The output lies in a 12-bit range inside 16-bit slots: each byte is shifted left by 4,
        /// so 255 becomes 4080, and alpha is 4095. The gray path writes one gray value into all
        /// three color slots.
        /// </summary>
        unsafe void Cnv_From_RGB24_To_RGBA48()
        {
            byte* src = cur;
            ushort* dst = (ushort*)idx;
            if (grayscale)
            {
                for (long i = 0; i < width; i++)
                {
                    *dst = dst[1] = dst[2] = (ushort)((*src).ToGrayscale(src[1], src[2]) << 4);
                    dst[3] = 4095;
                    src += 3;
                    dst += 4;
                }
                return;
            }
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    *dst++ = (ushort)(src[2] << 4);
                    *dst++ = (ushort)(src[1] << 4);
                    *dst++ = (ushort)(*src << 4);
                    *dst++ = 4095;
                    src += 3;
                }
                return;
            }
            else
            for (long i = 0; i < width; i++)
            {
                *dst++ = (ushort)((*src++) << 4);
                *dst++ = (ushort)((*src++) << 4);
                *dst++ = (ushort)((*src++) << 4);
                *dst++ = 4095;
            }
        }

        /// <summary>
        /// Cuts 16-bit samples to the 12-bit range by shifting right 4, so 65535 becomes 4095.
        /// Alpha is set to the 12-bit maximum, 4095.
        /// </summary>
        unsafe void Cnv_From_RGB48_To_RGBA48()
        {
            ushort* src = (ushort*)cur;
            ushort* dst = (ushort*)idx;
            if (grayscale)
            {
                for (long i = 0; i < width; i++)
                {
                    *dst = dst[1] = dst[2] = (ushort)((*src).ToGrayscale(src[1], src[2]) >> 4);
                    dst[3] = 4095;
                    src += 3;
                    dst += 4;
                }
                return;
            }
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    *dst++ = (ushort)(src[2] >> 4);
                    *dst++ = (ushort)(src[1] >> 4);
                    *dst++ = (ushort)(*src >> 4);
                    *dst++ = 4095;
                    src += 3;
                }
                return;
            }
            else
            for (long i = 0; i < width; i++)
            {
                *dst++ = (ushort)((*src++) >> 4);
                *dst++ = (ushort)((*src++) >> 4);
                *dst++ = (ushort)((*src++) >> 4);
                *dst++ = 4095;
            }
        }

        unsafe void Cnv_From_CMYK32_To_RGBA48()
        {
            CMYK32* src = (CMYK32*)cur;
            ushort* dst = (ushort*)idx;
        }

        /// <summary>
        /// Inverts each RGB byte to get CMY, so 255 becomes 0.
        /// </summary>
        unsafe void Cnv_From_RGB24_To_CMY24()
        {
            byte* src = cur, dst = idx;
            for (long i = width; i-- > 0;)
            {
                *dst++ = (byte)(255 - *src++);
                *dst++ = (byte)(255 - *src++);
                *dst++ = (byte)(255 - *src++);
            }
        }

        /// <summary>
        /// Writes inverted RGB as cyan, magenta and yellow, and leaves black at 0.
        /// </summary>
        unsafe void Cnv_From_RGB24_To_CMYK32()
        {
            byte* src = cur, dst = idx;
            for (long i = width; i-- > 0;)
            {
                *dst++ = (byte)(255 - *src++);
                *dst++ = (byte)(255 - *src++);
                *dst++ = (byte)(255 - *src++);
                *dst++ = 0;
            }
        }

        /// <summary>
        /// Inverts each byte and then widens it to 16 bits, with black left at 0.
        /// </summary>
        unsafe void Cnv_From_RGB24_To_CMYK64()
        {
            byte* src = cur; ushort* dst = (ushort*)idx;
            for (long i = width; i-- > 0;)
            {
                *dst++ = Rgb.Sample_8to16((byte)(255 - *src++));
                *dst++ = Rgb.Sample_8to16((byte)(255 - *src++));
                *dst++ = Rgb.Sample_8to16((byte)(255 - *src++));
                *dst++ = 0;
            }
        }

        /// <summary>
        /// Widens each of the four ink bytes to 16 bits through Rgb.Sample_8to16.
        /// </summary>
        unsafe void Cnv_From_CMYK32_To_CMYK64()
        {
            byte* src = cur; ushort* dst = (ushort*)idx;
            for (long i = width; i-- > 0;)
            {
                *dst++ = Rgb.Sample_8to16(*src++);
                *dst++ = Rgb.Sample_8to16(*src++);
                *dst++ = Rgb.Sample_8to16(*src++);
                *dst++ = Rgb.Sample_8to16(*src++);
            }
        }

        /// <summary>
        /// Places each 8-bit ink value in a 12-bit range inside a 16-bit slot by shifting left 4,
        /// so 255 becomes 4080.
        /// </summary>
        unsafe void Cnv_From_CMYK32_To_CMYK48_BA()
        {
            byte* src = cur; ushort* dst = (ushort*)idx;
            for (long i = width; i-- > 0;)
            {
                *dst++ = (ushort)(*src++ << 4);
                *dst++ = (ushort)(*src++ << 4);
                *dst++ = (ushort)(*src++ << 4);
                *dst++ = (ushort)(*src++ << 4);
            }
        }

        #endregion
    }
}
