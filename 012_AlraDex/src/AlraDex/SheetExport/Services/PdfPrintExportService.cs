/*
 * Prints the selected Revit sheets to PDF through a chosen Windows printer in silent print-to-file
 * mode. Export checks the selection, the printer and the output folder. It then switches the
 * document's PrintManager to that printer and resolves a printer paper size for every sheet before
 * anything is printed. After that it takes one of two paths: ExportSeparate applies print
 * parameters and submits each sheet to its own file, while ExportCombined builds one view set and
 * submits it once. Both paths detect completion only by polling the target path with WaitForPdf,
 * and both record their outcome in the shared ExportResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.SheetExport.Models;
using SheetItem = Export.Core.SheetItem;

namespace AlraDex.SheetExport.Services
{
    /// <summary>
    /// Печать листов в PDF через системный принтер PDF_драйвер.
    /// PrintToFile/PrintToFileName включают тихую печать — становится возможным автоматический батч.
    /// Формат бумаги берётся у принтера (PaperSizeResolver), ориентация — у листа.
    /// </summary>
    public class PdfPrintExportService : IExportService
    {
        /// <summary>
        /// Wait limit for the first sheet in separate-file mode; later sheets use the timeout from
        /// the settings instead.
        /// </summary>
        private static readonly TimeSpan FirstSheetTimeout = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan SheetTimeout = TimeSpan.FromSeconds(60);

        private readonly Document _doc;

        public string FormatName { get { return "PDF"; } }

        public PdfPrintExportService(Document doc) { _doc = doc; }

        public ExportResult Export(IReadOnlyList<SheetItem> sheets, ExportSettings settings)
        {
            var result = new ExportResult();
            // Only items marked as selected are printed, and their incoming order is kept for both
            // separate files and the combined set.
            var selected = sheets.Where(s => s.IsSelected).ToList();
            if (selected.Count == 0) { result.Message = "Не выбрано ни одного листа."; return result; }

            if (string.IsNullOrWhiteSpace(settings.PrinterName))
            {
                result.Message = "Не выбран принтер.";
                return result;
            }

            if (!Directory.Exists(settings.OutputFolder))
            {
                try { Directory.CreateDirectory(settings.OutputFolder); }
                catch (Exception ex) { result.Message = "Не удалось создать папку вывода: " + RevitErrors.Explain(ex); return result; }
            }

            // The driver is switched and applied before PaperSizeResolver is built on this same
            // PrintManager; if either step throws, the export stops with the printer name in the
            // message.
            PrintManager pm = _doc.PrintManager;
            try
            {
                pm.SelectNewPrintDriver(settings.PrinterName);
                pm.Apply();
            }
            catch (Exception ex)
            {
                result.Message = "Принтер недоступен: " + settings.PrinterName + ". " + RevitErrors.Explain(ex);
                return result;
            }

            PaperSizeResolver resolver = new PaperSizeResolver(pm);
            var paperByItem = new Dictionary<SheetItem, PaperSize>();
            var unresolved = new List<string>();
            // Paper is resolved for every sheet up front, so one unresolved sheet stops the export
            // before any printing, and the message lists all failing sheet numbers, e.g. "A-101,
            // A-105".
            foreach (SheetItem item in selected)
            {
                PaperSize paper = resolver.Resolve(item.SelectedPaperName);
                if (paper == null) unresolved.Add(item.SheetNumber);
                else paperByItem[item] = paper;
            }
            if (unresolved.Count > 0)
            {
                result.Message = "Не задан/не найден формат бумаги принтера для листов: " + string.Join(", ", unresolved) + ".\n" +
                    "Выберите формат вручную в колонке «Бумага принтера».";
                return result;
            }

            // Adobe handling depends only on a case-insensitive "Adobe" substring in the printer
            // name; it adds the AdobePdfJobControl calls and changes the first-sheet error hint.
            bool isAdobe = settings.PrinterName.IndexOf("Adobe", StringComparison.OrdinalIgnoreCase) >= 0;
            if (settings.OutputMode == OutputMode.SeparateFiles)
                ExportSeparate(pm, selected, paperByItem, settings, isAdobe, result);
            else
                ExportCombined(pm, selected, paperByItem, settings, isAdobe, result);

            // Success needs both zero errors and at least one exported sheet; e.g. 4 exported with
            // 1 error gives the "Завершено" message with both counts.
            result.Success = result.Errors.Count == 0 && result.SheetsExported > 0;
            result.Message = result.Success
                ? string.Format("Готово. Экспортировано листов: {0}.", result.SheetsExported)
                : string.Format("Завершено. Успешно: {0}, ошибок: {1}.", result.SheetsExported, result.Errors.Count);
            return result;
        }

        private void ExportSeparate(PrintManager pm, List<SheetItem> sheets, Dictionary<SheetItem, PaperSize> paperByItem, ExportSettings s, bool isAdobe, ExportResult result)
        {
            // Output names already used in this batch, compared ignoring case, are passed to
            // FileNaming.Unique together with each new name.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Дольше всего ждём первый лист, остальные листы заметно быстрее.
            bool first = true;
            foreach (SheetItem item in sheets)
            {
                try
                {
                    // Parameters are reapplied for every sheet because paper size and orientation
                    // can differ from sheet to sheet.
                    PrintParametersApplier.Apply(_doc, pm, s, paperByItem[item], item.Orientation);
                    pm.PrintToFile = true;                // тихий режим — без диалога «сохранить как»
                    pm.PrintRange = PrintRange.Current;

                    string name = FileNaming.Unique(FileNaming.Make(s.FileNameTemplate, item), used) + ".pdf";
                    string path = Path.Combine(s.OutputFolder, name);
                    // A locked target is reported and skipped; first is cleared here so the abort
                    // rule only applies to a first sheet that was actually submitted.
                    if (FileGuard.IsLocked(path))
                    {
                        result.Errors.Add(item.SheetNumber + ": " + FileGuard.LockedMessage(path));
                        first = false;
                        continue;
                    }
                    // Any old file at the path is removed first, because WaitForPdf only looks at
                    // the path and would otherwise accept output from an earlier run.
                    TryDelete(path);
                    pm.PrintToFileName = path;

                    // Called with the exact target path before Apply and SubmitPrint; Clear is
                    // called once, after the loop.
                    if (isAdobe) AdobePdfJobControl.SetNextOutput(path);
                    pm.Apply();
                    pm.SubmitPrint(item.Sheet);

                    // The first sheet waits FirstSheetTimeout; later sheets wait
                    // PdfTimeoutMinutes, never less than one minute, e.g. 0 gives 1 minute and 5
                    // gives 5 minutes.
                    bool ok = WaitForPdf(path, first ? FirstSheetTimeout : TimeSpan.FromMinutes(Math.Max(1, s.PdfTimeoutMinutes)));
                    if (ok) { result.Files.Add(path); result.SheetsExported++; }
                    else
                    {
                        result.Errors.Add(string.Format("{0}: PDF не создан, не дождались файла от принтера.", item.SheetNumber));
                        // A timeout on the first submitted sheet adds a printer hint and breaks
                        // out of the loop; a timeout on any later sheet is only recorded and the
                        // loop goes on.
                        if (first)
                        {
                            result.Errors.Add(isAdobe
                                ? "Прервано: первый лист не создан. Проверьте у принтера «Adobe PDF» в свойствах: снята ли галка «Спрашивать имя файла PDF»."
                                : "Прервано: первый лист не создан. Этот принтер, возможно, не поддерживает тихую печать в файл, используйте Adobe PDF.");
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception fails only this sheet; first is reset after the catch, so an
                    // exception never triggers the first-sheet abort.
                    result.Errors.Add(string.Format("{0}: {1}", item.SheetNumber, RevitErrors.Explain(ex)));
                }
                first = false;
            }
            if (isAdobe) AdobePdfJobControl.Clear();
        }

        private void ExportCombined(PrintManager pm, List<SheetItem> sheets, Dictionary<SheetItem, PaperSize> paperByItem, ExportSettings s, bool isAdobe, ExportResult result)
        {
            try
            {
                // sheets cannot be empty here because Export returns early on an empty selection;
                // the first sheet's paper and orientation are used for the whole combined job.
                SheetItem first = sheets[0];
                PrintParametersApplier.Apply(_doc, pm, s, paperByItem[first], first.Orientation);

                var vs = new ViewSet();
                foreach (SheetItem item in sheets) vs.Insert(item.Sheet);

                // ViewSheetSet.Views не идёт в общую транзакцию Apply — проверяем отдельно.
                using (Transaction t = ApiContext.Begin(_doc, "Sheet Exporter: view set"))
                {
                    // The selected sheets become the current view sheet set in their own
                    // transaction; a failed commit ends the combined export with a single error.
                    pm.PrintRange = PrintRange.Select;
                    pm.ViewSheetSetting.CurrentViewSheetSet.Views = vs;
                    string failure;
                    if (!ApiContext.Commit(t, out failure))
                    {
                        result.Errors.Add(ApiContext.RolledBack("Revit не принял список листов для печати, объединённый PDF не создан.", failure));
                        return;
                    }
                }

                // CombinedFile sends the whole set to one file named after the document title.
                pm.PrintToFile = true;
                pm.CombinedFile = true;
                string path = Path.Combine(s.OutputFolder, FileNaming.Combined(_doc.Title) + ".pdf");
                if (FileGuard.IsLocked(path))
                {
                    result.Errors.Add(FileGuard.LockedMessage(path));
                    return;
                }
                TryDelete(path);
                pm.PrintToFileName = path;

                if (isAdobe) AdobePdfJobControl.SetNextOutput(path);
                pm.Apply();
                pm.SubmitPrint();

                // Ten seconds per sheet with a two-minute floor: 5 sheets wait 120 s, 30 sheets
                // wait 300 s.
                TimeSpan timeout = TimeSpan.FromSeconds(Math.Max(120, sheets.Count * 10));
                // One file holds every sheet, so on success all of them count as exported.
                if (WaitForPdf(path, timeout)) { result.Files.Add(path); result.SheetsExported = sheets.Count; }
                else result.Errors.Add("Объединённый PDF не создан, не дождались файла. Проверьте настройки принтера Adobe PDF.");
            }
            catch (Exception ex)
            {
                result.Errors.Add("Объединённый PDF: " + RevitErrors.Explain(ex));
            }
            finally
            {
                // Runs on every exit, including the early returns after a failed commit or a
                // locked file.
                if (isAdobe) AdobePdfJobControl.Clear();
            }
        }

        /// <summary>
        /// Polls every 250 ms until the file exists, is non-empty, opens for shared reading and
        /// starts with the four signature bytes checked below; returns false once the timeout has
        /// elapsed.
        /// </summary>
        private static bool WaitForPdf(string path, TimeSpan timeout)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.Elapsed < timeout)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        FileInfo fi = new FileInfo(path);
                        if (fi.Length > 0)
                        {
                            // открываем на чтение — если драйвер ещё пишет, IOException, ждём дальше
                            using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                byte[] sig = new byte[5];
                                int n = fs.Read(sig, 0, 5);
                                // Fewer than four bytes read, or a different start, means the file
                                // is not ready yet, so polling continues.
                                if (n >= 4 && sig[0] == 0x25 && sig[1] == 0x50 && sig[2] == 0x44 && sig[3] == 0x46) return true;
                            }
                        }
                    }
                }
                catch (IOException) { }
                Thread.Sleep(250);
            }
            return false;
        }

        private static void TryDelete(string path)
        {
            // Any failure to delete is ignored.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
