/*
 * Exports the selected sheets through Revit's built-in PDF export, either one file per sheet or
 * one combined file, and collects the outcomes in an ExportResult. Export filters the selection,
 * creates the output folder, optionally applies black-and-white colour exceptions for the whole
 * run and disposes them in finally, then picks a path by OutputMode. Both paths refuse a locked
 * target, stamp its write time first, and count sheets only when Document.Export returns true and
 * the file was rewritten after the stamp. Success needs no errors and at least one exported sheet.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.SheetExport.Models;
using SheetItem = Export.Core.SheetItem;

namespace AlraDex.SheetExport.Services
{
    /// <summary>
    /// Files holds only the paths confirmed as written; Errors and Warnings collect per-sheet and
    /// run-level messages.
    /// </summary>
    public class ExportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int SheetsExported { get; set; }
        public List<string> Files { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
    }

    /// <summary>Экспорт листов встроенным PDF-экспортом (ExportPaperFormat: Default, PaperPlacement: Center).</summary>
    public class PdfNativeExportService : IExportService
    {
        private readonly Document _doc;
        public string FormatName => "PDF";

        public PdfNativeExportService(Document doc) { _doc = doc; }

        public ExportResult Export(IReadOnlyList<SheetItem> sheets, ExportSettings settings)
        {
            var result = new ExportResult();
            var selected = new List<SheetItem>();
            // The selection order is kept, and in combined mode it becomes the page order.
            foreach (var s in sheets) if (s.IsSelected) selected.Add(s);
            // With nothing selected, Success stays false and no folder is created.
            if (selected.Count == 0) { result.Message = "Не выбрано ни одного листа."; return result; }

            // An existing folder is left as it is; if creating the folder fails, nothing is
            // exported.
            try { System.IO.Directory.CreateDirectory(settings.OutputFolder); }
            catch (Exception ex) { result.Message = "Не удалось создать папку: " + RevitErrors.Explain(ex); return result; }

            // ЧБ-исключения держатся на всё время экспорта и снимаются в finally при любом исходе.
            BwColorExceptionScope bwScope = null;
            if (settings.BwColorExceptions)
            {
                try
                {
                    // If Apply throws, bwScope stays null, the failure is logged as an error and
                    // the export runs without the exceptions; that error alone makes Success
                    // false.
                    bwScope = BwColorExceptionScope.Apply(_doc, selected, settings);
                    result.Warnings.AddRange(bwScope.Warnings);
                }
                catch (Exception ex)
                {
                    result.Errors.Add("ЧБ-исключения не применены (" + RevitErrors.Explain(ex) + "), экспорт обычный.");
                }
            }
            try
            {
                if (settings.OutputMode == OutputMode.CombinedPdf) ExportCombined(selected, settings, result);
                else ExportSeparate(selected, settings, result);
            }
            finally
            {
                bwScope?.Dispose();
            }
            // Example: five sheets selected, four written and one locked leaves one entry in
            // Errors, so Success is false and the message reads "Завершено. Успешно: 4, ошибок:
            // 1."
            result.Success = result.Errors.Count == 0 && result.SheetsExported > 0;
            result.Message = result.Success
                ? "Готово. Экспортировано листов: " + result.SheetsExported + "."
                : "Завершено. Успешно: " + result.SheetsExported + ", ошибок: " + result.Errors.Count + ".";
            return result;
        }

        private void ExportSeparate(List<SheetItem> sheets, ExportSettings s, ExportResult result)
        {
            // Names are unique per run regardless of case, so sheets producing "a1" and then "A1"
            // get "a1" and "A1 (2)".
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in sheets)
            {
                try
                {
                    // Options are rebuilt for each sheet so that one sheet's colour override does
                    // not carry over to the next.
                    var opts = BuildOptions(s);
                    // The per-sheet override applies only when BW exceptions are off; when they
                    // are on, BuildOptions always sets full colour.
                    if (!s.BwColorExceptions)
                        if (item.ColorOverride.HasValue) opts.ColorDepth = MapColor(item.ColorOverride.Value);
                    // Combine is set even for a single sheet so the output is named by FileName,
                    // the name that expFile is built from.
                    opts.Combine = true;
                    string fileName = FileNaming.Unique(FileNaming.Make(s.FileNameTemplate, item), used);
                    opts.FileName = fileName;
                    string expFile = System.IO.Path.Combine(s.OutputFolder, fileName + ".pdf");
                    // A locked target is reported and skipped, but its name stays reserved in
                    // used, so later sheets keep the same numbering that Planned shows.
                    if (FileGuard.IsLocked(expFile)) // занят → вывод ошибки; список файлов — только фактические записи
                    {
                        result.Errors.Add(item.SheetNumber + ": " + FileGuard.LockedMessage(expFile));
                        continue;
                    }
                    // Время изменения снимается до экспорта: успех — только если Export вернул true
                    // и файл действительно обновлён, старый PDF с тем же именем за результат не сойдёт.
                    var stampExp = FileGuard.Stamp(expFile);
                    if (_doc.Export(s.OutputFolder, new List<ElementId> { item.Id }, opts) &&
                        FileGuard.WrittenSince(expFile, stampExp))
                    {
                        result.Files.Add(expFile);
                        result.SheetsExported++;
                    }
                    else result.Errors.Add(item.SheetNumber + ": PDF не создан. Если лист очень большой, попробуйте «Тип экспорта: Растровая».");
                }
                catch (Exception ex)
                {
                    // A failure on one sheet is recorded, and the loop moves on to the next sheet.
                    result.Errors.Add(item.SheetNumber + ": " + RevitErrors.Explain(ex));
                }
            }
        }

        private void ExportCombined(List<SheetItem> sheets, ExportSettings s, ExportResult result)
        {
            try
            {
                var opts = BuildOptions(s);
                opts.Combine = true;
                // The single file is named from the document title plus "_sheets", for example
                // "Tower_sheets.pdf".
                string combined = FileNaming.Combined(_doc.Title);
                opts.FileName = combined;
                string expFile = System.IO.Path.Combine(s.OutputFolder, combined + ".pdf");
                // A locked combined file ends the whole run with one error.
                if (FileGuard.IsLocked(expFile)) { result.Errors.Add(FileGuard.LockedMessage(expFile)); return; }
                var stampExp = FileGuard.Stamp(expFile); // см. комментарий в ExportSeparate
                var ids = new List<ElementId>();
                foreach (var x in sheets) ids.Add(x.Id); // порядок будущих страниц PDF = порядок оставленных листов
                if (_doc.Export(s.OutputFolder, ids, opts) && FileGuard.WrittenSince(expFile, stampExp))
                {
                    result.Files.Add(expFile);
                    // Counting is all or nothing: either every sheet counts or the single error is
                    // recorded.
                    result.SheetsExported = sheets.Count;
                }
                else result.Errors.Add("Объединённый PDF не создан. Если в наборе очень большие листы, попробуйте «Тип экспорта: Растровая».");
            }
            catch (Exception ex)
            {
                result.Errors.Add("Объединённый PDF: " + RevitErrors.Explain(ex));
            }
        }

        private static PDFExportOptions BuildOptions(ExportSettings s)
        {
            var opts = new PDFExportOptions();
            opts.PaperFormat = ExportPaperFormat.Default;   // формат бумаги — по размеру листа
            opts.PaperPlacement = PaperPlacementType.Center;
            // With BW exceptions on, the global colour mode is ignored and full colour is used.
            opts.ColorDepth = s.BwColorExceptions ? ColorDepthType.Color : MapColor(s.Color);
            // Any value other than Low, Medium or Presentation maps to High.
            opts.RasterQuality = s.Raster == RasterQuality.Low ? RasterQualityType.Low
                                 : s.Raster == RasterQuality.Medium ? RasterQualityType.Medium
                                 : s.Raster == RasterQuality.Presentation ? RasterQualityType.Presentation
                                 : RasterQualityType.High;
            opts.AlwaysUseRaster = s.Graphics == GraphicsProcessing.Raster;
            opts.HideCropBoundaries = s.HideCropBoundaries;
            opts.HideScopeBoxes = s.HideScopeBoxes;
            opts.HideReferencePlane = s.HideRefWorkPlanes;
            opts.HideUnreferencedViewTags = s.HideUnreferencedViewTags;
            opts.MaskCoincidentLines = s.MaskCoincidentLines;
            opts.ViewLinksInBlue = s.ViewLinksInBlue;
            opts.ReplaceHalftoneWithThinLines = s.ReplaceHalftoneWithThinLines;
            if (s.Fit == FitMode.Zoom)
            {
                opts.ZoomType = ZoomType.Zoom;
                // Example: 0 becomes 1, and 1500 becomes 1000.
                opts.ZoomPercentage = Math.Min(1000, Math.Max(1, s.ZoomPercent)); // API принимает 1..1000
            }
            else opts.ZoomType = ZoomType.FitToPage;
            return opts;
        }

        /// <summary>
        /// GrayScale and BlackWhite map to their Revit types; every other value falls through to
        /// Color.
        /// </summary>
        private static ColorDepthType MapColor(ColorMode c)
        {
            switch (c)
            {
                case ColorMode.GrayScale: return ColorDepthType.GrayScale;
                case ColorMode.BlackWhite: return ColorDepthType.BlackLine;
                default: return ColorDepthType.Color;
            }
        }
    }
}
