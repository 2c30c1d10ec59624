/*
 * Copies between raw memory and streams through a managed buffer of at most 16384 bytes, or
 * through a caller-supplied buffer that can be reused across calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Utils
{
  public static class UnsafeStreamExtensions
  {
    static unsafe public bool Write(this BinaryStream bsw, byte* array, long length, byte[]? tmpBuffer = null)
    {
      return Write(bsw.BaseStream, array, length, tmpBuffer);
    }

    static unsafe public bool Write(this Stream stream, byte* array, long length, byte[]? tmpBuffer = null)
    {
      try
      {
        var wrBuffer = tmpBuffer ?? new byte[Math.Min(16384, length)];
        while (length > 0)
        {
          // Example: 40000 bytes with the default buffer go out as 16384, 16384 and 7232.
          int amount = (int)Math.Min(wrBuffer.Length, length);
          Marshal.Copy((IntPtr)array, wrBuffer, 0, amount);
          stream.Write(wrBuffer, 0, amount);
          length -= amount;
          array += amount;
        }
        return true;
      }
      catch { }
      // Any exception returns false, possibly after some chunks were already written.
      return false;
    }

    static unsafe public long Read(this Stream stream, byte* array, long length, byte[]? tmpBuffer = null)
    {
      try
      {
        var wrBuffer = tmpBuffer ?? new byte[Math.Min(16384, length)];
        var totalRead = 0L;
        while (length > 0)
        {
          var read = stream.Read(wrBuffer, 0, (int)Math.Min(wrBuffer.Length, length));
          // A zero-byte read means end of stream, so fewer bytes than requested may be returned.
          if (read == 0)
            break;
          Marshal.Copy(wrBuffer, 0, (IntPtr)array, read);
          length -= read;
          array += read;
          totalRead += read;
        }
        return totalRead;
      }
      catch { }
      // On an exception 0 is returned even if bytes were already copied.
      return 0;
    }
  }
}
