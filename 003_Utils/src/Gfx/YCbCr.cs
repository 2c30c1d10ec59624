/*
 * Converts YCbCr samples to RGB with fixed-point arithmetic scaled by 65536, clamping results
 * through lookup tables that Init builds on first use. Each conversion calls Init before indexing
 * the tables, then masks luma and centers chroma. It adds the scaled chroma terms to the shifted
 * luma, adds 32768 to round before the 16-bit shift, and clamps. A flag swaps red and blue in the
 * output.
 */
using System.Runtime.InteropServices;

namespace Utils.Gfx
{
    /// <summary>
    /// Packs one YCbCr sample into three consecutive bytes, y then cb then cr, with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct YCbCr24
    {
        [FieldOffset(0)] public byte y;
        [FieldOffset(1)] public byte cb;
        [FieldOffset(2)] public byte cr;

        public YCbCr24(byte y, byte cb, byte cr)
        {
            this.y = y;
            this.cb = cb;
            this.cr = cr;
        }
    }

    //source: https://www.w3.org/TR/JFIF/

    public static class YCbCr
    {
        /// <summary>
        /// Clamp tables are indexed by value plus offset: negative values map to 0, in-range values
        /// to themselves, and too-large values to the top of the range.
        /// </summary>
        static byte[] dctClip8 = null;
        static ushort[] dctClip12 = null;

        /// <summary>
        /// Chroma-to-RGB coefficients in 16.16 fixed point, matched by the &gt;&gt; 16 after each
        /// sum.
        /// </summary>
        const int dctCrToR = 91881;
        const int dctCbToG = -22553;
        const int dctCrToG = -46802;
        const int dctCbToB = 116130;

        const int dctClipOffset8 = 256;
        const int dctClipOffset12 = 4096;

        /// <summary>
        /// Builds both tables once: dctClip8 covers inputs -256 to 511, and dctClip12 covers -4096
        /// to 8191. The null check on dctClip8 alone marks both as built.
        /// </summary>
        static void Init()
        {
            //init clip tables
            if (dctClip8 != null)
                return;

            dctClip8 = new byte[768];
            for (int i = -256; i < 0; i++)
                dctClip8[dctClipOffset8 + i] = 0;
            for (int i = 0; i < dctClipOffset8; i++)
                dctClip8[dctClipOffset8 + i] = (byte)i;
            for (int i = dctClipOffset8; i < 256 + 256; i++)
                dctClip8[dctClipOffset8 + i] = 255;

            dctClip12 = new ushort[12288];
            for (int i = -4096; i < 0; i++)
                dctClip12[dctClipOffset12 + i] = 0;
            for (int i = 0; i < dctClipOffset12; i++)
                dctClip12[dctClipOffset12 + i] = (ushort)i;
            for (int i = dctClipOffset12; i < 4096 + 4096; i++)
                dctClip12[dctClipOffset12 + i] = 4095;
        }

        /// <summary>
        /// Takes 12-bit samples, masking off higher bits and centering chroma on 2048. Each channel
        /// is clamped to 0..4095 and then shifted left by 4, so 4095 becomes 65520.
        /// </summary>
        public static RGB48 YCbCr36_BA_to_RGB48(int Y, int Cb, int Cr, bool rgb2bgr)
        {
            Init();

            Y = ((Y) & 0x0fff) << 16;
            //Cb = Cb - 2048.
            Cb = ((Cb & 0x0fff) - 2048);
            //Cr = Cr - 2048.
            Cr = ((Cr & 0x0fff) - 2048);

            int rI, gI, bI;
            rI = Y + dctCrToR * Cr + 32768;
            rI = ((int)dctClip12[dctClipOffset12 + (rI >> 16)]);

            gI = Y + dctCbToG * Cb + dctCrToG * Cr + 32768;
            gI = ((int)dctClip12[dctClipOffset12 + (gI >> 16)]);

            bI = Y + dctCbToB * Cb + 32768;
            bI = ((int)dctClip12[dctClipOffset12 + (bI >> 16)]);

            RGB48 color;
            if (rgb2bgr)
            {
                color.b = ((ushort)(rI << 4));
                color.g = ((ushort)(gI << 4));
                color.r = ((ushort)(bI << 4));
            }
            else
            {
                color.r = ((ushort)(rI << 4));
                color.g = ((ushort)(gI << 4));
                color.b = ((ushort)(bI << 4));
            }
            return color;
        }

        /// <summary>
        /// Uses the same 12-bit arithmetic as YCbCr36_BA_to_RGB48, but shifts the clamped result
        /// right by 4, so 4095 becomes 255.
        /// </summary>
        public static RGB24 YCbCr36_BA_to_RGB24(int Y, int Cb, int Cr, bool rgb2bgr)
        {
            Init();

            Y = ((Y) & 0x0fff) << 16;
            //Cb = Cb - 2048.
            Cb = ((Cb & 0x0fff) - 2048);
            //Cr = Cr - 2048.
            Cr = ((Cr & 0x0fff) - 2048);

            int rI, gI, bI;
            rI = Y + dctCrToR * Cr + 32768;
            rI = ((int)dctClip12[dctClipOffset12 + (rI >> 16)]);

            gI = Y + dctCbToG * Cb + dctCrToG * Cr + 32768;
            gI = ((int)dctClip12[dctClipOffset12 + (gI >> 16)]);

            bI = Y + dctCbToB * Cb + 32768;
            bI = ((int)dctClip12[dctClipOffset12 + (bI >> 16)]);

            RGB24 color;
            if (rgb2bgr)
            {
                color.b = ((byte)(rI >> 4));
                color.g = ((byte)(gI >> 4));
                color.r = ((byte)(bI >> 4));
            }
            else
            {
                color.r = ((byte)(rI >> 4));
                color.g = ((byte)(gI >> 4));
                color.b = ((byte)(bI >> 4));
            }
            return color;
        }


        /// <summary>
        /// The 8-bit variant centers chroma on 128, and neutral chroma leaves gray untouched. For
        /// example, Y 100 with Cb and Cr at 128 gives r = g = b = (100 * 65536 + 32768) &gt;&gt; 16
        /// = 100.
        /// </summary>
        public static RGB24 YCbCr24_to_RGB24(byte pY, byte pCb, byte pCr, bool rgb2bgr)
        {
            Init();

            int y = pY << 16;
            int Cb = pCb - 128;
            int Cr = pCr - 128;

            int r, g, b;

            r = (y + dctCrToR * Cr + 32768) >> 16;
            g = (y + dctCbToG * Cb + dctCrToG * Cr + 32768) >> 16;
            b = (y + dctCbToB * Cb + 32768) >> 16;

            // Sums can fall outside 0..255 on either side, so dctClip8 clamps them.
            r = dctClip8[dctClipOffset8 + r];
            g = dctClip8[dctClipOffset8 + g];
            b = dctClip8[dctClipOffset8 + b];

            RGB24 pix;

            if (rgb2bgr)
            {
                pix.b = (byte)r;
                pix.g = (byte)g;
                pix.r = (byte)b;
            }
            else
            {
                pix.r = (byte)r;
                pix.g = (byte)g;
                pix.b = (byte)b;
            }

            return pix;
        }//YCbCr24_to_RGB24

        /// <summary>
        /// Places r, g and b into the y, cb and cr fields as they are, with no color arithmetic.
        /// </summary>
        public static YCbCr24 RGB24_to_YCbCr24(byte r, byte g, byte b, bool rgb2bgr)
        {
            YCbCr24 pix;
            pix.y = r;
            pix.cb = g;
            pix.cr = b;
            return pix;
        }
    }//class YCbCr
}
