/*
 * Two placements; Center is value zero and so the default.
 */
namespace AlraDex.SheetExport.Models
{
    public enum Placement
    {
        Center,
        OffsetMargin
    }
}
