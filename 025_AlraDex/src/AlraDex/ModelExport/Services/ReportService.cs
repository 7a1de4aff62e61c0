using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.ModelExport.Models;
using ReportTone = App.CheckStatus;
using BatchPublisher = ExportCore.ModelExporter;

namespace AlraDex.ModelExport.Services
{
    /// <summary>
    /// Reports on exported models: model facts (size, elements, nesting) and parameter
    /// checks (matrix, empty values, family size, base point, warnings), written to an
    /// Excel workbook or a flat CSV file.
    ///
    /// <para>
    /// This does not own the <see cref="Document"/>: the publisher opens one model at a
    /// time to check it and closes it when it moves on. The qualifying work therefore runs
    /// inside the publish job (while its document is open) and this service only accumulates
    /// the results; <see cref="SaveXlsx"/> writes the workbook at the end.
    /// </para>
    /// </summary>
    public partial class ReportService
    {
        private readonly ReportSettings _s;

        private ParameterMatrix _matrix;
        private const int MaxEmptyRows = 3000;
        private ModelFacts _current;

        public string MatrixError { get; }
        public string MatrixNote { get; private set; }

        public IReadOnlyList<string[]> Rows => _rows;
        public IReadOnlyList<ModelFacts> Facts => _facts;
        private readonly List<string[]> _rows = new List<string[]>();
        private readonly List<ModelFacts> _facts = new List<ModelFacts>();

        public ReportService(ReportSettings s)
        {
            _s = s ?? new ReportSettings();
            // The matrix is loaded once, up front, not per model.
            if (_s.CheckParameterFill && !string.IsNullOrWhiteSpace(_s.MatrixTemplatePath))
            {
                // Loaded once in the constructor; a failure is kept in MatrixError and reported
                // against each model instead of aborting.
                var mx = ParameterMatrix.Load(_s.MatrixTemplatePath, _s.MatrixSheetName, _s.MatrixCategoryColumn, _s.MatrixFirstParamRow);
                if (mx.Ok) { _matrix = mx; MatrixNote = mx.Note; }
                else MatrixError = mx.Error;
            }
        }

        /// <summary>
        /// Runs every enabled check against one open model and appends the rows.
        /// Called per-document from inside the publish job so the model is still open.
        /// </summary>
        public void CheckModel(Document doc, PublishItemResult item)
        {
            string model = BatchPublisher.SafeName(item.SourcePath);
            _current = new ModelFacts { Model = model, SourcePath = item.SourcePath ?? string.Empty };
            // Facts are added before any check runs, so a model shows up in the overview even if
            // every check after this fails.
            _facts.Add(_current);
            CollectFacts(doc, item);

            // File size — what the publisher saved, reported against the configured limit.
            if (!string.IsNullOrEmpty(item.SavedRvtPath) && File.Exists(item.SavedRvtPath))
            {
                // 1048576 is bytes per MB, so a 52,428,800-byte file reads as 50.0 МБ.
                double mb = new FileInfo(item.SavedRvtPath).Length / 1048576.0;
                // A file exactly at MaxFileSizeMb still counts as normal.
                Add(model, "Размер файла",
                    mb <= _s.MaxFileSizeMb ? "Норма" : "Превышен",
                    mb.ToString("0.0") + " МБ (максимум " + _s.MaxFileSizeMb.ToString() + ")");
            }

            // Project base point at the origin.
            if (_s.CheckBasePointNotZero)
            {
                try
                {
                    BasePoint bp = BasePoint.GetProjectBasePoint(doc);
                    XYZ p = bp?.SharedPosition;
                    // Within 1e-6 of the origin on every axis counts as zero; a missing base point
                    // (null position) is also reported as zero.
                    bool zero = p == null || (Math.Abs(p.X) < 1e-6 && Math.Abs(p.Y) < 1e-6 && Math.Abs(p.Z) < 1e-6);
                    string pos = p == null ? "базовая точка не найдена" : "X=" + p.X.ToString("0.###") + " Y=" + p.Y.ToString("0.###") + " Z=" + p.Z.ToString("0.###") + " (фт)";
                    _current.BasePointZero = zero;
                    _current.BasePoint = pos;
                    Add(model, "Координаты проекта", zero ? "Равны нулю" : "Норма", pos);
                }
                catch (Exception ex)
                {
                    Add(model, "Координаты проекта", "Ошибка", RevitErrors.Explain(ex));
                }
            }

            // Revit warnings in the model, reported as a count only.
            try
            {
                IList<FailureMessage> warns = doc.GetWarnings();
                _current.Warnings = warns.Count;
                // The status is the count itself when warnings exist, for example "12";
                // ReportTones.Status maps that unknown word to a warning.
                Add(model, "Предупреждения Revit", warns.Count == 0 ? "Норма" : warns.Count.ToString(), "");
            }
            catch { }

            if (_s.CheckFamilySize) CheckFamilySizes(doc, model);
            if (_matrix != null) CheckParameterFill(doc, model);
            else if (_s.CheckParameterFill) Add(model, "Матрица параметров", "Ошибка", MatrixError ?? "матрица не загружена");
        }

