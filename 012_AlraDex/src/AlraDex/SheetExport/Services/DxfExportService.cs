/*
 * Writes each selected sheet to its own DXF file, following the same steps as the DWG export:
 * folder creation, per-sheet names, a lock check, a FileGuard check after the Revit export, and
 * optional PCP cleanup. Options come from the DWG setup and version chosen for DWG. Unlike the DWG
 * export, no merged-view setting is applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.SheetExport.Models;
using SheetItem = Export.Core.SheetItem;

namespace AlraDex.SheetExport.Services
{
    public class DxfExportService : IExportService
    {
        private readonly Document _doc;

        public string FormatName => "DXF";

        public DxfExportService(Document doc)
        {
            _doc = doc;
        }

        public ExportResult Export(IReadOnlyList<SheetItem> sheets, ExportSettings settings)
        {
            var result = new ExportResult();
            // Only selected sheets are exported; if none are selected, the call ends with just a
            // message.
            List<SheetItem> selected = sheets.Where(s => s.IsSelected).ToList();
            if (selected.Count == 0)
            {
                result.Message = "Не выбрано ни одного листа.";
                return result;
            }

            try
            {
                // Creating a folder that already exists does no harm; a failure here ends the
                // export before any sheet is tried.
                Directory.CreateDirectory(settings.OutputFolder);
            }
            catch (Exception ex)
            {
                result.Message = "Не удалось создать папку: " + RevitErrors.Explain(ex);
                return result;
            }

            // DXF uses the same selected DWG setup as DWG export.
            DXFExportOptions options = DwgSettingsProvider.BuildDxfOptions(_doc, settings.DwgSetupName, settings.DwgVersion);

            // Shared by all sheets of this call and compared without case.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SheetItem ds in selected)
            {
                try
                {
                    string baseName = FileNaming.Unique(FileNaming.Make(settings.FileNameTemplate, ds), taken);

                    string path = Path.Combine(settings.OutputFolder, baseName + ".dxf");
                    // A locked file is reported for its sheet, and the sheet is skipped.
                    if (FileGuard.IsLocked(path)) { result.Errors.Add($"{ds.SheetNumber}: " + FileGuard.LockedMessage(path)); continue; }
                    DateTime before = FileGuard.Stamp(path);
                    var ids = new List<ElementId> { ds.Id };
                    bool ok = _doc.Export(settings.OutputFolder, baseName, ids, options);
                    // Both the API result and FileGuard.WrittenSince, checked against the earlier
                    // stamp, must be true.
                    if (ok && FileGuard.WrittenSince(path, before))
                    {
                        result.Files.Add(path);
                        result.SheetsExported++;
                    }
                    else
                    {
                        result.Errors.Add($"{ds.SheetNumber}: DXF не создан.");
                    }
                }
                catch (Exception ex)
                {
                    // An exception on one sheet is recorded, and the loop goes on.
                    result.Errors.Add($"{ds.SheetNumber}: {RevitErrors.Explain(ex)}");
                }
            }

            if (settings.DeletePcpFiles)
                DwgSettingsProvider.DeletePcpFiles(settings.OutputFolder);

            // Success needs at least one exported sheet and no errors.
            result.Success = result.Errors.Count == 0 && result.SheetsExported > 0;
            result.Message = result.Success
                ? $"DXF готово: {result.SheetsExported}."
                : $"DXF: успешно {result.SheetsExported}, ошибок {result.Errors.Count}.";
            return result;
        }
    }
}
