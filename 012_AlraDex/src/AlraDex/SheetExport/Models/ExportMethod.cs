/*
 * Two export methods; Native is value zero and so the default.
 */
namespace AlraDex.SheetExport.Models
{
    public enum ExportMethod
    {
        Native,
        Printer
    }
}
