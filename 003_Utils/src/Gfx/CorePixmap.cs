/*
 * Describes an image laid over pixel memory that lives elsewhere, through a pointer, width,
 * height, pixel type and stride, together with a 256-entry palette and an optional 16-bit palette.
 * The stride rules meet in GetStride: IsGap32, SetGap32 and BufferSize all build on what it
 * returns. Set and Assign fill every descriptive field at once. Clear zeroes them again so that
 * IsEmpty reports true.
 */
namespace Utils.Gfx;

public class CorePixmap
{
    protected long width;                         /* 画像の幅 */

    protected long height;                        /* 画像の高さ */

    protected long stride;                        /* 画像ラインの長さ。 0以下なら画素フォーマットから算出し、-1は32bit境界揃えを表す */

    protected nint scan0;                         /* 画像先頭のポインタ */

    public RGBA64[]? pal16bit;               /* 16bitインデックスカラー画像用の 16bitカラーパレット
                                                        ・nullの場合は従来の8bitパレット */
    public bool IsPalette16bitValid
    {
        // A 16-bit palette counts only when it holds at least 65536 entries, one for each possible
        // 16-bit index. A shorter array is treated the same as null.
        get { return pal16bit != null && !(pal16bit.Length < 65536); }
    }




    protected PixelType pixelType = PixelType.Unknown; /* 画像の型 */

    // 常時使用するインデックスカラーパレット
    protected readonly RGBA32[] palette = new RGBA32[256];


    public CorePixmap() { }

    public CorePixmap(nint scan0, PixelType pixelType, long width, long height, long stride, RGBA32[] palette)
    {
        Set(scan0, pixelType, width, height, stride, palette);
    }

    public CorePixmap(CorePixmap rhs)
    {
        Assign(rhs);
    }

    public void Set(nint scan0, PixelType pixelType, long width, long height, long stride, RGBA32[] palette)
    {
        this.pixelType = pixelType;
        this.width = width;
        this.height = height;
        this.stride = stride;
        this.scan0 = scan0;

        // The palette array is readonly and never replaced, so the caller's entries are copied
        // into it rather than kept by reference.
        Rgb.Copy_RGBA32(palette, this.palette, 256);
    }

    // 画像が空かどうか
    public virtual bool IsEmpty()
    {
        return width == 0 || height == 0;
    }

    // 画像が空にする
    public virtual void Clear()
    {
        // The contents of the 256-entry palette are left as they were; only pal16bit is dropped.
        pixelType = PixelType.Unknown;

        width = 0;
        height = 0;
        stride = 0;
        scan0 = 0;
        pal16bit = null;
    }

    // 直接値へのアクセス

    // 画像型の取得
    public PixelType PixelType { get { return pixelType; } }

    // 要素一つのビット長
    public int BitsPerPixel { get { return pixelType.PT_BitsPerPixel(); } }
    // 要素一つのバイト長
    // 1bitの場合は切り上げ
    public int BytesPerPixel { get { return pixelType.PT_BytesPerPixel(); } }

    // 画像要素1サンプルのビット長
    public int BitsPerSample { get { return pixelType.PT_BitsPerSample(); } }
    // 1画素あたりのサンプル数
    public int SamplesPerPixel { get { return pixelType.PT_SamplesPerPixel(); } }


    // 画像の幅を取得
    public long Width { get { return width; } }

    // 画像のの高さを取得
    public long Height { get { return height; } }

    // 画像バイナリサイズ
    public long BufferSize { get { return GetStride() * height; } }

    // 値や操作の取得

    // アルファチャンネルを持つかどうか
    public bool HasAlpha { get { return pixelType.PT_HasAlpha(); } }

    // HDRI(浮動小数点型)かどうか
    public bool IsHDRI { get { return pixelType.PT_SampleDataType() == SampleDataType.FLOAT; } }

    // インデックスカラー型かどうか
    public bool IsIndexed { get { return pixelType.PT_IsIndexed(); } }

    // インデックスカラーパレットへの参照を取得。ポインタではないので注意。
    public RGBA32[] Palette { get { return palette; } }

    // 画像のデータへのポインタを取得
    public virtual nint Scan0 { get { return scan0; } }

    // 1ラインのバイト長を取得
    public long GetStride()
    {
        // With stride 0 the line length is computed without padding, and with -1 it is computed
        // with 32-bit alignment. A positive stride is returned as it stands.
        if (stride <= 0)
            return GfxExtensions.GetLineBytes(width, pixelType, stride == -1);

        return stride;
    }

    // Gap32 状態判定
    public bool IsGap32()
    {
        // A positive stride also counts as Gap32 when it happens to equal the aligned line length
        // computed for the current width and type.
        return (stride == -1) || (stride > 0 && stride == GfxExtensions.GetLineBytes(width, pixelType, true));
    }

    // Gap32 フラグ操作
    public void SetGap32(bool gap)
    {
        // Any explicit positive stride is discarded, so GetStride recomputes the line length from
        // then on.
        this.stride = gap ? -1 : 0;
    }
    public void ClearGap32()
    {
        this.stride = 0;
    }

    public void Assign(CorePixmap rhs)
    {
        this.pixelType = rhs.pixelType;
        this.width = rhs.width;
        this.height = rhs.height;
        this.stride = rhs.stride;
        // Only the pointer is copied, so both pixmaps address the same pixel memory. The palettes
        // are copied, and pal16bit is cloned.
        this.scan0 = rhs.scan0;

        Rgb.Copy_RGBA32(rhs.palette, this.palette, 256);
        this.pal16bit = (RGBA64[]?)rhs.pal16bit?.Clone();
    }
}
