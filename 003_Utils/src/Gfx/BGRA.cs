/*
 * Packs 8-bit channels into a 32-bit value or 16-bit channels into a 64-bit value, and reads 8-bit
 * channels back out of a packed 32-bit value. The RGBA forms put red in the lowest lane, and the
 * BGRA forms put blue there. The _BGR getters match the MakeBGRA_32 layout.
 */
namespace Utils.Gfx
{
    public static partial class Rgb
    {
        /// <summary>
        /// Repeating the byte in both halves maps 0 to 0 and 255 to 65535; for example, 0x80
        /// becomes 0x8080.
        /// </summary>
        public static ushort Sample_8to16(byte b) => (ushort)(b << 8 | b);

        /// <summary>
        /// Red sits in bits 0-7 and alpha in bits 24-31, which is the layout GetRed8, GetGreen8,
        /// GetBlue8 and GetAlpha8 read back.
        /// </summary>
        public static uint MakeRGBA_32(byte r, byte g, byte b, byte a) =>
            (uint)a << 24 | (uint)b << 16 | (uint)g << 8 | r;

        public static ulong MakeRGBA_64(ushort r, ushort g, ushort b, ushort a, bool swapRB) =>
            (ulong)a << 48 | (ulong)b << 32 | (ulong)g << 16 | r;

        public static uint MakeBGRA_32(byte r, byte g, byte b, byte a) =>
            (uint)a << 24 | (uint)r << 16 | (uint)g << 8 | b;

        public static ulong MakeBGRA_64(ushort r, ushort g, ushort b, ushort a) =>
            (ulong)a << 48 | (ulong)r << 32 | (ulong)g << 16 | b;

        public static byte GetRed8(this uint rgba) => (byte)rgba;
        public static byte GetRed8_BGR(this uint rgba) => (byte)(rgba >> 16);
        public static byte GetGreen8(this uint rgba) => (byte)(rgba >> 8);
        public static byte GetBlue8(this uint rgba) => (byte)(rgba >> 16);
        public static byte GetBlue8_BGR(this uint rgba) => (byte)rgba;
        public static byte GetAlpha8(this uint rgba) => (byte)(rgba >> 24);
    }//class Rgb
}
