/*
 * Maps detected problems to combinations of EditorAction flags and supplies the texts and
 * candidate lists the editor shows beside them. Most string helpers go through Normalize, which
 * turns null into empty and trims, so null and whitespace-only inputs behave like empty ones. In
 * every action builder that takes a conflict, the conflict decides the result alone. Optional
 * actions such as Renumber, Suggest or Regroup are added only when the caller's flag allows them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ApartmentImport;
using AlraDex.Apartments.Models;
using Messages = LocalizedText.Messages;

namespace ApartmentCalc
{
    /// <summary>
    /// Подбирает действия редактора для найденных проблем и готовит тексты и списки для них.
    /// </summary>
    public static class ProblemActionFactory
    {
        public const string NumberingHeldNote = "квартира заблокирована, номер сохраняется";

        public const string NoMatchNote = "ни одна строка не подошла";

        /// <summary>
        /// Builds the action set for one room problem. Unplaced rooms get Delete without Show, and
        /// any value not listed falls back to Show alone.
        /// </summary>
        public static EditorAction ForRoomProblem(RoomProblem problem, bool canRenumber, bool canSuggest)
        {
            switch (problem)
            {
                case RoomProblem.IdConflict:
                    return EditorAction.Show | EditorAction.ResolveConflict | (canRenumber ? EditorAction.Renumber : EditorAction.None);
                case RoomProblem.Unplaced:
                    return EditorAction.Delete;
                case RoomProblem.NotEnclosed:
                case RoomProblem.Redundant:
                    return EditorAction.Show;
                case RoomProblem.NoPurposeParameter:
                    return EditorAction.Show | EditorAction.CreateParams;
                case RoomProblem.PurposeUnreadable:
                    return EditorAction.Show | EditorAction.OpenParams;
                case RoomProblem.PurposeEmpty:
                case RoomProblem.PurposeUnknown:
                    return EditorAction.Show | EditorAction.Purpose | (canSuggest ? EditorAction.Suggest : EditorAction.None);
                case RoomProblem.NoName:
                    return EditorAction.Show | EditorAction.Name;
                case RoomProblem.NotInMatrix:
                    return EditorAction.Show | EditorAction.AddToMatrix;
                default:
                    return EditorAction.Show;
            }
        }

        /// <summary>
        /// Only the too-many-apartments and over-budget kinds can offer Regroup, and only when
        /// canRegroup is set; every other kind just shows.
        /// </summary>
        public static EditorAction ForProblemKind(ProblemKind kind, bool canRegroup)
        {
            if (kind == ProblemKind.TooManyApartments || kind == ProblemKind.OverBudget)
            {
                return EditorAction.Show | (canRegroup ? EditorAction.Regroup : EditorAction.None);
            }

            return EditorAction.Show;
        }

        /// <summary>
        /// A conflict returns at once and ignores the other flags. Otherwise Purpose is added for a
        /// wrong purpose. A row missing from the matrix gets one remedy, chosen in this order:
        /// AddToMatrix, then OpenMatrix, then OpenCheck, else nothing extra. Example: notInMatrix
        /// with canAddToMatrix false, hasMatrix false and hasCheck true gives Show | OpenCheck.
        /// </summary>
        public static EditorAction ForPurposeRow(
            bool conflict,
            bool canRenumber,
            bool purposeWrong,
            bool notInMatrix,
            bool canAddToMatrix,
            bool hasCheck,
            bool hasMatrix)
        {
            if (conflict)
            {
                return EditorAction.Show | EditorAction.ResolveConflict | (canRenumber ? EditorAction.Renumber : EditorAction.None);
            }

            EditorAction action = EditorAction.Show;
            if (purposeWrong)
            {
                action |= EditorAction.Purpose;
            }

            if (notInMatrix)
            {
                if (canAddToMatrix)
                {
                    action |= EditorAction.AddToMatrix;
                }
                else if (hasMatrix)
                {
                    action |= EditorAction.OpenMatrix;
                }
                else if (hasCheck)
                {
                    action |= EditorAction.OpenCheck;
                }
            }

            return action;
        }

        /// <summary>Группа проблемы: 1 — назначение, 2 — номер, 3 — матрица, 0 — без группы.</summary>
        public static int GroupOf(RoomProblem problem)
        {
            switch (problem)
            {
                case RoomProblem.PurposeEmpty:
                case RoomProblem.PurposeUnknown:
                    return 1;
                case RoomProblem.NoName:
                    return 2;
                case RoomProblem.NotInMatrix:
                    return 3;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Group 0 never matches, even itself, so SameGroup(Redundant, Redundant) is false.
        /// PurposeEmpty and PurposeUnknown do share group 1.
        /// </summary>
        public static bool SameGroup(RoomProblem first, RoomProblem second)
        {
            return GroupOf(first) != 0 && GroupOf(first) == GroupOf(second);
        }

        /// <summary>
        /// For an empty purpose the trimmed proposal is returned even if it is empty. For an
        /// unknown purpose an empty proposal falls back to the trimmed current value. Every other
        /// problem gets an empty string. Example: PurposeUnknown with proposal "  " and current "
        /// Kitchen " returns "Kitchen".
        /// </summary>
        public static string SuggestedValue(RoomProblem problem, string currentValue, string proposal)
        {
            string proposed = Normalize(proposal);
            switch (problem)
            {
                case RoomProblem.PurposeEmpty:
                    return proposed;
                case RoomProblem.PurposeUnknown:
                    if (proposed.Length <= 0)
                    {
                        return Normalize(currentValue);
                    }

                    return proposed;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// An empty new value is never a change, and a null old value makes any non-empty new value
        /// a change. Otherwise trimmed values are compared ordinally, so case counts: "A " against
        /// "a" is a change, " A" against "A" is not.
        /// </summary>
        public static bool IsChange(string newValue, string oldValue)
        {
            string value = Normalize(newValue);
            if (value.Length == 0)
            {
                return false;
            }

            return oldValue == null || !string.Equals(value, Normalize(oldValue), StringComparison.Ordinal);
        }

        public static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        public static string YesNo(bool value)
        {
            if (!value)
            {
                return Messages.No();
            }

            return Messages.Yes();
        }

        /// <summary>
        /// Объединяет значения без повторов: сначала два списка по порядку, затем значения из
        /// списков-строк по алфавиту.
        /// </summary>
        public static List<string> MergeCandidates(IEnumerable<string> first, IEnumerable<string> second, IEnumerable<string> lists)
        {
            var result = new List<string>();
            // One seen-set spans all three sources, so the earliest spelling wins and later
            // case-insensitive duplicates are dropped. Only values split from the list strings are
            // sorted, and they always come after the first two sources.
            var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            AddDistinct(first, seen, result);
            AddDistinct(second, seen, result);
            AddDistinct(
                (lists ?? Enumerable.Empty<string>())
                    .SelectMany(list => ApartmentsSettings.SplitList(list))
                    .OrderBy(value => value, StringComparer.CurrentCulture),
                seen,
                result);
            return result;
        }

        public static List<string> CleanList(IEnumerable<string> values)
        {
            // Trims each value and drops empty ones and those ending in the excluded suffix. It
            // then keeps the first of each case-insensitive duplicate and sorts the result by
            // current culture.
            return (values ?? Enumerable.Empty<string>())
                .Select(Normalize)
                .Where(value => value.Length > 0 && !value.EndsWith(Messages.ExcludedSuffix(), StringComparison.Ordinal))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(value => value, StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>Назначение, если его нет среди исключённых; иначе пустая строка.</summary>
        public static string PurposeOutsideList(string purpose, IEnumerable<string> excluded)
        {
            string normalized = Normalize(purpose);
            if (normalized.Length == 0)
            {
                return string.Empty;
            }

            // Excluded items are trimmed and compared case-insensitively; a null excluded list
            // excludes nothing.
            if (!(excluded ?? Enumerable.Empty<string>()).Any(item => string.Equals(Normalize(item), normalized, StringComparison.CurrentCultureIgnoreCase)))
            {
                return normalized;
            }

            return string.Empty;
        }

        /// <summary>Новые строки матрицы из пар «имя — назначение», которых в матрице ещё нет.</summary>
        public static List<MatrixRow> NewMatrixRows(
            IEnumerable<KeyValuePair<string, string>> pairs,
            IEnumerable<MatrixRow> existingRows,
            IEnumerable<string> excludedPurposes)
        {
            // Materialised once because PurposeOutsideList walks it again for every pair.
            List<string> excluded = (excludedPurposes ?? Enumerable.Empty<string>()).ToList();
            var known = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (MatrixRow row in existingRows ?? Enumerable.Empty<MatrixRow>())
            {
                if (row == null)
                {
                    continue;
                }

                // Each existing row is keyed by its name with each of its purposes. A row with no
                // purposes gets the name with an empty purpose, so a new pair whose purpose is
                // empty or excluded matches it.
                List<string> purposes = MatrixOperations.Purposes(row);
                if (purposes.Count == 0)
                {
                    known.Add(RowKey(row.Name, string.Empty));
                }

                foreach (string purpose in purposes)
                {
                    known.Add(RowKey(row.Name, purpose));
                }
            }

            var result = new List<MatrixRow>();
            foreach (KeyValuePair<string, string> pair in pairs ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                string name = Normalize(pair.Key);
                if (name.Length == 0)
                {
                    continue;
                }

                string purpose = PurposeOutsideList(pair.Value, excluded);
                // Add both tests and records the key, so duplicates within the input also yield
                // one row. Example: ("Hall", "Lobby") and ("hall", "lobby") give a single row,
                // because the set ignores case. An excluded purpose arrives here as empty.
                if (known.Add(RowKey(name, purpose)))
                {
                    result.Add(new MatrixRow { Name = name, Purpose = purpose });
                }
            }

            return result;
        }

        private static string RowKey(string name, string purpose)
        {
            // Both parts are trimmed; case is ignored by the set that stores the key, not here.
            return Normalize(name) + Messages.KeySeparator() + Normalize(purpose);
        }

        /// <summary>Общее имя строк, если оно у всех одно; иначе пустая строка.</summary>
        public static string CommonName(IList<MatrixRow> rows)
        {
            if (rows == null || rows.Count == 0)
            {
                return string.Empty;
            }

            // Names are trimmed and compared case-insensitively, so "Hall" and " hall" count as
            // one name, and the first spelling is returned.
            List<string> names = rows
                .Select(row => Normalize(row.Name))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            if (names.Count != 1)
            {
                return string.Empty;
            }

            return names[0];
        }

        public static string EnabledText(bool enabled)
        {
            if (!enabled)
            {
                return Messages.Disabled();
            }

            return Messages.Enabled();
        }

        public static EditorAction ForValueRow(
            bool conflict,
            bool canRenumber,
            bool valueDiffers,
            bool writable,
            bool hasEditor,
            bool editorNeeded)
        {
            // Without a conflict, a direct Value edit is offered only for a differing, writable
            // value with no editor. When an editor exists, OpenEditor is offered instead if it is
            // needed or the value differs, so the two never appear together.
            if (conflict)
            {
                return EditorAction.Show | EditorAction.ResolveConflict | (canRenumber ? EditorAction.Renumber : EditorAction.None);
            }

            EditorAction action = EditorAction.Show;
            if (valueDiffers && writable && !hasEditor)
            {
                action |= EditorAction.Value;
            }

            if (hasEditor && (editorNeeded || valueDiffers))
            {
                action |= EditorAction.OpenEditor;
            }

            return action;
        }

        public static string LabeledYesNo(bool value)
        {
            return Messages.FlagLabel() + YesNo(value);
        }

        /// <summary>Значения без повторов: сначала самые частые, при равенстве — в порядке появления.</summary>
        public static List<string> ByFrequency(IEnumerable<string> values)
        {
            // Unlike the other helpers here, counting uses a case-sensitive culture comparer, so
            // "Hall" and "hall" are tallied separately.
            var counts = new Dictionary<string, int>(StringComparer.CurrentCulture);
            var order = new List<string>();
            foreach (string item in values ?? Enumerable.Empty<string>())
            {
                string value = Normalize(item);
                if (value.Length == 0)
                {
                    continue;
                }

                if (counts.TryGetValue(value, out int count))
                {
                    counts[value] = count + 1;
                }
                else
                {
                    counts[value] = 1;
                    order.Add(value);
                }
            }

            // Sorts by count, descending, and then by first-seen index. Example: a, b, b, c, a, b
            // gives b (3), a (2), c (1).
            return order
                .Select((value, index) => new KeyValuePair<string, int>(value, index))
                .OrderByDescending(pair => counts[pair.Key])
                .ThenBy(pair => pair.Value)
                .Select(pair => pair.Key)
                .ToList();
        }

        public static EditorAction ForNumbering(bool numberHeld)
        {
            EditorAction action = EditorAction.Show;
            // HoldNumber is offered only while the number is not already held.
            if (!numberHeld)
            {
                action |= EditorAction.HoldNumber;
            }

            return action;
        }

        public static EditorAction ForCondition(ConditionProblem problem, bool canRenumber, bool tablesExist)
        {
            switch (problem)
            {
                case ConditionProblem.Conflict:
                    return EditorAction.Show | EditorAction.ResolveConflict | (canRenumber ? EditorAction.Renumber : EditorAction.None);
                // NoTables offers NewTable when no tables exist and EnableTables otherwise;
                // neither result includes Show, and unlisted problems get None.
                case ConditionProblem.NoTables:
                    if (!tablesExist)
                    {
                        return EditorAction.NewTable;
                    }

                    return EditorAction.EnableTables;
                case ConditionProblem.NoTarget:
                case ConditionProblem.BadCondition:
                    return EditorAction.OpenTable;
                default:
                    return EditorAction.None;
            }
        }

        public static string DescribeValue(string value, bool flag)
        {
            return Messages.ValueLabel() + Normalize(value) + Messages.FlagSeparator() + YesNo(flag);
        }

        /// <summary>
        /// Условия по всем видам из таблицы: счётчики и признак подставляются значениями,
        /// у площадных видов сохраняется первый найденный источник площади.
        /// </summary>
        public static List<ConditionModel> BuildConditions(ConditionTable table, int roomCount, int levelCount, bool flag)
        {
            // Kinds keep first-seen order, using ordinal List.Contains. A null table, row or
            // condition list counts as empty.
            var kinds = new List<string>();
            var areaSources = new Dictionary<string, string>(StringComparer.Ordinal);
            List<ClassificationRowModel> rows = table?.Rows ?? new List<ClassificationRowModel>();
            foreach (ClassificationRowModel row in rows)
            {
                List<ConditionModel> conditions = row?.Conditions ?? new List<ConditionModel>();
                foreach (ConditionModel condition in conditions)
                {
                    string kind = condition?.Kind;
                    if (string.IsNullOrWhiteSpace(kind))
                    {
                        continue;
                    }

                    if (!kinds.Contains(kind))
                    {
                        kinds.Add(kind);
                    }

                    // Only the first non-blank area source is kept for each area kind; later ones
                    // are ignored.
                    if (IsAreaKind(kind) && !areaSources.ContainsKey(kind) && !string.IsNullOrWhiteSpace(condition.AreaSource))
                    {
                        areaSources[kind] = condition.AreaSource;
                    }
                }
            }

            // When the table yields no kinds, a single room-count condition is produced.
            if (kinds.Count == 0)
            {
                kinds.Add(Messages.RoomCountCondition());
            }

            var result = new List<ConditionModel>();
            foreach (string kind in kinds)
            {
                var model = new ConditionModel { Kind = kind, Value = string.Empty };
                if (areaSources.TryGetValue(kind, out string areaSource))
                {
                    model.AreaSource = areaSource;
                }

                // Counts are clamped at zero and written in invariant culture, so a roomCount of
                // -2 becomes "0". The flag kind gets the true or false text, and all other kinds
                // keep an empty value.
                if (kind == Messages.RoomCountCondition())
                {
                    model.Value = Math.Max(0, roomCount).ToString(CultureInfo.InvariantCulture);
                }
                else if (kind == Messages.LevelCountCondition())
                {
                    model.Value = Math.Max(0, levelCount).ToString(CultureInfo.InvariantCulture);
                }
                else if (kind == Messages.FlagCondition())
                {
                    model.Value = flag ? Messages.TrueValue() : Messages.FalseValue();
                }

                result.Add(model);
            }

            return result;
        }

        private static bool IsAreaKind(string kind)
        {
            return kind == Messages.AreaCondition() || kind == Messages.LivingAreaCondition();
        }

        private static void AddDistinct(IEnumerable<string> values, HashSet<string> seen, List<string> result)
        {
            // Trims each value and skips empty ones; the caller's seen-set decides whether it is a
            // duplicate.
            foreach (string item in values ?? Enumerable.Empty<string>())
            {
                string value = Normalize(item);
                if (value.Length > 0 && seen.Add(value))
                {
                    result.Add(value);
                }
            }
        }
    }
}
