/*
 * Vector or raster graphics; Vector is value zero and so the default.
 */
namespace AlraDex.SheetExport.Models
{
    public enum GraphicsProcessing
    {
        Vector,
        Raster
    }
}
