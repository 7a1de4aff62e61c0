/*
 * Four raster levels, Low as 0 up to Presentation as 3, so comparisons follow that order.
 */
namespace AlraDex.SheetExport.Models
{
    public enum RasterQuality
    {
        Low,
        Medium,
        High,
        Presentation
    }
}
