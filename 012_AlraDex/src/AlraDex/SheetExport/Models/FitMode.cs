/*
 * Two fit modes; an unset FitMode reads as FitToPage, value zero.
 */
namespace AlraDex.SheetExport.Models
{
    public enum FitMode
    {
        FitToPage,
        Zoom
    }
}
