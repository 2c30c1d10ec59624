/*
 * Lazily builds a 256-entry table that expands each byte value into eight bytes, one per bit, each
 * 0 or 1.
 */
namespace Utils
{
  public static class FastConversion8BitsTo8Bytes
  {
    private static ulong[]? bi2by;

    public static ulong[] BitsToBytes
    {
      get
      {
        if (bi2by == null)
        {
          bi2by = new ulong[256];
          // A byte counter can never fail i <= 255, so the loop breaks after 255 instead of
          // wrapping to 0. Example: i = 5 sets bits 0 and 2, giving 0x10001 before the
          // NumericExtensions.Swab applied on little-endian hosts.
          for (byte i = 0; ; i++)
          {
            bi2by[i] = 0;
            for (int j = 0, bitMask = 1; j < 8; j++)
            {
              if ((i & bitMask) != 0) bi2by[i] |= (ulong)0b1 << (j * 8);
              bitMask <<= 1;
            }
            if (Gen.IsLittleEndian())
              bi2by[i] = NumericExtensions.Swab(bi2by[i]);
            if (i == 255) break;
          }
        }
        return bi2by;
      }
    }
  }
}
