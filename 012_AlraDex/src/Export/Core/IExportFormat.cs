/*
 * An export format supplies a name and one Export call that maps a read-only sheet list, settings
 * and progress to an ExportResult.
 */
namespace Export.Core
{
    using AlraDex.SheetExport.Models;
    using System.Collections.Generic;
    public interface IExportFormat
    {
        string FormatName { get; }
        ExportResult Export(IReadOnlyList<SheetItem> sheets, ExportSettings settings, ExportProgress progress);
    }
}
