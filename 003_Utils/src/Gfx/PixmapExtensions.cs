/*
 * Lets callers test a possibly null pixmap for absence or zero size.
 */
using System.Diagnostics.CodeAnalysis;

namespace Utils.Gfx;

public static class PixmapExtensions
{
    public static bool IsNullOrEmpty([NotNullWhen(false)] this CorePixmap? pixmap)
    {
        return pixmap == null || pixmap.IsEmpty();
    }
}
