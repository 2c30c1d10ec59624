using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Utils.Compression.Fax;
using Utils.Gfx;
using Xunit;

namespace Utils.Tests
{
	public class GfxTests
	{
		// pixmap buffers and the Floyd-Steinberg error rows come from VirtualAlloc (Windows only): the tests use pinned arrays
		static unsafe byte[] Convert(byte[] src, PixelType spt, int w, PixelType dpt, int dstBytes, RGBA32[] pal = null)
		{
			var dst = new byte[dstBytes];
			fixed (byte* s = src)
			fixed (byte* d = dst)
			{
				var cnv = new LineConverter(s, w, 1, src.Length, spt, pal, dpt, dstBytes, dpt == PixelType.GRAY_8, false);   // as MemoryPixmap: grayscale for a gray target
				Assert.True(cnv.GetScanline(0, d) != null, $"{spt}->{dpt}: {cnv.errorDetails}");
			}
			return dst;
		}

		[Fact]
		public unsafe void LineConverterConvertsPixelFormats()
		{
			var rgb = new byte[] { 255, 255, 255, 0, 0, 0, 128, 128, 128, 0, 0, 255 };
			var g = Convert(rgb, PixelType.RGB_24, 4, PixelType.GRAY_8, 4);
			Assert.Equal(new byte[] { 255, 0, 128 }, g.Take(3));
			Assert.InRange(g[3], 18, 77);     // a pure primary maps to its luminance weight
			Assert.Equal(new byte[] { 0, 0, 255, 255 }, Convert(rgb, PixelType.RGB_24, 4, PixelType.RGBA_32, 16).Skip(12));
			Assert.Equal(new byte[] { 255, 255, 255, 0, 0, 0, 128, 128, 128 }, Convert(new byte[] { 255, 0, 128 }, PixelType.GRAY_8, 3, PixelType.RGB_24, 9));
			var pal = new RGBA32[256];   // an 8-bit palette has 256 entries
			pal[0] = new RGBA32 { r = 10, g = 20, b = 30, a = 255 };
			pal[1] = new RGBA32 { r = 200, g = 100, b = 0, a = 255 };
			Assert.Equal(new byte[] { 200, 100, 0, 10, 20, 30 }, Convert(new byte[] { 1, 0 }, PixelType.INDEXED_8, 2, PixelType.RGB_24, 6, pal).Take(6));

			fixed (byte* s = rgb)   // no row given: the converter's own row
			{
				var own = new LineConverter(s, 4, 1, rgb.Length, PixelType.RGB_24, null, PixelType.GRAY_8, 4, true, false).GetScanline(0, null);
				Assert.Equal(new byte[] { 255, 0, 128 }, new[] { own[0], own[1], own[2] });
			}
			var white48 = new ushort[] { 65535, 65535, 65535 };   // 16-bit samples to the 12-bit RGBA_48, in gray
			var rgba48 = new ushort[4];
			fixed (ushort* s = white48)
			fixed (ushort* d = rgba48)
				new LineConverter((byte*)s, 1, 1, 6, PixelType.RGB_48, null, PixelType.RGBA_48, 8, true, false).GetScanline(0, (byte*)d);
			Assert.Equal(new ushort[] { 4095, 4095, 4095, 4095 }, rgba48);
		}

		[Fact]
		public unsafe void BayerDitherKeepsMidGrayHalfSet()
		{
			var d = new Dither();
			var bw = new[] { new RGBA32 { a = 255 }, new RGBA32 { r = 255, g = 255, b = 255, a = 255 } };
			Assert.Equal(RC.Ok, d.Setup(PixelType.RGB_24, PixelType.MONO, 8, bw, bw, 2, Dither.Type.BayerMatrix4x4));
			var row = Enumerable.Repeat((byte)128, 24).ToArray();
			var ones = 0;
			var outb = new byte[1];
			fixed (byte* s = row)
			fixed (byte* o = outb)
				for (int y = 0; y < 4; y++) { d.ApplyRow(o, s); ones += System.Convert.ToString(outb[0], 2).Count(c => c == '1'); }
			Assert.InRange(ones, 12, 20);
			Assert.Equal(RC.InvalidParameter, d.Setup(PixelType.RGB_24, PixelType.MONO, 8, bw, bw, 4, Dither.Type.BayerMatrix4x4));
		}

		[Fact]
		public unsafe void MedianFilterRemovesSpeckle()
		{
			var px = new byte[27];
			px[12] = px[13] = px[14] = 255;
			fixed (byte* p = px)
			{
				Assert.Equal(RC.Ok, new Filters().Median(new CorePixmap((nint)p, PixelType.RGB_24, 3, 3, 9, null)));
				Assert.Equal(RC.NotImplementedYet, new Filters().Median(new CorePixmap((nint)p, PixelType.GRAY_8, 3, 3, 3, null)));
			}
			Assert.All(px, b => Assert.Equal(0, b));
		}

		[Fact]
		public unsafe void FaxEncodesG4AndMh()
		{
			byte[] Encode(FaxEncoder.FaxCompressionType t, int width, byte[][] rows)
			{
				var ms = new MemoryStream();
				var enc = new FaxEncoder(ms);
				Assert.True(enc.Setup(t, width, rows.Length, false, false, 200));
				foreach (var r in rows)
					fixed (byte* p = r) Assert.True(enc.WriteScanline(p));
				Assert.True(enc.FinishEncode());
				return ms.ToArray();
			}
			var white = new byte[2];
			// eight V0 codes, then EOFB (two EOLs)
			Assert.Equal(new byte[] { 0xFF, 0x00, 0x10, 0x01 }, Encode(FaxEncoder.FaxCompressionType.T6_G4, 16, Enumerable.Repeat(white, 8).ToArray()));
			// horizontal mode 001 + white 4 (1011) + black 4 (011), then EOFB
			Assert.Equal(new byte[] { 0x36, 0xC0, 0x04, 0x00, 0x40 }, Encode(FaxEncoder.FaxCompressionType.T6_G4, 8, new[] { new byte[] { 0x0F } }));
			// MH, byte aligned rows: white 4 + black 4; white 0 + black 4 + white 4
			Assert.Equal(new byte[] { 0xB6, 0x35, 0x76 }, Encode(FaxEncoder.FaxCompressionType.T4_G3RLE, 8, new[] { new byte[] { 0x0F }, new byte[] { 0xF0 } }));
		}
	}
}
