/*
 * Wraps an in-memory stream in the byte-order-aware reader and writer, and copies out the bytes
 * written.
 */
using System.IO;
using System.Linq;

namespace Utils
{

	/// <summary>
	/// Поток в памяти
	/// </summary>
	public class BinaryMemStream : BinaryStream, System.IDisposable
	{

		public BinaryMemStream (bool dataIsBigEndian) : base (new MemoryStream (), dataIsBigEndian)
		{
		}

		public void Dispose ()
		{
			BaseStream.Dispose ();
		}


		public byte[] GetDataBuffer ()
		{
			if (BaseStream is MemoryStream memStrm) {
				var buffer = memStrm.GetBuffer ();
				if (!buffer.IsNullOrEmpty ()) {
					var result = buffer.ToArray ();
					// GetBuffer returns the whole allocated buffer, so the copy is cut to Length;
					// 5 written bytes in 256 allocated give 5.
					System.Array.Resize (ref result, (int) BaseStream.Length);
					return result;
				}
			}
			return null;
		}
	}
}
