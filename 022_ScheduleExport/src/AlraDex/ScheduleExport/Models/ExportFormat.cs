/*
 * Two enums of option values; the first member of each is its default.
 */
namespace AlraDex.ScheduleExport.Models;

public enum ExportFormat
{
    Xlsx,
    Csv
}

public enum OpenFolderMode
{
    Ask,
    Always,
    Never
}
