using System;

namespace Utils
{
	/// <summary>
	/// Memory copy/fill on raw pointers (note: MemCpy takes the source first).
	/// </summary>
	public static unsafe class Unsafe
	{
		/// <summary>
		/// count is passed as the destination size too, so the only bound checked is count itself.
		/// </summary>
		public static void MemCpy(byte* src, byte* dst, long count)
		{
			Buffer.MemoryCopy(src, dst, count, count);
		}

		public static void MemSet(byte* dst, byte value, long count)
		{
			while (count-- > 0) *dst++ = value;
		}

		public static void MemSet(short* dst, short value, long count)
		{
			while (count-- > 0) *dst++ = value;
		}

		/// copies min(srcCount, dstCount) bytes from src + srcOffset to dst[dstOffset]
		public static void LongMemCpy(byte* src, long srcOffset, long srcCount, byte[] dst, long dstOffset, long dstCount)
		{
			// The destination bound is dst.Length - dstOffset. Buffer.MemoryCopy throws if count
			// exceeds the space left in dst.
			long count = Math.Min(srcCount, dstCount);
			fixed (byte* d = dst)
				Buffer.MemoryCopy(src + srcOffset, d + dstOffset, dst.Length - dstOffset, count);
		}

		static byte[] reversedBits;

		/// reverses the order of the bits in each byte (fill order MSB2LSB <-> LSB2MSB)
		public static void ReverseBitsOrder(byte[] buf, long offset, long count)
		{
			// The lookup table is built on first use. Each entry is i with its eight bits
			// mirrored, for example 0x01 becomes 0x80 and 0x03 becomes 0xC0.
			if (reversedBits == null)
			{
				var t = new byte[256];
				for (int i = 0; i < 256; i++)
				{
					int r = 0;
					for (int b = 0; b < 8; b++)
						if ((i & (1 << b)) != 0) r |= 0x80 >> b;
					t[i] = (byte)r;
				}
				reversedBits = t;
			}
			// Indexing throws IndexOutOfRangeException if offset + count passes the end of buf.
			for (long i = offset; i < offset + count; i++)
				buf[i] = reversedBits[buf[i]];
		}
	}
}
