using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Utils.Compression
{
	/// <summary>
	/// Descriptions of base64 encoding of deflate data.
	/// </summary>
	public static class	FlatedBase64
	{
		#region FlatedHdr structure

		/// <summary>
		/// Pack = 1 keeps the header at 10 bytes (2 + 4 + 4) with no padding, and Decode skips
		/// exactly SizeOf of this struct.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		private struct	FlatedHdr
		{
			public byte		sign0, sign1;	// Describes 2 bytes: 0x7788 is recognized
			public UInt32	size;			// Uncompressed size
			public UInt32	crc;			// CRC of uncompressed data

			public FlatedHdr(UInt32 size, UInt32 crc)
			{
				this.sign0 = 0x77; this.sign1 = 0x88;
				this.size = size;
				this.crc = crc;
			}
		}

		#endregion
		#region Static methods

		#region Public methods

		/// <summary>
		/// Encodes a buffer as a base64 text (FlatedHdr prepended to data.
		/// </summary>
		/// <param name="from">Raw byte buffer to convert to base64 ascii.</param>
		/// <param name="to">REturns converted text.</param>
		/// <returns>True if succeeded, false otherwise.</returns>
		public static bool	Encode(byte[] from, out string to)
		{
			to = "";
			if (from.Length == 0)
				return false;
			try
			{
				var		destMs = new MemoryStream();
				// Size and CRC describe the uncompressed input, and Decode recomputes the CRC with
				// the same zero seed.
				var		hdr = new FlatedHdr((UInt32)from.Length, CRC.CRCUpdate(0, from));
				// Output layout is this header, then the 2-byte zlib header, then the deflate
				// blob.
				destMs.WriteStruct(hdr);
				// Compress
				if (!FlatedStream.DeflateStream(from, destMs, true))
					return false;
				// Encode
				destMs.Position = 0;
				// The inserted line breaks are whitespace, which FromBase64String skips when
				// decoding.
				to = Convert.ToBase64String(destMs.ToArray(), Base64FormattingOptions.InsertLineBreaks);
				return to != "";
			}
			catch {}
			return false;
		}

		/// <summary>
		/// Decodes a base64 ascii into a memory stream.
		/// </summary>
		/// <param name="from">Base64 string to convert to raw content.</param>
		/// <param name="to">Memory stream receing converted binary data. Assumes the stream is empty (position = 0)
		/// and writing will just append to it.</param>
		/// <returns>True if succeeded, false otherwise.</returns>
		public static bool	Decode(string from, MemoryStream to)
		{
			try
			{
				byte[]	data = Convert.FromBase64String(from);
				// Check for flated encoding of buffer (header matches magic)
				if (data.Length < 3)
					return false;
				// Without the signature, the data is inflated as a zlib header plus deflate, with
				// no size or CRC check.
				if (data[0] != 0x77 || data[1] != 0x88)
					// No compression header signature => only blob
					return FlatedStream.InflateStream(new MemoryStream(data, 0, data.Length, false), to, true);
				// Compressed data ; get offset
				int			offset = MarshalExtensions.SizeOf<FlatedHdr>();
				// The header must be followed by at least the 2 zlib bytes and one data byte.
				if (data.Length < offset + 3)
					return false;
				// Get header
				var			gch = GCHandle.Alloc(data, GCHandleType.Pinned);
				// The array is pinned only for this read; the struct is returned by value, so
				// freeing the handle afterwards is fine.
				var			hdr = gch.AddrOfPinnedObject().PtrToStructure<FlatedHdr>();
				gch.Free();
				// Uncompress data
				if (!FlatedStream.InflateStream(new MemoryStream(data, offset, data.Length - offset, false), to, true))
					return false;
				// Check for integrity
				if (hdr.size != to.Length || hdr.crc != CRC.CRCUpdate(0, to.ToArray()))
					return false;
				// This is reached only when size and CRC match. Size is compared against the whole
				// of to, so to must start empty.
				return true;
			}
			catch {}
			return false;
		}

		#endregion

		#endregion
	}
}