        /// <summary>
        /// What a model is — for the overview sheet. Counted while the Document is still open.
        /// </summary>
        private void CollectFacts(Document doc, PublishItemResult item)
        {
            try
            {
                ProjectInfo pi = doc.ProjectInformation;
                if (pi != null) { _current.ProjectName = pi.Name ?? string.Empty; _current.ProjectNumber = pi.Number ?? string.Empty; }
            }
            catch { }
            try
            {
                // The saved copy is preferred over the source; if neither file exists, FileSizeMb
                // stays 0.
                var path = !string.IsNullOrEmpty(item.SavedRvtPath) ? item.SavedRvtPath : item.SourcePath;
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) _current.FileSizeMb = new FileInfo(path).Length / 1048576.0;
            }
            catch { }
            try
            {
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                IList<Element> all = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements();
                _current.Elements = all.Count;
                foreach (Element e in all)
                {
                    string cat = null; try { cat = e.Category?.Name; } catch { }
                    // Elements without a category count toward Elements but not toward any
                    // category.
                    if (string.IsNullOrEmpty(cat)) continue;
                    counts[cat] = counts.TryGetValue(cat, out var n) ? n + 1 : 1;
                }
                _current.Categories = counts.OrderByDescending(c => c.Value).Select(c => new CategoryCount { Category = c.Key, Count = c.Value }).ToList();
            }
            catch { }
        }

