/*
 * Gives unmanaged image buffers fixed layouts: a packed three-float colour, five packed 16-bit
 * channels, and a pointer union for reading one address as many pixel or sample types.
 */
using System.Runtime.InteropServices;

namespace Utils.Gfx
{
    /// <summary>
    /// Offsets 0, 4 and 8 with Pack = 1 make 12 bytes without padding, matching a tightly packed
    /// float RGB buffer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct RGB96F
    {
        [FieldOffset(0)]
        public float r;

        [FieldOffset(4)]
        public float g;

        [FieldOffset(8)]
        public float b;
    }

    /// <summary>
    /// Every field sits at offset 0, so the struct is one pointer wide; assigning ptr and then
    /// reading u16 reinterprets the same address without a cast.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public unsafe struct RgbMixPtr
    {
        [FieldOffset(0)]
        public RGB24* rgb24;

        [FieldOffset(0)]
        public RGB48* rgb48;

        [FieldOffset(0)]
        public RGB96F* rgb96f;

        [FieldOffset(0)]
        public RGBA32* rgba32;

        [FieldOffset(0)]
        public RGBA64* rgba64;

        [FieldOffset(0)]
        public RGBA128F* rgba128f;

        [FieldOffset(0)]
        public ulong* u64;

        [FieldOffset(0)]
        public uint* u32;

        [FieldOffset(0)]
        public ushort* u16;

        [FieldOffset(0)]
        public byte* u8;

        [FieldOffset(0)]
        public long* i64;

        [FieldOffset(0)]
        public int* i32;

        [FieldOffset(0)]
        public short* i16;

        [FieldOffset(0)]
        public sbyte* i8;

        [FieldOffset(0)]
        public double* d;

        [FieldOffset(0)]
        public float* f;

        [FieldOffset(0)]
        public void* ptr;
    }

    /// <summary>
    /// Ten bytes, offsets 0 to 8 in steps of 2, with no gaps.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct U16x5
    {
        [FieldOffset(0)]
        public ushort c1;

        [FieldOffset(2)]
        public ushort c2;

        [FieldOffset(4)]
        public ushort c3;

        [FieldOffset(6)]
        public ushort c4;

        [FieldOffset(8)]
        public ushort c5;
    }
}
