using System.Collections.Generic;
using AlraDex.SheetExport.Models;
using SheetItem = Export.Core.SheetItem;

namespace AlraDex.SheetExport.Services
{
    /// <summary>
    /// One export format: writes the selected sheets with the given settings. FormatName tells
    /// the formats apart.
    /// </summary>
    public interface IExportService
    {
        string FormatName { get; }
        ExportResult Export(IReadOnlyList<SheetItem> sheets, ExportSettings settings);
    }
}
