/*
 * Declares two enums: schedule repeat modes and view cleanup choices, each defaulting to its first
 * member.
 */
namespace AlraDex.ModelExport.Models
{
    public enum ScheduleMode
    {
        Once,
        Daily,
        Weekly
    }

    public enum ViewsCleanupMode
    {
        None,
        KeepViewsOnSheets,
        DeleteSheetsKeepViews
    }
}
