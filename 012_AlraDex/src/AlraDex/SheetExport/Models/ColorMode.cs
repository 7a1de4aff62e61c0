/*
 * Three color modes; Color is value zero, so it is the default.
 */
namespace AlraDex.SheetExport.Models
{
    public enum ColorMode
    {
        Color,
        BlackWhite,
        GrayScale
    }
}
