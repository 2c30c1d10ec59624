using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Utils.Compression;
using Xunit;

namespace Utils.Tests
{
	public class CompressionTests
	{
		[Fact]
		public void FlatedBase64RoundTripAndCorruption()
		{
			// A repeating pattern of 13 values, so the data compresses well.
			var data = Enumerable.Range(0, 5000).Select(i => (byte)(i % 13)).ToArray();
			Assert.True(FlatedBase64.Encode(data, out var text));
			var ms = new MemoryStream();
			Assert.True(FlatedBase64.Decode(text, ms));
			Assert.Equal(data, ms.ToArray());

			var raw = System.Convert.FromBase64String(text);
			raw[raw.Length - 3] ^= 0x55;   // damaged payload fails the size/CRC check
			Assert.False(FlatedBase64.Decode(System.Convert.ToBase64String(raw), new MemoryStream()));
			// Empty input fails Encode.
			Assert.False(FlatedBase64.Encode(new byte[0], out _));
		}

		[Fact]
		public void ZlibStreamHasValidHeaderAndAdler()
		{
			var data = System.Text.Encoding.ASCII.GetBytes("hello hello hello zlib");
			var ms = new MemoryStream();
			var bs = new BinaryStream(ms, true);   // zlib stores Adler-32 big-endian
			Assert.True(ZlibHelper.WriteZlibStream(bs, data, 0, data.Length));
			var z = ms.ToArray();
			Assert.True(ZlibHelper.IsZLibHeaderValid(z[0], z[1]));
			var back = new MemoryStream();
			// Skips the 2-byte zlib header and the 4-byte Adler-32 trailer, leaving the raw
			// deflate data (z.Length - 6 bytes).
			using (var inf = new DeflateStream(new MemoryStream(z, 2, z.Length - 6), CompressionMode.Decompress))
				inf.CopyTo(back);
			Assert.Equal(data, back.ToArray());
			// The trailer is read big-endian; Adler-32 starts from 1.
			Assert.Equal(CRC.Adler32(1, data, 0, data.Length), (uint)(z[z.Length - 4] << 24 | z[z.Length - 3] << 16 | z[z.Length - 2] << 8 | z[z.Length - 1]));
			// Offset 5 plus the full length runs past the array, so the write is refused.
			Assert.False(ZlibHelper.WriteZlibStream(bs, data, 5, data.Length));
		}

		[Theory]
		[InlineData(false, new byte[] { 0x34, 0x12, 0x78, 0x56, 0x34, 0x12, 0x08, 0x07, 0x06, 0x05, 0x04, 0x03, 0x02, 0x01 })]
		[InlineData(true, new byte[] { 0x12, 0x34, 0x12, 0x34, 0x56, 0x78, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 })]
		public void BinaryStreamByteOrder(bool bigEndian, byte[] expected)
		{
			var ms = new MemoryStream();
			var bs = new BinaryStream(ms, bigEndian);
			bs.WriteUInt16(0x1234);
			bs.WriteUInt32(0x12345678);
			bs.WriteUInt64(0x0102030405060708);
			Assert.Equal(expected, ms.ToArray());
			ms.Position = 0;
			Assert.Equal(0x1234, bs.ReadUInt16());
			Assert.Equal(0x12345678u, bs.ReadUInt32());
			Assert.Equal(0x0102030405060708ul, bs.ReadUInt64());
			Assert.False(bs.IsEofOrError);
			// All 14 bytes have been read, so this read passes the end.
			bs.ReadUInt32();
			Assert.True(bs.IsEofOrError);
		}

		[Fact]
		public void ArchiveCreateListExtract()
		{
			var dir = Path.Combine(Path.GetTempPath(), "arc-" + System.Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var zip = Path.Combine(dir, "t.zip");
			Assert.Equal(RC.Ok, Archive.Create(zip, new Dictionary<string, object> { ["a.txt"] = "alpha", ["sub/b.bin"] = new byte[] { 1, 2, 3 } }));
			Assert.Equal(RC.Ok, Archive.GetFiles(zip, out var list));
			Assert.Equal(new[] { "a.txt", "sub/b.bin" }, list.Select(e => e.path).OrderBy(p => p));
			Assert.Equal(RC.Ok, Archive.ExtractAllToMemory(zip, out var mem));
			Assert.Equal(new byte[] { 1, 2, 3 }, mem["sub/b.bin"]);
			var outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
			var rc = Archive.ExtractAll(zip, outDir, out var err);
			Assert.True(rc == RC.Ok, err);
			Assert.Equal("alpha", File.ReadAllText(Path.Combine(outDir, "a.txt")));
			File.WriteAllText(zip, "not an archive");
			Assert.NotEqual(RC.Ok, Archive.GetFiles(zip, out _));
			// An int value is refused; string and byte[] values are accepted above.
			Assert.Equal(RC.InvalidParameter, Archive.Create(zip, new Dictionary<string, object> { ["x"] = 5 }));
			Directory.Delete(dir, true);
		}
	}
}
