/*
 * Runs four checks on a Revit document and turns the findings into CheckResult rows. Run picks a
 * check by kind, and any kind that is not duplicates, mirrored or no-mark runs the warnings check.
 * Each check walks a FilteredElementCollector or the document warnings, counts what it examined in
 * Scanned, and fills rows using shared helpers for names, levels and ids. Duplicates are grouped
 * by a string key made of the type and a location rounded to a millimetre. The public per-element
 * helpers let a caller recheck single elements without a full pass. Most Revit calls are wrapped
 * in try blocks, so a failing element is skipped instead of stopping the check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlraDex.ModelCheck.Services {
    /// <summary>Проверки модели. Документ берётся извне: модуль не опрашивает Revit сам.</summary>
    public static class ModelCheckService {
        /// <summary>
        /// Only the no-mark check uses markParameter. A null or blank value means the built-in Mark
        /// parameter.
        /// </summary>
        public static AlraDex.ModelCheck.Models.CheckResult Run(Document doc, AlraDex.ModelCheck.Models.CheckKind kind, string markParameter = null) {
            switch (kind) {
                case AlraDex.ModelCheck.Models.CheckKind.Duplicates: return Duplicates(doc);
                case AlraDex.ModelCheck.Models.CheckKind.Mirrored: return Mirrored(doc);
                case AlraDex.ModelCheck.Models.CheckKind.NoMark: return NoMark(doc, markParameter);
                default: return Warnings(doc);
            }
        }

        /// <summary>
        /// Creates one row per warning, grouped under its text. ElementCount adds up the ids of
        /// each warning, so an element named in two warnings is counted twice.
        /// </summary>
        private static AlraDex.ModelCheck.Models.CheckResult Warnings(Document doc) {
            var result = new AlraDex.ModelCheck.Models.CheckResult { Kind = AlraDex.ModelCheck.Models.CheckKind.Warnings };
            if (doc == null) return result;
            System.Collections.Generic.IList<FailureMessage> warnings;
            // If GetWarnings fails, the result is empty and Scanned stays 0.
            try { warnings = doc.GetWarnings(); } catch { return result; }
            if (warnings == null) return result;
            result.Scanned = warnings.Count;
            // Passing the method group picks the one-argument Describe. The group key is the
            // trimmed warning text, or a placeholder for blank text.
            foreach (var group in warnings.GroupBy(Describe)) {
                foreach (var warning in group) {
                    var ids = new List<ElementId>();
                    // Each getter is guarded separately, so a failure in one still keeps the ids
                    // from the other.
                    try { ids.AddRange(warning.GetFailingElements()); } catch { }
                    try { ids.AddRange(warning.GetAdditionalElements()); } catch { }
                    // Invalid ids are dropped and duplicates removed. An element listed as both
                    // failing and additional appears once.
                    ids = ids.Where(id => id != null && id != ElementId.InvalidElementId).Distinct().ToList();
                    result.Issues.Add(new AlraDex.ModelCheck.Models.CheckIssue {
                        Group = group.Key, Title = Participants(doc, ids),
                        Category = CategoryOf(doc, ids.FirstOrDefault()), Detail = Where(doc, ids), Ids = ids });
                    result.ElementCount += ids.Count;
                }
            }
            return result;
        }

        /// <summary>
        /// Blank text and text that throws both fall into the same placeholder group.
        /// </summary>
        private static string Describe(FailureMessage warning) {
            try {
                var text = warning.GetDescriptionText();
                return string.IsNullOrWhiteSpace(text) ? "Предупреждение без текста" : text.Trim();
            } catch { return "Предупреждение без текста"; }
        }

        // Для предупреждения о задвоенных элементах описание у всех одно — различают
        // сами два элемента: без этого в окне две строки-близнеца не отличить.
        private static string Participants(Document doc, List<ElementId> ids) {
            // Names at most the first two ids and adds how many more there are. Example: five ids
            // where the second no longer resolves give the first name followed by "и ещё 4". If
            // neither resolves, only the count is returned.
            if (ids == null || ids.Count == 0) return "элементы не указаны";
            var named = new List<string>();
            foreach (var id in ids.Take(2)) {
                var element = doc.GetElement(id);
                if (element == null) continue;
                // NameOf already leads with the category.
                named.Add(NameOf(element));
            }
            if (named.Count == 0) return "элементов: " + ids.Count;
            var text = string.Join("  ↔  ", named);
            if (ids.Count > named.Count) text += "  и ещё " + (ids.Count - named.Count);
            return text;
        }

        // Место: сколько элементов, уровень первого из них и их id.
        private static string Where(Document doc, List<ElementId> ids) {
            if (ids == null || ids.Count == 0) return "элементы не указаны";
            var first = doc.GetElement(ids.FirstOrDefault());
            var level = first != null ? LevelOf(doc, first) : null;
            var shown = string.Join(", ", ids.Take(4).Select(IdText));
            if (ids.Count > 4) shown += " и ещё " + (ids.Count - 4);
            var text = "элементов: " + ids.Count;
            if (!string.IsNullOrEmpty(level)) text += " · " + level;
            return text + " · id " + shown;
        }

        /// <summary>
        /// Lists up to three names. Ids that do not resolve to a name are dropped from the list and
        /// folded into the "и ещё" remainder.
        /// </summary>
        private static string Describe(Document doc, List<ElementId> ids) {
            if (ids.Count == 0) return "элементы не указаны";
            var names = ids.Take(3).Select(id => NameOf(doc, id)).Where(n => !string.IsNullOrEmpty(n)).ToList();
            var label = string.Join(", ", names);
            if (ids.Count > names.Count) label += " и ещё " + (ids.Count - names.Count);
            return "элементов: " + ids.Count + (label.Length > 0 ? " · " + label : string.Empty);
        }

        /// <summary>
        /// Groups model elements by LocationKey and reports every bucket with two or more members.
        /// Scanned counts only the elements that produced a key.
        /// </summary>
        private static AlraDex.ModelCheck.Models.CheckResult Duplicates(Document doc) {
            var result = new AlraDex.ModelCheck.Models.CheckResult { Kind = AlraDex.ModelCheck.Models.CheckKind.Duplicates };
            if (doc == null) return result;
            var groups = new Dictionary<string, List<Element>>(StringComparer.Ordinal);
            // Форма места по ключу.
            var shapes = new Dictionary<string, AlraDex.ModelCheck.Models.DuplicateShape>(StringComparer.Ordinal);
            foreach (var element in new FilteredElementCollector(doc).WhereElementIsNotElementType()) {
                if (!IsModelElement(element)) continue;
                // Элемент из варианта проектирования — законное исключение из правила «одна площадка, один элемент»: первый же найденный как «лишний» удаляется, а лишним может стать главный и вылететь из активного варианта.
                try { if (element.DesignOption != null) continue; } catch { }
                AlraDex.ModelCheck.Models.DuplicateShape shape;
                var key = LocationKey(element, out shape);
                if (key == null) continue;
                result.Scanned++;
                List<Element> bucket;
                if (!groups.TryGetValue(key, out bucket)) groups[key] = bucket = new List<Element>();
                bucket.Add(element);
                // Every element with the same key has the same shape, because the key contains the
                // shape letter B, P or C. Overwriting the entry is therefore harmless.
                shapes[key] = shape;
            }
            foreach (var bucket in groups) {
                var elements = bucket.Value;
                if (elements.Count < 2) continue;
                // The first element in collector order names the group. DuplicateRemover keeps
                // that same first id while it still exists. ElementCount includes the one element
                // that is kept.
                var first = elements[0];
                result.Issues.Add(new AlraDex.ModelCheck.Models.CheckIssue {
                    Group = first.Category != null ? first.Category.Name : "Без категории",
                    Category = first.Category != null ? first.Category.Name : "Без категории",
                    Title = NameOf(first),
                    Detail = "на одном месте: " + elements.Count + " шт. · " + LevelOf(doc, first),
                    Ids = elements.Select(e => e.Id).ToList(),
                    RemovableCount = elements.Count - 1,
                    Shape = shapes[bucket.Key] });
                result.ElementCount += elements.Count;
            }
            return result;
        }

        /// <summary>
        /// Builds the key in this order. An element with neither a location point nor a curve,
        /// including one whose location is null, uses its model bounding box. A point location uses
        /// its origin. A curve uses its two endpoints. Example key: T123|P(1000,2000,0). Rotation
        /// is not part of a point key, and a reversed curve produces a different key.
        /// </summary>
        private static string LocationKey(Element element, out AlraDex.ModelCheck.Models.DuplicateShape shape) {
            shape = AlraDex.ModelCheck.Models.DuplicateShape.None;
            Location location;
            try { location = element.Location; } catch { return null; }
            var point = location as LocationPoint;
            if (point == null && !(location is LocationCurve)) {
                // Без точки и линии привязки (перекрытия, потолки, крыши) сравнивается габарит.
                BoundingBoxXYZ box;
                try { box = element.get_BoundingBox(null); } catch { return null; }
                if (box == null || box.Min == null || box.Max == null) return null;
                shape = AlraDex.ModelCheck.Models.DuplicateShape.Box;
                return TypeKey(element) + "|B" + Round(box.Min) + Round(box.Max);
            }
            if (point != null) {
                XYZ origin;
                try { origin = point.Point; } catch { return null; }
                shape = AlraDex.ModelCheck.Models.DuplicateShape.Point;
                return TypeKey(element) + "|P" + Round(origin);
            }
            var curve = location as LocationCurve;
            if (curve != null) {
                Curve line;
                try { line = curve.Curve; } catch { return null; }
                if (line == null) return null;
                shape = AlraDex.ModelCheck.Models.DuplicateShape.Line;
                try { return TypeKey(element) + "|C" + Round(line.GetEndPoint(0)) + Round(line.GetEndPoint(1)); } catch { return null; }
            }
            return null;
        }

        /// <summary>
        /// Uses the type id when the element has a valid one. Otherwise it falls back to the
        /// category name. The T or C prefix keeps these two kinds of key apart.
        /// </summary>
        private static string TypeKey(Element element) {
            var type = element.GetTypeId();
            return type != null && type != ElementId.InvalidElementId ? "T" + IdText(type) : "C" + (element.Category != null ? element.Category.Name : "-");
        }

        /// <summary>
        /// Each coordinate is divided by Tolerance and rounded to a whole number of millimetres,
        /// for example 3.28084 ft becomes 1000. Math.Round rounds halves to even. Two points 0.4 mm
        /// apart can still fall on either side of a rounding boundary and so get different keys.
        /// </summary>
        private static string Round(XYZ p) { return "(" + Snap(p.X) + "," + Snap(p.Y) + "," + Snap(p.Z) + ")"; }

        // Шаг 1 мм.
        private static string Snap(double value) { return Math.Round(value / Tolerance).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Scanned counts every FamilyInstance, whatever its category. ElementCount equals the
        /// number of rows.
        /// </summary>
        private static AlraDex.ModelCheck.Models.CheckResult Mirrored(Document doc) {
            var result = new AlraDex.ModelCheck.Models.CheckResult { Kind = AlraDex.ModelCheck.Models.CheckKind.Mirrored };
            if (doc == null) return result;
            foreach (FamilyInstance instance in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()) {
                result.Scanned++;
                var issue = MirroredIssue(doc, instance);
                if (issue == null) continue;
                result.Issues.Add(issue);
                result.ElementCount++;
            }
            return result;
        }

        // Проверка одного экземпляра без обхода всей модели.
        public static AlraDex.ModelCheck.Models.CheckIssue MirroredIssue(Document doc, FamilyInstance instance) {
            if (doc == null || instance == null) return null;
            bool mirrored;
            // An instance that is invalid, or whose Mirrored flag throws, is treated as not
            // mirrored.
            try { mirrored = instance.IsValidObject && instance.Mirrored; } catch { return null; }
            if (!mirrored) return null;
            var category = instance.Category != null ? instance.Category.Name : "Без категории";
            return new AlraDex.ModelCheck.Models.CheckIssue {
                Group = category, Category = category, Title = NameOf(instance),
                Detail = LevelOf(doc, instance) + " · id " + IdText(instance.Id), Ids = new List<ElementId> { instance.Id } };
        }

        /// <summary>
        /// Scanned counts only the elements that have the mark parameter as a string. Elements
        /// without it are neither scanned nor reported.
        /// </summary>
        private static AlraDex.ModelCheck.Models.CheckResult NoMark(Document doc, string parameterName) {
            var result = new AlraDex.ModelCheck.Models.CheckResult { Kind = AlraDex.ModelCheck.Models.CheckKind.NoMark };
            if (doc == null) return result;
            foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType()) {
                bool scanned;
                var issue = NoMarkIssue(doc, element, parameterName, out scanned);
                if (scanned) result.Scanned++;
                if (issue == null) continue;
                result.Issues.Add(issue);
                result.ElementCount++;
            }
            return result;
        }

        // Проверка одного элемента без обхода всей модели.
        public static AlraDex.ModelCheck.Models.CheckIssue NoMarkIssue(Document doc, Element element, string parameterName, out bool scanned) {
            scanned = false;
            if (doc == null || element == null || element is ElementType) return null;
            try { if (!element.IsValidObject) return null; } catch { return null; }
            if (!IsModelElement(element)) return null;
            bool named = !string.IsNullOrWhiteSpace(parameterName);
            Parameter parameter;
            try {
                // A named lookup uses LookupParameter by name. Otherwise the built-in Mark
                // parameter is used.
                parameter = named ? element.LookupParameter(parameterName) : element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            } catch { return null; }
            // Missing or non-string parameters leave scanned false, so such elements do not count
            // as checked.
            if (parameter == null || parameter.StorageType != StorageType.String) return null;
            scanned = true;
            // A null, empty or whitespace value counts as missing. This includes the null
            // SafeString returns when AsString throws.
            if (!string.IsNullOrWhiteSpace(SafeString(parameter))) return null;
            var category = element.Category != null ? element.Category.Name : "Без категории";
            return new AlraDex.ModelCheck.Models.CheckIssue {
                Group = category, Category = category, Title = NameOf(element),
                Detail = LevelOf(doc, element) + " · id " + IdText(element.Id), Ids = new List<ElementId> { element.Id } };
        }

        // Заголовок и число пересчитываются по текущему списку элементов группы.
        public static void Retitle(Document doc, AlraDex.ModelCheck.Models.CheckIssue issue) {
            // Recomputes the row after its Ids list has changed. The first id drives the title and
            // level. If that element is gone, the title becomes "Элемент" and the detail says "без
            // уровня". RemovableCount is clamped at 0 for an empty list.
            if (doc == null || issue == null) return;
            Element element = null;
            try { element = issue.Ids.Count > 0 ? doc.GetElement(issue.Ids[0]) : null; } catch { }
            issue.Title = NameOf(element);
            issue.Detail = "на одном месте: " + issue.Ids.Count + " шт. · " + (element != null ? LevelOf(doc, element) : "без уровня");
            issue.RemovableCount = Math.Max(0, issue.Ids.Count - 1);
        }

        // В поиске дубликатов участвуют элементы модели вне вариантов проектирования.
        public static bool ConcernsDuplicates(Element element) {
            // Uses the same model-element and design-option filter as Duplicates. If DesignOption
            // throws, the element is included, which matches how Duplicates treats it.
            if (element == null || element is ElementType) return false;
            if (!IsModelElement(element)) return false;
            try { return element.DesignOption == null; } catch { return true; }
        }

        // Имена текстовых параметров из привязок документа.
        public static List<string> TextBindingNames(Document doc) {
            // Collects definitions whose names pass ParamTypes.IsText. Any exception stops the
            // iteration and returns the names gathered up to that point.
            var names = new List<string>();
            if (doc == null) return names;
            try {
                DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
                while (iterator.MoveNext()) {
                    var definition = iterator.Key;
                    if (definition != null && !string.IsNullOrWhiteSpace(definition.Name) && AlraDex.Core.Elements.ParamTypes.IsText(definition)) names.Add(definition.Name);
                }
            } catch {
            }
            return names;
        }

        // Строковые параметры элементов модели.
        public static List<string> TextParameterNames(Document doc) {
            // Sorted and free of duplicates, ignoring case under the current culture.
            var names = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            if (doc == null) return new List<string>();
            var sampled = new HashSet<string>(StringComparer.Ordinal);
            foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType()) {
                if (!IsModelElement(element)) continue;
                // Одного экземпляра на тип достаточно.
                if (!sampled.Add(TypeKey(element))) continue;
                try {
                    foreach (Parameter parameter in element.Parameters) {
                        if (parameter == null || parameter.StorageType != StorageType.String || parameter.Definition == null) continue;
                        var name = parameter.Definition.Name;
                        if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
                    }
                } catch {
                }
            }
            return names.ToList();
        }

        /// <summary>
        /// Accepts an element only if it has a model, non-tag category and either a location or a
        /// bounding box. If the tag check throws, it is ignored.
        /// </summary>
        private static bool IsModelElement(Element element) {
            Category category;
            try { category = element.Category; } catch { return false; }
            if (category == null || category.CategoryType != CategoryType.Model) return false;
            try { if (category.IsTagCategory) return false; } catch { }
            try { if (element.Location != null) return true; } catch { }
            try { return element.get_BoundingBox(null) != null; } catch { return false; }
        }

        /// <summary>
        /// Returns "Category: Name". If the name is empty it returns the category alone, and with
        /// neither it returns "Элемент". Example: category Walls and name Basic 200 give "Walls:
        /// Basic 200".
        /// </summary>
        private static string NameOf(Element element) {
            if (element == null) return "Элемент";
            string name;
            try { name = element.Name; } catch { name = null; }
            var categoryName = element.Category != null ? element.Category.Name : null;
            if (string.IsNullOrEmpty(name)) return categoryName ?? "Элемент";
            return string.IsNullOrEmpty(categoryName) ? name : categoryName + ": " + name;
        }

        private static string NameOf(Document doc, ElementId id) {
            if (doc == null || id == null || id == ElementId.InvalidElementId) return null;
            try { return NameOf(doc.GetElement(id)); } catch { return null; }
        }

        /// <summary>
        /// Any failure to resolve the element or its category yields "Без категории".
        /// </summary>
        private static string CategoryOf(Document doc, ElementId id) {
            if (doc == null || id == null || id == ElementId.InvalidElementId) return "Без категории";
            try { var element = doc.GetElement(id); return element != null && element.Category != null ? element.Category.Name : "Без категории"; } catch { return "Без категории"; }
        }

        /// <summary>
        /// Uses only the element's LevelId. Elements without a valid level id, or whose level does
        /// not resolve, get "без уровня".
        /// </summary>
        private static string LevelOf(Document doc, Element element) {
            try {
                var levelId = element.LevelId;
                if (levelId != null && levelId != ElementId.InvalidElementId) {
                    var level = doc.GetElement(levelId) as Level;
                    if (level != null) return level.Name;
                }
            } catch {
            }
            return "без уровня";
        }

        private static string SafeString(Parameter parameter) {
            try { return parameter.AsString(); } catch { return null; }
        }

        /// <summary>
        /// Writes the numeric id in invariant culture. A null id gives an empty string.
        /// </summary>
        public static string IdText(ElementId id) { return id == null ? string.Empty : ((long)id.Value).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// One millimetre in Revit internal units, which are feet. This is about 0.00328, worked
        /// out once when the class is initialised.
        /// </summary>
        private static readonly double Tolerance = UnitUtils.ConvertToInternalUnits(1d, UnitTypeId.Millimeters);
    }
}
