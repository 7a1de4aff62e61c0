/*
 * Scans Revit rooms for problems and turns each finding into a CheckIssue record. Scan checks
 * every room of the current design option for being unplaced or unenclosed, adds rooms that Revit
 * warns share one region, runs purpose, name and matrix checks on the given scope rooms, and adds
 * duplicate apartment IDs. Results are deduplicated by kind and primary element id. QuickScan only
 * counts the results, while Run sorts them for display. RulesOf precomputes per-check data once
 * for ScopeIssues and RoomIssues, Delete removes only unplaced rooms in one transaction, and
 * ClassifyIssue is a separate immutable record for classification problems.
 */
using System;
using System.Collections.Generic;
using Apartments.Core;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using AlraDex.Core;
using AlraDex.Core.Elements;

namespace AlraDex.Apartments.Services
{
    // «Контроль помещений». Факты берутся из модели.
    public class CheckIssue
    {
        /// <summary>
        /// Primary room of the issue and part of the dedup key in Scan; for an ID conflict it is
        /// the conflict's first room.
        /// </summary>
        public ElementId Id { get; set; }

        /// <summary>
        /// Filled only for ID conflicts, where it holds every room involved; single-room issues
        /// leave it null.
        /// </summary>
        public List<ElementId> Ids { get; set; }
        public IssueKind Kind { get; set; }

        // Как строка выводится в списке и в описании ошибки.
        public string Name { get; set; }
        public string Reason { get; set; }

        public string Display => Name;
        public string Detail => Reason;

        public string RoomName { get; set; } = string.Empty;
        public string Purpose { get; set; } = string.Empty;

        // Для конфликта: ключ, на котором сошлись разные квартиры.
        public string Key { get; set; } = string.Empty;

        /// <summary>
        /// Matches Delete, which removes only rooms without a location, so only unplaced issues
        /// offer deletion.
        /// </summary>
        public bool CanDelete => Kind == IssueKind.Unplaced;
        public IEnumerable<ElementId> RoomIds
        {
            get
            {
                // Prefers the conflict list when non-empty, falls back to the single Id, and
                // yields nothing when both are absent.
                return Ids != null && Ids.Count > 0
                    ? (IEnumerable<ElementId>)Ids
                    : (Id != null ? new[] { Id } : Enumerable.Empty<ElementId>());
            }
        }

        public override string ToString() { return Display; }
    }

    // Краткий итог проверки.
    public class CheckSummary
    {
        public int Unplaced { get; set; }
        public int Invalid { get; set; }
        /// <summary>
        /// True only when both counts are zero, so a null doc or settings in QuickScan also reports
        /// clean.
        /// </summary>
        public bool Clean => Invalid == 0 && Unplaced == 0;
    }

    public static class CheckService
    {
        public static CheckSummary QuickScan(
            Document doc, IList<Room> rooms, ApartmentsSettings settings)
        {
            // Passing null makes the full overload fall back to the active saved source set.
            return QuickScan(doc, rooms, settings, null);
        }

        public static CheckSummary QuickScan(
            Document doc, IList<Room> rooms, ApartmentsSettings settings, SourceSet source)
        {
            var summary = new CheckSummary();
            if (doc == null || settings == null) return summary;

            var issues = Scan(doc, rooms, settings, source ?? ActiveSourceOf(settings));
            summary.Unplaced = issues.Count(i => i.Kind == IssueKind.Unplaced);
            // Invalid is everything that is not Unplaced, including redundant rooms and ID
            // conflicts; e.g. 3 unplaced, 2 unenclosed and 1 conflict give Unplaced 3, Invalid 3.
            summary.Invalid  = issues.Count - summary.Unplaced;
            return summary;
        }

        // Полный контроль: незаконченные и избыточные помещения всей модели, правила для помещений
        // области и конфликты одинаковых ID; результат упорядочен для показа.
        public static List<CheckIssue> Run(Document doc, IList<Room> rooms, ApartmentsSettings settings,
            SourceSet source)
        {
            if (doc == null || settings == null) return new List<CheckIssue>();
            return Ordered(Scan(doc, rooms, settings, source ?? ActiveSourceOf(settings)));
        }

