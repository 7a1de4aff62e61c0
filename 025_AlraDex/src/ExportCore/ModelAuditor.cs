/*
 * Builds a per-model audit table of four-column rows and keeps a ModelFact with the collected
 * figures for each model. The constructor loads the parameter matrix only when fill checking is
 * enabled and a template path is set. Each AuditModel call adds a new ModelFact, points _current
 * at it, and runs the checks in order: file size, base point, warnings, family sizes, and
 * parameter fill. Rows and facts build up across every audited model until SaveReport writes all
 * rows to one table file. OpenFile can then launch that file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Strings;
using Autodesk.Revit.DB;
using AlraDex.ModelExport.Models;

namespace ExportCore
{
    /// <summary>
    ///     Отчет по модели.
    /// </summary>
    public class ModelAuditor
    {
        /// <summary>
        /// Never null after construction, because missing settings are replaced by defaults.
        /// </summary>
        private readonly ReportSettings _s;
        private readonly JobReportMatrix _matrix;
        /// <summary>
        /// Caps stored empty-element rows per model. Elements past the cap are still counted in
        /// EmptiesTotal.
        /// </summary>
        private const int MaxEmptyRows = 3000;

        public class ModelFact
        {
            public string Model = string.Empty;
            public string SourcePath = string.Empty;
            public string ProjectName = string.Empty;
            public string ProjectNumber = string.Empty;
            public double FileSizeMb;
            public int Elements;
            /// <summary>
            /// -1 means the warnings were never read, because GetWarnings failed or the audit did
            /// not reach that step. RateErrorCount would grade it None.
            /// </summary>
            public int Warnings = -1;
            public bool? BasePointZero;
            public string BasePoint = string.Empty;
            public List<CategoryCount> Categories = new();
            public List<FamilyRecord> Families = new();
            public int FamiliesMeasured;
            public int FamiliesOversized;
            public List<ParameterFill> Fills = new();
            public List<ElementRecord> ElementFills = new();
            public int EmptiesTotal;
            public string MatrixHow = string.Empty;
            public string MatrixHowShort => MatrixHow ?? string.Empty;
        }

        public class CategoryCount
        {
            public string Category;
            public int Count;
        }

        public class FamilyRecord
        {
            public string Name;
            public string Category = string.Empty;
            public double Mb;
            public int Instances;
            public int NestedInstances;
            public bool Oversized;
            /// <summary>
            /// Picks one of four texts: no instances, instances with none nested, all instances
            /// nested (NestedInstances &gt;= Instances), or a mix of both.
            /// </summary>
            public string Nesting => Instances == 0
                ? StringTable.LoadString536()
                : NestedInstances == 0 ? StringTable.LoadString630()
                : NestedInstances >= Instances ? StringTable.LoadString765() : StringTable.GetString848();
        }

        public class ParameterFill
        {
            public string Category;
            public string Parameter;
            public int Total;
            public int Empty;
            /// <summary>
            /// For example, Total 10 with Empty 3 gives 70.0. Total 0 gives 0, which RatePercent
            /// grades Bad.
            /// </summary>
            public double Percent => Total == 0 ? 0 : (Total - Empty) * 100.0 / Total;
        }

        public class ElementRecord
        {
            public string Category;
            public long Id;
            public string TypeName;
            public string Level;
            public Dictionary<string, string> Values = new();
            /// <summary>
            /// Counts values stored as null, which CheckFillByMatrix writes for each empty
            /// parameter.
            /// </summary>
            public int Missing => Values.Count(kv => kv.Value == null);
        }

        public string MatrixError { get; }
        public string MatrixNote { get; private set; }
        private readonly List<string[]> _rows = new();
        private readonly List<ModelFact> _facts = new();

        public IReadOnlyList<string[]> Rows => _rows;
        public IReadOnlyList<ModelFact> Facts => _facts;

        public ModelAuditor(ReportSettings settings)
        {
            _s = settings ?? new ReportSettings();
            // Without fill checking or a template path, both _matrix and MatrixError stay null.
            if (!_s.CheckParameterFill || string.IsNullOrWhiteSpace(_s.MatrixTemplatePath)) return;
            var m = JobReportMatrix.Load(_s.MatrixTemplatePath, _s.MatrixSheetName,
                _s.MatrixCategoryColumn, _s.MatrixFirstParamRow);
            // On a failed load, _matrix stays null, so AuditModel writes an error row with
            // MatrixError instead of checking fill.
            if (m.Ok) { _matrix = m; MatrixNote = m.Note; }
            else MatrixError = m.Error;
        }

        public void AuditModel(Document doc, ExportResult j)
        {
            var name = ModelExporter.ModelName(j.SourcePath);
            // _current must be set before any helper runs, because CollectFacts,
            // FamiliesAndCategories and CheckFillByMatrix all write into it.
            _current = new ModelFact { Model = name, SourcePath = j.SourcePath ?? string.Empty };
            _facts.Add(_current);
            CollectFacts(doc, j);

            // 1. Объем файла
            if (!string.IsNullOrEmpty(j.SavedRvtPath) && File.Exists(j.SavedRvtPath))
            {
                // Only the saved copy is measured here; CollectFacts falls back to the source
                // path. For example, 5,242,880 bytes gives 5.0 MB. A size equal to the limit still
                // passes.
                var mb = new FileInfo(j.SavedRvtPath).Length / (1024.0 * 1024.0);
                Add(name, StringTable.TextEntry184(), mb <= _s.MaxFileSizeMb ? StringTable.TextEntry249() : StringTable.LoadString673(),
                    mb.ToString(StringTable.LoadString674()) + StringTable.LoadString675() + _s.MaxFileSizeMb.ToString() + StringTable.LoadString411());
            }

            // 2. Базовая точка не в начале координат
            if (_s.CheckBasePointNotZero)
            {
                try
                {
                    var pt = BasePoint.GetProjectBasePoint(doc);
                    var p = pt?.SharedPosition;
                    // A missing position counts as zero. Otherwise all three coordinates must be
                    // within 1e-6 of zero.
                    var zero = p == null || (Math.Abs(p.X) < 1e-6 && Math.Abs(p.Y) < 1e-6 && Math.Abs(p.Z) < 1e-6);
                    var note = p == null ? StringTable.LoadString681() : StringTable.LoadString676() + p.X.ToString(StringTable.LoadString677()) + StringTable.LoadString678() + p.Y.ToString(StringTable.LoadString677()) + StringTable.LoadString679() + p.Z.ToString(StringTable.LoadString677()) + StringTable.LoadString680();
                    _current.BasePointZero = zero;
                    _current.BasePoint = note;
                    Add(name, StringTable.TextEntry191(), zero ? StringTable.LoadString682() : StringTable.TextEntry249(), note);
                }
                catch (Exception ex) { Add(name, StringTable.TextEntry191(), StringTable.LoadString683(), ErrorText.Describe(ex)); }
            }

            // 3. Ошибки и предупреждения
            try
            {
                var w = doc.GetWarnings();
                _current.Warnings = w.Count;
                // The status column holds the Good text when there are no warnings and otherwise
                // the raw count. Any failure is swallowed, so no row is added and Warnings keeps
                // -1.
                Add(name, StringTable.LoadString684(), w.Count == 0 ? StringTable.TextEntry249() : w.Count.ToString(), StringTable.TextEntry112());
            }
            catch { }

            // 4. Вес семейств в проекте
            if (_s.CheckFamilySize)
                FamiliesAndCategories(doc, name, j.Log, j.IsCancelled);

            // 5. Заполненность
            if (_matrix != null) CheckFillByMatrix(doc, name);
            else if (_s.CheckParameterFill)
                Add(name, StringTable.LoadString685(), StringTable.LoadString683(), MatrixError ?? StringTable.LoadString686());
        }

        /// <summary>
        /// The fact being filled by the current AuditModel call. It is replaced on every call.
        /// </summary>
        private ModelFact _current;

        /// <summary>
        /// Each block has its own try, so a failure in one leaves that figure at its default while
        /// the others are still filled.
        /// </summary>
        private void CollectFacts(Document doc, ExportResult j)
        {
            try
            {
                var info = doc.ProjectInformation;
                if (info != null)
                {
                    _current.ProjectName = info.Name ?? string.Empty;
                    _current.ProjectNumber = info.Number ?? string.Empty;
                }
            }
            catch { }

            try
            {
                // Prefers the saved copy and falls back to the source file.
                var path = !string.IsNullOrEmpty(j.SavedRvtPath) ? j.SavedRvtPath : j.SourcePath;
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    _current.FileSizeMb = new FileInfo(path).Length / (1024.0 * 1024.0);
            }
            catch { }

            try
            {
                var byCat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Elements counts every non-type element. Elements with no category name are
                // skipped in Categories, so the category totals can add up to less than Elements.
                var all = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements();
                _current.Elements = all.Count;
                foreach (var e in all)
                {
                    string cat = null;
                    try { cat = e.Category?.Name; } catch { }
                    if (string.IsNullOrEmpty(cat)) continue;
                    // Category names are merged case-insensitively, and the list is then ordered
                    // by count, largest first.
                    byCat[cat] = byCat.TryGetValue(cat, out var c) ? c + 1 : 1;
                }
                _current.Categories = byCat
                    .OrderByDescending(kv => kv.Value)
                    .Select(kv => new CategoryCount { Category = kv.Key, Count = kv.Value })
                    .ToList();
            }
            catch { }
        }

        /// <summary>
        /// Measures each editable family by opening it, saving it to a uniquely named temporary
        /// file, and reading that file's size. It then records the family, flags it as oversized
        /// when over the limit, and adds a row for each oversized family plus one summary row.
        /// </summary>
        private void FamiliesAndCategories(Document doc, string name, System.Action<string> log, Func<bool> cancel)
        {
            var temp = Path.Combine(Path.GetTempPath(), StringTable.LoadString687());
            Directory.CreateDirectory(temp);
            var oversized = 0;
            var measured = 0;

            // EditFamily can only open editable families, so non-editable ones are left out and
            // are not part of the total.
            var famList = new FilteredElementCollector(doc)
                .OfClass(typeof(Family)).Cast<Family>()
                .Where(f => f.IsEditable).ToList();

            // экземпляры и вложенные — чтобы отличать рабочие элементы от пустышек
            var inst = new Dictionary<ElementId, int>();
            var nested = new Dictionary<ElementId, int>();
            try
            {
                // Counts placed instances per family id. An instance with a SuperComponent sits
                // inside another family instance and is also counted as nested.
                foreach (FamilyInstance fi in new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                {
                    var fam = fi.Symbol?.Family;
                    if (fam == null) continue;
                    inst[fam.Id] = inst.TryGetValue(fam.Id, out var c) ? c + 1 : 1;
                    if (fi.SuperComponent != null)
                        nested[fam.Id] = nested.TryGetValue(fam.Id, out var n) ? n + 1 : 1;
                }
            }
            catch { }

            log?.Invoke(StringTable.LoadString688() + famList.Count.ToString() + StringTable.LoadString689());

            var estimator = new ProgressReporter(famList.Count);
            var canceled = false;
            foreach (var f in famList)
            {
                // Cancellation is checked only before each family, so a family already being saved
                // finishes first.
                if (cancel != null && cancel())
                {
                    canceled = true;
                    if (log == null) break;
                    log(StringTable.LoadString690() + estimator.Done.ToString() + StringTable.LoadString442() + famList.Count.ToString());
                    break;
                }
                Document fd = null;
                var save = Path.Combine(temp, Guid.NewGuid().ToString(StringTable.LoadString446()) + StringTable.LoadString691());
                try
                {
                    // A family that fails to open or save is skipped without a row. Because
                    // measured is incremented only after SaveAs succeeds, the summary shows
                    // measured against the total.
                    fd = doc.EditFamily(f);
                    fd.SaveAs(save, new SaveAsOptions { OverwriteExistingFile = true });
                    measured++;
                    var mb = new FileInfo(save).Length / (1024.0 * 1024.0);
                    inst.TryGetValue(f.Id, out var n1);
                    nested.TryGetValue(f.Id, out var n2);
                    var cat = string.Empty;
                    try { cat = f.FamilyCategory?.Name ?? string.Empty; } catch { }
                    _current.Families.Add(new FamilyRecord
                    {
                        Name = f.Name,
                        Category = cat,
                        Mb = mb,
                        Instances = n1,
                        NestedInstances = n2,
                        Oversized = mb > _s.MaxFamilySizeMb
                    });
                    // The comparison is strict, so a family exactly at the limit is not oversized.
                    if (mb > _s.MaxFamilySizeMb)
                    {
                        oversized++;
                        Add(name, StringTable.LoadString692() + _s.MaxFamilySizeMb.ToString() + StringTable.LoadString693(), StringTable.LoadString673(),
                            f.Name + StringTable.TextEntry252() + mb.ToString(StringTable.LoadString674()) + StringTable.LoadString693());
                    }
                }
                catch { /* семейство не открылось */ }
                finally
                {
                    // The family document is closed without saving and the temporary file is
                    // deleted even after a failure, so nothing builds up in the temp folder.
                    if (fd != null) { try { fd.Close(false); } catch { } }
                    try { if (File.Exists(save)) File.Delete(save); } catch { }
                }
                // Progress is reported after every family, including skipped ones. A null result
                // means nothing is logged.
                var left = estimator.FormatProgress(Environment.TickCount);
                if (left != null && log != null) log(StringTable.LoadString387() + left);
            }

            _current.FamiliesMeasured = measured;
            _current.FamiliesOversized = oversized;
            // Families are sorted by size, largest first.
            _current.Families = _current.Families.OrderByDescending(x => x.Mb).ToList();
            // The summary status is the cancel text if the loop was cancelled, the Good text if no
            // family is oversized, and otherwise a text followed by the oversized count.
            Add(name, StringTable.TextEntry187(), canceled ? StringTable.LoadString695() : oversized == 0 ? StringTable.TextEntry249() : StringTable.LoadString694() + oversized.ToString(),
                StringTable.LoadString696() + measured.ToString() + StringTable.LoadString442() + famList.Count.ToString() + (canceled ? StringTable.LoadString697() : string.Empty));
        }

        private void CheckFillByMatrix(Document doc, string name)
        {
            // The first category wins when names repeat case-insensitively.
            var catByName = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
            foreach (Category c in doc.Settings.Categories)
                if (!catByName.ContainsKey(c.Name)) catByName[c.Name] = c;

            var checks = _matrix.Checks(catByName.Keys, out var how);
            _current.MatrixHow = how;
            // This information row uses the text that RateStatusText grades None, so it does not
            // affect grading.
            Add(name, StringTable.LoadString685(), StringTable.TextEntry250(), (MatrixNote ?? string.Empty) + StringTable.LoadString456() + how);
            foreach (var category in checks.GroupBy(c => c.Category))
            {
                // The matrix key is trimmed for the lookup, but the untrimmed key is used in the
                // rows and in the records.
                if (!catByName.TryGetValue(category.Key.Trim(), out var cat))
                {
                    Add(name, StringTable.LoadString698() + category.Key, StringTable.LoadString699(), StringTable.LoadString700());
                    continue;
                }
                var elements = new FilteredElementCollector(doc)
                    .OfCategoryId(cat.Id).WhereElementIsNotElementType().ToElements();
                if (elements.Count == 0)
                {
                    Add(name, StringTable.LoadString698() + category.Key, StringTable.LoadString701(), StringTable.LoadString702());
                    continue;
                }
                // Parameter names repeated in the matrix are checked once, compared
                // case-insensitively.
                var fields = category.Select(c => c.Parameter).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var emptyCount = fields.ToDictionary(f => f, f => 0, StringComparer.OrdinalIgnoreCase);
                foreach (var element in elements)
                {
                    var type = doc.GetElement(element.GetTypeId());
                    var row = ElementRow(doc, element, category.Key, type);
                    var missing = false;
                    foreach (var field in fields)
                    {
                        // The instance parameter is looked up first; only if it is absent is the
                        // type parameter used.
                        var param = element.LookupParameter(field) ?? type?.LookupParameter(field);
                        if (Empty(param))
                        {
                            emptyCount[field]++;
                            missing = true;
                            row.Values[field] = null;
                        }
                        else row.Values[field] = ValueText(param);
                    }
                    // An element counts once in EmptiesTotal however many of its fields are empty.
                    if (!missing) continue;
                    _current.EmptiesTotal++;
                    // The cap applies to the whole model across all categories, not to each
                    // category.
                    if (_current.ElementFills.Count < MaxEmptyRows) _current.ElementFills.Add(row);
                }
                foreach (var field in fields)
                {
                    // Adds one fill record and one row per parameter. Total is the element count
                    // of the category, so Percent reflects the share of elements with that
                    // parameter filled.
                    _current.Fills.Add(new ParameterFill { Category = category.Key, Parameter = field, Total = elements.Count, Empty = emptyCount[field] });
                    Add(name, StringTable.LoadString703() + field + StringTable.TextEntry381() + category.Key + StringTable.LoadString411(),
                        emptyCount[field] == 0 ? StringTable.TextEntry249() : StringTable.LoadString704() + emptyCount[field].ToString(),
                        StringTable.LoadString705() + elements.Count.ToString());
                }
            }
        }

        /// <summary>
        /// Each lookup has its own try, so a failure leaves that field empty or zero and the rest
        /// are still filled.
        /// </summary>
        private static ElementRecord ElementRow(Document doc, Element e, string category, global::Autodesk.Revit.DB.Element type)
        {
            var f = new ElementRecord { Category = category, TypeName = string.Empty, Level = string.Empty };
            try { f.Id = e.Id.Value; } catch { }
            try
            {
                if (type is ElementType tp)
                {
                    var family = tp.FamilyName ?? string.Empty;
                    // With a family name, the type is shown as the family name, a separator, then
                    // the type name. Without one, only the type name is shown.
                    f.TypeName = string.IsNullOrEmpty(family) ? tp.Name : family + StringTable.TextEntry279() + tp.Name;
                }
                else f.TypeName = e.Name ?? string.Empty;
            }
            catch { }
            try { if (doc.GetElement(e.LevelId) is Level l) f.Level = l.Name; }
            catch { }
            return f;
        }

        private static string ValueText(Parameter p)
        {
            if (p == null) return string.Empty;
            string text = null;
            try
            {
                // For numbers, the formatted display value is preferred, and the raw value
                // formatted in the current culture is used if there is none. ElementId values use
                // only the display value.
                switch (p.StorageType)
                {
                    case StorageType.String: text = p.AsString(); break;
                    case StorageType.Integer:
                        text = p.AsValueString() ?? p.AsInteger().ToString(CultureInfo.CurrentCulture); break;
                    case StorageType.Double:
                        text = p.AsValueString() ?? p.AsDouble().ToString(StringTable.LoadString677(), CultureInfo.CurrentCulture); break;
                    case StorageType.ElementId: text = p.AsValueString(); break;
                }
            }
            catch { }
            text = (text ?? string.Empty).Replace(StringTable.LoadString706(), StringTable.TextEntry141()).Replace(StringTable.TextEntry259(), StringTable.TextEntry141()).Trim();
            // Text longer than 60 characters is cut to its first 60 and given a suffix. For
            // example, 75 characters become 60 plus the suffix.
            return text.Length > 60 ? text.Substring(0, 60) + StringTable.TextEntry165() : text;
        }

        private static bool Empty(Parameter p)
        {
            // A parameter that is absent or has no value is empty whatever its storage type.
            if (p == null || !p.HasValue) return true;
            switch (p.StorageType)
            {
                case StorageType.String: return string.IsNullOrWhiteSpace(p.AsString());
                case StorageType.ElementId:
                    // An invalid ElementId counts as empty. Numeric storage with a value never
                    // does.
                    return p.AsElementId() == null || p.AsElementId() == ElementId.InvalidElementId;
                default: return false; // число, да/нет — заполнено всегда
            }
        }

        private void Add(string model, string param, string status, string note)
        {
            // The only writer of _rows. The column order matches the four headers written by
            // SaveReport.
            _rows.Add(new[] { model, param, status, note });
        }

        public string SaveError { get; private set; }
        public string SaveNote { get; private set; }

        public static void OpenFile(string filePath)
        {
            // Does nothing for a blank or missing path. Launch errors are swallowed.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;
            try { Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true }); } catch { }
        }

        public string SaveReport(string fallbackFolder)
        {
            // Returns null, writing nothing, when there are no rows, no folder is available, or
            // any step throws. Otherwise it returns the written path.
            if (_rows.Count == 0) return null;
            try
            {
                // The folder from the settings takes priority over the folder passed in by the
                // caller.
                var folder = !string.IsNullOrWhiteSpace(_s.ReportFolder) ? _s.ReportFolder : fallbackFolder;
                if (string.IsNullOrWhiteSpace(folder)) return null;
                Directory.CreateDirectory(folder);
                // The file name is built from a prefix, the current local time formatted with a
                // pattern, and an extension.
                var path = Path.Combine(folder, StringTable.LoadString713() + DateTime.Now.ToString(StringTable.LoadString665()) + StringTable.LoadString714());
                Spreadsheet.TableFile.Write(new[] { StringTable.TextEntry142(), StringTable.TextEntry6(), StringTable.LoadString715(), StringTable.LoadString716() },
                    _rows.Select(r => (IList<string>)r).ToList(), path);
                return path;
            }
            catch { return null; }
        }
    }
}
