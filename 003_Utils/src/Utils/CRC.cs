namespace Utils
{
	/// <summary>
	/// CRC-32 (polynomial 0xEDB88320, as in zip/zlib/png) and Adler-32 (zlib).
	/// CRCUpdate(0, data) gives the CRC-32 of data; CRCByte is the raw table step (no pre/post inversion).
	/// </summary>
	public static class CRC
	{
		static uint[] table;

		static uint[] Table
		{
			get
			{
				if (table == null)
				{
					var t = new uint[256];
					for (uint n = 0; n < 256; n++)
					{
						uint c = n;
						for (int k = 0; k < 8; k++)
							c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
						t[n] = c;
					}
					table = t;
				}
				return table;
			}
		}

		public static uint CRCByte(uint crc, byte b)
		{
			return Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
		}

		public static uint CRCUpdate(uint crc, byte[] data)
		{
			return CRCUpdate(crc, data, 0, data.Length);
		}

		public static unsafe uint CRCUpdate(uint crc, byte[] data, long offset, long length)
		{
			fixed (byte* p = data)
				return CRCUpdate(crc, p, offset, length);
		}

		public static unsafe uint CRCUpdate(uint crc, byte* data, long offset, long length)
		{
			uint[] t = Table;
			uint c = crc ^ 0xFFFFFFFF;
			byte* p = data + offset;
			while (length-- > 0)
				c = t[(c ^ *p++) & 0xFF] ^ (c >> 8);
			return c ^ 0xFFFFFFFF;
		}

		public static uint Adler32(uint adler, byte[] data, int offset, int length)
		{
			const uint mod = 65521;
			uint a = adler & 0xFFFF, b = adler >> 16;
			for (int i = offset; i < offset + length; i++)
			{
				a = (a + data[i]) % mod;
				b = (b + a) % mod;
			}
			return (b << 16) | a;
		}
	}
}
