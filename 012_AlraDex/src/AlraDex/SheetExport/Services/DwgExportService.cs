/*
 * Writes each selected sheet to its own DWG file in the output folder, using options built from
 * the chosen DWG setup and version. A sheet counts as exported only when the Revit export returns
 * true and FileGuard.WrittenSince confirms the file against a stamp taken beforehand. Any other
 * outcome becomes an entry in Errors, and the loop goes on. A summary message and Success are set
 * at the end.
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
    public class DwgExportService : IExportService
    {
        private readonly Document _doc;

        public string FormatName => "DWG";

        public DwgExportService(Document doc)
        {
            _doc = doc;
        }

        public ExportResult Export(IReadOnlyList<SheetItem> sheets, ExportSettings settings)
        {
            var result = new ExportResult();
            // With no selected sheets, the method returns before touching the folder.
            List<SheetItem> selected = sheets.Where(s => s.IsSelected).ToList();
            if (selected.Count == 0)
            {
                result.Message = "Не выбрано ни одного листа.";
                return result;
            }

            try
            {
                Directory.CreateDirectory(settings.OutputFolder);
            }
            catch (Exception ex)
            {
                result.Message = "Не удалось создать папку: " + RevitErrors.Explain(ex);
                return result;
            }

            DWGExportOptions options = DwgSettingsProvider.BuildDwgOptions(_doc, settings.DwgSetupName, settings.DwgVersion);
            // MergedViews is the inverse of exporting views as external references.
            options.MergedViews = !settings.DwgExportViewsAsExternalRefs;

            // Created anew for each export and compared without case; it is passed to every
            // FileNaming.Unique call in the loop.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SheetItem ds in selected)
            {
                try
                {
                    string baseName = FileNaming.Unique(FileNaming.Make(settings.FileNameTemplate, ds), taken);
                    string path = Path.Combine(settings.OutputFolder, baseName + ".dwg");
                    // Занятый файл пропускается; запись проверяется по времени изменения,
                    // а не только по результату Export.
                    if (FileGuard.IsLocked(path)) { result.Errors.Add($"{ds.SheetNumber}: " + FileGuard.LockedMessage(path)); continue; }
                    // The stamp is taken before the export so that WrittenSince has the file's
                    // earlier state to compare against.
                    DateTime before = FileGuard.Stamp(path);
                    var ids = new List<ElementId> { ds.Id };
                    bool ok = _doc.Export(settings.OutputFolder, baseName, ids, options);
                    // A true result whose file check fails still counts as an error.
                    if (ok && FileGuard.WrittenSince(path, before))
                    {
                        result.Files.Add(path);
                        result.SheetsExported++;
                    }
                    else
                    {
                        result.Errors.Add($"{ds.SheetNumber}: DWG не создан.");
                    }
                }
                catch (Exception ex)
                {
                    result.Errors.Add($"{ds.SheetNumber}: {RevitErrors.Explain(ex)}");
                }
            }

            // PCP cleanup runs once after all sheets, whatever their outcome.
            if (settings.DeletePcpFiles)
                DwgSettingsProvider.DeletePcpFiles(settings.OutputFolder);

            // Example: 3 exported and 1 error gives Success false and "DWG: успешно 3, ошибок 1.";
            // no errors but nothing exported is also false.
            result.Success = result.Errors.Count == 0 && result.SheetsExported > 0;
            result.Message = result.Success
                ? $"DWG готово: {result.SheetsExported}."
                : $"DWG: успешно {result.SheetsExported}, ошибок {result.Errors.Count}.";
            return result;
        }
    }
}
