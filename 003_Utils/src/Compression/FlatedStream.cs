using System.IO;
using System.IO.Compression;

namespace Utils.Compression
{
	/// <summary>
	/// Descriptions to deflate and inflate buffers and streams.
	/// </summary>
	public static class FlatedStream
	{
		#region Static methods

		#region Public methods

		/// <summary>
		/// Compresses a byte array into a memory stream.
		/// </summary>
		/// <param name="from">Buffer to compress using "deflate" logic.</param>
		/// <param name="to">Stream to receive compressed data, appended at its current position.</param>
		/// <returns>True if succeeded, false otherwise.</returns>
		public static bool	DeflateStream(byte[] from, MemoryStream to, bool writeZlibHeader)
		{
			try
			{
				// Deflate to target stream
				using (var dest = new MemoryStream())
				{
					// leaveOpen keeps dest readable. Disposing the DeflateStream here flushes the
					// final block before dest is copied.
					using (var _def = new DeflateStream(dest, CompressionMode.Compress, true))
						_def.Write(from, 0, from.Length);
					if (writeZlibHeader)
					{
						// Only the two zlib header bytes are written; no Adler-32 trailer is
						// appended.
						to.WriteByte(0x78);
						to.WriteByte(0xDA);
					}
					// Appends the whole compressed buffer at the current position of to.
					dest.WriteTo(to);
				}
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Inflate a memory stream into another one.
		/// </summary>
		/// <param name="from">Memory stream to be inflated.</param>
		/// <param name="to">Memory stream to receive inflated data.</param>
		/// <returns>True if succeeded, false otherwise.</returns>
		public static bool	InflateStream(MemoryStream from, MemoryStream to, bool readZlibHeader)
		{
			try
			{
				// Skip header
				if (readZlibHeader)
					from.Position += 2;	// Manually skip the 2-bytes header as DeflateStream can't handle it
				// Inflate basic blob data from source
				using (var src = new MemoryStream())
				{
					// Copies from the current position of from, which is after the header when it
					// was skipped. The skipped bytes are never checked.
					from.CopyTo(src);
					src.Position = 0;
					using (var _inf = new DeflateStream(src, CompressionMode.Decompress))
						_inf.CopyTo(to);
				}
			}
			catch
			{
				// On failure, to may already hold partial output.
				return false;
			}
			return true;
		}

		#endregion

		#endregion
	}
}
