/*
 * Presents a list of (offset, length) chunks of a base stream as one contiguous read-only stream.
 * Length is the sum of the chunk lengths. Each Read maps the logical Position to a chunk, seeks
 * the base stream there and reads up to the chunk's end, continuing into following chunks.
 * TryTrimStart drops bytes from the front by editing the shared chunk list in place.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Utils
{
  public class SparseDataStreamReader : Stream
  {
    #region Stream virtual properties and methods implementations

    private long length;
    public override long Length => length;

    public override long Position { get; set; }

    public override bool CanWrite => false;
    public override bool CanRead => this.baseStream.CanRead;
    public override bool CanSeek => this.baseStream.CanSeek;

    #endregion // Stream virtual properties and methods implementations

    public SparseDataStreamReader(Stream baseStream, List<Tuple<long, uint>> datamap)
    {
      this.baseStream = baseStream;
      // IMPORTANT NOTE: we are keeping the source argument reference!!!
      //                 If you modify original argument in your code, this stream will change a!!!
      this.datamap = datamap;
      Position = 0;
      foreach (var chunk in datamap)
      {
        length += chunk.Item2;
      }
    }

    /// <summary>
    /// Writes are ignored, and SetLength only changes the reported length, not the chunk list.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) {}
    public override void Flush() { }
    public override void SetLength(long value)
    {
      length = value;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      var result = 0;
      while (count > 0)
      {
        // A position past the last chunk ends the loop, returning the bytes read so far.
        if (!TryGetStreamPosFromLogicalPos(Position, out var seekPos, out var readCount)) break;
        baseStream.Position = seekPos;
        // The base stream is repositioned on every pass because consecutive chunks need not be
        // adjacent in it.
        var cnt = baseStream.Read(buffer, offset, Math.Min(count, (int)readCount));
        if (cnt == 0) break;
        result += cnt;
        Position += cnt;
        offset += cnt;
        count -= cnt;
      }
      return result;
    }

    /// <summary>
    /// Seek does not clamp; a position outside the data simply makes Read return 0.
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin)
    {
      switch (origin)
      {
        case SeekOrigin.Begin:
          Position = offset;
          break;
        case SeekOrigin.Current:
          Position += offset;
          break;
        case SeekOrigin.End:
          Position = length + offset;
          break;
      }
      return Position;
    }

    private readonly Stream baseStream;
    private readonly List<Tuple<long, uint>> datamap;

    private bool TryGetStreamPosFromLogicalPos(long logPos, out long streamPos, out uint remain)
    {
      streamPos = -1;
      remain = 0;
      var sum = 0L;
      for (var i = 0; i < datamap.Count; i++)
      {
        var sumPrev = sum;
        sum += datamap[i].Item2;
        if (logPos < sum)
        {
          // Example: chunks (100, 10) and (500, 20) with logical position 15. The first chunk ends
          // at 10 and the second at 30, so streamPos = 500 + 15 - 10 = 505 and remain = 20 - 5 =
          // 15.
          streamPos = datamap[i].Item1 + logPos - sumPrev;
          remain = datamap[i].Item2 - (uint)(logPos - sumPrev);
          return true;
        }
      }
      return false;
    }

    /// <param name="count">A number of bytes to trim</param>
    public bool TryTrimStart(long count)
    {
      if (count > Length) return false;
      SetLength(Length - count);
      while (count > 0 && !datamap.IsEmpty())
      {
        if (datamap[0].Item2 > count)
        {
          // With the same chunks, trimming 12 removes the first chunk and turns the second into
          // (502, 18).
          datamap[0] = new Tuple<long, uint>(datamap[0].Item1 + count, datamap[0].Item2 - (uint)count);
          count = 0;
        }
        else
        {
          count -= datamap[0].Item2;
          datamap.RemoveAt(0);
        }
      }
      // Position resets to 0 because old positions no longer refer to the same bytes.
      Position = 0;
      return true;
    }
  }
}
