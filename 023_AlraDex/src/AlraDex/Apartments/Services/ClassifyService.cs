using System;
using System.Collections.Generic;
using Apartments.Core;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using AlraDex.Core;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Разносит квартиры по виду согласно таблицам условий и записывает результат
    /// в параметры помещений.
    /// </summary>
    public static class ClassifyService
    {
        /// <summary>
        /// Текст о том, что в документе нет таблицы условий.
        /// </summary>
        public const string NoTablesText = "Нет ни одной таблицы условий, участвующей в классификации.";

        /// <summary>
        /// Текст о таблице без целевого параметра.
        /// </summary>
        public static string NoTargetText(string table)
        {
            return "«" + table + "»: не указан целевой параметр.";
        }

        /// <summary>
        /// Текст о некорректном условии в строке таблицы.
        /// </summary>
        public static string BadConditionText(string table, int row)
        {
            return "«" + table + "», строка " + row.ToString(CultureInfo.CurrentCulture)
                + ": некорректное значение. Проверьте условия в скобках.";
        }

        /// <summary>
        /// Замечания по включённым таблицам; если включённых таблиц нет — одно замечание об этом.
        /// </summary>
        public static List<ClassifyIssue> TableIssues(IEnumerable<ClassificationTable> tables)
        {
            List<ClassificationTable> active = (tables ?? Enumerable.Empty<ClassificationTable>()).Where(t => t != null && t.Enabled).ToList();
            if (active.Count == 0)
            {
                return new List<ClassifyIssue>
                {
                    new ClassifyIssue(ClassifyIssueKind.NoTables, NoTablesText, null, 0, null, null)
                };
            }
            List<ClassifyIssue> issues = new List<ClassifyIssue>();
            foreach (ClassificationTable table in active)
            {
                issues.AddRange(IssuesOf(table));
            }
            return issues;
        }

        /// <summary>
        /// То, что мешает вычислению таблицы: отсутствие целевого параметра
        /// или неразборчивые условия по помещениям.
        /// </summary>
        private static List<ClassifyIssue> IssuesOf(ClassificationTable table)
        {
            List<ClassifyIssue> issues = new List<ClassifyIssue>();
            if (!HasTarget(table))
            {
                issues.Add(new ClassifyIssue(ClassifyIssueKind.NoTarget, NoTargetText(table.Name), table, 0, null, null));
                return issues;
            }
            int row = 0;
            foreach (ClassificationRow line in table.Rows ?? new List<ClassificationRow>())
            {
                // Row numbers are 1-based and count disabled and null rows too, so they line up
                // with the table as shown to the user.
                row++;
                foreach (ConditionCell cell in line != null ? line.Conditions ?? new List<ConditionCell>() : new List<ConditionCell>())
                {
                    if (cell == null)
                    {
                        continue;
                    }
                    // Only room-containment cells are parsed here; other kinds are checked only at
                    // evaluation time and produce no issue.
                    if (cell.Kind != "Содержит помещение" && cell.Kind != "Не содержит помещение")
                    {
                        continue;
                    }
                    List<RoomCondition> section;
                    string problem;
                    // Empty room cells are skipped because Match treats an empty cell as no
                    // condition.
                    if (!string.IsNullOrWhiteSpace(cell.Value) && !RoomConditions.TryParse(cell.Value, out section, out problem))
                    {
                        issues.Add(new ClassifyIssue(ClassifyIssueKind.BadCondition, BadConditionText(table.Name, row), table, row, null, cell));
                    }
                }
            }
            return issues;
        }

        /// <summary>Указан ли параметр, в который таблица записывает результат.</summary>
        private static bool HasTarget(ClassificationTable table)
        {
            return table != null && !string.IsNullOrWhiteSpace(table.TargetParameter);
        }

        private static void AddAll(IList<ClassifyIssue> target, IEnumerable<ClassifyIssue> issues)
        {
            if (target == null)
            {
                return;
            }
            foreach (ClassifyIssue issue in issues)
            {
                target.Add(issue);
            }
        }

        /// <summary>Одна строка плана: квартира, в какой параметр что пишем и как было.</summary>
        public class ClassifyPlan
        {
            /// <summary>The apartment this row would update.</summary>
            public ApartmentEntry Apartment { get; set; }

            /// <summary>Name of the classification table that produced the value.</summary>
            public string Table { get; set; }

            /// <summary>Target parameter that would be written.</summary>
            public string Parameter { get; set; }

            /// <summary>Current value of the parameter, for the operator's reference.</summary>
            public string Was { get; set; }

            /// <summary>Value that would be written; empty when no table matched.</summary>
            public string Now { get; set; }

            /// <summary>Whether a row of some table actually applies.</summary>
            public bool Matched { get; set; }

            /// <summary>
            /// Отличается ли новое значение от текущего.
            /// </summary>
            public bool Changed
            {
                get { return !string.Equals(Was, Now, StringComparison.Ordinal); }
            }

            /// <summary>Подпись квартиры.</summary>
            public string Display
            {
                get
                {
                    if (Apartment == null)
                    {
                        return string.Empty;
                    }
                    return Apartment.Display;
                }
            }

            /// <summary>Параметр, прежнее и новое значение одной строкой.</summary>
            public string Detail
            {
                get { return Parameter + "  ·  было: " + (string.IsNullOrWhiteSpace(Was) ? "пусто" : Was) + "  ·  станет: " + (string.IsNullOrWhiteSpace(Now) ? "пусто" : Now); }
            }

            public override string ToString()
            {
                return Display;
            }
        }

        /// <summary>
        /// Plans the classification of every apartment against every enabled table.
        /// </summary>
        /// <param name="doc">Открытый документ; <c>null</c> — план пуст.</param>
        /// <param name="apartments">Квартиры, кандидаты на классификацию.</param>
        /// <param name="source">Какие таблицы участвуют и чем считается площадь.</param>
        /// <param name="settings">Ограничение по назначению помещений.</param>
        /// <param name="includeLocked">Классифицировать ли заблокированные квартиры.</param>
        /// <param name="problems">
        /// Приёмник замечаний по таблицам; <c>null</c> — замечания не собираются.
        /// </param>
        /// <returns>
        /// По одной строке на каждую пару «квартира + целевой параметр» — в том числе когда ни одна строка таблицы не подошла.
        /// </returns>
        public static List<ClassifyPlan> Plan(Document doc, IList<ApartmentEntry> apartments, SourceSet source,
            ApartmentsSettings settings, bool includeLocked, IList<ClassifyIssue> problems)
        {
            List<ClassifyPlan> plan = new List<ClassifyPlan>();
            if (doc == null || apartments == null || source == null || settings == null)
            {
                return plan;
            }

            // An empty source set leads to the single no-tables issue; tables without a target are
            // reported via IssuesOf and then skipped.
            List<ClassificationTable> active = source.Tables.Where(t => t.Enabled).ToList();
            if (active.Count == 0)
            {
                // Issues are gathered for each table only once, before its apartments are
                // evaluated, so they do not repeat per apartment.
                AddAll(problems, TableIssues(active));
                return plan;
            }
            HashSet<string> allowed = null;
            if (!settings.ClassifyAnyPurpose)
            {
                // Purpose matching ignores case in the current culture; room purposes are trimmed
                // before lookup, but the configured purposes are not.
                allowed = new HashSet<string>(settings.Purposes, StringComparer.CurrentCultureIgnoreCase);
            }

            foreach (ClassificationTable table in active)
            {
                AddAll(problems, IssuesOf(table));
                if (!HasTarget(table))
                {
                    continue;
                }
                foreach (ApartmentEntry apartment in apartments)
                {
                    if (apartment == null)
                    {
                        continue;
                    }
                    if (apartment.Locked && !includeLocked)
                    {
                        continue;
                    }
                    if (allowed != null && !HasAllowedPurpose(apartment, allowed))
                    {
                        continue;
                    }
                    string result = Evaluate(table, apartment, source, doc);
                    plan.Add(new ClassifyPlan
                    {
                        Apartment = apartment,
                        Table = table.Name,
                        Parameter = table.TargetParameter,
                        Was = Read(doc, apartment, table.TargetParameter),
                        Now = result ?? string.Empty,
                        Matched = result != null
                    });
                }
            }
            // Several enabled tables may target the same parameter; without resolving, Apply would
            // write each of their rows in turn and the last table processed would overwrite
            // earlier matches regardless of whether it matched.
            return Resolve(plan);
        }

        /// <summary>
        /// Оставляет одну строку на пару «квартира + параметр», сохраняя порядок первого появления.
        /// Более поздняя строка заменяет прежнюю, если только она не подошла, а прежняя подошла.
        /// </summary>
        private static List<ClassifyPlan> Resolve(List<ClassifyPlan> plan)
        {
            // Keys compare with the current culture, so an apartment key and parameter name pair
            // differing only in culture-equivalent characters lands on one row. The ":::"
            // separator keeps "A" + "B:C" apart from "A:B" + "C" only while keys themselves hold
            // no ":::".
            Dictionary<string, ClassifyPlan> winners = new Dictionary<string, ClassifyPlan>(StringComparer.CurrentCulture);
            List<string> order = new List<string>();
            foreach (ClassifyPlan p in plan)
            {
                string key = (p.Apartment != null ? p.Apartment.Key : string.Empty) + ":::" + p.Parameter;
                ClassifyPlan existing;
                if (!winners.TryGetValue(key, out existing))
                {
                    winners[key] = p;
                    order.Add(key);
                    continue;
                }
                // A later table's match always wins over an earlier one, and a later non-match
                // replaces an earlier non-match. Example: tables T1 matches "2К", T2 matches
                // nothing, T3 matches "3К" for the same parameter; the surviving row is T3 with
                // "3К". With T1 matching and T2 not, T1 stays.
                if (p.Matched || !existing.Matched)
                {
                    winners[key] = p;
                }
            }
            // Output order follows the first appearance of each key, so the preview keeps
            // table-then-apartment order even when a later table supplies the winning row.
            return order.Select(k => winners[k]).ToList();
        }

        /// <summary>Есть ли у какого-либо помещения квартиры назначение из списка разрешённых (без учёта регистра).</summary>
        private static bool HasAllowedPurpose(ApartmentEntry apartment, ISet<string> purposes)
        {
            return apartment.Rooms.Any(r => !string.IsNullOrWhiteSpace(r.Purpose) && purposes.Contains(r.Purpose.Trim()));
        }

        /// <summary>
        /// Текущее значение параметра — берётся у первого найденного в документе помещения квартиры.
        /// </summary>
        public static string Read(Document doc, ApartmentEntry apartment, string parameter)
        {
            if (apartment == null || apartment.Rooms.Count == 0)
            {
                return string.Empty;
            }
            // Rooms no longer present in the document are skipped; when none remain, the current
            // value reads as empty.
            foreach (RoomEntry entry in apartment.Rooms)
            {
                Room room = doc.GetElement(entry.Id) as Room;
                if (room == null)
                {
                    continue;
                }
                return ParamService.GetText(room, parameter) ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Evaluates one classification table against an apartment; every enabled row is checked
        /// and the last matching row's result is returned. Returns <c>null</c> when no row matches.
        /// Empty condition cells are ignored — those conditions do not apply.
        /// </summary>
        /// <param name="source">Current source set, needed to resolve area-type conditions.</param>
        /// <param name="table">Таблица, по строкам которой вычисляем результат.</param>
        /// <param name="apartment">Квартира, проверяемая по строкам таблицы.</param>
        /// <param name="doc">Документ, из которого берутся параметры помещений.</param>
        public static string Evaluate(ClassificationTable table, ApartmentEntry apartment, SourceSet source, Document doc)
        {
            string result = null;
            // Every enabled row is checked with no early exit, so row order matters: a later
            // matching row overrides an earlier one. A row with no conditions, or only empty
            // cells, matches every apartment.
            foreach (ClassificationRow row in table.Rows.Where(r => r != null && r.Enabled))
            {
                if ((row.Conditions ?? new List<ConditionCell>()).All(c => Match(c, apartment, source, doc)))
                {
                    result = row.Result;
                }
            }
            return result;
        }

        /// <summary>
        /// Whether one condition cell holds для квартиры. Пустую ячейку условие не накладывает.
        /// </summary>
        private static bool Match(ConditionCell condition, ApartmentEntry apartment, SourceSet source, Document doc)
        {
            if (condition == null || string.IsNullOrWhiteSpace(condition.Value))
            {
                return true;
            }
            string value = condition.Value.Trim();
            switch (condition.Kind)
            {
                case "Количество жилых комнат":
                    // An unparsable count becomes -1, which never equals a real room count, so a
                    // bad value makes the row fail instead of matching apartments with zero rooms.
                    return Int(value) == apartment.LivingRooms;
                case "Количество уровней":
                    return Int(value) == apartment.LevelCount;
                case "Минимальная площадь":
                    // An unparsable area becomes 0, so a bad minimum always passes and a bad
                    // maximum passes only for apartments whose area is at most 0.
                    return AreaFor(condition, apartment, source, doc) >= Double(value);
                case "Максимальная площадь":
                    return AreaFor(condition, apartment, source, doc) <= Double(value);
                case "Содержит помещение":
                {
                    List<RoomCondition> section;
                    string problem;
                    // A room condition that fails to parse makes the cell fail, so the row cannot
                    // match; the same text is reported by IssuesOf as a bad condition.
                    return RoomConditions.TryParse(value, out section, out problem) && RoomConditions.ContainsAll(apartment.Rooms, section);
                }
                case "Не содержит помещение":
                {
                    List<RoomCondition> section;
                    string problem;
                    return RoomConditions.TryParse(value, out section, out problem) && RoomConditions.NoneOf(apartment.Rooms, section);
                }
                case "Антресоль":
                {
                    // Any value starting with "д" in either case, "1" or "true" asks for a
                    // mezzanine; every other non-empty value asks for its absence, so an
                    // unrecognised value still constrains the row.
                    bool wanted = value.StartsWith("д", StringComparison.CurrentCultureIgnoreCase) || value == "1"
                        || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                    return apartment.Rooms.Any(r => r.Mezzanine) == wanted;
                }
                case "Параметр помещения":
                {
                    // The split is limited to two parts so a value that itself contains "=" stays
                    // whole. A cell without "=" never matches.
                    string[] pair = value.Split(new[] { '=' }, 2);
                    if (pair.Length < 2)
                    {
                        return false;
                    }
                    string paramName = pair[0].Trim();
                    string wantedValue = pair[1].Trim();
                    // Условие выполнено, когда у каждого помещения квартиры параметр равен значению.
                    return apartment.Rooms.Count > 0 && apartment.Rooms.All(r => ParamEquals(doc, r, paramName, wantedValue));
                }
                default:
                    // Неизвестный вид условия выборку не ограничивает.
                    return true;
            }
        }

        /// <summary>
        /// Значение параметра помещения совпадает с ожидаемым (без регистра, обрезанное по краям).
        /// Помещение, не найденное в документе, даёт пустое значение.
        /// </summary>
        private static bool ParamEquals(Document doc, RoomEntry entry, string paramName, string wanted)
        {
            Room room = doc != null && entry != null ? doc.GetElement(entry.Id) as Room : null;
            string value = room != null ? ParamService.GetText(room, paramName) : null;
            return string.Equals((value ?? string.Empty).Trim(), wanted, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Площадь квартиры для условия: выбранный вид площади, иначе числовой параметр первого
        /// помещения, в котором он найден; без источника — общая площадь.
        /// </summary>
        private static double AreaFor(ConditionCell condition, ApartmentEntry apartment, SourceSet source, Document doc)
        {
            AreaPickKind fallback = source != null ? source.TypeArea : AreaPickKind.Total;
            AreaPickKind pick;
            // A recognised area kind is used directly; otherwise the cell's source text is treated
            // as a room parameter name.
            if (AreaPresets.TryParsePreset(condition.AreaSource, fallback, out pick))
            {
                return CalcService.TypeArea(apartment, pick);
            }
            string parameter = (condition.AreaSource ?? string.Empty).Trim();
            if (parameter.Length == 0 || doc == null)
            {
                return CalcService.TypeArea(apartment, AreaPickKind.Total);
            }
            foreach (RoomEntry entry in apartment.Rooms)
            {
                Room room = doc.GetElement(entry.Id) as Room;
                double area;
                if (room != null && ParamService.TryGetNumber(room, parameter, true, out area))
                {
                    return area;
                }
            }
            // When no room has the parameter as a number, the area is 0; a minimum condition then
            // fails for any positive bound.
            return 0d;
        }

        /// <summary>Условие с числом: количество жилых комнат или уровней, граница площади.</summary>
        public static bool IsNumericKind(string kind)
        {
            return kind == ConditionKinds.LivingRooms || kind == ConditionKinds.Levels
                || kind == ConditionKinds.MinArea || kind == ConditionKinds.MaxArea;
        }

        /// <summary>
        /// Разбирается ли значение условия: целое не меньше нуля для счётных видов, число для
        /// площадей. Пустое значение и прочие виды допустимы.
        /// </summary>
        public static bool IsValidCondition(string kind, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            if (kind == ConditionKinds.LivingRooms || kind == ConditionKinds.Levels) return Int(value.Trim()) >= 0;
            if (kind == ConditionKinds.MinArea || kind == ConditionKinds.MaxArea)
            {
                double number;
                string text = value.Trim();
                return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number)
                    || double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            }
            return true;
        }

        /// <summary>Целое из текста; <c>-1</c>, если не разбирается.</summary>
        private static int Int(string value)
        {
            int number;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out number))
            {
                return -1;
            }
            return number;
        }

        /// <summary>Число из текста в текущей культуре или с точкой; <c>0</c>, если не разбирается.</summary>
        private static double Double(string value)
        {
            double number;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
            {
                return number;
            }
            // Lets "45.5" parse under a culture that uses a comma separator; "45,5" is also
            // normalised to the invariant form.
            if (double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            return 0d;
        }

        /// <summary>
        /// Publishes the plan. An apartment counts as updated only when at least one of its room
        /// writes succeeds. Per-room failures surface as write failures in the result.
        /// </summary>
        /// <param name="doc">Документ, в котором нужно записать результат.</param>
        /// <param name="plan">План классификации, полученный через <see cref="Plan"/>.</param>
        public static OperationResult Apply(Document doc, IList<ClassifyPlan> plan)
        {
            OperationResult result = new OperationResult();
            if (doc == null || plan == null || plan.Count == 0)
            {
                return result;
            }
            using (Transaction tx = ApiContext.Begin(doc, "AlraDex: классификация квартир"))
            {
                foreach (ClassifyPlan item in plan)
                {
                    if (item.Apartment == null)
                    {
                        continue;
                    }
                    bool landed = false;
                    foreach (RoomEntry entry in item.Apartment.Rooms)
                    {
                        // Rooms missing from the document are skipped without being counted as a
                        // failure.
                        Room room = doc.GetElement(entry.Id) as Room;
                        if (room != null && ParamService.Set(room, item.Parameter, item.Now, result))
                        {
                            result.Rooms++;
                            landed = true;
                        }
                    }
                    if (landed)
                    {
                        result.Apartments++;
                    }
                }
                string reason;
                // Counts gathered before the commit are discarded if Revit rolls back; the
                // returned result then holds only the rollback failure.
                if (!ApiContext.Commit(tx, out reason))
                {
                    return new OperationResult { Failures = { ApiContext.RolledBack("Revit отменил запись, модель не изменена.", reason) } };
                }
            }
            return result;
        }
    }
}