        private static List<CheckIssue> Scan(
            Document doc, IList<Room> rooms, ApartmentsSettings settings, SourceSet source)
        {
            var result = new List<CheckIssue>();
            // Holds "kind|id" keys so the same room can carry different kinds but never the same
            // kind twice, e.g. a room named in two region warnings is listed once.
            var seen   = new HashSet<string>(StringComparer.Ordinal);
            // Predicate that keeps only rooms belonging to the document's current design option.
            var inOption = ApartmentScope.CurrentOption(doc);

            // Сначала незаконченные: не размещенные и с незамкнутыми границами
            foreach (var room in RoomGeometry.AllRooms(doc))
            {
                if (!inOption(room)) continue;
                // A room gets at most one of the two geometric kinds: missing location wins over
                // zero area.
                if (room.Location == null)
                    Add(Issue(doc, room, IssueKind.Unplaced, "не размещено на плане"));
                else if (room.Area <= 0)
                    Add(Issue(doc, room, IssueKind.NotEnclosed, "границы не замкнуты, площадь нулевая"));
            }

            // Помещения одной области, о которых предупреждает Revit.
            foreach (var issue in Redundant(doc, inOption)) Add(issue);

            // A null scope still runs the model-wide checks; only the per-room rules and conflict
            // search see an empty list.
            var scope = rooms ?? new List<Room>();
            // Built once here so settings and matrix purposes are not reread for each room.
            var rules = RulesOf(settings, source);
            var scoped = new List<CheckIssue>();
            foreach (var room in scope)
            {
                if (room == null) continue;
                // The buffer is reused across rooms, so it must be cleared before each room's
                // checks append to it.
                scoped.Clear();
                ScopeIssues(doc, room, rules, scoped);
                foreach (var issue in scoped) Add(issue);
            }

            // Одинаковые ID у разных квартир: один ID обязан быть у целой квартиры
            foreach (var conflict in ApartmentIndex.Conflicts(
                doc, ApartmentIndex.Expand(doc, scope, settings), settings))
                Add(ConflictIssue(conflict));
            return result;

            // Local function sharing seen and result with the loops above; the first issue for a
            // kind and id wins.
            void Add(CheckIssue issue)
            {
                if (seen.Add(((int)issue.Kind) + "|" + ElementIds.Text(issue.Id))) result.Add(issue);
            }
        }

        // Все, что нужно проверке области, чтобы не перечитывать правила на каждой комнате.
        public sealed class Rules
        {
            internal ApartmentsSettings Settings { get; set; }
            internal SourceSet Source { get; set; }
            internal string PurposeParam { get; set; }
            /// <summary>
            /// Case-insensitive set of accepted purposes; when empty, CheckPurpose accepts any
            /// non-empty purpose.
            /// </summary>
            internal HashSet<string> Known { get; set; }

            // Есть ли в матрице строки с назначением: тогда в причину добавляется назначение комнаты.
            internal bool MatrixByPurpose { get; set; }
        }

        /// <summary>
        /// A null settings gives an empty parameter name and empty Known set; MatrixByPurpose is
        /// true when at least one matrix row has a non-blank purpose.
        /// </summary>
        public static Rules RulesOf(ApartmentsSettings settings, SourceSet source)
        {
            return new Rules
            {
                Settings        = settings,
                Source          = source,
                PurposeParam    = settings != null ? settings.ParamName("purpose") : string.Empty,
                Known           = settings != null ? KnownPurposes(settings, source) : new HashSet<string>(),
                MatrixByPurpose = source != null && source.Matrix.Any(
                    m => m != null && !string.IsNullOrWhiteSpace(m.Purpose))
            };
        }

        // Относится ли проблема к помещению: всё, кроме сирот и избыточных
        public static bool AboutRoom(IssueKind kind)
        {
            // Unplaced and Redundant describe the room's existence in the model, not its data, so
            // they are excluded.
            return kind != IssueKind.Unplaced && kind != IssueKind.Redundant;
        }

