using System;

namespace Utils.Gfx
{
	// Look-up tables for 8 and 16 bit samples (RGB24/RGBA32 and RGB48/RGBA64 rows)
	public static class Lut
	{
		/// <summary>
		/// Fills the caller's table in place and returns it, with entry i = round(255 *
		/// (i/255)^(1/gamma)). For gamma 2.2, entry 128 becomes round(255 * 0.502^0.4545) = 186.
		/// </summary>
		public static byte[] GammaLUT(byte[] lut, double gamma)
		{
			double g = 1.0 / gamma;
			for (int i = 0; i < lut.Length; i++)
				lut[i] = (byte)Math.Round(255.0 * Math.Pow(i / 255.0, g));
			return lut;
		}

		/// <summary>
		/// This is the 16-bit form of the byte table: entry i = round(65535 * (i/65535)^(1/gamma)).
		/// A full table has 65536 entries so that every sample value has an index.
		/// </summary>
		public static ushort[] GammaLUT(ushort[] lut, double gamma)
		{
			double g = 1.0 / gamma;
			for (int i = 0; i < lut.Length; i++)
				lut[i] = (ushort)Math.Round(65535.0 * Math.Pow(i / 65535.0, g));
			return lut;
		}

		public static unsafe void ApplyLUT_RGBX8(byte[] row, long width, long height, long stride, bool hasAlpha, byte[] rlut, byte[] glut, byte[] blut)
		{
			fixed (byte* p = row)
				ApplyLUT_RGBX8((IntPtr)p, width, height, stride, hasAlpha, rlut, glut, blut);
		}

		/// stride <= 0: rows follow each other without gaps
		public static unsafe void ApplyLUT_RGBX8(IntPtr scan0, long width, long height, long stride, bool hasAlpha, byte[] rlut, byte[] glut, byte[] blut)
		{
			int bypp = hasAlpha ? 4 : 3;
			// A packed row is 3 bytes per pixel, or 4 with alpha. For a width of 10 that gives 30
			// or 40 bytes.
			if (stride <= 0) stride = width * bypp;
			for (long y = 0; y < height; y++)
			{
				byte* p = (byte*)scan0 + y * stride;
				for (long x = 0; x < width; x++)
				{
					// Only the first three bytes of each pixel are mapped. The alpha byte is never
					// touched.
					p[0] = rlut[p[0]];
					p[1] = glut[p[1]];
					p[2] = blut[p[2]];
					p += bypp;
				}
			}
		}

		public static unsafe void ApplyLUT_RGBX16(byte[] row, long width, long height, long stride, bool hasAlpha, ushort[] rlut, ushort[] glut, ushort[] blut)
		{
			fixed (byte* p = row)
				ApplyLUT_RGBX16((IntPtr)p, width, height, stride, hasAlpha, rlut, glut, blut);
		}

		public static unsafe void ApplyLUT_RGBX16(IntPtr scan0, long width, long height, long stride, bool hasAlpha, ushort[] rlut, ushort[] glut, ushort[] blut)
		{
			int spp = hasAlpha ? 4 : 3;
			// Stride is counted in bytes, not samples. A packed RGBA64 row of width 10 is 10 * 4 *
			// 2 = 80 bytes.
			if (stride <= 0) stride = width * spp * sizeof(ushort);
			for (long y = 0; y < height; y++)
			{
				// The row offset is added on a byte pointer before the cast, because stride is in
				// bytes.
				ushort* p = (ushort*)((byte*)scan0 + y * stride);
				for (long x = 0; x < width; x++)
				{
					// Each sample indexes the table directly, so a table shorter than 65536
					// entries throws on larger samples.
					p[0] = rlut[p[0]];
					p[1] = glut[p[1]];
					p[2] = blut[p[2]];
					p += spp;
				}
			}
		}

		public static void ApplyLUT_RGBA32(RGBA32[] row, byte[] rlut, byte[] glut, byte[] blut)
		{
			for (int i = 0; i < row.Length; i++)
			{
				row[i].r = rlut[row[i].r];
				row[i].g = glut[row[i].g];
				row[i].b = blut[row[i].b];
			}
		}
	}
}
