/*
 * Decides which quick actions a report row offers and prepares the text and choice lists behind
 * them, without touching Revit. The For* methods turn an issue kind and a few flags into a
 * FixActions bit set joined with |, and optional flags are added only when their bool is true. The
 * helpers normalise text through Clean, which trims and maps null to empty. They build
 * deduplicated purpose, name and value lists and the matrix rows to append. They also produce the
 * conditions of a new classification row from the kinds a table already uses.
 */
using System;
using System.Collections.Generic;
using Apartments.Core;
using System.Linq;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Какие быстрые действия предлагать в отчёте. Только выбор, без Revit.
    /// </summary>
    public static class QuickFixRules
    {
        public const string NumberingHeldNote = "квартира заблокирована, номер сохраняется";
        public const string NoMatchNote = "ни одна строка не подошла";

        /// <summary>
        /// Example: IdConflict with levelsOnly true gives Show|Split|MultiLevel; Unplaced is the
        /// only kind that offers Delete without Show.
        /// </summary>
        public static FixActions ForCheck(IssueKind kind, bool levelsOnly, bool matrixPurpose)
        {
            switch (kind)
            {
                case IssueKind.IdConflict:
                    return FixActions.Show | FixActions.Split
                        | (levelsOnly ? FixActions.MultiLevel : FixActions.None);
                case IssueKind.Unplaced:
                    return FixActions.Delete;
                case IssueKind.NotEnclosed:
                case IssueKind.Redundant:
                    return FixActions.Show;
                case IssueKind.NoPurposeParameter:
                    return FixActions.Show | FixActions.CreateParams;
                case IssueKind.PurposeUnreadable:
                    return FixActions.Show | FixActions.OpenParams;
                case IssueKind.PurposeEmpty:
                case IssueKind.PurposeUnknown:
                    // PurposeEmpty and PurposeUnknown share one set; the matrix option is added
                    // only when matrixPurpose is true.
                    return FixActions.Show | FixActions.Purpose
                        | (matrixPurpose ? FixActions.PurposeByMatrix : FixActions.None);
                case IssueKind.NoName:
                    return FixActions.Show | FixActions.Name;
                case IssueKind.NotInMatrix:
                    return FixActions.Show | FixActions.AddToMatrix;
                default:
                    return FixActions.Show;
            }
        }

        /// <summary>
        /// AddToMatrix is offered only for the two matrix issues, and only when canAdd is true;
        /// every other issue gets Show alone.
        /// </summary>
        public static FixActions ForAssembly(AssemblyIssue issue, bool canAdd)
        {
            switch (issue)
            {
                case AssemblyIssue.MembersInMatrix:
                case AssemblyIssue.MatrixNotMatched:
                    return FixActions.Show | (canAdd ? FixActions.AddToMatrix : FixActions.None);
                default:
                    return FixActions.Show;
            }
        }

        /// <summary>
        /// A conflict wins over every other flag. Otherwise declined adds Purpose on its own.
        /// failed adds one of three actions in priority order: namedMissing, then badRow, then
        /// unnamedMissing. Example: declined, failed and badRow set with namedMissing clear gives
        /// Show|Purpose|OpenMatrix.
        /// </summary>
        public static FixActions ForCalc(bool conflict, bool levelsOnly, bool declined,
            bool failed, bool namedMissing, bool unnamedMissing, bool badRow)
        {
            if (conflict)
                return FixActions.Show | FixActions.Split | (levelsOnly ? FixActions.MultiLevel : FixActions.None);
            FixActions f = FixActions.Show;
            if (declined) f |= FixActions.Purpose;
            if (failed) { if (namedMissing) f |= FixActions.AddToMatrix; else if (badRow) f |= FixActions.OpenMatrix; else if (unnamedMissing) f |= FixActions.OpenCheck; }
            return f;
        }

        /// <summary>
        /// Groups issue kinds: 1 for the two purpose kinds, 2 for NoName, 3 for NotInMatrix, and 0
        /// for a kind with no group.
        /// </summary>
        public static int Family(IssueKind kind)
        {
            switch (kind)
            {
                case IssueKind.PurposeEmpty:
                case IssueKind.PurposeUnknown:
                    return 1;
                case IssueKind.NoName:
                    return 2;
                case IssueKind.NotInMatrix:
                    return 3;
                default:
                    return 0;
            }
        }

        /// <summary>Пункты одного дела.</summary>
        public static bool SameFamily(IssueKind a, IssueKind b)
        {
            // Family 0 is excluded, so two ungrouped kinds never match, even when they are equal.
            // Example: PurposeEmpty with PurposeUnknown gives true, and Unplaced with Unplaced
            // gives false.
            return Family(a) != 0 && Family(a) == Family(b);
        }

        /// <summary>
        /// Что класть в поле назначения: у пустого — предложенное, у неизвестного —
        /// предложенное, а без него что стояло. У прочих дел поля нет.
        /// </summary>
        public static string StartText(IssueKind kind, string current, string suggestion)
        {
            // The suggestion is trimmed first. A whitespace-only suggestion therefore counts as
            // absent, and PurposeUnknown falls back to the trimmed current value.
            string sug = Clean(suggestion);
            switch (kind)
            {
                case IssueKind.PurposeEmpty:
                    return sug;
                case IssueKind.PurposeUnknown:
                    return sug.Length > 0 ? sug : Clean(current);
                default:
                    return string.Empty;
            }
        }

        /// <summary>Пишем только когда текст есть и отличается от записанного.</summary>
        public static bool CanWrite(string text, string current)
        {
            string t = Clean(text);
            // Both sides are trimmed and compared ordinally, so case matters. Example: "Kitchen "
            // against "Kitchen" gives false, and "kitchen" against "Kitchen" gives true. A null
            // current allows any non-blank text.
            return t.Length > 0 && (current == null || !string.Equals(t, Clean(current), StringComparison.Ordinal));
        }

        public static string Clean(string text)
        {
            // Every comparison in this class goes through this trim, so leading and trailing
            // spaces never make two values differ.
            return (text ?? string.Empty).Trim();
        }

        /// <summary>Два способа разойтись, их выбирает человек, а не код.</summary>
        public static string ConflictAdvice(bool levelsOnly)
        {
            // levelsOnly selects the two-option advice that also mentions the multi-level merge.
            if (levelsOnly)
                return "Копия этажа или одна квартира на нескольких уровнях. «Развести» даст копиям новый ID,"
                    + " «В многоуровневую» запишет помещения одной квартирой.";
            return "«Развести» даст новый ID квартирам, созданным позже. Квартира, созданная раньше, сохранит ID.";
        }

        /// <summary>
        /// Варианты назначения: из квартир, из допустимых и из строк матрицы, без повторов.
        /// </summary>
        public static List<string> PurposeChoices(IEnumerable<string> apartments,
            IEnumerable<string> allowed, IEnumerable<string> matrix)
        {
            var result = new List<string>();
            // Case-insensitive, so the first spelling met is kept and later ones that differ only
            // in case are dropped.
            var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

            // Blank values and values already seen in an earlier source are skipped, so apartments
            // take priority over allowed values, and both take priority over matrix values.
            void Take(IEnumerable<string> values)
            {
                foreach (string v in values ?? Enumerable.Empty<string>())
                {
                    string t = Clean(v);
                    if (t.Length == 0 || !seen.Add(t)) continue;
                    result.Add(t);
                }
            }

            Take(apartments);
            Take(allowed);
            // Matrix entries are split with SplitList and sorted by current culture before
            // deduplication; the apartment and allowed lists keep the order they were given in.
            Take((matrix ?? Enumerable.Empty<string>())
                .SelectMany(p => ApartmentsSettings.SplitList(p))
                .OrderBy(p => p, StringComparer.CurrentCulture));
            return result;
        }

        /// <summary>Имена строк матрицы, кроме шаблонов с «*».</summary>
        public static List<string> NameChoices(IEnumerable<string> matrixNames)
        {
            // Trimmed names ending in "*" and blank names are dropped. Case-insensitive Distinct
            // keeps the first spelling, and the result is sorted by current culture.
            return (matrixNames ?? Enumerable.Empty<string>())
                .Select(Clean)
                .Where(n => n.Length > 0 && !n.EndsWith("*", StringComparison.Ordinal))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>
        /// Назначение строки помещения: только то, где оно отличается от назначения квартиры.
        /// </summary>
        public static string MatrixPurposeFor(string roomPurpose, IEnumerable<string> apartmentPurposes)
        {
            string purpose = Clean(roomPurpose);
            if (purpose.Length == 0) return string.Empty;
            // Example: room purpose "Kitchen" with apartment purposes [" kitchen "] gives an empty
            // string, because the comparison is trimmed and ignores case.
            bool same = (apartmentPurposes ?? Enumerable.Empty<string>())
                .Any(p => string.Equals(Clean(p), purpose, StringComparison.CurrentCultureIgnoreCase));
            return same ? string.Empty : purpose;
        }

        /// <summary>
        /// Строки, дописываемые в матрицу, без тех, что в ней уже есть.
        /// </summary>
        public static List<MatrixRow> NewMatrixRows(
            IEnumerable<KeyValuePair<string, string>> wanted,
            IEnumerable<MatrixRow> existing,
            IEnumerable<string> apartmentPurposes)
        {
            // Materialised once, because MatrixPurposeFor enumerates it again for every wanted
            // pair.
            var purposes = (apartmentPurposes ?? Enumerable.Empty<string>()).ToList();
            // Seeded with the keys of existing rows. Adding the new keys to the same set also
            // removes repeats within wanted itself, ignoring case.
            var had = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (MatrixRow row in existing ?? Enumerable.Empty<MatrixRow>())
                if (row != null) had.Add(MatrixKey(row.Name, row.Purpose));
            var added = new List<MatrixRow>();
            foreach (KeyValuePair<string, string> pair in wanted ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                string name = Clean(pair.Key);
                if (name.Length == 0) continue;
                // The purpose becomes empty when it matches an apartment purpose. Two wanted pairs
                // with the same name then collapse into one row.
                string purpose = MatrixPurposeFor(pair.Value, purposes);
                // Add returns false for a key already present, so the pair is skipped.
                if (!had.Add(MatrixKey(name, purpose))) continue;
                added.Add(new MatrixRow { Name = name, Purpose = purpose });
            }
            return added;
        }

        static string MatrixKey(string name, string purpose)
        {
            // The newline separator keeps the name and purpose apart in the key. Without it, "ab"
            // with "c" and "a" with "bc" would give the same key.
            return Clean(name) + "\n" + Clean(purpose);
        }

        /// <summary>
        /// Строка поиска по добавленным строкам: одно имя ищется, несколько разных имён — нет.
        /// </summary>
        public static string SearchFor(IList<MatrixRow> added)
        {
            if (added == null || added.Count == 0) return string.Empty;
            // Example: rows "Kitchen" and "kitchen" give "Kitchen" (the first spelling), while
            // "Kitchen" and "Hall" give an empty string.
            List<string> names = added.Select(r => Clean(r.Name)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
            return names.Count == 1 ? names[0] : string.Empty;
        }

        /// <summary>
        /// Пояснение заблокированной квартире в нумерации.
        /// </summary>
        public static string NumberingLockedNote(bool numberSkipped)
        {
            // numberSkipped selects between a note about the number and a note about the rooms.
            return numberSkipped ? "квартира заблокирована, номер не запишется"
                : "квартира заблокирована, её помещения не меняются";
        }

        /// <summary>
        /// Что предложить по отчёту нумерации: развести копии ID, ввести значение или открыть редактор.
        /// </summary>
        public static FixActions ForNumbering(bool conflict, bool levelsOnly, bool prefixMixed, bool prefixWritable, bool locked, bool numberSkipped)
        {
            // A conflict overrides everything else. Value needs the prefix to be mixed and
            // writable and the apartment to be unlocked. OpenEditor needs a lock plus either a
            // skipped number or a mixed prefix. Example: locked with a mixed prefix gives
            // Show|OpenEditor, without Value.
            if (conflict)
                return FixActions.Show | FixActions.Split | (levelsOnly ? FixActions.MultiLevel : FixActions.None);
            FixActions f = FixActions.Show
                | (prefixMixed && prefixWritable && !locked ? FixActions.Value : FixActions.None);
            if (locked && (numberSkipped || prefixMixed))
                f |= FixActions.OpenEditor;
            return f;
        }

        /// <summary>Текст разбора нумерации.</summary>
        public static string NumberingConflictNote(bool levelsOnly)
        {
            return "не нумеруется: ID у двух квартир одинаковый. " + ConflictAdvice(levelsOnly);
        }

        /// <summary>
        /// Варианты поля ввода: что чаще, то и наверху, при равном счёте — первым встреченное.
        /// </summary>
        public static List<string> ValueChoices(IEnumerable<string> values)
        {
            // Counting is case-sensitive under current culture. firsts keeps each value once, in
            // the order it first appeared.
            var counts = new Dictionary<string, int>(StringComparer.CurrentCulture);
            var firsts = new List<string>();
            foreach (string raw in values ?? Enumerable.Empty<string>())
            {
                string v = Clean(raw);
                if (v.Length == 0) continue;
                if (counts.TryGetValue(v, out int c)) counts[v] = c + 1;
                else { counts[v] = 1; firsts.Add(v); }
            }
            // Each value is paired with its first index, which breaks ties between equal counts.
            // Example: ["b","a","a","b"] gives b, a, since both count 2 and b came first.
            return firsts
                .Select((text, index) => new KeyValuePair<string, int>(text, index))
                .OrderByDescending(p => counts[p.Key])
                .ThenBy(p => p.Value)
                .Select(p => p.Key)
                .ToList();
        }

        /// <summary>
        /// ClassifyRow is offered only for a plan that matched no row.
        /// </summary>
        public static FixActions ForClassifyPlan(bool matched)
        {
            return FixActions.Show | (matched ? FixActions.None : FixActions.ClassifyRow);
        }

        /// <summary>
        /// Unlike ForCheck, an unlisted kind here gets no actions at all, not even Show.
        /// </summary>
        public static FixActions ForClassifyIssue(ClassifyIssueKind kind, bool levelsOnly, bool anyTables)
        {
            switch (kind)
            {
                case ClassifyIssueKind.Conflict:
                    return FixActions.Show | FixActions.Split
                        | (levelsOnly ? FixActions.MultiLevel : FixActions.None);
                case ClassifyIssueKind.NoTables:
                    // Таблиц нет вовсе: создаёт одну; есть, но выключены: включает.
                    return anyTables ? FixActions.EnableTables : FixActions.NewTable;
                case ClassifyIssueKind.NoTarget:
                case ClassifyIssueKind.BadCondition:
                    return FixActions.OpenTable;
                default:
                    return FixActions.None;
            }
        }

        /// <summary>Текст разбора классификации.</summary>
        public static string ClassifyConflictText(string key, bool levelsOnly)
        {
            // The key is trimmed before it is quoted.
            return "ID «" + Clean(key) + "» у двух квартир одинаковый, они не классифицируются. "
                + ConflictAdvice(levelsOnly);
        }

        /// <summary>
        /// Условия новой строки классификации: те же виды условий, что уже есть в таблице,
        /// со значениями из расчёта квартиры.
        /// </summary>
        public static List<ConditionCell> ClassifyRowConditions(ClassificationTable table, int livingRooms, int levels, bool mezzanine)
        {
            // Condition kinds are kept in the order they are first met across all rows, without
            // repeats.
            var kinds = new List<string>();
            var area = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (ClassificationRow row in (table != null ? table.Rows : null) ?? new List<ClassificationRow>())
            {
                var conds = (row != null ? row.Conditions : null) ?? new List<ConditionCell>();
                foreach (ConditionCell c in conds)
                {
                    string kind = c != null ? c.Kind : null;
                    if (string.IsNullOrWhiteSpace(kind)) continue;
                    if (!kinds.Contains(kind)) kinds.Add(kind);
                    // Источник площади — за каждым видом отдельно.
                    if (IsAreaKind(kind) && !area.ContainsKey(kind) && !string.IsNullOrWhiteSpace(c.AreaSource)) area[kind] = c.AreaSource;
                }
            }
            // With no rows or no conditions, the new row falls back to a single living-room count
            // condition.
            if (kinds.Count == 0) kinds.Add("Количество жилых комнат");

            var cells = new List<ConditionCell>();
            foreach (string kind in kinds)
            {
                var cell = new ConditionCell { Kind = kind, Value = string.Empty };
                if (area.TryGetValue(kind, out string a)) cell.AreaSource = a;
                switch (kind)
                {
                    case "Количество жилых комнат":
                        // Counts are clamped at 0 and written with invariant culture. Example:
                        // livingRooms -1 becomes "0".
                        cell.Value = Math.Max(0, livingRooms).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "Количество уровней":
                        cell.Value = Math.Max(0, levels).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "Антресоль":
                        cell.Value = mezzanine ? "да" : "нет";
                        // Kinds not listed here, such as the area kinds, keep an empty value but
                        // still carry their area source.
                        break;
                }
                cells.Add(cell);
            }
            return cells;
        }

        static bool IsAreaKind(string kind)
        {
            // Exact, case-sensitive match on the two area kind names.
            return kind == "Минимальная площадь" || kind == "Максимальная площадь";
        }
    }
}
