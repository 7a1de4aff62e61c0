/*
 * Finds problems with Revit rooms and turns them into report rows (RoomIssue2), either as a sorted
 * list or as two counts. BuildIssues gathers rows in four passes: placement and enclosure for each
 * filtered room in the document, Revit same-region warnings, per-room data checks over the
 * supplied list, and key conflicts from ApartmentGrouper. The data checks share one RoomContext
 * built from the settings and a source set. When no source set is passed, it is resolved from the
 * loaded sets. CheckRoom runs the same placement, enclosure and data checks for a single room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Apartments.Core;
using RoomGrouping;
using App.Localization;
using AlraDex.Apartments.Models;

namespace ApartmentNumbering
{
    public static partial class RoomChecker
    {
    /// <summary>
    /// Passes a null source, so the source set is resolved from the settings' active source.
    /// </summary>
    public static RoomCheckSummary Summarize(Document doc, IList<Room> all, ApartmentsSettings ap)
    {
        return Summarize(doc, all, ap, null);
    }

    public static RoomCheckSummary Summarize(Document doc, IList<Room> all, ApartmentsSettings ap, SourceSet source)
    {
        var counters = new RoomCheckSummary();
        // With no document or settings both counts stay zero, so the summary reports Clean.
        if (doc == null || ap == null) return counters;

        var rows = BuildIssues(doc, all, ap, source ?? ResolveSourceSet(ap));
        counters.Unplaced = rows.Count(r => r.Kind == ValidationIssue.Unplaced);
        // Everything that is not Unplaced counts as Invalid, Redundant rows included; for example
        // 5 rows with 2 unplaced give Unplaced 2 and Invalid 3.
        counters.Invalid = rows.Count - counters.Unplaced;
        return counters;
    }

    /// <summary>
    /// Returns the same rows Summarize counts, but ordered by SortIssues; a null document or null
    /// settings give an empty list.
    /// </summary>
    public static List<RoomIssue2> CollectIssues(Document doc, IList<Room> all, ApartmentsSettings ap, SourceSet source)
    {
        if (doc == null || ap == null) return new List<RoomIssue2>();
        return SortIssues(BuildIssues(doc, all, ap, source ?? ResolveSourceSet(ap)));
    }

    /// <summary>
    /// Rows are returned unsorted. Every row goes through AddUnique with one seen set shared by all
    /// four passes, which run in a fixed order: placement, same-region warnings, room data, key
    /// conflicts.
    /// </summary>
    private static List<RoomIssue2> BuildIssues(Document doc, IList<Room> all, ApartmentsSettings ap, SourceSet source)
    {
        var result = new List<RoomIssue2>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        Func<Element, bool> accepts = RoomFilters.CreateFilter(doc);

        // 1) Неразмещённые и не в окружении (Area <= 0).
        foreach (var r in RoomGeometry.GetRoomsInDocument(doc))
        {
            // Pass 1 scans every room in the document rather than the supplied list, so it does
            // not depend on what the caller passes in.
            if (!accepts(r)) continue;
            // A room gets at most one row here: a missing location gives Unplaced, and only a
            // located room with area zero or less gives NotEnclosed.
            if (r.Location == null)
                AddUnique(CreateIssue(doc, r, ValidationIssue.Unplaced, StringTable.UnplacedReason()), result, seen);
            else if (r.Area <= 0)
                AddUnique(CreateIssue(doc, r, ValidationIssue.NotEnclosed, StringTable.NotEnclosedReason()), result, seen);
        }

        // 2) Предупреждения Revit о помещениях в одной области.
        foreach (var dr in CollectRedundantIssues(doc, accepts))
            AddUnique(dr, result, seen);

        // 3) Проблемы по данным каждого помещения.
        var list = all ?? new List<Room>();
        // The context is built once and reused for every room in the list, so the purpose
        // parameter name and the known purposes are computed only once.
        var context = CreateRoomContext(ap, source);
        // One buffer is cleared and refilled for each room, collecting that room's rows before
        // they are added to the result.
        var reusable = new List<RoomIssue2>();
        foreach (var r in list)
        {
            if (r == null) continue;
            reusable.Clear();
            CheckRoomData(doc, r, context, reusable);
            foreach (var row in reusable) AddUnique(row, result, seen);
        }

        // 4) Конфликты кв/коммерческое (несколько помещений на один ключ).
        foreach (var d in ApartmentGrouper.BuildGroups(doc, ApartmentGrouper.CollectRoomsWithSharedKeys(doc, list, ap), ap))
            AddUnique(ToIdConflictIssue(d), result, seen);

        return result;
    }

    /// <summary>
    /// Per-run inputs for the data checks: settings, source set, purpose parameter name, known
    /// purposes, and whether any matrix row names a purpose.
    /// </summary>
    public sealed class RoomContext
    {
        internal ApartmentsSettings Settings { get; set; }
        internal SourceSet Source { get; set; }
        internal string PurposeParam { get; set; }
        internal HashSet<string> Known { get; set; }
        internal bool MatrixByPurpose { get; set; }
    }

    /// <summary>
    /// With null settings the parameter name and the known set are both empty; with a null source
    /// the matrix check is skipped and MatrixByPurpose is false.
    /// </summary>
    public static RoomContext CreateRoomContext(ApartmentsSettings ap, SourceSet source)
    {
        return new RoomContext
        {
            Settings = ap,
            Source = source,
            PurposeParam = ap != null ? ap.ParamName(StringTable.GetString279()) : string.Empty,
            Known = ap != null ? GetKnownPurposes(ap, source) : new HashSet<string>(),
            MatrixByPurpose = source != null && source.Matrix.Any(r => r != null && !string.IsNullOrWhiteSpace(r.Purpose))
        };
    }

    /// <summary>
    /// Every kind except Ok and Redundant counts as reportable.
    /// </summary>
    public static bool IsReportable(ValidationIssue k)
    {
        return k != ValidationIssue.Ok && k != ValidationIssue.Redundant;
    }

    /// <summary>Проверка одного помещения: размещение, окружение и (при full) данные помещения.</summary>
    public static List<RoomIssue2> CheckRoom(Document doc, Room room, RoomContext context, Func<Element, bool> accepts, bool full)
    {
        var rows = new List<RoomIssue2>();
        // A missing document, room, context or settings yields no rows rather than an error.
        if (doc == null || room == null || context == null || context.Settings == null) return rows;
        // A null accepts filter lets every room through.
        if (accepts != null && !accepts(room)) return rows;
        // Placement is checked before enclosure and each check returns early, so a room gets at
        // most one of these rows. Data checks run only when full is true and the room is placed
        // with positive area.
        if (room.Location == null)
        {
            rows.Add(CreateIssue(doc, room, ValidationIssue.Unplaced, StringTable.UnplacedReason()));
            return rows;
        }
        if (room.Area <= 0)
        {
            rows.Add(CreateIssue(doc, room, ValidationIssue.NotEnclosed, StringTable.NotEnclosedReason()));
            return rows;
        }
        if (full) CheckRoomData(doc, room, context, rows);
        return rows;
    }

    /// <summary>
    /// A purpose problem is added, but checking goes on. Rooms the settings do not count stop
    /// there. An empty name adds NoName and stops. Otherwise the name must match a row of the
    /// source matrix.
    /// </summary>
    private static void CheckRoomData(Document doc, Room room, RoomContext context, ICollection<RoomIssue2> rows)
    {
        string purpose;
        var problem = CheckPurpose(doc, room, context.PurposeParam, context.Known, out purpose);
        if (problem != null) rows.Add(problem);
        if (!RoomFilters.IsCounted(room, context.Settings)) return; // не в счёт: дальше не проверяем
        var name = GetRoomLabel(room);
        if (name.Length == 0) { rows.Add(CreateIssue(doc, room, ValidationIssue.NoName, StringTable.NoNameReason(), purpose)); return; }
        // Purpose may be empty here when the parameter was missing, unreadable or blank, and the
        // lookup still runs with it. With no source set the matrix check is skipped.
        if (context.Source != null && MatrixRowLookup.FindRowByPurposeAndName(context.Source, purpose, name, context.Settings.MatrixSubstringFallback) == null)
        {
            var reason = StringTable.NotInMatrixPrefix() + name + StringTable.NotInMatrixSuffix();
            // The purpose is added to the reason only when matrix rows carry purposes and the room
            // has one.
            if (context.MatrixByPurpose && !string.IsNullOrWhiteSpace(purpose)) reason += StringTable.PurposePrefix() + purpose + StringTable.TextAt566();
            rows.Add(CreateIssue(doc, room, ValidationIssue.NotInMatrix, reason, purpose));
        }
    }

    /// <summary>
    /// Converts a grouped key conflict into one row listing all its rooms; Id is the first room, or
    /// null when the group has no rooms.
    /// </summary>
    public static RoomIssue2 ToIdConflictIssue(RoomIssue c)
    {
        var row = new RoomIssue2();
        row.Id = c.Rooms.FirstOrDefault();
        row.Ids = c.Rooms.ToList();
        row.Kind = ValidationIssue.IdConflict;
        row.Key = c.Key ?? string.Empty;
        // The title holds the key, the conflict reason and the room count; the levels are
        // appended, joined, only when at least one level is present.
        row.Name = StringTable.IdConflictPrefix() + c.Key + StringTable.GetString345() + c.Reason + StringTable.RoomCountPrefix() + c.Rooms.Count + (c.Levels.Count > 0 ? StringTable.LabelSeparator() + string.Join(StringTable.GetString239(), c.Levels) : string.Empty);
        row.Reason = StringTable.IdConflictReason();
        return row;
    }

    /// <summary>
    /// Orders by the numeric value of Kind, then by Name with a natural comparer; a null sequence
    /// gives an empty list.
    /// </summary>
    public static List<RoomIssue2> SortIssues(IEnumerable<RoomIssue2> rows)
    {
        return (rows ?? Enumerable.Empty<RoomIssue2>())
            .OrderBy(r => (int)r.Kind)
            .ThenBy(r => r.Name, new NaturalNameComparer())
            .ToList();
    }

    /// <summary>
    /// Returns the first purpose problem found, or null if there is none. eff receives the trimmed
    /// value and stays empty whenever the parameter is missing or is not a string.
    /// </summary>
    private static RoomIssue2 CheckPurpose(Document doc, Room r, string par, HashSet<string> known, out string eff)
    {
        eff = string.Empty;
        Parameter p = null;
        // An empty parameter name, or a lookup that throws, is treated the same as a missing
        // parameter.
        try { p = string.IsNullOrWhiteSpace(par) ? null : r.LookupParameter(par); } catch { p = null; }
        if (p == null) return CreateIssue(doc, r, ValidationIssue.NoPurposeParameter, StringTable.NoPurposeParamPrefix() + par + StringTable.TextAt566());
        if (p.StorageType != StorageType.String) return CreateIssue(doc, r, ValidationIssue.PurposeUnreadable, StringTable.PurposeUnreadablePrefix() + par + StringTable.PurposeUnreadableSuffix());
        string s;
        // A read that throws is treated as an empty value, which then reports PurposeEmpty.
        try { s = p.AsString(); } catch { s = null; }
        eff = (s ?? string.Empty).Trim();
        if (eff.Length == 0) return CreateIssue(doc, r, ValidationIssue.PurposeEmpty, StringTable.PurposeEmptyReason());
        // An empty known set accepts any non-blank purpose; otherwise matching ignores case under
        // the current culture, so "Office" matches "office".
        if (known.Count > 0 && !known.Contains(eff)) return CreateIssue(doc, r, ValidationIssue.PurposeUnknown, StringTable.PurposeUnknownPrefix() + eff + StringTable.PurposeUnknownSuffix(), eff);
        return null;
    }

    /// <summary>Объединение назначений из настроек и назначений из матрицы источника.</summary>
    private static HashSet<string> GetKnownPurposes(ApartmentsSettings ap, SourceSet source)
    {
        // Union of the settings' purpose list, the split allowed-purposes text and every purpose
        // of each non-null matrix row.
        var known = new HashSet<string>(ap.Purposes.Concat(ApartmentsSettings.SplitList(ap.AllowedPurposes)), StringComparer.CurrentCultureIgnoreCase);
        if (source != null)
            foreach (var r in source.Matrix)
                if (r != null)
                    foreach (var part in MatrixRowLookup.GetPurposes(r)) known.Add(part);
        return known;
    }
    public static string GetRoomLabel(Room r) { return RoomGeometry.GetRoomName(r); }

    /// <summary>
    /// Picks the source set whose name equals the active source, ignoring case, and falls back to
    /// the first loaded set when none matches.
    /// </summary>
    private static SourceSet ResolveSourceSet(ApartmentsSettings settings)
    {
        var sets = SourceSetLoader.LoadSourceSets();
        return sets.FirstOrDefault(s => string.Equals(s.Name, settings.ActiveSource, StringComparison.CurrentCultureIgnoreCase)) ??
               sets.FirstOrDefault();
    }

    /// <summary>
    /// Name is the number-and-name label, and purpose defaults to empty.
    /// </summary>
    private static RoomIssue2 CreateIssue(Document doc, Room r, ValidationIssue k, string reason, string purpose = null)
    {
        return new RoomIssue2 { Id = r.Id, Kind = k, Name = BuildRoomLabel(doc, r), Reason = reason, RoomName = GetRoomLabel(r), Purpose = purpose ?? string.Empty };
    }

    /// <summary>Предупреждения Revit о помещениях в одной области → строки для отчёта.</summary>
    public static List<RoomIssue2> CollectRedundantIssues(Document doc, Func<Element, bool> accepts)
    {
        var result = new List<RoomIssue2>();
        IList<FailureMessage> warnings;
        // If the warnings cannot be read, no same-region rows are produced.
        try { warnings = doc.GetWarnings(); } catch { return result; }
        // Only the two same-region room failure definitions are collected.
        var ids = new[] { BuiltInFailures.RoomFailures.RoomsInSameRegion, BuiltInFailures.RoomFailures.RoomsInSameRegionRooms };
        foreach (var fm in warnings)
        {
            FailureDefinitionId id;
            try { id = fm.GetFailureDefinitionId(); } catch { continue; }
            if (!ids.Any(i => i == id)) continue;
            ICollection<ElementId> failing;
            try { failing = fm.GetFailingElements(); } catch { continue; }
            // accepts is called without a null check, so callers must pass a filter. Each accepted
            // room in a warning gets its own row, and a room named in several warnings gets one
            // row per warning.
            foreach (var eid in failing)
                if (doc.GetElement(eid) is Room rm && accepts(rm))
                    result.Add(CreateIssue(doc, rm, ValidationIssue.Redundant, StringTable.SameRegionReason()));
        }
        return result;
    }

    /// <summary>Подпись строки списка проблем: номер, имя и дополнительная метка.</summary>
    public static string BuildRoomLabel(Document doc, Room r)
    {
        // The number and a separator are prefixed only when the number is not blank. A room
        // numbered "101" and named "Kitchen" gives "101", the separator, then "Kitchen"; an
        // unnumbered room gives just its name.
        string key = (string.IsNullOrWhiteSpace(r.Number) ? string.Empty : r.Number + StringTable.CachedString1023()) + GetRoomLabel(r);
        var label = RoomFilters.GetExtraLabel(doc, r);
        // The extra label is appended after a separator only when it is not blank.
        if (!string.IsNullOrWhiteSpace(label)) key += StringTable.LabelSeparator() + label;
        return key;
    }
    }
}
