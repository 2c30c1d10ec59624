using System;

namespace Utils
{
	public static class NumericExtensions
	{
		/// <summary>Swaps the byte order</summary>
		public static ushort Swab(this ushort v) => (ushort)((v >> 8) | (v << 8));
		/// <summary>
		/// 0x11223344 becomes 0x44332211.
		/// </summary>
		public static uint Swab(this uint v) => (v >> 24) | ((v >> 8) & 0xFF00u) | ((v << 8) & 0xFF0000u) | (v << 24);
		public static ulong Swab(this ulong v) => ((ulong)Swab((uint)v) << 32) | Swab((uint)(v >> 32));

		/// <summary>
		/// Widening to ulong keeps the product from wrapping: 65536 * 65536 is 2^32, which exceeds
		/// uint.MaxValue.
		/// </summary>
		public static bool IsMulOverflow_UInt(uint a, uint b) => (ulong)a * b > uint.MaxValue;

		public static int Clamp(this int v, int min, int max) => v < min ? min : v > max ? max : v;
		public static byte Clamp8Bit(this int v) => (byte)(v < 0 ? 0 : v > 0xFF ? 0xFF : v);
		public static ushort Clamp16Bit(this int v) => (ushort)(v < 0 ? 0 : v > 0xFFFF ? 0xFFFF : v);

		/// <summary>A sample of <paramref name="bits"/> bits brought to 8 bits (max stays max)</summary>
		public static byte SmartClamp8Bit(this uint v, int bits) => bits >= 8 ? (byte)(v >> (bits - 8)) : (byte)(v * 0xFF / ((1u << bits) - 1));
	}

	/// <summary>CRC-32 (as zip/zlib) and Adler-32 checksums</summary>
	public static class CRC
	{
		private static readonly uint[] table = MakeTable();

		private static uint[] MakeTable()
		{
			var t = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
				t[n] = c;
			}
			return t;
		}

		/// <summary>One raw step of the CRC-32 register (no pre/post inversion)</summary>
		public static uint CRCByte(uint crc, byte b) => table[(crc ^ b) & 0xFF] ^ (crc >> 8);

		/// <summary>Continues a CRC-32: CRCUpdate(0, data) gives the CRC-32 of data</summary>
		public static uint CRCUpdate(uint crc, byte[] data) => CRCUpdate(crc, data, 0, data.Length);

		public static uint CRCUpdate(uint crc, byte[] data, int offset, int length)
		{
			// The inversion inside each call lets calls chain, so updating with a and then b
			// equals one call on a followed by b. CRCUpdate(0, "123456789") is 0xCBF43926.
			crc = ~crc;
			for (int i = offset; i < offset + length; i++)
				crc = CRCByte(crc, data[i]);
			return ~crc;
		}

		public static unsafe uint CRCUpdate(uint crc, byte* data, long offset, long length)
		{
			crc = ~crc;
			for (long i = offset; i < offset + length; i++)
				crc = CRCByte(crc, data[i]);
			return ~crc;
		}

		public static uint Adler32(uint adler, byte[] data, int offset, int length)
		{
			// A fresh checksum starts from 1, and 65521 is the largest prime below 65536. Reducing
			// at each step keeps a and b from overflowing. The byte 'a' starting from 1 gives
			// 0x00620062.
			uint a = adler & 0xFFFF, b = adler >> 16;
			for (int i = offset; i < offset + length; i++)
			{
				a = (a + data[i]) % 65521;
				b = (b + a) % 65521;
			}
			return (b << 16) | a;
		}
	}
}
