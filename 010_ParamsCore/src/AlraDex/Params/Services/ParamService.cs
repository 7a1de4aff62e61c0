/*
 * Reads, sums, copies, replaces and numbers Revit parameter values for a set of elements. Collect
 * gathers the elements from the selection or a category, and Parameters and Sums scan their
 * parameters by name. Replacement and numbering first build PreviewRow lists without touching the
 * model: ReadValues feeds ReplaceIn, and Sort feeds PreviewNumbering. Apply then writes those rows
 * inside one transaction, looking each element up again by Id. Copy writes straight from a
 * reference element in its own transaction, and Find, keyed by parameter name, is the lookup
 * shared by every path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Params.Models;
using ApplyResult = ParamsCore.ChangeCounts;
using NumberOrder = ParamsCore.ArrangeOrder;
using ParamOption = ParamsCore.ParamRow;
using ParamSource = ParamsCore.SelectionSource;
using PreviewRow = ParamsCore.ChangeRow;

namespace AlraDex.Params.Services
{
    /// <summary>
    /// Работа с параметрами: выбор элементов, сбор модельных параметров, сводная
    /// ведомость, копирование значений, замена и нумерация.
    /// </summary>
    public static class ParamService
    {
        /// <summary>Элементы, по которым собирается ведомость, согласно выбранному источнику.</summary>
        public static List<Element> Collect(UIDocument uidoc, ParamSource source, ElementId categoryId)
        {
            // An empty list, not null, is returned for a missing document, a failed selection read
            // or an unusable category.
            var elements = new List<Element>();
            if (uidoc == null || uidoc.Document == null)
                return elements;
            var doc = uidoc.Document;
            if (source == ParamSource.Selection)
            {
                ICollection<ElementId> ids;
                // Reading the selection can throw; in that case nothing is collected.
                try { ids = uidoc.Selection.GetElementIds(); }
                catch { return elements; }
                foreach (var id in ids)
                {
                    // Ids whose elements no longer resolve are dropped, so the result can be
                    // shorter than the selection.
                    var element = doc.GetElement(id);
                    if (element != null)
                        elements.Add(element);
                }
                return elements;
            }
            // Both category sources need a real category id; without one the result is empty.
            if (categoryId == null || categoryId == ElementId.InvalidElementId)
                return elements;
            // CategoryOnView limits the collector to elements in the active view; any other
            // non-selection source scans the whole document.
            var collector = source == ParamSource.CategoryOnView
                ? new FilteredElementCollector(doc, doc.ActiveView.Id)
                : new FilteredElementCollector(doc);
            // Element types are excluded, so only instances of the category are listed.
            try { elements.AddRange(collector.OfCategoryId(categoryId).WhereElementIsNotElementType()); }
            catch { }
            return elements;
        }

        /// <summary>Категории модели, по которым можно выбрать всю категорию.</summary>
        public static List<Category> ModelCategories(Document doc)
        {
            var result = new List<Category>();
            if (doc == null)
                return result;
            try
            {
                // Категории могут повторять названия. Оставляем одну.
                var names = new HashSet<string>(StringComparer.Ordinal);
                // Only model categories are kept. When two share a name, the first one met wins,
                // because HashSet.Add returns false for the repeat.
                foreach (Category category in doc.Settings.Categories)
                    if (category != null && category.CategoryType == CategoryType.Model && names.Add(category.Name))
                        result.Add(category);
            }
            catch { }
            // Sorting by the current culture gives the order a user expects in a list.
            return result.OrderBy(c => c.Name, StringComparer.CurrentCulture).ToList();
        }

        /// <summary>
        /// Полный список параметров выбранных элементов с количеством, где встречается
        /// параметр. В список попадают только параметры указанного хранения, а у выбранных
        /// элементов параметра может не быть вовсе: сверяется каждый элемент.
        /// </summary>
        public static List<ParamOption> Parameters(IList<Element> elements, params StorageType[] storages)
        {
            // Parameters are merged by name, so same-named parameters from different elements form
            // one row.
            var map = new Dictionary<string, ParamOption>(StringComparer.CurrentCulture);
            if (elements == null)
                return new List<ParamOption>();
            foreach (var element in elements)
            {
                IList<Parameter> parameters;
                // Elements whose parameter list cannot be read are skipped and not reported.
                try { parameters = element.GetOrderedParameters(); }
                catch { continue; }
                foreach (var parameter in parameters)
                {
                    if (parameter == null || parameter.Definition == null)
                        continue;
                    // An empty storages array means there is no storage filter, so every storage
                    // type is accepted.
                    if (storages.Length > 0 && !storages.Contains(parameter.StorageType))
                        continue;
                    var name = parameter.Definition.Name;
                    if (string.IsNullOrEmpty(name))
                        continue;
                    ParamOption option;
                    // The row's Storage and starting ReadOnly flag come from the first element
                    // where the name appears.
                    if (!map.TryGetValue(name, out option))
                        option = map[name] = new ParamOption
                        {
                            Name = name,
                            Storage = parameter.StorageType,
                            ReadOnly = parameter.IsReadOnly
                        };
                    option.Count++;
                    // Параметр считается только для чтения, лишь когда это верно для всех
                    // элементов с таким именем: иначе запись перебила бы часть выбранных.
                    if (!parameter.IsReadOnly)
                        option.ReadOnly = false;
                }
            }
            return map.Values.OrderBy(o => o.Name, StringComparer.CurrentCulture).ToList();
        }

        /// <summary>Параметр с таким именем у элемента; если есть несколько, возвращается первый.</summary>
        public static Parameter Find(Element element, string name)
        {
            if (element == null || string.IsNullOrEmpty(name))
                return null;
            try
            {
                // GetParameters can return several parameters that share the name; only the first
                // is used.
                var found = element.GetParameters(name);
                return found != null && found.Count > 0 ? found[0] : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Сводная ведомость: для каждого имени параметра количество элементов, где он есть,
        /// и сумма по этим элементам. Суммируются только числовые параметры.
        /// </summary>
        public static List<SumRow> Sums(Document doc, IList<Element> elements)
        {
            // No document or no elements gives an empty ledger.
            var rows = new List<SumRow>();
            if (doc == null || elements == null || elements.Count == 0)
                return rows;
            // Four name-keyed collections run in step: totals and counts for every numeric
            // occurrence, lengths holding the first data type found for a double parameter, and
            // integers marking names seen with integer storage.
            var totals = new Dictionary<string, double>(StringComparer.CurrentCulture);
            var counts = new Dictionary<string, int>(StringComparer.CurrentCulture);
            var lengths = new Dictionary<string, ForgeTypeId>(StringComparer.CurrentCulture);
            // Имена, у которых встретилось целое: их сумма печатается без дробной части.
            var integers = new HashSet<string>(StringComparer.CurrentCulture);
            foreach (var element in elements)
            {
                IList<Parameter> parameters;
                try { parameters = element.GetOrderedParameters(); }
                catch { continue; }
                foreach (var parameter in parameters)
                {
                    if (parameter == null || parameter.Definition == null)
                        continue;
                    double value;
                    // Only double and integer storage are summed; string and element-id parameters
                    // are skipped and never appear in the result.
                    if (parameter.StorageType == StorageType.Double)
                        value = parameter.AsDouble();
                    else if (parameter.StorageType == StorageType.Integer)
                        value = parameter.AsInteger();
                    else
                        continue;
                    var name = parameter.Definition.Name;
                    if (string.IsNullOrEmpty(name))
                        continue;
                    double current;
                    // Doubles are added in Revit internal units, so two length values of 3.0 and
                    // 2.5 feet give 5.5 before formatting.
                    totals[name] = totals.TryGetValue(name, out current) ? current + value : value;
                    int count;
                    counts[name] = counts.TryGetValue(name, out count) ? count + 1 : 1;
                    // Once a name is seen with integer storage it stays in integers, and its total
                    // is later rounded and printed without decimals, even if other elements store
                    // it as a double.
                    if (parameter.StorageType == StorageType.Integer)
                        integers.Add(name);
                    else if (!lengths.ContainsKey(name))
                    {
                        // Only the first data type obtained for a name is kept; later elements
                        // with the same name reuse it.
                        var data = ParamTypes.DataType(parameter.Definition);
                        if (data != null)
                            lengths[name] = data;
                    }
                }
            }
            // Rows come out sorted by name. The counts entry always exists, because it is written
            // in the same step as totals.
            foreach (var pair in totals.OrderBy(p => p.Key, StringComparer.CurrentCulture))
                rows.Add(new SumRow
                {
                    Name = pair.Key,
                    Count = counts[pair.Key],
                    Total = integers.Contains(pair.Key)
                        ? Math.Round(pair.Value).ToString("0", CultureInfo.CurrentCulture)
                        : FormatValue(doc, lengths.ContainsKey(pair.Key) ? lengths[pair.Key] : null,
                                      pair.Value)
                });
            return rows;
        }

        /// <summary>
        /// Сумма в единицах проекта; если тип данных неизвестен или не форматируется,
        /// выводится просто число.
        /// </summary>
        private static string FormatValue(Document doc, ForgeTypeId dataType, double value)
        {
            if (dataType != null)
            {
                // The total is formatted with the document's unit settings; if formatting throws,
                // the plain number below is used.
                try { return UnitFormatUtils.Format(doc.GetUnits(), dataType, value, false); }
                catch { }
            }
            // Example: 5.5 prints as "5.5" and 1.23456 as "1.235", with the current culture's
            // decimal separator.
            return value.ToString("0.###", CultureInfo.CurrentCulture);
        }

        /// <summary>Значение параметра текстом, как его видит пользователь.</summary>
        public static string ValueText(Parameter parameter)
        {
            if (parameter == null)
                return string.Empty;
            // Any exception while reading gives an empty string instead of propagating.
            try
            {
                // String parameters return their raw text, with null turned into an empty string.
                if (parameter.StorageType == StorageType.String)
                    return parameter.AsString() ?? string.Empty;
                // For other storage types the Revit display string is preferred; the branches
                // below only run when it is empty.
                var text = parameter.AsValueString();
                if (!string.IsNullOrEmpty(text))
                    return text;
                if (parameter.StorageType == StorageType.Integer)
                    return parameter.AsInteger().ToString(CultureInfo.CurrentCulture);
                if (parameter.StorageType == StorageType.ElementId)
                    return parameter.AsValueString() ?? string.Empty;
                // Doubles fall back to at most three decimals, in internal units.
                return parameter.AsDouble().ToString("0.###", CultureInfo.CurrentCulture);
            }
            catch { return string.Empty; }
        }

        /// <summary>Скопировать значения параметров с эталона на остальные элементы.</summary>
        public static ApplyResult Copy(Document doc, Element source, IList<Element> targets,
                                       IList<string> names)
        {
            var result = new ApplyResult();
            // Any missing argument returns a zero result without opening a transaction.
            if (doc == null || source == null || targets == null || names == null)
                return result;
            // All writes share one transaction, so a failed commit discards every change made by
            // the loops below.
            using (var tx = ApiContext.Begin(doc, "AlraDex: копировать значения"))
            {
                foreach (var target in targets)
                {
                    // The reference element is skipped when it is also in the target list.
                    if (target.Id == source.Id)
                        continue;
                    foreach (var name in names)
                    {
                        // A name missing on the reference is skipped silently; only problems on
                        // the target side are recorded as failures.
                        var from = Find(source, name);
                        if (from == null)
                            continue;
                        var to = Find(target, name);
                        // Failure lines read as "name → label · id N: reason", so each points at
                        // one parameter of one element.
                        var head = name + " → " + DescribeWithId(target) + ": ";
                        if (to == null)
                            result.Failures.Add(head + "у элемента нет такого параметра");
                        else if (to.IsReadOnly)
                            result.Failures.Add(head + "параметр только для чтения");
                        else if (from.StorageType != to.StorageType)
                            result.Failures.Add(head + "у параметра другой тип значения, чем у эталона");
                        else
                            try
                            {
                                // An exception on one parameter is caught and recorded, so the
                                // remaining names and elements are still processed in the same
                                // transaction.
                                if (CopyValue(from, to))
                                    result.Changed++;
                                else
                                    result.Failures.Add(head + "Revit не принял значение");
                            }
                            catch (Exception ex) { result.Failures.Add(head + RevitErrors.Explain(ex)); }
                    }
                }
                string error;
                // If the commit does not succeed, nothing was written: the count is reset to 0,
                // and one rolled-back message is added after the per-item failures.
                if (!ApiContext.Commit(tx, out error))
                {
                    result.Changed = 0;
                    result.Failures.Add(ApiContext.RolledBack("Revit отменил изменение, модель не изменена.", error));
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the reference value with the getter that matches its storage type. False means a
        /// storage mismatch, an unsupported storage type, or that Set rejected the value.
        /// </summary>
        private static bool CopyValue(Parameter from, Parameter to)
        {
            if (from.StorageType != to.StorageType)
                return false;
            switch (from.StorageType)
            {
                case StorageType.String:
                    // A null string is written as empty text.
                    return to.Set(from.AsString() ?? string.Empty);
                case StorageType.Integer:
                    return to.Set(from.AsInteger());
                case StorageType.Double:
                    return to.Set(from.AsDouble());
                case StorageType.ElementId:
                    return to.Set(from.AsElementId());
                default:
                    return false;
            }
        }

        /// <summary>
        /// Собрать текущие значения текстового параметра у элементов, в том же порядке,
        /// что и элементы. Сбор и замена разведены, чтобы предпросмотр считался из уже
        /// собранных значений.
        /// </summary>
        public static List<PreviewRow> ReadValues(IList<Element> elements, string name)
        {
            var rows = new List<PreviewRow>();
            // A missing list or parameter name returns an empty list.
            if (elements == null || string.IsNullOrEmpty(name))
                return rows;
            foreach (var element in elements)
            {
                // Elements without the parameter, or where it is not stored as a string, get no
                // row. The rows can therefore be fewer than the elements but keep their relative
                // order.
                var parameter = Find(element, name);
                // Только текстовые параметры.
                if (parameter == null || parameter.StorageType != StorageType.String)
                    continue;
                // The element label is captured now, so the later replacement and preview need no
                // Revit access.
                rows.Add(new PreviewRow
                {
                    Id = element.Id,
                    Element = Describe(element),
                    OldValue = parameter.AsString() ?? string.Empty
                });
            }
            return rows;
        }

        /// <summary>
        /// Заменить подстроку в уже собранных значениях: возвращаются только строки,
        /// значения которых изменятся, в исходном порядке.
        /// </summary>
        public static List<PreviewRow> ReplaceIn(IList<PreviewRow> values, string find, string replace,
                                                 bool caseSensitive, bool regex, out string error)
        {
            error = null;
            var rows = new List<PreviewRow>();
            // An empty search string gives no rows and no error.
            if (values == null || string.IsNullOrEmpty(find))
                return rows;
            Regex expression = null;
            // In regex mode the pattern is compiled once; a bad pattern returns an empty list,
            // with the message in error.
            if (regex)
                try
                {
                    // Regex.Replace treats $ in the replacement as a group substitution: pattern
                    // (\d+) with replacement N$1 turns "12" into "N12".
                    expression = new Regex(find, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
                }
                catch (Exception ex)
                {
                    error = "Неверное регулярное выражение: " + RevitErrors.Explain(ex);
                    return rows;
                }
            // Plain mode compares ordinally, and ignoring case uses OrdinalIgnoreCase rather than
            // culture rules.
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            foreach (var value in values)
            {
                var old = value.OldValue ?? string.Empty;
                var upper = expression != null
                    ? expression.Replace(old, replace ?? string.Empty)
                    : ReplaceText(old, find, replace ?? string.Empty, comparison);
                // Rows whose text would not change are dropped, so the result lists only real
                // edits.
                if (upper == old)
                    continue;
                rows.Add(new PreviewRow
                {
                    Id = value.Id,
                    Element = value.Element,
                    OldValue = old,
                    NewValue = upper
                });
            }
            return rows;
        }

        /// <summary>Заменить подстроку в текстовом параметре у элементов.</summary>
        public static List<PreviewRow> PreviewReplace(IList<Element> elements, string name, string find,
                                                      string replace, bool caseSensitive, bool regex,
                                                      out string error)
        {
            // error is set first, so the early return leaves it null.
            error = null;
            if (elements == null || string.IsNullOrEmpty(name))
                return new List<PreviewRow>();
            // The same result comes from calling ReadValues once and then ReplaceIn for each new
            // search, which avoids rereading the model.
            return ReplaceIn(ReadValues(elements, name), find, replace, caseSensitive, regex, out error);
        }

        /// <summary>
        /// Последовательная замена подстроки: проход идёт по исходному тексту, и
        /// вставку не перебирают: замена «a»→«aa» без того росла бы без предела.
        /// </summary>
        private static string ReplaceText(string source, string find, string replace,
                                          StringComparison comparison)
        {
            if (string.IsNullOrEmpty(source))
                return source;
            var result = new System.Text.StringBuilder(source.Length);
            var start = 0;
            while (true)
            {
                // Precondition: find must be non-empty, or IndexOf keeps matching at start and
                // start never advances. ReplaceIn guards against this.
                var index = source.IndexOf(find, start, comparison);
                if (index < 0)
                {
                    result.Append(source, start, source.Length - start);
                    break;
                }
                result.Append(source, start, index - start).Append(replace);
                // The scan resumes after the match in the source and never inside inserted text:
                // "aXa" with "a"→"aa" gives "aaXaa".
                start = index + find.Length;
            }
            return result.ToString();
        }

        /// <summary>
        /// Нумерация: порядок определяется order, номер собирается из префикса, суффикса и
        /// числа с ведущими нулями (или просто целым числом, если параметр целочисленный).
        /// </summary>
        public static List<PreviewRow> PreviewNumbering(Document doc, IList<Element> elements, string name,
                                                        string prefix, string suffix, int start, int step,
                                                        int digits, NumberOrder order)
        {
            var rows = new List<PreviewRow>();
            // A missing list or parameter name returns an empty preview.
            if (elements == null || string.IsNullOrEmpty(name))
                return rows;
            var number = start;
            // Elements are visited in the order chosen by Sort.
            foreach (var element in Sort(elements, order))
            {
                var parameter = Find(element, name);
                // Missing or read-only parameters, and storage other than string or integer, are
                // skipped without using up a number, so the numbering has no gaps.
                if (parameter == null || parameter.IsReadOnly)
                    continue;
                if (parameter.StorageType != StorageType.String && parameter.StorageType != StorageType.Integer)
                    continue;
                var integer = parameter.StorageType == StorageType.Integer;
                // Integer targets get the bare number, and text targets get prefix, zero-padded
                // number and suffix. With start 1, step 2, digits 3 and prefix "A-", the values
                // are "A-001" and then "A-003". Digits below 1 still print one digit. Invariant
                // culture keeps the text readable by Apply's invariant int.TryParse.
                var upper = integer
                    ? number.ToString(CultureInfo.InvariantCulture)
                    : (prefix ?? string.Empty) + number.ToString(new string('0', Math.Max(1, digits)),
                        CultureInfo.InvariantCulture) + (suffix ?? string.Empty);
                rows.Add(new PreviewRow
                {
                    Id = element.Id,
                    Element = Describe(element),
                    OldValue = ValueText(parameter),
                    NewValue = upper,
                    IntegerTarget = integer
                });
                number += step;
            }
            return rows;
        }

        /// <summary>
        /// Порядок выбранных элементов для нумерации: точки считаются один раз на элемент,
        /// а порядок по выбранному режиму подбирает модель.
        /// </summary>
        private static IEnumerable<Element> Sort(IList<Element> elements, NumberOrder order)
        {
            // Шаг ряда 1000 мм: близкие по оси точки одного ряда считаются вместе.
            var band = UnitUtils.ConvertToInternalUnits(1000, UnitTypeId.Millimeters);
            // Level elevations are read once for all elements and reused by FloorOf.
            var levels = LevelHeights(elements);
            var points = new List<NumberingPoint>(elements.Count);
            foreach (var element in elements)
            {
                // Each element's point and floor are computed once here, not inside every sort
                // comparison.
                var p = PointOf(element);
                // A name is filled in only for ByName ordering, since no other order reads it.
                points.Add(new NumberingPoint(p.X, p.Y, p.Z, FloorOf(element, p, levels),
                    order == NumberOrder.ByName ? Describe(element) : null));
            }
            // Подбор порядка вынесен в модель, без типов Revit.
            return NumberingOrder.Arrange(points, order, band).Select(index => elements[index]);
        }

        /// <summary>
        /// Высоты уровней, по возрастанию. Повторяющиеся высоты оставляются: лишнее место
        /// не мешает выбору этажа.
        /// </summary>
        private static List<double> LevelHeights(IList<Element> elements)
        {
            var levels = new List<double>();
            // Levels are read from the first element's document; an empty list gives no levels.
            var doc = elements.Count > 0 ? elements[0].Document : null;
            if (doc == null)
                return levels;
            try
            {
                foreach (Element element in new FilteredElementCollector(doc).OfClass(typeof(Level)))
                {
                    var level = (Level)element;
                    // Elevations are collected unsorted, and duplicates stay.
                    levels.Add(level.ProjectElevation);
                }
            }
            catch { }
            // Ascending order is needed by FloorOf, which keeps the last level that is not above
            // the element.
            levels.Sort();
            return levels;
        }

        /// <summary>
        /// Этаж элемента: отметка привязанного уровня; если привязки нет, последний уровень,
        /// отметка которого не выше самого элемента. Элемент ниже всех уровней получает
        /// нижний уровень.
        /// </summary>
        private static double FloorOf(Element element, XYZ at, List<double> levels)
        {
            try
            {
                // An element bound to a level takes that level's elevation directly, whatever its
                // own Z.
                var level = element.LevelId != null && element.LevelId != ElementId.InvalidElementId
                    ? element.Document.GetElement(element.LevelId) as Level
                    : null;
                if (level != null)
                    return level.ProjectElevation;
            }
            catch { }
            // With no levels, every unbound element gets floor 0.
            if (levels.Count == 0)
                return 0;
            var floor = levels[0];
            foreach (var elevation in levels)
            {
                // A tolerance of 0.001 internal units lets an element sitting on a level count as
                // on it. With levels 0, 9.84 and 19.69, Z 10.0 gives 9.84, and Z −2 keeps
                // levels[0], which is 0.
                if (elevation <= at.Z + 0.001)
                    floor = elevation;
            }
            return floor;
        }

        /// <summary>Точка элемента для порядка обхода: расположение там, где оно есть.</summary>
        private static XYZ PointOf(Element element)
        {
            try
            {
                // Point-located elements use their point, and curve-located ones use the curve's
                // start.
                if (element.Location is LocationPoint point)
                    return point.Point;
                if (element.Location is LocationCurve curve && curve.Curve != null)
                    return curve.Curve.GetEndPoint(0);
            }
            catch { }
            // Elements without a usable location, or whose location throws, sort as if they were
            // at the origin.
            return XYZ.Zero;
        }

        /// <summary>Записать рассчитанные значения в параметр выбранных элементов.</summary>
        public static ApplyResult Apply(Document doc, IList<PreviewRow> rows, string name)
        {
            var result = new ApplyResult();
            // With nothing to write, a zero result is returned without opening a transaction.
            if (doc == null || rows == null || rows.Count == 0 || string.IsNullOrEmpty(name))
                return result;
            using (var tx = ApiContext.Begin(doc, "AlraDex: записать параметр"))
            {
                foreach (var row in rows)
                {
                    // Elements are looked up again by Id, because preview rows hold no Revit
                    // objects; the element or parameter may have changed since the preview.
                    var element = doc.GetElement(row.Id);
                    var parameter = Find(element, name);
                    if (parameter == null)
                    {
                        result.Failures.Add(row.Element + ": параметра больше нет");
                        continue;
                    }
                    if (parameter.IsReadOnly)
                    {
                        result.Failures.Add(row.Element + ": параметр только для чтения");
                        continue;
                    }
                    try
                    {
                        bool accepted;
                        // For integer storage, NewValue must parse as an invariant-culture
                        // integer, which integer rows from PreviewNumbering do. Text such as
                        // "A-001" is recorded as a failure.
                        if (parameter.StorageType == StorageType.Integer)
                        {
                            int number;
                            if (!int.TryParse(row.NewValue, NumberStyles.Integer,
                                              CultureInfo.InvariantCulture, out number))
                            {
                                result.Failures.Add(row.Element + ": «" + row.NewValue + "» не целое число, а параметр целочисленный");
                                continue;
                            }
                            accepted = parameter.Set(number);
                        }
                        else
                            accepted = parameter.Set(row.NewValue ?? string.Empty);
                        if (accepted)
                            result.Changed++;
                        else
                            result.Failures.Add(row.Element + ": Revit не принял значение");
                    }
                    catch (Exception ex) { result.Failures.Add(row.Element + ": " + RevitErrors.Explain(ex)); }
                }
                string error;
                // As in Copy, a failed commit means nothing was written, so Changed is reset and
                // the rollback is reported.
                if (!ApiContext.Commit(tx, out error))
                {
                    result.Changed = 0;
                    result.Failures.Add(ApiContext.RolledBack("Revit отменил изменение, модель не изменена.", error));
                }
            }
            return result;
        }

        /// <summary>Подпись элемента: категория и имя.</summary>
        public static string Describe(Element element)
        {
            if (element == null)
                return "Элемент";
            string name;
            try { name = element.Name; }
            catch { name = null; }
            string category = element.Category != null ? element.Category.Name : null;
            // Labels read "Walls: Basic" when both parts exist, only the category when the name is
            // empty, only the name when there is no category, and "Элемент" when neither exists.
            if (string.IsNullOrEmpty(name))
                return category ?? "Элемент";
            return string.IsNullOrEmpty(category) ? name : category + ": " + name;
        }

        /// <summary>То же с идентификатором элемента.</summary>
        public static string DescribeWithId(Element element)
        {
            // Example result: "Walls: Basic  ·  id 12345".
            return element == null ? "Элемент" : Describe(element) + "  ·  id " + IdToString(element.Id);
        }

        public static string IdToString(ElementId id)
        {
            // A null id prints as "?"; otherwise its numeric Value is used.
            return id == null ? "?" : id.Value.ToString();
        }

        /// <summary>Строка сводной ведомости: имя параметра, количество элементов и сумма.</summary>
        public class SumRow : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Backing fields let the setters skip notification when a value is unchanged.
            /// </summary>
            private int _count;
            private string _total;

            public override string ToString() => Name ?? string.Empty;
            public string Name { get; set; }

            /// <summary>Элементов с параметром.</summary>
            public int Count
            {
                get { return _count; }
                set
                {
                    if (_count == value)
                        return;
                    _count = value;
                    Notify("Count");
                    // Detail is computed from Count, so its change is announced too.
                    Notify("Detail");
                }
            }

            /// <summary>Сумма с единицами.</summary>
            public string Total
            {
                get { return _total; }
                set
                {
                    if (_total == value)
                        return;
                    _total = value;
                    Notify("Total");
                }
            }

            /// <summary>Подпись строки.</summary>
            public string Display
            {
                get { return Name; }
            }

            public string Detail
            {
                get { return "элементов: " + Count; }
            }

            /// <summary>Перенять количество и сумму из свежего результата.</summary>
            public void Update(SumRow fresh)
            {
                if (fresh == null)
                    return;
                // Assigning through the properties raises notifications only for values that
                // differ, and keeps this instance, including its Name.
                Count = fresh.Count;
                Total = fresh.Total;
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            private void Notify(string name)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
    }
}
