/*
 * Applies per-channel gamma tables to single rows, for callers that handle an image line by line.
 * Init must run first: it records the pixel type and fills 256-entry byte tables for samples up to
 * 8 bits, or 65536-entry ushort tables otherwise, reusing the arrays on later calls. The Apply
 * overloads pass a row to Lut with a height of 1, and do nothing for a null row or an unhandled
 * type.
 */
using System;

namespace Utils.Gfx
{
    public class GammaCorrectionPerLine
    {
        public ushort[] rlut16, glut16, blut16;
        public byte[] rlut8, glut8, blut8;
        /// <summary>
        /// Init reads these gamma values, so a change takes effect at the next Init call.
        /// </summary>
        public double r, g, b;
        PixelType pixelType;
        public GammaCorrectionPerLine(double r, double g, double b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        /// <summary>
        /// width is in pixels; the alpha flag follows the pixel type.
        /// </summary>
        public void Apply(byte[] row, long width)
        {
            if (row == null)
                return;
            switch (pixelType)
            {
                case PixelType.RGB_24:
                    Lut.ApplyLUT_RGBX8(row, width, 1, 0, false, rlut8, glut8, blut8);
                    break;
                case PixelType.RGB_48:
                    Lut.ApplyLUT_RGBX16(row, width, 1, 0, false, rlut16, glut16, blut16);
                    break;
                case PixelType.RGBA_32:
                    Lut.ApplyLUT_RGBX8(row, width, 1, 0, true, rlut8, glut8, blut8);
                    break;
                case PixelType.RGBA_64:
                    Lut.ApplyLUT_RGBX16(row, width, 1, 0, true, rlut16, glut16, blut16);
                    break;
            }
        }

        /// <summary>
        /// Acts only when Init was given RGBA_32.
        /// </summary>
        public void Apply(RGBA32[] row)
        {
            if (row == null)
                return;
            if (pixelType == PixelType.RGBA_32)
                Lut.ApplyLUT_RGBA32(row, rlut8, glut8, blut8);
        }

        public RC Init(PixelType pixelType)
        {
            this.pixelType = pixelType;
            if (pixelType.PT_BitsPerSample() <= 8)
            {
                if (rlut8 == null)
                    rlut8 = new byte[256];
                Lut.GammaLUT(rlut8, r);
                if (glut8 == null)
                    glut8 = new byte[256];
                Lut.GammaLUT(glut8, g);
                if (blut8 == null)
                    blut8 = new byte[256];
                Lut.GammaLUT(blut8, b);
            }
            else
            {
                if (rlut16 == null)
                    rlut16 = new ushort[65536];
                Lut.GammaLUT(rlut16, r);
                if (glut16 == null)
                    glut16 = new ushort[65536];
                // Equal gamma values produce equal tables, so the red table is copied instead of
                // computing 65536 entries again.
                if (g == r)
                    Array.Copy(rlut16, glut16, rlut16.Length);
                else
                    Lut.GammaLUT(glut16, g);
                if (blut16 == null)
                    blut16 = new ushort[65536];
                if (b == r)
                    Array.Copy(rlut16, blut16, rlut16.Length);
                else
                    Lut.GammaLUT(blut16, b);
            }
            return RC.Ok;
        }
    }
}