        private void CheckFamilySizes(Document doc, string model)
        {
            string tmp = Path.Combine(Path.GetTempPath(), "AlraDex_famsize");
            Directory.CreateDirectory(tmp);

            int over = 0, opened = 0;
            // Only editable families are listed; the rest never appear in the size check or its
            // "of M" total.
            List<Family> families = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Where(f => f.IsEditable).ToList();
            // How many instances of a family are in the model, and how many of those are
            // nested inside another family — something a bare .rfa size can't say.
            var instances = new Dictionary<ElementId, int>();
            var nested = new Dictionary<ElementId, int>();
            try
            {
                foreach (FamilyInstance inst in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                {
                    Family f = inst.Symbol?.Family;
                    if (f == null) continue;
                    instances[f.Id] = instances.TryGetValue(f.Id, out var n) ? n + 1 : 1;
                    // A non-null SuperComponent means this instance sits inside another family, so
                    // it also counts toward nesting.
                    if (inst.SuperComponent != null) nested[f.Id] = nested.TryGetValue(f.Id, out var n2) ? n2 + 1 : 1;
                }
            }
            catch { }
            foreach (Family fam in families)
            {
                Document fdoc = null; string tmpFile = Path.Combine(tmp, Guid.NewGuid().ToString("N") + ".rfa");
                try
                {
                    fdoc = doc.EditFamily(fam);
                    // A family's size is only known once it is saved as an .rfa, so each editable
                    // family is opened, saved to a temp file under a fresh GUID name and measured.
                    fdoc.SaveAs(tmpFile, new SaveAsOptions { OverwriteExistingFile = true });
                    opened++;
                    double mb = new FileInfo(tmpFile).Length / 1048576.0;
                    instances.TryGetValue(fam.Id, out var inCount);
                    nested.TryGetValue(fam.Id, out var nestedCount);
                    string cat = string.Empty; try { cat = fam.FamilyCategory?.Name ?? string.Empty; } catch { }
                    // Oversized is strict: a family exactly at the limit passes.
                    _current.Families.Add(new FamilySize { Name = fam.Name, Category = cat, Mb = mb, Instances = inCount, NestedInstances = nestedCount, Oversized = mb > _s.MaxFamilySizeMb });
                    if (mb > _s.MaxFamilySizeMb)
                    {
                        over++;
                        Add(model, "Семейство больше " + _s.MaxFamilySizeMb.ToString() + " МБ", "Превышен", fam.Name + ": " + mb.ToString("0.0") + " МБ");
                    }
                }
                catch { /* family can't be opened for editing */ }
                finally
                {
                    // The family document is closed without saving and the temp file deleted even
                    // when measuring failed, so every family is cleaned up before the next one.
                    if (fdoc != null) try { fdoc.Close(false); } catch { }
                    try { if (File.Exists(tmpFile)) File.Delete(tmpFile); } catch { }
                }
            }
            _current.FamiliesMeasured = opened;
            _current.FamiliesOversized = over;
            // Largest first — that's the answer to "which family broke the model".
            _current.Families = _current.Families.OrderByDescending(f => f.Mb).ToList();

            Add(model, "Размер семейств", over == 0 ? "Норма" : "превышений: " + over.ToString(), "проверено " + opened.ToString() + " из " + families.Count.ToString());
        }

        private void CheckParameterFill(Document doc, string model)
        {
            // Category names are indexed, case-insensitively, so matrix rows can be
            // matched to the categories of this model.
            var byName = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
            // When two categories share a name, ignoring case, the first one the document lists
            // wins.
            foreach (Category c in doc.Settings.Categories) if (!byName.ContainsKey(c.Name)) byName[c.Name] = c;

            string how;
            // The matrix picks which of its requirements apply, given this model's category names;
            // how records what it chose, for the report.
            List<ParameterMatrix.Requirement> reqs = _matrix.Choose(byName.Keys, out how);
            _current.MatrixHow = how;
            Add(model, "Матрица параметров", "прочитана", (MatrixNote ?? string.Empty) + "; " + how);

            foreach (var g in reqs.GroupBy(m => m.Category))
            {
                // Matrix category names are trimmed before lookup, but rows still show the name as
                // it was in the matrix.
                if (!byName.TryGetValue(g.Key.Trim(), out Category cat)) { Add(model, "Параметры: " + g.Key, "Нет категории", "категория не найдена в документе"); continue; }

                IList<Element> ends = new FilteredElementCollector(doc).OfCategoryId(cat.Id).WhereElementIsNotElementType().ToElements();
                // A category with no instances is reported as "Пусто" and none of its parameters
                // are tallied.
                if (ends.Count == 0) { Add(model, "Параметры: " + g.Key, "Пусто", "элементов нет"); continue; }

                // Duplicate parameter names in a category are counted once, ignoring case, so a
                // repeated matrix row doesn't double the tally.
                var names = g.Select(r => r.Parameter).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var empties = names.ToDictionary(r => r, r => 0, StringComparer.OrdinalIgnoreCase);
                foreach (Element e in ends)
                {
                    Element type = doc.GetElement(e.GetTypeId());
                    ElementFill fill = Describe(doc, e, g.Key, type);
                    bool anyEmpty = false;
                    foreach (string name in names)
                    {
                        Parameter p = e.LookupParameter(name);
                        // The instance parameter is tried first, then the type's, so a value set
                        // only on the type counts as filled.
                        if (p == null) p = type?.LookupParameter(name);
                        if (IsEmpty(p)) { empties[name]++; anyEmpty = true; fill.Values[name] = null; continue; }
                        fill.Values[name] = ValueOf(p);
                    }
                    // Only elements with at least one empty parameter go into the per-element
                    // list; fully filled ones are skipped.
                    if (!anyEmpty) continue;
                    _current.EmptiesTotal++;
                    // EmptiesTotal keeps counting past the cap, so it can exceed
                    // ElementFills.Count; for example 5000 incomplete elements give EmptiesTotal
                    // 5000 and 3000 rows.
                    if (_current.ElementFills.Count < MaxEmptyRows) _current.ElementFills.Add(fill);
                }
                foreach (string name in names)
                {
                    _current.Fills.Add(new ParamFill { Category = g.Key, Parameter = name, Total = ends.Count, Empty = empties[name] });
                    Add(model, "Параметр «" + name + "» (" + g.Key + ")", empties[name] == 0 ? "Норма" : "пустых: " + empties[name].ToString(), "элементов: " + ends.Count.ToString());
                }
            }
        }

        /// <summary>
        /// One element's identity for the empty-values sheet — enough for a BIM manager
        /// to find it in the model without opening anything.
        /// </summary>
        private static ElementFill Describe(Document doc, Element e, string category, Element type)
        {
            var fill = new ElementFill { Category = category, TypeName = string.Empty, Level = string.Empty };
            try { fill.Id = e.Id.IntegerValue; } catch { }
            try { fill.TypeName = (type is ElementType et) ? ((et.FamilyName ?? string.Empty) is string fam && fam.Length > 0 ? fam + " · " + et.Name : et.Name) : e.Name ?? string.Empty; } catch { }
            try { if (doc.GetElement(e.LevelId) is Level lv) fill.Level = lv.Name; } catch { }
            return fill;
        }

        /// <summary>
        /// A parameter's value, flattened to a string for the report. Element ids are
        /// reported as their display value; a parameter that can't be read at all is empty text.
        /// </summary>
        private static string ValueOf(Parameter p)
        {
            if (p == null) return string.Empty;
            string s = null;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: s = p.AsString(); break;
                    // The display value with units comes first; the raw number is used only when
                    // Revit gives no display string.
                    case StorageType.Integer: s = p.AsValueString() ?? p.AsInteger().ToString(CultureInfo.CurrentCulture); break;
                    case StorageType.Double: s = p.AsValueString() ?? p.AsDouble().ToString("0.###", CultureInfo.CurrentCulture); break;
                    case StorageType.ElementId: s = p.AsValueString(); break;
                }
            }
            catch { }
            // Line breaks become spaces so a value stays on one line in the report, and text
            // longer than 60 characters is cut with an ellipsis.
            s = (s ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= 60 ? s : s.Substring(0, 60) + "…";
        }

