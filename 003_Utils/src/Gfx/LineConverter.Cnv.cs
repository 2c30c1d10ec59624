namespace Utils.Gfx
{
    public partial class LineConverter
    {
        #region Converters (GRAY, RGB, CMYK -> RGB24, RGB48, RGBA32, RGBA64)

        /// <summary>
        /// Each gray byte is repeated into the three output channels, and src moves once per pixel.
        /// </summary>
        unsafe void Cnv_From_GRAY8_To_RGB24()
        {
            byte* src = cur, dst = idx;
            for (long i = width; i-- > 0;)
            {
                *dst++ = *src;
                *dst++ = *src;
                *dst++ = *src++;
            }
        }

        /// <summary>
        /// Samples are packed bitwise, so a BitReader reads them in sequence regardless of byte
        /// boundaries.
        /// </summary>
        unsafe void Cnv_From_GRAY_N_To_RGB24() // 6, 10, 12, 14 bps
        {
            byte* dst = idx;
            byte v;
            // k is how many low bits to drop to reach 8: for 12 bps k is 4 and 0xABC becomes 0xAB.
            // Below 8 bits k is negative and SmartClamp8Bit widens the sample instead.
            int k = srcBitsPerSample_unaligned - 8;
            BitReader br = new BitReader(cur, slw);
            for (long i = width; i-- > 0;)
            {
                if (k < 0)
                    v = br.GetBits(srcBitsPerSample_unaligned).SmartClamp8Bit(srcBitsPerSample_unaligned);
                else
                    v = (byte)(br.GetBits(srcBitsPerSample_unaligned) >> k);
                *dst++ = v;
                *dst++ = v;
                *dst++ = v;
            }
        }

        unsafe void Cnv_From_GRAY12_BA_To_RGB24() // 12-bit gray in 16 bits, upper bits not in use
        {
            ushort* src = (ushort*)cur;
            byte* dst = idx;
            for (long i = width; i-- > 0;)
            {
                // The mask discards the unused upper four bits, then the shift keeps the top 8 of
                // the 12: 0xF123 becomes 0x123, then 0x12.
                byte v = (byte)((*src++ & 0x0fff) >> 4);
                *dst++ = v;
                *dst++ = v;
                *dst++ = v;
            }
        }

        unsafe void Cnv_From_GRAY24_To_RGB24() // 24-bit gray in 32 bits
        {
            uint* src = (uint*)cur;
            byte* dst = idx;
            for (long i = width; i-- > 0;)
            {
                // The shift moves bits 16 to 23 down and the byte cast drops the unused top byte,
                // so 0x12ABCDEF gives 0xAB.
                byte v = (byte)(*src++ >> 16);
                *dst++ = v;
                *dst++ = v;
                *dst++ = v;
            }
        }

        unsafe void Cnv_From_GRAY32_To_RGB24()
        {
            uint* src = (uint*)cur;
            byte* dst = idx;
            for (long i = width; i-- > 0;)
            {
                // Keeps only the most significant byte of the 32-bit sample.
                byte v = (byte)(*src++ >> 24);
                *dst++ = v;
                *dst++ = v;
                *dst++ = v;
            }
        }

        unsafe void Cnv_From_GRAYA32_To_RGB24()
        {
            ushort* src = (ushort*)cur;
            byte* dst = idx;
            for (long i = width; i-- > 0;)
            {
                // Each pixel is a 16-bit gray followed by a 16-bit alpha. The high byte of gray is
                // used, and the step of two skips alpha.
                byte v = (byte)(*src >> 8);
                *dst++ = v;
                *dst++ = v;
                *dst++ = v;
                src += 2;
            }
        }

        unsafe void Cnv_From_RGB48_To_RGB24()
        {
            ushort* src = (ushort*)cur;
            byte* dst = idx;
            // swapRB reverses the first and third channel. Either way each 16-bit sample is
            // reduced to its high byte.
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    *dst++ = (byte)(src[2] >> 8);
                    *dst++ = (byte)(src[1] >> 8);
                    *dst++ = (byte)(*src >> 8);
                    src += 3;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    *dst++ = (byte)(*src >> 8);
                    *dst++ = (byte)(src[1] >> 8);
                    *dst++ = (byte)(src[2] >> 8);
                    src += 3;
                }
            }
            // Grayscale conversion runs afterwards, in place on the finished destination line.
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }

        /// <summary>
        /// The fourth 16-bit sample of each pixel is dropped, but src still steps by four.
        /// </summary>
        unsafe void Cnv_From_RGBX64_To_RGB24()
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
                    src += 4;
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }

        unsafe void Cnv_From_RGB192D_To_RGB24() // 192-bit RGB D (64-bit per color)
        {
            // Each pixel is three doubles, 24 bytes, and each is narrowed to float before F2U8.
            double* src = (double*)cur;
            RGB24* dst = (RGB24*)idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    dst->r = F2U8((float)src[2]);
                    dst->g = F2U8((float)src[1]);
                    dst->b = F2U8((float)src[0]);
                    src += 3; dst++;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    dst->r = F2U8((float)src[0]);
                    dst->g = F2U8((float)src[1]);
                    dst->b = F2U8((float)src[2]);
                    src += 3; dst++;
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }

        unsafe void Cnv_From_CMYK32_To_RGB24()
        {
            byte* src = cur, dst = idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    // d is 255 minus the key, and each channel is (255 - ink) * d / 255. C 128
                    // with K 64 gives 127 * 191 / 255 = 95, and zero ink gives 255. The product is
                    // at most 65025, well inside int.
                    int d = 255 - src[3];
                    dst[0] = (byte)(d * (255 - src[2]) / 255);
                    dst[1] = (byte)(d * (255 - src[1]) / 255);
                    dst[2] = (byte)(d * (255 - src[0]) / 255);
                    src += 4;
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
                    src += 4;
                    dst += 3;
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }

        unsafe void Cnv_From_CMYK64_To_RGB24()
        {
            ushort* src = (ushort*)cur;
            byte* dst = idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    // long is needed because 65535 * 65535 exceeds int. The quotient lies in
                    // 0..65535 and the shift keeps its high byte, so no ink gives 255.
                    long d = 65535 - src[3];
                    dst[0] = (byte)((d * (65535 - src[2]) / 65535) >> 8);
                    dst[1] = (byte)((d * (65535 - src[1]) / 65535) >> 8);
                    dst[2] = (byte)((d * (65535 - src[0]) / 65535) >> 8);
                    src += 4;
                    dst += 3;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    long d = 65535 - src[3];
                    dst[0] = (byte)((d * (65535 - src[0]) / 65535) >> 8);
                    dst[1] = (byte)((d * (65535 - src[1]) / 65535) >> 8);
                    dst[2] = (byte)((d * (65535 - src[2]) / 65535) >> 8);
                    src += 4;
                    dst += 3;
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGB24));
        }

        /// <summary>
        /// Each 8-bit sample is widened with Sample_8to16, and swapRB reverses the first and third
        /// channel.
        /// </summary>
        unsafe void Cnv_From_RGB24_To_RGB48()
        {
            byte* src = cur;
            ushort* dst = (ushort*)idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    *dst++ = Rgb.Sample_8to16(src[2]);
                    *dst++ = Rgb.Sample_8to16(src[1]);
                    *dst++ = Rgb.Sample_8to16(*src);
                    src += 3;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    *dst++ = Rgb.Sample_8to16(*src++);
                    *dst++ = Rgb.Sample_8to16(*src++);
                    *dst++ = Rgb.Sample_8to16(*src++);
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_16((ushort*)idx, width, sizeof(RGB48));
        }

        /// <summary>
        /// The alpha byte is dropped, and src steps by four per pixel.
        /// </summary>
        unsafe void Cnv_From_RGBA32_To_RGB48()
        {
            byte* src = cur;
            ushort* dst = (ushort*)idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    *dst++ = Rgb.Sample_8to16(src[2]);
                    *dst++ = Rgb.Sample_8to16(src[1]);
                    *dst++ = Rgb.Sample_8to16(*src);
                    src += 4;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    *dst++ = Rgb.Sample_8to16(*src);
                    *dst++ = Rgb.Sample_8to16(src[1]);
                    *dst++ = Rgb.Sample_8to16(src[2]);
                    src += 4;
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_16((ushort*)idx, width, sizeof(RGB48));
        }

        /// <summary>
        /// Gray is repeated into three channels and the alpha byte is copied after them, so src
        /// advances twice per pixel.
        /// </summary>
        unsafe void Cnv_From_GRAYA16_To_RGBA32()
        {
            byte* src = cur, dst = idx;
            for (long i = width; i-- > 0;)
            {
                *dst++ = *src;
                *dst++ = *src;
                *dst++ = *src++;
                *dst++ = *src++;
            }
        }

        unsafe void Cnv_From_GRAYA32_To_RGBA32()
        {
            ushort* src = (ushort*)cur;
            byte* dst = idx;
            for (long i = width; i-- > 0;)
            {
                // Gray and alpha each keep only their high byte.
                byte v = (byte)(*src++ >> 8);
                *dst++ = v;
                *dst++ = v;
                *dst++ = v;
                *dst++ = (byte)(*src++ >> 8);
            }
        }

        unsafe void Cnv_From_RGB24_To_RGBA32()
        {
            byte* s = cur, d = idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    d[0] = s[2];
                    d[1] = s[1];
                    d[2] = s[0];
                    // The source has no alpha, so every output pixel is fully opaque.
                    d[3] = 255;
                    s += 3;
                    d += 4;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    d[0] = s[0];
                    d[1] = s[1];
                    d[2] = s[2];
                    d[3] = 255;
                    s += 3;
                    d += 4;
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGBA32));
        }

        /// <summary>
        /// A same-format copy that still applies the optional swap and grayscale pass. Alpha stays
        /// in the fourth byte.
        /// </summary>
        unsafe void Cnv_From_RGBA32_To_RGBA32()
        {
            byte* s = cur, d = idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    *d++ = s[2];
                    *d++ = s[1];
                    *d++ = *s;
                    *d++ = s[3];
                    s += 4;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    *d++ = *s;
                    *d++ = s[1];
                    *d++ = s[2];
                    *d++ = s[3];
                    s += 4;
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_8(idx, width, sizeof(RGBA32));
        }

        /// <summary>
        /// The 16-bit gray and alpha are copied as they are, with no scaling.
        /// </summary>
        unsafe void Cnv_From_GRAYA_32_To_RGBA64()
        {
            ushort* src = (ushort*)cur;
            ushort* dst = (ushort*)idx;
            for (long i = width; i-- > 0;)
            {
                *dst++ = *src;
                *dst++ = *src;
                *dst++ = *src++;
                *dst++ = *src++;
            }
        }

        /// <summary>
        /// The source has no alpha, so alpha is set to 65535, fully opaque.
        /// </summary>
        unsafe void Cnv_From_RGB24_To_RGBA64()
        {
            byte* src = cur;
            ushort* dst = (ushort*)idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    *dst++ = Rgb.Sample_8to16(src[2]);
                    *dst++ = Rgb.Sample_8to16(src[1]);
                    *dst++ = Rgb.Sample_8to16(*src);
                    *dst++ = 65535;
                    src += 3;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    *dst++ = Rgb.Sample_8to16(*src++);
                    *dst++ = Rgb.Sample_8to16(*src++);
                    *dst++ = Rgb.Sample_8to16(*src++);
                    *dst++ = 65535;
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_16((ushort*)idx, width, sizeof(RGBA64));
        }

        /// <summary>
        /// Alpha is widened like the colour channels instead of being forced opaque.
        /// </summary>
        unsafe void Cnv_From_RGBA32_To_RGBA64()
        {
            byte* src = cur;
            ushort* dst = (ushort*)idx;
            if (swapRB)
            {
                for (long i = 0; i < width; i++)
                {
                    *dst++ = Rgb.Sample_8to16(src[2]);
                    *dst++ = Rgb.Sample_8to16(src[1]);
                    *dst++ = Rgb.Sample_8to16(*src);
                    *dst++ = Rgb.Sample_8to16(src[3]);
                    src += 4;
                }
            }
            else
            {
                for (long i = 0; i < width; i++)
                {
                    *dst++ = Rgb.Sample_8to16(*src++);
                    *dst++ = Rgb.Sample_8to16(*src++);
                    *dst++ = Rgb.Sample_8to16(*src++);
                    *dst++ = Rgb.Sample_8to16(*src++);
                }
            }
            if (grayscale) Rgb.ToGrayscale_RGBX_16((ushort*)idx, width, sizeof(RGBA64));
        }

        #endregion
    }
}
