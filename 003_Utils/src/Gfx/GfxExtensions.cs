using System;

namespace Utils.Gfx
{
	// PixelType layout: byte 3 - SampleColorType, byte 2 - SampleDataType, byte 1 - samples per pixel, byte 0 - bits per sample
	public static class GfxExtensions
	{
		#region PixelType
		public static PixelType MakePixelType(SampleColorType sct, SampleDataType sdt, int samplesPerPixel, int bitsPerSample)
		{
			return (PixelType)(((uint)sct << 24) | ((uint)sdt << 16) | ((uint)samplesPerPixel << 8) | (uint)bitsPerSample);
		}

		public static SampleColorType PT_SampleColorType(this PixelType pt) => (SampleColorType)(((uint)pt >> 24) & 0xFF);

		public static SampleDataType PT_SampleDataType(this PixelType pt) => (SampleDataType)(((uint)pt >> 16) & 0xFF);

		public static int PT_SamplesPerPixel(this PixelType pt) => (int)(((uint)pt >> 8) & 0xFF);

		public static int PT_BitsPerSample(this PixelType pt) => (int)((uint)pt & 0xFF);

		/// byte aligned types (..._BA) keep each sample in whole bytes
		public static int PT_BitsPerPixel(this PixelType pt)
		{
			int bps = pt.PT_BitsPerSample();
			if (((int)pt.PT_SampleDataType() & (int)SampleFlags.ByteAligned) != 0)
				bps = (bps + 7) & ~7;
			return bps * pt.PT_SamplesPerPixel();
		}

		public static int PT_BytesPerPixel(this PixelType pt) => (pt.PT_BitsPerPixel() + 7) / 8;

		public static bool PT_HasAlpha(this PixelType pt) => (pt.PT_SampleColorType() & SampleColorType.ALPHA) != 0;

		public static bool PT_IsIndexed(this PixelType pt) => pt.PT_SampleColorType() == SampleColorType.INDEXED;

		public static bool PT_IsHDRI(this PixelType pt) => pt.PT_SampleDataType() == SampleDataType.FLOAT;

		/// e.g. RGB24, GRAYA16, GRAY12_BA, RGB96F, RGB48H
		public static string PT_ToShortString(this PixelType pt)
		{
			int bpp = pt.PT_BitsPerSample() * pt.PT_SamplesPerPixel();
			switch (pt.PT_SampleDataType())
			{
				case SampleDataType.UINT_BA: return $"{pt.PT_SampleColorType()}{bpp}_BA";
				case SampleDataType.FLOAT:
					switch (pt.PT_BitsPerSample())
					{
						case 16: return $"{pt.PT_SampleColorType()}{bpp}H";
						case 64: return $"{pt.PT_SampleColorType()}{bpp}D";
						default: return $"{pt.PT_SampleColorType()}{bpp}F";
					}
				default: return $"{pt.PT_SampleColorType()}{bpp}";
			}
		}
		#endregion

		#region sizes
		public static long GetLineBytes(this long width, int bpp, bool gap32)
		{
			return gap32 ? ((width * bpp + 31) / 32) * 4 : (width * bpp + 7) / 8;
		}

		public static long GetLineBytes(long width, PixelType pt, bool gap32) => width.GetLineBytes(pt.PT_BitsPerPixel(), gap32);

		public static long GetBufferSize(long width, long height, int bpp, bool gap32) => width.GetLineBytes(bpp, gap32) * height;

		/// bits per pixel of the indexed format that holds color index maxIndex: 1, 2, 4, 8 or 16
		public static int ColorsToBpp(int maxIndex)
		{
			if (maxIndex < 2) return 1;
			if (maxIndex < 4) return 2;
			if (maxIndex < 16) return 4;
			if (maxIndex < 256) return 8;
			return 16;
		}

		/// fits srcWidth x srcHeight into the width x height box, keeping proportions
		public static bool MakeProportionalSize(ref decimal width, ref decimal height, decimal srcWidth, decimal srcHeight)
		{
			if (srcWidth <= 0 || srcHeight <= 0) return false;
			decimal k = Math.Min(width / srcWidth, height / srcHeight);
			width = srcWidth * k;
			height = srcHeight * k;
			return true;
		}

		public static bool MakeProportionalSize(ref int width, ref int height, int srcWidth, int srcHeight)
		{
			decimal w = width, h = height;
			if (!MakeProportionalSize(ref w, ref h, srcWidth, srcHeight)) return false;
			width = (int)(w + .5M);
			height = (int)(h + .5M);
			return true;
		}
		#endregion

		#region grayscale
		/// https://www.w3.org/TR/AERT/#color-contrast
		public static int ToGrayscale(this byte r, byte g, byte b) => (r * 299 + g * 587 + b * 114) / 1000;

		public static int ToGrayscale(this ushort r, ushort g, ushort b) => (r * 299 + g * 587 + b * 114) / 1000;

		public static int ToAverageGrayscale(this byte r, byte g, byte b) => (r + g + b) / 3;

		public static int ToAverageGrayscale(this ushort r, ushort g, ushort b) => (r + g + b) / 3;
		#endregion
	}
}
