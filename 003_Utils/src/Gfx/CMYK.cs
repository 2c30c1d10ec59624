/*
 * Blends a run of RGBA32 pixels onto CMYK32 pixels in place, advancing both pointers one pixel per
 * step for size steps. An opaque source overwrites c, m and y with its inverted RGB, a translucent
 * one mixes by alpha, and a transparent one leaves them alone.
 */
namespace Utils.Gfx
{
    public unsafe class Cmyk
    {
        public void CMYK32BlendAlpha(CMYK32* dst, RGBA32* src, long size)
        {
            while (size-- > 0)
            {
                if (src->a == 255)
                {
                    dst->c = (byte)(255 - src->r);
                    dst->m = (byte)(255 - src->g);
                    dst->y = (byte)(255 - src->b);
                }
                else if (src->a != 0)
                {
                    // Moves c toward 255 - r by a/255; e.g. c=100, r=200, a=128 gives
                    // (200-155)*128/255=22, so c becomes 78.
                    dst->c = (byte)(dst->c - (((*src).r - (255 - (int)dst->c)) * (int)(*src).a / 255));
                    dst->m = (byte)(dst->m - (((*src).g - (255 - (int)dst->m)) * (int)(*src).a / 255));
                    dst->y = (byte)(dst->y - (((*src).b - (255 - (int)dst->y)) * (int)(*src).a / 255));
                }
                // k is cleared on every pixel, transparent ones included.
                dst->k = 0;
                ++dst;
                ++src;
            }
        }
    }
}