        // Проблемы одного помещения так, как их видит «Контроль помещений».
        public static List<CheckIssue> RoomIssues(Document doc, Room room, Rules rules,
            Func<Element, bool> inOption, bool inScope)
        {
            // Mirrors Scan's checks for a single room, but stops at the first geometric problem
            // and never reports redundant rooms or ID conflicts.
            var issues = new List<CheckIssue>();
            if (doc == null || room == null || rules == null || rules.Settings == null) return issues;
            // A null predicate means no design-option filtering.
            if (inOption != null && !inOption(room)) return issues;

            if (room.Location == null)
            {
                issues.Add(Issue(doc, room, IssueKind.Unplaced, "не размещено на плане"));
                return issues;
            }
            if (room.Area <= 0)
            {
                issues.Add(Issue(doc, room, IssueKind.NotEnclosed, "границы не замкнуты, площадь нулевая"));
                return issues;
            }
            // Purpose, name and matrix rules run only when the caller says the room is in the
            // checked scope.
            if (inScope) ScopeIssues(doc, room, rules, issues);
            return issues;
        }

        // Проблемы помещения области, чтобы не перебирать все помещения модели на каждую комнату
        private static void ScopeIssues(Document doc, Room room, Rules rules, ICollection<CheckIssue> into)
        {
            var settings = rules.Settings;
            // Adds at most one purpose issue and still continues; raw receives the trimmed purpose
            // text, or stays empty when it could not be read.
            var purpose = CheckPurpose(doc, room, rules.PurposeParam, rules.Known, out string raw);
            if (purpose != null) into.Add(purpose);

            // Name and matrix checks apply only to rooms that ApartmentScope counts as apartment
            // rooms.
            if (!ApartmentScope.IsApartment(room, settings)) return;

            var name = RoomName(room);
            if (name.Length == 0)
            {
                // An empty name makes the matrix lookup meaningless, so checking stops here.
                into.Add(Issue(doc, room, IssueKind.NoName, "имя помещения не заполнено", raw));
                return;
            }
            var source = rules.Source;
            // The matrix lookup is skipped without a source set; it matches on purpose and name,
            // with the substring fallback controlled by settings.
            if (source != null &&
                MatrixMatch.Find(source, raw, name, settings.MatrixSubstringFallback) == null)
            {
                var reason = "имени «" + name + "» нет в матрице помещений";
                // The purpose is named in the reason only when the matrix distinguishes rows by
                // purpose and the room has one, e.g. name "A", purpose "B" gives "...«A»... для
                // назначения «B»".
                if (rules.MatrixByPurpose && !string.IsNullOrWhiteSpace(raw)) reason += " для назначения «" + raw + "»";
                into.Add(Issue(doc, room, IssueKind.NotInMatrix, reason, raw));
            }
        }

        // Конфликт в виде строки журнала; к нему написано, что делать.
        public static CheckIssue ConflictIssue(IdConflict conflict)
        {
            // Name combines key, conflict reason, room count and, when any exist, the comma-joined
            // level names.
            return new CheckIssue
            {
                Id      = conflict.Rooms.FirstOrDefault(),
                Ids     = conflict.Rooms.ToList(),
                Kind    = IssueKind.IdConflict,
                Key     = conflict.Key ?? string.Empty,
                Name    = "ID «" + conflict.Key + "»: " + conflict.Reason +
                          "  ·  помещений " + conflict.Rooms.Count +
                          (conflict.Levels.Count > 0 ? "  ·  " + string.Join(", ", conflict.Levels) : string.Empty),
                Reason  = "ID у двух квартир одинаковый, соберите квартиры заново. " +
                          "Если это многоуровневая квартира, объедините её в «Редакторе»."
            };
        }

        // Стабильный вид для показа: по серьезности проблемы, затем по имени
        public static List<CheckIssue> Ordered(IEnumerable<CheckIssue> issues)
        {
            // A null input yields an empty list; issues sort by the numeric kind value, then by
            // Name in natural order.
            return (issues ?? Enumerable.Empty<CheckIssue>())
                   .OrderBy(i => (int)i.Kind)
                   .ThenBy(i => i.Name, new NaturalOrder())
                   .ToList();
        }