        private static bool IsEmpty(Parameter p)
        {
            // A null parameter means neither the element nor its type has it, and that counts as
            // empty just like an unset value.
            if (p == null || !p.HasValue) return true;
            switch (p.StorageType)
            {
                case StorageType.String: return string.IsNullOrWhiteSpace(p.AsString());
                // An ElementId parameter that points nowhere counts as empty even when HasValue is
                // true.
                case StorageType.ElementId: return p.AsElementId() == null || p.AsElementId() == ElementId.InvalidElementId;
                // Numeric values are never empty here, so a zero counts as filled.
                default: return false; // numeric can't be blank while HasValue
            }
        }

        private void Add(string model, string check, string status, string details) => _rows.Add(new[] { model, check, status, details });

        /// <summary>
        /// Writes the workbook and returns its path, or null when there is nothing to write
        /// or it couldn't be written.
        /// </summary>
        public string SaveXlsx(string fallbackFolder)
        {
            // Returns null with no rows and no facts; facts alone are enough for a workbook.
            if (_rows.Count == 0 && _facts.Count == 0) return null;
            try
            {
                // The configured folder comes first, then the caller's, then the default.
                string folder = !string.IsNullOrWhiteSpace(_s.ReportFolder) ? _s.ReportFolder
                              : !string.IsNullOrWhiteSpace(fallbackFolder) ? fallbackFolder
                              : ReportSettings.DefaultReportFolder;
                if (string.IsNullOrWhiteSpace(folder)) return null;
                Directory.CreateDirectory(folder);
                // A single model names the file after itself; several models get a generic name.
                string who = _facts.Count == 1 && !string.IsNullOrWhiteSpace(_facts[0].Model) ? _facts[0].Model : "моделей";
                string path = Path.Combine(folder, "Проверка_" + Safe(who) + "_" + System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".xlsx");
                AlraDex.Core.Xlsx.XlsxReport.Write(ReportWorkbook.Build(_facts, _rows, MatrixNote), path);
                return path;
            }
            catch { return null; }
        }

