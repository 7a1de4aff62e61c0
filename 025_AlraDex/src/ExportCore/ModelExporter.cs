using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.ModelExport.Models;
using AlraDex.ModelExport.Services;

namespace ExportCore
{
    /// <summary>
    /// The batch itself, model by model: open a detached copy, clean it, save the RVT copy,
    /// export NWC and IFC, run the report step, close. Each model gets its own result: OK,
    /// warnings, or an error with a hint; one model's failure does not stop the next.
    /// </summary>
    public class ModelExporter
    {
        private readonly UIApplication _uiapp;

        public ModelExporter(UIApplication uiapp)
        {
            _uiapp = uiapp;
        }

        /// <summary>Runs on each model while it is still open (the report's checks).</summary>
        public Action<Document, PublishItemResult> ReportStep { get; set; }

        /// <summary>The output name of a source; null gives the source's own name.</summary>
        public Func<string, string> OutputNameResolver { get; set; }

        /// <summary>Every source of the batch, though each call may get only one of them.</summary>
        public IList<string> BatchSources { get; set; }

        public List<PublishItemResult> Run(List<string> sources, ExportSettings settings, Action<string> log, Func<bool> cancel)
        {
            var results = new List<PublishItemResult>();
            log = log ?? (_ => { });
            foreach (string source in sources ?? new List<string>())
            {
                // Cancel is seen between models, never inside one.
                if (cancel != null && cancel()) break;
                results.Add(RunOne(source, settings, log));
            }
            return results;
        }

        /// <summary>The model's name for the report and logs: its file name with unsafe characters replaced.</summary>
        public static string SafeName(string sourcePath)
        {
            string name = ExportNaming.FileName(sourcePath);
            return new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        }

        private PublishItemResult RunOne(string source, ExportSettings settings, Action<string> log)
        {
            var result = new PublishItemResult { SourcePath = source };
            string name = OutputNameResolver?.Invoke(source) ?? ExportNaming.FileName(source);
            log(SafeName(source) + ": открытие");
            try
            {
                var options = new OpenOptions { DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets };
                result.OpenedDoc = _uiapp.Application.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(source), options);
                Document doc = result.OpenedDoc;

                if (settings.CleanupEnabled && settings.Cleanup != null)
                {
                    // The views the NWC and IFC exports are told to use stay.
                    var keep = new List<string> { settings.Nwc.ViewName, settings.Ifc.ViewName }.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
                    CleanupService.Run(doc, settings.Cleanup, keep, log);
                }

                if (settings.ExportRvt) SaveRvt(doc, settings, name, result, log);
                if (settings.ExportNwc)
                {
                    // Without the Navisworks exporter the rest of the model's outputs still go.
                    if (!NwcExporter.IsAvailable()) result.Warnings.Add("NWC: экспортёр Navisworks не установлен, NWC не выгружен");
                    else Export(result, "NWC", ExportNaming.FolderFor(settings, ModelFormat.Nwc), log,
                        folder => (NwcExporter.Export(doc, folder, name, settings.Nwc, settings.Nwc.ViewName, out string note), note));
                }
                if (settings.ExportIfc)
                {
                    Export(result, "IFC", ExportNaming.FolderFor(settings, ModelFormat.Ifc), log,
                        folder => (IfcExporter.Export(doc, folder, name, settings.Ifc, settings.Ifc.ViewName, out string note), note));
                }

                if (ReportStep != null)
                {
                    try { ReportStep(doc, result); }
                    catch (Exception ex) { result.Warnings.Add("отчёт: " + RevitErrors.Explain(ex)); }
                }
                result.Ok = true;
                log(SafeName(source) + (result.Warnings.Count == 0 ? ": готово" : ": готово с замечаниями (" + result.Warnings.Count + ")"));
            }
            catch (Exception ex)
            {
                result.Ok = false;
                result.Error = RevitErrors.Explain(ex);
                result.Hint = ExportHints.For(ex);
                log(SafeName(source) + ": ошибка: " + result.Error);
            }
            finally
            {
                // The copy was opened detached for this run alone: it is closed unsaved.
                try { result.OpenedDoc?.Close(false); } catch { }
                result.OpenedDoc = null;
            }
            return result;
        }

        private static void SaveRvt(Document doc, ExportSettings settings, string name, PublishItemResult result, Action<string> log)
        {
            string folder = ExportNaming.FolderFor(settings, ModelFormat.Rvt);
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name + ".rvt");
            var options = new SaveAsOptions { OverwriteExistingFile = true };
            if (doc.IsWorkshared) options.SetWorksharingOptions(new WorksharingSaveAsOptions { SaveAsCentral = true });
            doc.SaveAs(path, options);
            result.SavedRvtPath = path;
            // A workshared copy leaves its backup folder beside it.
            string backup = Path.Combine(folder, name + "_backup");
            if (settings.Rvt.RemoveBackupFolder && Directory.Exists(backup))
            {
                try { Directory.Delete(backup, true); } catch { result.Warnings.Add("RVT: папка резервных копий не удалена"); }
            }
            log(SafeName(result.SourcePath) + ": RVT " + path);
        }

        // A format's export: a failure stops this model with its reason; a note beside a written file is a warning.
        private static void Export(PublishItemResult result, string format, string folder, Action<string> log, Func<string, (bool Ok, string Note)> export)
        {
            Directory.CreateDirectory(folder);
            var (ok, note) = export(folder);
            if (!ok) throw new ExportFailure(format + ": " + (note ?? "файл не создан"), null);
            if (!string.IsNullOrEmpty(note)) result.Warnings.Add(format + ": " + note);
            log(SafeName(result.SourcePath) + ": " + format + " " + folder);
        }
    }
}
