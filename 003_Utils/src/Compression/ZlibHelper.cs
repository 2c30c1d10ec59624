/*
 * Writes zlib-wrapped deflate data as a two-byte header picked from the compression level, the raw
 * body from DeflateStream, then an Adler-32 checksum of the uncompressed input; a separate test
 * checks whether a header byte pair is a valid zlib header.
 */
using System.IO;
using System.IO.Compression;

namespace Utils.Compression
{
	public static class	ZlibHelper
	{
		private const CompressionLevel	SmallestSize = (CompressionLevel)3;

		public static void		WriteZLibHeader(Stream stream, CompressionLevel? level)
		{
			stream.WriteByte(0x78);
			switch (level)
			{
			case CompressionLevel.Fastest:
			case CompressionLevel.NoCompression:
				stream.WriteByte(0x01);
				break;
			case CompressionLevel.Optimal:
			case SmallestSize:
				stream.WriteByte(0xDA);
				break;
			default:
				stream.WriteByte(0x9C);
				break;
			}
		}

		public static bool		IsZLibHeaderValid(int cmf, int flg)
		{
			if ((cmf & 0xf) != 8)
				return false;
			// The low nibble of CMF must be 8 (deflate), and CMF*256+FLG must divide by 31: for
			// 0x78 0x9C, 30720+156 = 30876 = 31*996.
			return ((((cmf << 8) | flg) % 31) == 0);
		}

		public static bool		WriteZlibStream(BinaryStream bsw, byte[] data, int offset, int length)
		{
			try
			{
				// Checks integrity
				if (offset + length > data.Length)
					return false;
				// Write PDF stream (Deflate with zlib header and footer)
				WriteZLibHeader(bsw.BaseStream, CompressionLevel.Optimal);
				using (var _def = new DeflateStream(bsw.BaseStream, CompressionLevel.Optimal, true))
					_def.Write(data, offset, length);
				bsw.WriteUInt32(CRC.Adler32(1, data, offset, length));
				return !bsw.IsEofOrError;
			}
			catch {}
			return false;
		}
	}
}