        private static string Safe(string name)
        {
            string s = new string((name ?? string.Empty).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            // Invalid file name characters become underscores, and the name is cut to 60
            // characters to keep the path short.
            return s.Length <= 60 ? s : s.Substring(0, 60);
        }

        public static void OpenReport(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
        }

        public string SaveCsv(string fallbackFolder)
        {
            // Unlike the workbook, the CSV needs rows; facts alone produce nothing.
            if (_rows.Count == 0) return null;
            try
            {
                string folder = !string.IsNullOrWhiteSpace(_s.ReportFolder) ? _s.ReportFolder : fallbackFolder;
                if (string.IsNullOrWhiteSpace(folder)) return null;
                Directory.CreateDirectory(folder);
                // Seconds are in this name but not the workbook's, so two CSVs saved in the same
                // minute don't overwrite each other.
                string path = Path.Combine(folder, "Отчёт_экспорта_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".csv");
                var sb = new StringBuilder();
                sb.AppendLine("Модель;Проверка;Статус;Детали");
                foreach (var r in _rows) sb.AppendLine(string.Join(";", r.Select(Csv)));
                // The UTF-8 byte order mark is written so spreadsheet programs read the Cyrillic
                // text correctly.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                return path;
            }
            catch { return null; }
        }

        /// <summary>
        /// Fields with a semicolon, quote or newline are wrapped in quotes with inner quotes
        /// doubled; a bare carriage return is not quoted.
        /// </summary>
        private static string Csv(string s) { s = s ?? ""; return (s.Contains(";") || s.Contains("\"") || s.Contains("\n")) ? "\"" + s.Replace("\"", "\"\"") + "\"" : s; }

        /// <summary>
        /// One category-and-parameter tally: <see cref="Empty"/> of <see cref="Total"/>
        /// elements of the category have no value for the parameter the matrix asks for.
        /// </summary>
        public class ParamFill
        {
            public string Category;
            public string Parameter;
            public int Total;
            public int Empty;
            /// <summary>
            /// This is the filled share, not the empty share: 3 empty of 12 gives 75. With no
            /// elements it is 0.
            /// </summary>
            public double Percent => Total == 0 ? 0 : (Total - Empty) * 100.0 / Total;
        }

        /// <summary>
        /// One element missing a value for at least one parameter the matrix asks of it.
        /// </summary>
        public class ElementFill
        {
            public string Category;
            public long Id;
            public string TypeName;
            public string Level;
            /// <summary>How many of the matrix's parameters are empty in this element.</summary>
            public int Missing => Values.Count(v => v.Value == null);
            /// <summary>Per required parameter: the value as text, or null when empty/unreadable.</summary>
            public Dictionary<string, string> Values = new Dictionary<string, string>();
        }

        /// <summary>
        /// One family as it is in the model: its category, its saved size, how many elements
        /// are built on it, and whether any sit inside another family.
        /// </summary>
        public class FamilySize
        {
            public string Name;
            public string Category = string.Empty;
            public double Mb;
            public int Instances;
            public int NestedInstances;
            public bool Oversized;
            /// <summary>Whether the family's instances are nested inside another family.</summary>
            public string Nesting => Instances == 0 ? "неизвестно"
                                   : NestedInstances == 0 ? "нет"
                                   : NestedInstances >= Instances ? "да"
                                   : "частично";
        }

        /// <summary>One category and how many elements of it the model has.</summary>
        public class CategoryCount
        {
            public string Category;
            public int Count;
        }

        /// <summary>
        /// What one model is, for the overview sheet — collected per model.
        /// </summary>
        public class ModelFacts
        {
            public string Model = string.Empty;
            public string SourcePath = string.Empty;
            public string ProjectName = string.Empty;
            public string ProjectNumber = string.Empty;
            public double FileSizeMb;
            public int Elements;
            /// <summary>
            /// -1 means the warnings could not be read.
            /// </summary>
            public int Warnings = -1;          // -1 = not checked
            public string BasePoint = string.Empty;
            public bool? BasePointZero;        // null = not checked
            public List<CategoryCount> Categories = new List<CategoryCount>();
            public int FamiliesMeasured;
            public int FamiliesOversized;
            public List<FamilySize> Families = new List<FamilySize>();
            public List<ParamFill> Fills = new List<ParamFill>();
            /// <summary>How many elements of this model have at least one required parameter empty.</summary>
            public int EmptiesTotal;
            /// <summary>Per-element shortfalls for this model, capped at <see cref="ReportService.MaxEmptyRows"/>.</summary>
            public List<ElementFill> ElementFills = new List<ElementFill>();
            public string MatrixHow = string.Empty;
            public string MatrixHowShort => MatrixHow ?? string.Empty;
        }
    }

    /// <summary>
    /// Colour-codes the worklist's rows: what a row *means* decides how it is marked.
    /// Kept out of the writer so the thresholds are policy the caller owns, not something
    /// baked into the export.
    /// </summary>
    public static class ReportTones
    {
        /// <summary>How full a parameter is: complete is good, at least half is a warning,
        /// less than that is bad.</summary>
        public static ReportTone Fill(double percent)
        {
            if (percent < 0) return ReportTone.None;
            // 99.95 and above counts as complete, so a value that shows as 100.0 after rounding is
            // never marked as a warning.
            if (percent >= 99.95) return ReportTone.Good;
            return percent >= 50 ? ReportTone.Warn : ReportTone.Bad;
        }

        /// <summary>Revit warnings in a model: none is ideal, a handful is a question, a pile is a problem.</summary>
        public static ReportTone Warnings(int count)
        {
            if (count < 0) return ReportTone.None;
            // From 1 to 499 warnings is a warning; 500 or more is bad.
            return count == 0 ? ReportTone.Good : (count >= 500 ? ReportTone.Bad : ReportTone.Warn);
        }

        /// <summary>How many problems: none is good, up to five is a warning, more is bad.</summary>
        public static ReportTone Problems(int count)
        {
            // Zero or negative counts are treated as no problems.
            if (count <= 0) return ReportTone.Good;
            return count <= 5 ? ReportTone.Warn : ReportTone.Bad;
        }

        /// <summary>Maps a checker's status word onto a tone; anything unrecognised is a warning.</summary>
        public static ReportTone Status(string status)
        {
            string s = (status ?? string.Empty).Trim();
            if (s.Length == 0) return ReportTone.None;
            if (string.Equals(s, "Норма", StringComparison.OrdinalIgnoreCase)) return ReportTone.Good;
            // "прочитана" is the matrix info row, which is neither good nor bad.
            if (string.Equals(s, "прочитана", StringComparison.OrdinalIgnoreCase)) return ReportTone.None;
            // These are substring matches, so a status such as "Превышен" anywhere in the text
            // counts as bad.
            if (s.IndexOf("Ошибка", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("Превышен", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("Равны нулю", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("Нет категории", StringComparison.OrdinalIgnoreCase) >= 0) return ReportTone.Bad;
            return ReportTone.Warn;
        }

        /// <summary>
        /// Relies on ReportTone being ordered from least to most severe; the greater value wins.
        /// </summary>
        public static ReportTone Worst(ReportTone a, ReportTone b) { return a < b ? b : a; }
    }
}