        // Назначение помещения: параметр из настроек, только текстовый, значение сверяется со справочником.
        private static CheckIssue CheckPurpose(Document doc, Room room, string purposeParam,
            HashSet<string> known, out string purpose)
        {
            // Left empty on every early return except the unknown-purpose case and the success
            // path.
            purpose = string.Empty;

            // Параметр может не существовать: настройка указывает только его имя.
            Parameter p = null;
            // A blank parameter name or a failing lookup both count as a missing parameter, so the
            // message may show an empty name.
            try { p = string.IsNullOrWhiteSpace(purposeParam) ? null : room.LookupParameter(purposeParam); }
            catch { p = null; }

            if (p == null)
                return Issue(doc, room, IssueKind.NoPurposeParameter,
                    "у помещения нет параметра «" + purposeParam + "»");

            // Читается только текстовый: число или Да/Нет не назначение
            if (p.StorageType != StorageType.String)
                return Issue(doc, room, IssueKind.PurposeUnreadable,
                    "назначение не прочитать: параметр «" + purposeParam + "» не текстовый");

            string text = null;
            // A failing read is treated like an empty value and ends up as PurposeEmpty.
            try { text = p.AsString(); }
            catch { /* параметр не прочитался, у помещения нет назначения */ }
            purpose = (text ?? string.Empty).Trim();

            if (purpose.Length == 0)
                return Issue(doc, room, IssueKind.PurposeEmpty, "не заполнено функциональное назначение");

            // Назначение должно быть среди известных: назначений квартир, допустимых или из матрицы
            if (known.Count > 0 && !known.Contains(purpose))
                return Issue(doc, room, IssueKind.PurposeUnknown,
                    "недопустимое назначение «" + purpose +
                    "»: его нет ни среди назначений квартир, ни среди допустимых, ни в матрице",
                    purpose);

            return null;
        }

        // Все, что считается назначением квартиры: назначения квартир и допустимые из настроек,
        // и все назначения строк матрицы.
        private static HashSet<string> KnownPurposes(ApartmentsSettings settings, SourceSet source)
        {
            // Union of the configured purposes and the split allowed list, plus purposes from
            // every matrix row when a source is given.
            var known = new HashSet<string>(
                settings.Purposes.Concat(ApartmentsSettings.SplitList(settings.AllowedPurposes)),
                StringComparer.CurrentCultureIgnoreCase);
            if (source != null)
                foreach (var row in source.Matrix)
                    if (row != null)
                        foreach (var p in ApartmentsSettings.SplitList(row.Purpose)) known.Add(p);
            return known;
        }

        public static string RoomName(Room room)
        {
            return RoomGeometry.NameOf(room);
        }

        // Активный набор источников из настроек, иначе первый сохраненный
        private static SourceSet ActiveSourceOf(ApartmentsSettings settings)
        {
            // Picks the saved set whose name matches ActiveSource case-insensitively, else the
            // first saved set, else null when none are saved.
            var saved = SourceStore.Load();
            return saved.FirstOrDefault(s =>
                       string.Equals(s.Name, settings.ActiveSource, StringComparison.CurrentCultureIgnoreCase))
                   ?? saved.FirstOrDefault();
        }

        /// <summary>
        /// Builds a single-room issue with the display text from Describe; purpose defaults to
        /// empty.
        /// </summary>
        private static CheckIssue Issue(Document doc, Room room, IssueKind kind, string reason, string purpose = null)
        {
            return new CheckIssue
            {
                Id         = room.Id,
                Kind       = kind,
                Name       = Describe(doc, room),
                Reason     = reason,
                RoomName   = RoomName(room),
                Purpose    = purpose ?? string.Empty
            };
        }

