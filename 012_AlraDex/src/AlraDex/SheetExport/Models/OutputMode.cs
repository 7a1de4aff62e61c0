/*
 * Separate files or one combined PDF; SeparateFiles is the zero default.
 */
namespace AlraDex.SheetExport.Models
{
    public enum OutputMode
    {
        SeparateFiles,
        CombinedPdf
    }
}
