/*
 * Reads a bit stream from raw memory, most significant bit first, optionally treating the buffer
 * as 2-, 4- or 8-byte samples whose bytes are taken from last to first. Bytes are pulled one at a
 * time into a 64-bit accumulator filled from the top, and GetBits takes the requested count off
 * its high end. Set must supply a buffer before reading when the sample-size constructor is used.
 */
using System;

namespace Utils
{
  /// <summary>
  /// Чтение потока битов из памяти.
  /// Поддерживаются 8-16-32-64 битные поточные буфера.
  /// Данные читаются всегда старшим битом вперед.
  /// </summary>
  public unsafe class BitReader
  {
    private unsafe byte* buffer;
    /// <summary>
    /// Bytes still unread; when bytesPerSample exceeds 1 it starts as a whole number of samples.
    /// </summary>
    private long length;
    private ulong bitsBuf = 0;
    private int bits = 0;
    private readonly int bytesPerSample;
    /// <summary>
    /// Index of the next byte within the current sample, counting down from bytesPerSample - 1 to
    /// 0.
    /// </summary>
    private int samplePos = 0;

    public bool EndOfStream => length == 0;

    public BitReader(int bytesPerSample = 1)
    {
      if (!(bytesPerSample == 1 || bytesPerSample == 2 || bytesPerSample == 4 || bytesPerSample == 8))
        throw new ArgumentException($"Invalid {nameof(bytesPerSample)}: {bytesPerSample}");
      this.bytesPerSample = bytesPerSample;
      this.samplePos = bytesPerSample - 1;
    }

    public BitReader(byte* buffer, long length)
    {
      bytesPerSample = 1;
      Set(buffer, length);
    }

    public void Set(byte* buffer, long length)
    {
      if (bytesPerSample != 1)
      {
        if (length < bytesPerSample)
          throw new ArgumentException($"Invalid {nameof(length)}: {length}");
        // A trailing partial sample is dropped, e.g. 10 bytes with 4-byte samples become 8.
        length = (length / bytesPerSample) * bytesPerSample;
      }

      this.buffer = buffer;
      this.length = length;
      bitsBuf = 0;
      bits = 0;
      samplePos = bytesPerSample - 1;
    }

    public uint GetBits(int numBits)
    {
      while (bits < numBits)
      {
        // Running out returns 0 while keeping any bits already buffered.
        if (EndOfStream) return 0;
        // Each byte lands just below the bits already buffered, so the oldest bits stay at the
        // top.
        var shift = 64 - bits - 8;
        if (bytesPerSample == 1)
        {
          bitsBuf |= (ulong)*buffer++ << shift;
        }
        else
        {
          if (samplePos > length)
          {
            length = 0;
            return 0;
          }
          bitsBuf |= (ulong)buffer[samplePos--] << shift;
          if (samplePos < 0)
          {
            samplePos = bytesPerSample - 1;
            buffer += bytesPerSample;
          }
        }
        bits += 8;
        length--;
      }
      // Example: a single byte 0xA5 and numBits 3 put 0xA5 in the top byte, return 0b101 = 5 and
      // leave 5 bits buffered.
      var result = bitsBuf >> (64 - numBits);
      bitsBuf <<= numBits;
      bits -= numBits;
      return (uint)result;
    }

    public void SkipBits(int numBits)
    {
      // Skips in chunks of 32 because GetBits returns at most 32 bits as a uint.
      while (numBits > 32)
      {
        GetBits(32);
        numBits -= 32;
      }
      GetBits(numBits);
    }
  }
}