        // Избыточные помещения: Revit сам предупреждает, когда в одной области несколько помещений.
        public static List<CheckIssue> Redundant(Document doc, Func<Element, bool> inOption)
        {
            var issues = new List<CheckIssue>();
            IList<FailureMessage> warnings;
            // If the document's warnings cannot be read, no redundant rooms are reported.
            try { warnings = doc.GetWarnings(); }
            catch { return issues; }

            // Only the two Revit failure kinds about several rooms sharing one region are of
            // interest.
            var wanted = new[]
            {
                BuiltInFailures.RoomFailures.RoomsInSameRegion,
                BuiltInFailures.RoomFailures.RoomsInSameRegionRooms
            };

            foreach (var warning in warnings)
            {
                FailureDefinitionId def;
                try { def = warning.GetFailureDefinitionId(); }
                catch { continue; }
                // Warnings of any other kind are ignored.
                if (!wanted.Any(w => w == def)) continue;

                ICollection<ElementId> failing;
                try { failing = warning.GetFailingElements(); }
                catch { continue; }

                // Each failing room gets its own issue, so a room named in several warnings
                // repeats here; only Scan deduplicates them. inOption is called without a null
                // check, so callers must supply it.
                foreach (var elementId in failing)
                {
                    var room = doc.GetElement(elementId) as Room;
                    if (room == null || !inOption(room)) continue;
                    issues.Add(Issue(doc, room, IssueKind.Redundant, "избыточное: в одной области несколько помещений"));
                }
            }
            return issues;
        }

        // Номер и имя помещения плюс уровень, чтобы одинаковые имена на разных уровнях не сливались.
        public static string Describe(Document doc, Room room)
        {
            // A blank number is omitted; e.g. number "101", name "Kitchen", level "L1" gives "101
            // Kitchen  ·  L1".
            var name = (string.IsNullOrWhiteSpace(room.Number) ? string.Empty : room.Number + "  ") +
                       RoomName(room);
            var level = ApartmentScope.LevelName(doc, room);
            if (!string.IsNullOrWhiteSpace(level)) name += "  ·  " + level;
            return name;
        }

        // Удаляет выбранные помещения: удаляются только неразмещенные, размещенные пропускаются.
        public static OperationResult Delete(Document doc, IList<ElementId> ids)
        {
            var result = new OperationResult();
            // Nothing to delete returns an empty result without opening a transaction.
            if (doc == null || ids == null || ids.Count == 0) return result;

            // All deletions share one transaction, so a failed commit undoes every one of them.
            using (var t = ApiContext.Begin(doc, "AlraDex: удаление помещений"))
            {
                foreach (var id in ids)
                {
                    var room = doc.GetElement(id) as Room;
                    if (room == null) continue;
                    // Placed rooms are counted as skipped and left in the model.
                    if (room.Location != null) { result.Skipped++; continue; }
                    try
                    {
                        var removed = doc.Delete(id);
                        // A room counts as deleted only when Revit reports at least one removed
                        // element.
                        if (removed != null && removed.Count > 0) result.Rooms++;
                    }
                    catch (Exception ex)
                    {
                        // At most 20 failure lines are kept; further failures are still caught but
                        // not recorded.
                        if (result.Failures.Count < 20) result.Failures.Add(RevitErrors.Line("Помещение", ex));
                    }
                }
                string failure;
                // On a failed commit the counts gathered above are discarded and a fresh result
                // with only the rollback message is returned.
                if (!ApiContext.Commit(t, out failure))
                    return new OperationResult
                    {
                        RolledBack = true,
                        Failures = { ApiContext.RolledBack("Revit отменил удаление, модель не изменена.", failure) }
                    };
            }
            return result;
        }
    }

    // Запись о проблеме классификации
    public sealed class ClassifyIssue
    {
        public ClassifyIssue(ClassifyIssueKind kind, string text, ClassificationTable table, int row,
            string key, ConditionCell condition = null)
        {
            Kind      = kind;
            Text      = text ?? string.Empty;
            Table     = table;
            // Negative row numbers are clamped to zero.
            Row       = Math.Max(0, row);
            // The key is stored after QuickFixRules.Clean, not as passed in.
            Key       = QuickFixRules.Clean(key);
            Condition = condition;
        }

        public ClassifyIssueKind Kind { get; }
        public string Text { get; }
        public ClassificationTable Table { get; }
        public int Row { get; }

        public string Key { get; }
        public ConditionCell Condition { get; }

        public override string ToString() { return Text; }
    }
}
