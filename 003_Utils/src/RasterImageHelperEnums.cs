/*
 * Selects a raster image helper. The implicit values are 0, 1 and 2 in declared order, so
 * reordering the members changes the stored numbers.
 */
namespace Utils
{
    public enum RasterImageHelperId
    {
        GDIPlus,
        GP,
        Pdfium,
    }
}
