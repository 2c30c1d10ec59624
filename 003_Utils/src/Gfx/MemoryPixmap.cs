using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Utils.Gfx
{
    public class MemoryPixmap : CorePixmap, IDisposable
    {
        /// <summary>
        /// Holds the pixel pointer and its ownership flag; Scan0 and Owned read from it, and Clear,
        /// Dispose and the finalizer all reach its Clear.
        /// </summary>
        protected readonly FixMemHelper buf = new FixMemHelper();           // pixels. if IsEmpty, don't touch.
        public Func< ClbData, bool > clbFun;

        #region public modifiers
        /// <summary>
        /// Pixel access always goes through the pointer held in buf, not any scan0 passed to the
        /// base constructor.
        /// </summary>
        public override IntPtr Scan0    { get { return buf.Ptr; } }
        public bool Owned               { get { return buf.Owned; } }
        /// <summary>
        /// Changes only whether buf regards the current memory as its own; geometry and pixels stay
        /// as they are.
        /// </summary>
        public void SetOwnership(bool v) { buf.SetOwnership(v); }

        #endregion
        
        #region destructor and constructor

        public MemoryPixmap()
        { }

        /// <summary>
        /// Adopts the caller's pointer without copying; owned decides whether buf takes
        /// responsibility for that memory.
        /// </summary>
        public MemoryPixmap(IntPtr scan0, bool owned, PixelType pixelType, long width, long height, long stride, RGBA32[] palette)
            : base(scan0, pixelType, width, height, stride, palette)
        {
            buf.Set(scan0, owned);
        }

        /// <summary>
        /// The base gets a null pointer and Scan0 comes from buf instead; exactly buffer.Length
        /// bytes are copied whatever the geometry says. If the array is null or empty, or Alloc
        /// fails, the geometry is still set but IsEmpty stays true.
        /// </summary>
        public MemoryPixmap(byte[] buffer, PixelType pixelType, long width, long height, long stride, RGBA32[] palette)
            : base(IntPtr.Zero, pixelType, width, height, stride, palette)
        {
            if (!buffer.IsNullOrEmpty() && buf.Alloc(buffer.Length))
            {
                Marshal.Copy(buffer, 0, buf.Ptr, buffer.Length);
            }
        }

        /// <summary>
        /// Every pixel routine checks this first, so a pixmap with geometry but no memory is
        /// treated as having no data.
        /// </summary>
        public override bool IsEmpty()
        {
            return base.IsEmpty() || buf.IsEmpty;
        }

        /// <summary>
        /// Resets the base geometry and palette, then lets buf drop its pointer.
        /// </summary>
        public override void Clear() {
            base.Clear();
            buf.Clear();
        }

        /// <summary>
        /// Disposal and finalization both go through Clear, so memory release is handled by buf
        /// according to its ownership flag.
        /// </summary>
        public void Dispose() {
            Clear();
        }

        ~MemoryPixmap() { Clear(); }
        #endregion
        #region members
        /// <summary>
        /// Takes the stride from GetStride on the source rather than a raw field, so the copy or
        /// adoption uses the source's effective row pitch.
        /// </summary>
        public RC Set(CorePixmap from, bool owned, bool createCopy) {
            return Set(from.Scan0, owned, from.PixelType, from.Width, from.Height, from.GetStride(), from.Palette, createCopy);
        }

        /// <summary>
        /// Replaces the whole pixmap. With createCopy, BufferSize bytes are copied from _scan0 into
        /// fresh memory, and that many bytes must be readable there. Without it, the pointer is
        /// adopted and owned passes to buf.
        /// </summary>
        public RC Set(IntPtr _scan0, bool owned, PixelType pixelType, long width, long height, long stride, RGBA32[] palette, bool createCopy)
        {
            // Clear runs first so the old buffer is dropped before the geometry changes;
            // BufferSize below depends on the fields assigned next.
            Clear();

            this.width = width;
            this.height = height;
            this.stride = stride;
            this.pixelType = pixelType;

            if (palette.IsNullOrEmpty() == false)
            {
                // Only the first 256 entries are copied, so longer palettes are cut off; a null or
                // empty palette leaves this.palette as Clear left it.
                Rgb.Copy_RGBA32(palette, this.palette, Math.Min(256, palette.Length));
            }

            if (createCopy)
            {
                // Derived from the width, height, stride and pixel type just assigned, not from
                // the source pixmap.
                long bufSize = BufferSize;

                if (!buf.Alloc(bufSize))
                {
                    return RC.OutOfMemory;
                }

                NativeMethods.CopyMemory(Scan0, _scan0, (uint)bufSize);
            }
            else
            {
                buf.Set(_scan0, owned);
            }

            return RC.Ok;
        }

        /// <summary>
        /// Same reset and palette handling as Set, but it allocates BufferSize bytes and writes no
        /// pixel data. On OutOfMemory the geometry is already set while the pixmap stays empty.
        /// </summary>
        public RC Create(PixelType pixelType, long width, long height, long stride, RGBA32[] palette) {
            Clear();

            this.width = width;
            this.height = height;
            this.stride = stride;
            this.pixelType = pixelType;

            if (palette.IsNullOrEmpty() == false)
            {
                Rgb.Copy_RGBA32(palette, this.palette, Math.Min(256, palette.Length));
            }

            if (!buf.Alloc(BufferSize))
            {
                return RC.OutOfMemory;
            }

            return RC.Ok;
        }

        /// <summary>
        /// Copies the raw struct bytes of the array. For example, 10 pixels give 10 *
        /// sizeof(RGBA32) bytes in the field order of RGBA32.
        /// </summary>
        public static unsafe byte[] RGBA32_2_ByteArray(RGBA32[] pixels)
        {
            var ret = new byte[pixels.Length * sizeof(RGBA32)];
            fixed (RGBA32* src = pixels)
            fixed (byte* dst = ret)
            {
                Buffer.MemoryCopy(src, dst, ret.Length, ret.Length);
            }
            return ret;
        }

        public RC FillColorRect(RGBA32 rgba, long x0 = 0, long y0 = 0, long fillWidth = -1, long fillHeight = -1)
        {
            // Widens the 8-bit colour to RGBA64 and uses the 16-bit fill, so every pixel type
            // shares one code path.
            return FillColorRect(new RGBA64(rgba), x0, y0, fillWidth, fillHeight);
        }

        /// <summary>
        /// Fills a rectangle with one colour converted to the stored pixel type. The rectangle must
        /// lie inside the image, and nothing is written on error.
        /// </summary>
        public unsafe RC FillColorRect(RGBA64 rgba, long x0 = 0, long y0 = 0, long fillWidth = -1, long fillHeight = -1)
        {
            if (IsEmpty()) 
            { return RC.ImageDataMissing; }

            // A -1 size means the full image width or height, so it only passes the bounds check
            // with a zero origin. For example, width 100 with x0 10 gives 10 + 100 > 100 and
            // returns InvalidParameter.
            if (fillWidth == -1)
                fillWidth = width;
            if (fillHeight == -1)
                fillHeight = height;

            if (x0 + fillWidth > width || y0 + fillHeight > height)
            {
                return RC.InvalidParameter;
            }

            // Row pitch in bytes; each row start below is Scan0 + (y0 + y) * strd.
            long strd = GetStride();

            switch (pixelType)
            {
                case PixelType.MONO:
                    {
                        // Splits the 16-bit average at half range: above 32767 gives 1, anything
                        // else 0.
                        byte v = (byte)(rgba.GetAverageIntensity() > 32767 ? 1 : 0);
                        // Each row start is passed as a one-row image with y 0, and SetPixel64
                        // packs the sub-byte sample at column x0 + x.
                        for (long y = 0; y < fillHeight; y++)
                            for (long x = 0; x < fillWidth; x++)
                                Rgb.SetPixel64((void*)((byte*)Scan0 + (y0 + y) * strd), width, 1, PixelType, GetStride(), x0 + x, 0, v);
                    }
                    break;

                case PixelType.GRAY_2:
                    {
                        // Rounds the 16-bit intensity to 0..3. For example, 32768 * 3 / 65535 is
                        // about 1.5, plus 0.5 truncates to 2.
                        byte v = (byte)(rgba.GetAverageIntensity() * 3 / 65535.0 + 0.50);
                        for (long y = 0; y < fillHeight; y++)
                            for (long x = 0; x < fillWidth; x++)
                                Rgb.SetPixel64((void*)((byte*)Scan0 + (y0 + y) * strd), width, 1, PixelType, GetStride(), x0 + x, 0, v);
                    }
                    break;

                case PixelType.GRAY_4:
                    {
                        // Rounds to 0..15 the same way; 65535 gives 15.5, which truncates to 15.
                        byte v = (byte)(rgba.GetAverageIntensity() * 15 / 65535.0 + 0.50);
                        for (long y = 0; y < fillHeight; y++)
                            for (long x = 0; x < fillWidth; x++)
                                Rgb.SetPixel64((void*)((byte*)Scan0 + (y0 + y) * strd), width, 1, PixelType, GetStride(), x0 + x, 0, v);
                    }
                    break;

                case PixelType.GRAY_8:
                    {
                        // Keeps the top 8 bits of the 16-bit intensity, so 0x8040 becomes 0x80.
                        byte v = (byte)(rgba.GetAverageIntensity() >> 8);
                        for (long y = 0; y < fillHeight; y++)
                            for (long x = 0; x < fillWidth; x++)
                                Rgb.SetPixel64((void*)((byte*)Scan0 + (y0 + y) * strd), width, 1, PixelType, GetStride(), x0 + x, 0, v);
                    }
                    break;

                case PixelType.GRAY_16:
                    {
                        ushort v = rgba.GetAverageIntensity();
                        for (long y = 0; y < fillHeight; y++)
                            for (long x = 0; x < fillWidth; x++)
                                Rgb.SetPixel64((void*)((byte*)Scan0 + (y0 + y) * strd), width, 1, PixelType, GetStride(), x0 + x, 0, v);
                    }
                    break;

                case PixelType.GRAYA_16:
                    {
                        // Packs gray into the high byte and alpha's high byte into the low byte.
                        // Gray 0x8040 with alpha 0xFF00 gives 0x80FF.
                        ushort v = (ushort)((rgba.GetAverageIntensity() & 0xff00) | (rgba.a >> 8));
                        for (long y = 0; y < fillHeight; y++)
                            for (long x = 0; x < fillWidth; x++)
                                Rgb.SetPixel64((void*)((byte*)Scan0 + (y0 + y) * strd), width, 1, PixelType, GetStride(), x0 + x, 0, v);
                    }
                    break;

                case PixelType.GRAYA_32:
                    {
                        // Gray goes into the upper 16 bits and alpha into the lower 16, so gray
                        // 0x1234 and alpha 0xFFFF give 0x1234FFFF.
                        uint v = (uint)(rgba.GetAverageIntensity() << 16 | rgba.a);
                        for (long y = 0; y < fillHeight; y++)
                            for (long x = 0; x < fillWidth; x++)
                                Rgb.SetPixel64((void*)((byte*)Scan0 + (y0 + y) * strd), width, 1, PixelType, GetStride(), x0 + x, 0, v);
                    }
                    break;

                case PixelType.INDEXED_1:
                case PixelType.INDEXED_2:
                case PixelType.INDEXED_4:
                case PixelType.INDEXED_8:
                    {
                        // Picks the nearest entry among the first 1 << BitsPerSample palette
                        // colours, for example 16 entries for INDEXED_4. That index is what gets
                        // written.
                        int v = Rgb.GetNearestColor(new RGBA32(rgba), palette, 1 << BitsPerSample);
                        for (long y = 0; y < fillHeight; y++)
                            for (long x = 0; x < fillWidth; x++)
                                Rgb.SetPixel64((void*)((byte*)Scan0 + (y0 + y) * strd), width, 1, PixelType, GetStride(), x0 + x, 0, v);
                    }
                    break;

                case PixelType.RGB_24:
                    {
                        var v = new RGBA32(rgba);
                        for (long y = 0; y < fillHeight; y++)
                        {
                            // Byte-addressed fill starting at column x0, writing r, g, b in memory
                            // order for each pixel.
                            byte* ptr = (byte*)Scan0 + (y0 + y) * strd + x0 * sizeof(RGB24);

                            for (long x = 0; x < fillWidth; x++)
                            {
                                *ptr++ = v.r;
                                *ptr++ = v.g;
                                *ptr++ = v.b;
                            }
                        }
                    }
                    break;

                case PixelType.RGBA_32: 
                    {
                        var v = new RGBA32(rgba);
                        for (long y = 0; y < fillHeight; y++)
                        {
                            // Same as RGB_24 but with four bytes per pixel, the fourth being
                            // alpha.
                            byte* ptr = (byte*)Scan0 + (y0 + y) * strd + x0 * sizeof(RGBA32);

                            for (long x = 0; x < fillWidth; x++)
                            {
                                *ptr++ = v.r;
                                *ptr++ = v.g;
                                *ptr++ = v.b;
                                *ptr++ = v.a;
                            }
                        }
                    }
                    break;

                case PixelType.RGB_48:
                    {
                        for (long y = 0; y < fillHeight; y++)
                        {
                            // 16-bit samples are written unscaled from the RGBA64 components, one
                            // ushort each.
                            ushort* ptr = (ushort*)((byte*)Scan0 + (y0 + y) * strd + x0 * sizeof(RGB48));
                            for (long x = 0; x < fillWidth; x++)
                            {
                                *ptr++ = rgba.r;
                                *ptr++ = rgba.g;
                                *ptr++ = rgba.b;
                            }
                        }
                    }
                    break;

                case PixelType.RGBA_64:
                    {
                        for (long y = 0; y < fillHeight; y++)
                        {
                            ushort* ptr = (ushort*)((byte*)Scan0 + (y0 + y) * strd + x0 * sizeof(RGBA64));
                            for (long x = 0; x < fillWidth; x++)
                            {
                                *ptr++ = rgba.r;
                                *ptr++ = rgba.g;
                                *ptr++ = rgba.b;
                                *ptr++ = rgba.a;
                            }
                        }
                    }
                    break;

                default:
                    // Pixel types not listed here, such as CMYK_32, write nothing and report
                    // NotImplementedYet.
                    return RC.NotImplementedYet;
            }

            return RC.Ok;
        }

        /// <summary>
        /// Forces full alpha on every pixel, leaving colour samples untouched. Only the two RGBA
        /// types are handled; any other type returns UnsupportedColorspace without changes.
        /// </summary>
        public unsafe RC Opaque()
        {
            long stride = GetStride();
            byte* ptr = (byte*)Scan0; 

            switch (PixelType)
            {
                case PixelType.RGBA_32:
                    for (long y = 0; y < Height; y++)
                    {
                        long x;
                        long pxiter = 0;
                        // pxiter counts bytes here, so pixel x has its alpha at byte 4 * x + 3.
                        for (x = 0; x < Width; x++, pxiter += 4)
                        {
                            *(ptr + pxiter + 3) = 255;  // opaque
                        }

                        // Advancing by stride rather than Width * 4 skips any row padding.
                        ptr += stride;
                    }
                    break;

                case PixelType.RGBA_64:
                    for (long y = 0; y < Height; y++)
                    {
                        long x;
                        // The row is read as ushorts, so pxiter steps four 16-bit samples (8
                        // bytes), and the alpha sample is the fourth one.
                        var ptr2 = (ushort*)ptr;
                        long pxiter = 0;
                        for (x = 0; x < Width; x++, pxiter += 4)
                        {
                            *(ptr2 + pxiter + 3) = 0xFFFF; // opaque
                        }

                        ptr += stride;
                    }
                    break;

                default:
                    return RC.UnsupportedColorspace;
            }

            return RC.Ok;
        }

        /// <summary>
        /// Leaves this pixmap unchanged and puts a converted copy into the target.
        /// </summary>
        public RC ConvertTo(MemoryPixmap to, out string errorDetails, PixelType dpt, int quantQuality = 8, int quantColors = 256,
            ushort alphaThreshold = 32639, bool minIsBlack = true, bool dither = true, bool grayscale = false, bool rgb2bgr = false, bool quantUseAlphaChannel = false)
        {
            // the target gets a copy and converts it: quantizing and HDRI conversion work in place, and the source must stay as it is
            RC rc = to.Set(this, false, true);
            // pal16bit is copied before converting because the line converter reads it from the
            // target during conversion.
            to.pal16bit = pal16bit;
            if (rc != RC.Ok)
            { errorDetails = null; return rc; }

            return to.ConvertColorspace(out errorDetails, dpt, quantQuality, quantColors, alphaThreshold,
                minIsBlack, dither, grayscale, rgb2bgr, quantUseAlphaChannel);
        }

        /// <summary>
        /// Converts in place. InternalConvertColorspace either changes this pixmap itself and
        /// returns no new pixmap, or hands back a new buffer. Set with owned true and no copy then
        /// adopts that buffer, and its Clear drops the old pixels.
        /// </summary>
        public RC ConvertColorspace(out string errorDetails, PixelType dpt, int quantQuality = 8, int quantColors = 256, 
            ushort alphaThreshold = 32639, bool minIsBlack = true, bool dither = true, bool grayscale = false, bool rgb2bgr = false, bool quantUseAlphaChannel = false) 
        {
            RC rc = InternalConvertColorspace(out CorePixmap pxm, out errorDetails, dpt, 
                quantQuality, quantColors, alphaThreshold,
                minIsBlack, dither, grayscale, rgb2bgr, quantUseAlphaChannel);
            if (rc != RC.Ok)
                return rc;

            if (pxm != null)
                return Set(pxm, true, false);
            else
                return RC.Ok;
        }

        /// <summary>
        /// Chooses one of three paths: quantization into an indexed type, a direct gray-level
        /// mapping for gray targets under 8 bits, or a LineConverter for everything else. Result
        /// memory is built separately and returned in pxm.
        /// </summary>
        unsafe RC InternalConvertColorspace(out CorePixmap pxm, out string errorDetails, PixelType dpt,
            int quantQuality, int quantColors, ushort alphaThreshold,
            bool minIsBlack, bool dither, bool grayscale, bool rgb2bgr, bool quantUseAlphaChannel)
        {
            pxm = null;
            errorDetails = null;

            if (IsEmpty())
            { return RC.ImageDataMissing; }

            // Any gray target forces the grayscale path even if the caller passed false.
            if (dpt.PT_SampleColorType() == SampleColorType.GRAY)
            {
                grayscale = true;
            }

            // spp holds the source bits per pixel and bpp the target's, and both decide the path
            // below.
            int spp = BitsPerPixel;
            int bpp = dpt.PT_BitsPerPixel();

            RC rc;
            // True for a gray target of 1 to 7 bits with a deeper source. RGB_24 to GRAY_2 (24 >
            // 2) qualifies; GRAY_8 does not, since bpp must be below 8.
            bool dstAIndexed = grayscale && (spp > bpp && bpp >= 1 && bpp < 8);
            // Indexed targets with fewer bits than the source need a new palette. For example,
            // RGB_24 to INDEXED_8 quantizes.
            bool isQuantize = (dpt.PT_IsIndexed() && spp > bpp);

            // The same type with no gray or channel swap returns at once with pxm null, unless a
            // colour count below 256 is asked for at 8 bits or fewer. In that case it goes on
            // through the general path.
            if (dpt == pixelType && grayscale == false && rgb2bgr == false)
            {
                if (quantColors == 256 || bpp > 8)
                {
                    return RC.Ok;
                }
            }
            SetGap32(IsGap32());

            // An HDRI source that must be quantized or gray-indexed is first converted in place to
            // 8-bit RGB (RGB_96F) or RGBA. spp is refreshed afterwards; the path flags keep their
            // earlier values.
            if (pixelType.PT_IsHDRI() && !dpt.PT_IsHDRI())
            {
                if (isQuantize || dstAIndexed)
                {
                    PixelType gpt = 
                        pixelType == PixelType.RGB_96F 
                            ? PixelType.RGB_24: PixelType.RGBA_32;

                    rc = ConvertColorspace(out errorDetails, gpt, 8, 256, 32639, true, true, false, false, false);
                    if (rc != RC.Ok)
                    { return rc; }
                    spp = BitsPerPixel;
                }
            }

            if (isQuantize && !dstAIndexed)
            {
                // Caps the colour count at what the target can index, for example 16 for a 4-bit
                // target.
                quantColors = Math.Min(quantColors, 1 << bpp);
                // Quantization replaces this pixmap's own buffer through Set, so pxm stays null
                // and ConvertColorspace does not adopt anything again.
                return QuantizeColors(ref quantColors, bpp, quantQuality, dither, minIsBlack, grayscale, quantUseAlphaChannel);
            }
            
            // The destination is sized for the target bit depth with the same gap rule as the
            // source.
            IntPtr dstScan0 = FixMemHelper.MemAlloc(GfxExtensions.GetBufferSize(width, height, bpp, IsGap32()));
            if (dstScan0 == IntPtr.Zero)
            {
                return RC.OutOfMemory;
            }

            // Every early return below, such as abort or setup failure, disposes autoMem; on
            // success the pointer is taken out with Release before the finally block runs.
            var autoMem = new AutoPtr(dstScan0);
            try
            {
                long srcStride = GetStride();
                long dstLineBytes = GfxExtensions.GetLineBytes(width, bpp, IsGap32());
                byte* srcPtr = (byte*)Scan0;
                byte* dstPtr = (byte*)dstScan0;
                // A 256-entry working palette seeded from the source; it becomes the result's
                // palette.
                var tempPal = new RGBA32[256];
                Rgb.Copy_RGBA32(palette, tempPal, 256, 255);

                if (dstAIndexed)
                {
                    // Builds a gray ramp with 2^bpp entries, for example 4 grays for 2 bits,
                    // ordered by minIsBlack.
                    int dcolors = 1 << bpp;
                    Rgb.SetGrayscalePalette(tempPal, dcolors, minIsBlack);
                    // Callback receives the 1-based row number; a false return stops conversion
                    // with UserAbort and frees the destination.
                    var clb = new AutoCallback(width, height, 
                        null, null, "convert colorspace…");

                    // 1-bit output is always dithered: Floyd-Steinberg when dither is set,
                    // otherwise a 4x4 Bayer matrix.
                    if (dither || bpp == 1)
                    {
                        var dith = new Dither();
                        rc = dith.Setup(
                            pixelType, GfxExtensions.MakePixelType(SampleColorType.GRAY, SampleDataType.UINT, 1, bpp),
                            width, palette, tempPal, dcolors, dither ? Dither.Type.FloydSteinberg : Dither.Type.BayerMatrix4x4, 127
                            );
                        if (rc != RC.Ok)
                        { return rc; }

                        for (long y = 0; y < height; y++)
                        {
                            if (!clb.Callback(y + 1))
                            {
                                return RC.UserAbort;
                            }

                            // Reads one source row and writes one packed gray row; the two
                            // pointers then advance by their own row pitches.
                            dith.ApplyRow(dstPtr, srcPtr);

                            srcPtr += srcStride;
                            dstPtr += dstLineBytes;
                        }
                    }
                    else
                    {
                        // Lookup from 8-bit gray to output level. With cmax 3, gray 128 gives 128
                        // * 3 / 255, about 1.506, plus 0.5 truncates to 2.
                        int cmax = dcolors - 1;
                        var peba = new int[256];
                        for (int x = 0; x < 256; x++)
                        {
                            peba[x] = (int)(x  * cmax / 255.0 + 0.5);
                        }

                        for (long y = 0; y < height; y++)
                        {
                            if (!clb.Callback(y + 1))
                            {
                                return RC.UserAbort;
                            }

                            for (long x = 0; x < width; x++)
                            {
                                // Fetches the pixel through the palette, so indexed sources yield
                                // real colours before averaging.
                                var col = Rgb.RGBAGetPixel2(srcPtr, width, 1, 0, spp, palette, x, 0);
                                int avg = GfxExtensions.ToAverageGrayscale(col.r, col.g, col.b);
                                // With minIsBlack false the level is inverted, so level 2 of 0..3
                                // becomes 1.
                                avg = minIsBlack ? peba[avg] : cmax - peba[avg];

                                // Stride 0 is passed because dstPtr already points at the current
                                // row.
                                Rgb.SetPixel64(dstPtr, width, 1, dpt, 0, x, 0, avg);
                            }
                            
                            srcPtr += srcStride;
                            dstPtr += dstLineBytes;
                        }
                    }
                }
                else
                {
                    // Handles every remaining conversion, including channel swapping when rgb2bgr
                    // is set.
                    var conv = new LineConverter(){swapRB = rgb2bgr, pal16bit = this.pal16bit};
                    // Setup failure copies the converter's error text out to the caller.
                    rc = conv.Set(this, dpt, stride, grayscale, dither);
                    if (rc != RC.Ok)
                    {
                        errorDetails = conv.errorDetails;
                        return rc;
                    }

                    for (long y = 0; y < height; y++)
                    {
                        // The converter locates source row y itself, so only the destination
                        // pointer advances here; a null result counts as InternalError.
                        if (conv.GetScanline(y, dstPtr) == null)
                        {
                            return RC.InternalError;
                        }
                        dstPtr += dstLineBytes;
                    }
                }

                // The new pixmap uses the unpadded line size as stride and the working palette;
                // ownership of the memory leaves autoMem here.
                pxm = new CorePixmap(autoMem.Release(), dpt, width, height, dstLineBytes, tempPal);
                return RC.Ok;
            }
            finally
            {
                if (autoMem != null) {
                    ((IDisposable)autoMem).Dispose();
                }
            }
        }

        /// <summary>
        /// Two passes over the source: first every row feeds the histogram, then each row is mapped
        /// to palette indexes in a new buffer, which replaces this pixmap's pixels. colors returns
        /// the count the palette really got.
        /// </summary>
        unsafe RC QuantizeColors(ref int colors, int dbpp, int quality, bool dither, bool minIsBlack, bool grayscale, bool useAlphaChannel)
        {
            if (IsEmpty())
            { return RC.ImageDataMissing; }

            if (colors > 256)
            { return RC.InvalidParameter; }

            // A dbpp of -1 is derived from the colour count; the result must still be 1, 2, 4 or
            // 8.
            dbpp = dbpp == -1 ? GfxExtensions.ColorsToBpp(colors - 1) : dbpp;
            if (dbpp != 1 && dbpp != 2 && dbpp != 4 && dbpp != 8)
            { return RC.InvalidParameter; }

            // At least 2 colours and no more than the depth can index, so a 2-bit target allows 2
            // to 4.
            if (colors < 2 || colors > (1 << dbpp))
            { return RC.InvalidParameter; }

            SetGap32(IsGap32());
            PixelType ppt;
            // Grayscale only changes the type for 1- and 2-bit targets (MONO, GRAY_2); 4- and
            // 8-bit targets are always indexed, and grayscale is passed on to the palette builder
            // instead.
            if (dbpp == 1)
                ppt = grayscale ? PixelType.MONO : PixelType.INDEXED_1;
            else if (dbpp == 2)
                ppt = grayscale ? PixelType.GRAY_2 : PixelType.INDEXED_2;
            else if (dbpp <= 4) {
                ppt = PixelType.INDEXED_4;
                dbpp = 4;
            }
            else {
                ppt = PixelType.INDEXED_8;
                dbpp = 8;
            }

            long strd = GetStride();
            long dstLineBytes = GfxExtensions.GetLineBytes(width, dbpp, IsGap32());

            // The palette builder gets the source geometry, type and palette, so it can read rows
            // of any source format.
            var quanter = new AdaptivePalette(
                width, height, pixelType, palette, colors, quality, grayscale)
            {
                minIsBlack = minIsBlack,
                useAlphaChannel = useAlphaChannel,
            };

            byte* dstScan0;
            byte* srcScan0 = (byte*)Scan0;
            
            /* get histogram data */
            for (long y = 0; y < height; y++)
            {
                // Histogram pass; every source row is read once before any palette exists.
                quanter.AppendRow(srcScan0);
                srcScan0 += strd;
            }

            // The new palette is written into this pixmap's palette array; -1 means it could not
            // be built.
            colors = quanter.GetPalette(palette);
            if (colors == -1)
            {
                return RC.InternalError;
            }

            if (false == quanter.SetupAssignIndexes(dither, dbpp))
            {
                return RC.InternalError;
            }

            // Output buffer sized for the packed index depth, with the same gap rule as the
            // source.
            IntPtr dstScan0_ = FixMemHelper.MemAlloc(GfxExtensions.GetBufferSize(width, height, dbpp, IsGap32()));
            if (dstScan0_ == IntPtr.Zero)
            {
                return RC.OutOfMemory;
            }

            var autoMem = new AutoPtr(dstScan0_);
            try
            {
                srcScan0 = (byte*)Scan0;
                dstScan0 = (byte*)dstScan0_;

                for (long y = 0; y < height; y++)
                {
                    // Second pass over the same source rows, writing packed indexes (dithered when
                    // requested) into the output.
                    quanter.AssignIndexes(dstScan0, srcScan0);

                    srcScan0 += strd;
                    dstScan0 += dstLineBytes;
                }

                // Adopts the new buffer with owned true, the index type, the unpadded line size as
                // stride and the new palette.
                return Set(autoMem.Release(), true, ppt, width, height, dstLineBytes, palette, false);
            }
            finally
            {
                if (autoMem != null) {
                    ((IDisposable)autoMem).Dispose();
                }
            }
        }

        /// <summary>
        /// Returns false for an empty pixmap; otherwise the palette is passed along so the lookup
        /// can handle indexed types.
        /// </summary>
        public unsafe bool TryGetPixel(long x, long y, ref U16x5 pixel)
        {
            if (IsEmpty())
            {
                return false;
            }
            return Rgb.TryGetPixel((void*)Scan0, width, height, PixelType, GetStride(), x, y, palette, ref pixel);
        }

        /// <summary>
        /// Returns false for an empty pixmap; otherwise the write is left to Rgb.TrySetPixel at the
        /// effective stride.
        /// </summary>
        public unsafe bool TrySetPixel(long x, long y, U16x5 pixel)
        {
            if (IsEmpty())
            {
                return false;
            }
            return Rgb.TrySetPixel((void*)Scan0, width, height, PixelType, GetStride(), x, y, pixel);
        }

        /// <summary>
        /// Writes a PFM file for HDRI data and a PAM (P7) file for everything else. Any exception,
        /// including failing to open the file, becomes WriteError.
        /// </summary>
        public unsafe RC SaveToFile(string filepath)
        {
            if (IsEmpty())
            { return RC.ImageDataMissing; }

            var rc = RC.UndefinedError;
            try
            {
                using (var pgmfile = new FileStream(filepath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read)) {
                    // PFM header: Pf for one channel, PF for colour, and a negative scale, which
                    // marks little-endian floats. After it the whole buffer follows byte by byte,
                    // row padding included.
                    if (IsHDRI)
                    {
                        /* Pf or PF\n%d %d\n-1.000\n */
                        byte[] hdr = string.Format(SamplesPerPixel == 1 ? "Pf\n{0} {1}\n-1.000\n" : "PF\n{0} {1}\n-1.000\n", width, height).ToUtf8ByteArray();
                        pgmfile.Write(hdr, 0, hdr.Length);
                        int bufSize = (int)BufferSize;
                        byte* ptr = (byte*)Scan0;
                        for (int i = 0; i < bufSize; i++)
                        {
                            pgmfile.WriteByte(ptr[i]);
                        }
                        rc = RC.Ok;
                    }
                    else {
                        string pixelFormat = null;
                        switch (PixelType)
                        {
                            // Packed and indexed images are expanded to 8-bit RGB through
                            // TryGetPixel, three bytes per pixel; a pixel that cannot be read
                            // writes nothing.
                            case PixelType.MONO:
                            case PixelType.INDEXED_1:
                            case PixelType.INDEXED_4:
                            case PixelType.INDEXED_8:
                                {
                                    byte[] hdr = string.Format("P7\nWIDTH {0}\nHEIGHT {1}\nDEPTH 3\nMAXVAL 255\nTUPLTYPE RGB\nENDHDR\n", width, height).ToUtf8ByteArray();
                                    pgmfile.Write(hdr, 0, hdr.Length);
                                    
                                    var u16x5 = new U16x5();
                                    for (long y = 0; y < height; y++)
                                    {
                                        for (long x = 0; x < width; x++)
                                        {
                                            if (TryGetPixel(x, y, ref u16x5))
                                            {
                                                pgmfile.WriteByte((byte)u16x5.c1);
                                                pgmfile.WriteByte((byte)u16x5.c2);
                                                pgmfile.WriteByte((byte)u16x5.c3);
                                            }
                                        }
                                    }

                                    rc = RC.Ok;
                                }
                                break;

                            case PixelType.GRAY_8:
                            case PixelType.GRAY_16:
                                pixelFormat = "GRAYSCALE"; break;

                            case PixelType.RGB_24:
                            case PixelType.RGB_48:
                                pixelFormat = "RGB"; break;

                            case PixelType.RGBA_32:
                            case PixelType.RGBA_64:
                                pixelFormat = "RGB_ALPHA"; break;

                            case PixelType.CMYK_32:
                                pixelFormat = "CMYK"; break;

                            default:
                                // No header or data is written, but FileMode.Create has already
                                // left an empty file behind.
                                rc = RC.FileFormatNotSupported;
                                break;
                        }

                        if (pixelFormat != null)
                        {
                            // DEPTH is the sample count, and MAXVAL comes from the sample width: 8
                            // bits give 255, 16 bits give 65535.
                            byte[] hdr = string.Format("P7\nWIDTH {0}\nHEIGHT {1}\nDEPTH {2}\nMAXVAL {3}\nTUPLTYPE {4}\nENDHDR\n",
                                width, height, SamplesPerPixel, (1 << BitsPerSample) - 1, pixelFormat).ToUtf8ByteArray();
                            pgmfile.Write(hdr, 0, hdr.Length);
                            
                            byte[] swabLine = null;
                            // Unpadded line length, so row padding is skipped in the file.
                            long linesize = GfxExtensions.GetLineBytes(width, BitsPerPixel, false);
                            long srcStride = GetStride();
                            byte* srcScan0 = (byte*)Scan0;

                            for (long y = 0; y < height; y++, srcScan0 += srcStride)
                            {
                                // PAM stores 16-bit samples most significant byte first, so each
                                // one is swapped into a scratch line, for example 0x1234 to
                                // 0x3412.
                                if (BitsPerSample == 16)
                                {
                                    if (swabLine == null)
                                    {
                                        // The scratch line is allocated once and reused for every
                                        // row.
                                        swabLine = new byte[linesize];
                                    }

                                    fixed (byte* pSwabLine = swabLine)
                                    {
                                        ushort* pSrc = (ushort*) srcScan0;
                                        ushort* pDest = (ushort*)pSwabLine;
                                        for (long i = 0; i < width * SamplesPerPixel; i++)
                                        {
                                            *(ushort*)(pDest + i) = NumericExtensions.Swab(*(ushort*)(pSrc + i));
                                        }

                                        pgmfile.Write(pSwabLine, linesize);
                                    }
                                }
                                else
                                {
                                    pgmfile.Write(srcScan0, linesize);
                                }
                            }

                            rc = RC.Ok;
                        }
                    }
                }
            } // try
            catch
            {
                // The returned code is the only error signal; the exception itself is discarded.
                rc = RC.WriteError;
            }

            return rc;
        }

        /// <summary>
        /// Checksums the visible pixel bytes row by row, then adds the used palette entries for
        /// indexed types.
        /// </summary>
        public unsafe RC GetCRC(out uint crc)
        {
            // crc is 0 whenever ImageDataMissing is returned.
            crc = 0;

            if (IsEmpty())
            {
                return RC.ImageDataMissing;
            }

            long stride = GetStride();
            byte* ptr = (byte*)Scan0;
            // Unpadded line length, so two pixmaps with equal pixels but different strides give
            // the same CRC.
            long linebytes = GfxExtensions.GetLineBytes(width, BitsPerPixel, false);

            for (long y = 0; y < height; y ++)
            {
                crc = CRC.CRCUpdate(crc, ptr, 0, linebytes);
                ptr += stride;
            }

            if (GfxExtensions.PT_IsIndexed(pixelType))
            {
                fixed (RGBA32* pPalette = palette)
                {
                    // Only the entries the depth can address are included, capped by the palette
                    // length; INDEXED_4 adds 16 entries.
                    crc = CRC.CRCUpdate(crc, (byte*)pPalette, 0, Math.Min(1 << BitsPerSample, palette.Length) * sizeof(RGBA32));
                }
            }

            return RC.Ok;
        }
        #endregion
    }
}
