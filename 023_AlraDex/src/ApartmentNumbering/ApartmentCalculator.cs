/*
 * Writes an apartment value into Revit room parameters and splits rooms into apartments, with each
 * batch of writes done inside one Revit transaction. Every writing method follows the same path.
 * It normalizes the apartment text, returns an empty result on unusable input, opens a transaction
 * through LevelElevation.Begin, walks the rooms with nulls and repeats removed, honours the lock
 * flag, then commits. A failed commit replaces the working result with a fresh rolled-back one, so
 * partial counters never reach the caller. The lookup methods only read parameters and open no
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Apartments.Core;
using Apartments.Results;
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using RoomGrouping;

namespace ApartmentNumbering
{
    public static partial class ApartmentCalculator
    {
        public const string PurposeAndCalcTransaction = "AlraDex: назначение и расчёт квартиры";

        public static PurposeResult TagRooms(Document doc, IList<Room> rooms, string apartment, ApartmentsSettings settings)
        {
            // Null settings gives an empty result before anything else is checked; otherwise this
            // delegates with the GetString279 parameter and its own transaction name.
            if (settings == null) return new PurposeResult();
            return TagRoomsInTransaction(doc, rooms, settings.ParamName(StringTable.GetString279()), apartment, settings, StringTable.GetString1618());
        }

        public static PurposeResult TagRoomsInTransaction(Document doc, IList<Room> rooms,
            string param, string apartment, ApartmentsSettings settings)
        {
            return TagRoomsInTransaction(doc, rooms, param, apartment, settings,
                StringTable.GetString1626());
        }

        /// <summary>
        /// Rooms whose lock flag is set are counted in Skipped and left unchanged, and Rooms counts
        /// only writes that WriteString reports as done. Example: entries A, A and a locked B give
        /// Skipped 1 and Rooms at most 1.
        /// </summary>
        private static PurposeResult TagRoomsInTransaction(Document doc, IList<Room> rooms,
            string param, string apartment, ApartmentsSettings settings,
            string transaction)
        {
            PurposeResult r = new PurposeResult();
            string ap = RowKeys.Normalize(apartment);
            // An apartment that normalizes to empty, or a blank parameter name, means nothing is
            // written and no transaction is opened.
            if (doc == null || settings == null || rooms == null
                || rooms.Count == 0 || ap.Length == 0
                || string.IsNullOrWhiteSpace(param))
            {
                return r;
            }

            string lockParam = settings.ParamName(StringTable.GetLockKey());
            using (Transaction t = LevelElevation.Begin(doc, transaction))
            {
                // OpenRooms is lazy, so removing repeats happens here, inside the open
                // transaction.
                foreach (Room room in OpenRooms(rooms))
                {
                    if (ParameterMapper.GetParameterFlag(room, lockParam))
                    {
                        r.Skipped++;
                    }
                    else if (ParameterMapper.WriteString(room, param, ap, r))
                    {
                        r.Rooms++;
                    }
                }

                string err;
                // On commit failure the counters gathered so far are dropped in favour of a
                // rolled-back result carrying the formatted error.
                if (!LevelElevation.Commit(t, out err)) return RolledBack(err);
            }
            return r;
        }

        /// <summary>
        /// Same loop as TagRoomsInTransaction, but ApplyTag decides what is written, so no
        /// parameter name is needed up front.
        /// </summary>
        public static PurposeResult TagRoomsByTransaction(Document doc, IList<Room> rooms, string apartment, ApartmentsSettings settings)
        {
            PurposeResult r = new PurposeResult();
            string ap = RowKeys.Normalize(apartment);
            if (doc == null || settings == null || rooms == null || rooms.Count == 0 || ap.Length == 0) return r;

            string lockParam = settings.ParamName(StringTable.GetLockKey());
            using (Transaction t = LevelElevation.Begin(doc, StringTable.GetString1627()))
            {
                foreach (Room room in OpenRooms(rooms))
                {
                    if (ParameterMapper.GetParameterFlag(room, lockParam))
                    {
                        r.Skipped++;
                    }
                    else if (ApplyTag(room, ap, r))
                    {
                        r.Rooms++;
                    }
                }

                string err;
                if (!LevelElevation.Commit(t, out err)) return RolledBack(err);
            }
            return r;
        }

        public static CalcResult ImportFromSources(Document doc, IList<Room> rooms, string apartment, ApartmentsSettings calc, SourceSet set)
        {
            CalcResult r = new CalcResult();
            string ap = RowKeys.Normalize(apartment);
            if (doc == null || calc == null || rooms == null || rooms.Count == 0 || ap.Length == 0) return r;

            string param = calc.ParamName(StringTable.GetString279());
            List<Room> q = OpenRooms(rooms).ToList();
            // Locking is all-or-nothing here: one locked room means no room is written, no
            // transaction starts and every distinct room counts as skipped.
            if (HasLockedRoom(q, calc))
            {
                r.Skipped = q.Count;
                return r;
            }

            using (Transaction t = LevelElevation.Begin(doc, StringTable.CachedString990()))
            {
                foreach (Room room in q)
                {
                    if (ParameterMapper.WriteString(room, param, ap, r))
                    {
                        r.Rooms++;
                    }
                }
                // Runs inside the same transaction, so the apartment writes and the calculated
                // values commit or roll back together.
                calcWrite(doc, q, calc, set, r.Entries, r.Conflicts, r);

                string err;
                if (!LevelElevation.Commit(t, out err)) return failed<CalcResult>(err);
            }
            return r;
        }

        public static List<Room> FindRoomsByValue(Document doc, string apartment, ApartmentsSettings settings)
        {
            List<Room> r = new List<Room>();
            string ap = RowKeys.Normalize(apartment);
            if (doc == null || settings == null || ap.Length == 0) return r;
            string p = settings.ParamName(StringTable.GetString201());
            foreach (Room room in RoomFilters.AllRooms(doc))
            {
                // Both sides pass through RowKeys.Normalize and are compared culture-sensitively,
                // and every room in the document is scanned.
                if (string.Equals(RowKeys.Normalize(ParameterMapper.GetParameterText(room, p)), ap, StringComparison.CurrentCulture)) r.Add(room);
            }
            return r;
        }

        public static Dictionary<string, List<Room>> GroupRoomsByValue(Document doc, IEnumerable<string> apartments, ApartmentsSettings settings)
        {
            Dictionary<string, List<Room>> r = new Dictionary<string, List<Room>>(StringComparer.CurrentCulture);
            if (doc == null || settings == null || apartments == null) return r;
            // Where is evaluated lazily as the dictionary fills, so inputs that normalize to the
            // same key collapse to one entry and empty ones add none.
            foreach (string key in apartments.Select(RowKeys.Normalize)
                .Where(c => c.Length > 0 && !r.ContainsKey(c)))
            {
                r[key] = new List<Room>();
            }
            // With no usable keys the document-wide room scan is skipped.
            if (r.Count == 0) return r;

            string param = settings.ParamName(StringTable.GetString201());
            foreach (Room room in RoomFilters.AllRooms(doc))
            {
                string purpose = RowKeys.Normalize(ParameterMapper.GetParameterText(room, param));
                List<Room> list;
                // Rooms matching no requested key are ignored; each requested key stays in the
                // result even when its list is empty.
                if (purpose.Length > 0 && r.TryGetValue(purpose, out list)) list.Add(room);
            }
            return r;
        }

        public static bool HasLockedRoom(IEnumerable<Room> rooms, ApartmentsSettings settings)
        {
            if (rooms == null || settings == null) return false;
            string lockParam = settings.ParamName(StringTable.GetLockKey());
            // Null entries are ignored; null rooms or settings report no lock.
            return rooms.Any(room => room != null && ParameterMapper.GetParameterFlag(room, lockParam));
        }

        public static List<StackRow> BuildApartmentGroups(IList<Room> rooms, ApartmentsSettings settings)
        {
            if (rooms == null || rooms.Count == 0 || settings == null) return new List<StackRow>();
            string levelsParam = settings.ParamName(StringTable.GetString226());
            List<KeyValuePair<int, int>> sites = null;
            // The first non-null room supplies the document; if every entry is null, no link pairs
            // are looked up.
            Document document = rooms.FirstOrDefault(room => room != null)?.Document;
            // Link pairs are computed only when some level holds four or more non-null rooms.
            // Example: five rooms split three and two across levels pass null sites to
            // StackLayout.Build.
            if (document != null
                && rooms.Where(room => room != null)
                    .GroupBy(room => RoomFilters.GetLevelId(room))
                    .Any(group => group.Count() >= 4))
            {
                sites = ApartmentGrouper.MapLinkIndexPairs(rooms, ApartmentGrouper.GetLinkPairs(document, rooms, settings));
            }
            // Select keeps one span per input position, nulls included, so the room indices in
            // each row point straight back into rooms; AssignApartments relies on this.
            return StackLayout.Build(rooms.Select(room => ReadLevelSpan(room, levelsParam)).ToList(), sites);
        }

        public static bool HasConflicts(IList<Room> rooms, ApartmentsSettings settings)
        {
            // Rebuilds the groups on each call, including any link-pair lookup.
            return StackLayout.HasOverlap(BuildApartmentGroups(rooms, settings));
        }

        public static StackResult AssignApartments(Document doc, IList<Room> rooms,
            ApartmentsSettings settings, SourceSet set)
        {
            StackResult r = new StackResult();
            if (doc == null || settings == null || rooms == null || rooms.Count == 0) return r;
            List<StackRow> rows = BuildApartmentGroups(rooms, settings);
            // When the layout cannot be split, NoConflict is set and nothing is written.
            if (!StackLayout.CanSplit(rows))
            {
                r.NoConflict = true;
                return r;
            }
            string purpose = settings.ParamName(StringTable.GetString201());
            string levels = settings.ParamName(StringTable.GetString226());
            using (Transaction t = LevelElevation.Begin(doc, StringTable.GetString1632()))
            {
                // Rows marked Keeps retain their values; every other row gets one freshly created
                // key shared by all its rooms.
                foreach (StackRow row in rows.Where(s => !s.Keeps))
                {
                    string code = ApartmentKeys.Create();
                    int floor = StackLayout.GetFloor(row);
                    foreach (int i in row.Rooms)
                    {
                        Room room = rooms[i];
                        if (ParameterMapper.WriteString(room, purpose, code, r))
                        {
                            r.Rooms++;
                        }
                        // A floor of zero or below leaves the levels parameter untouched.
                        if (floor > 0)
                        {
                            ParameterMapper.TrySetNumber(room, levels, floor, false, r);
                        }
                    }
                    r.NewKeys.Add(code);
                    r.Apartments++;
                }
                // Any collected write failure cancels the whole split. The transaction is rolled
                // back, and a new result lists a leading message followed by the failures, with no
                // counts.
                if (r.Failures.Count > 0)
                {
                    try { t.RollBack(); } catch { }
                    StackResult aborted = new StackResult { RolledBack = true,
                        Failures = { StringTable.GetString1633() } };
                    aborted.Failures.AddRange(r.Failures);
                    return aborted;
                }
                // The calculation covers all input rooms, not only the rewritten rows, and runs
                // only when a source set is given.
                if (set != null) calcWrite(doc, rooms, settings, set, r.Entries, r.Conflicts, r);
                string err;
                if (!LevelElevation.Commit(t, out err)) return failed<StackResult>(err);
            }
            return r;
        }

        /// <summary>
        /// Appends to the caller's entry list and conflict set rather than replacing them, and a
        /// null source set falls back to SourceSet.Default. Only the entries returned by GroupRooms
        /// reach PlanSync.Apply.
        /// </summary>
        private static void calcWrite(Document doc, IList<Room> rooms, ApartmentsSettings settings, SourceSet set, List<CalcEntry> entries, HashSet<string> conflicts, PurposeResult result)
        {
            ISet<string> openKeys;
            List<CalcEntry> applied = ApartmentGrouper.GroupRooms(doc, rooms, settings, set ?? SourceSet.Default(), out openKeys);
            entries.AddRange(applied);
            if (openKeys != null) conflicts.UnionWith(openKeys);
            PlanSync.Apply(doc, applied, settings, result);
        }

        /// <summary>
        /// Yields each non-null room once, keeping the first occurrence by ElementId and the input
        /// order.
        /// </summary>
        private static IEnumerable<Room> OpenRooms(IEnumerable<Room> rooms)
        {
            if (rooms == null) yield break;
            HashSet<ElementId> ids = new HashSet<ElementId>();
            foreach (Room room in rooms)
            {
                if (room != null && ids.Add(room.Id)) yield return room;
            }
        }

        private static PurposeResult RolledBack(string error)
        {
            return failed<PurposeResult>(error);
        }

        /// <summary>
        /// Builds a new result instead of flagging the existing one, which is why callers lose
        /// their counters after a failed commit.
        /// </summary>
        private static T failed<T>(string error) where T : PurposeResult, new()
        {
            T r = new T();
            r.RolledBack = true;
            r.Failures.Add(LevelElevation.Format(StringTable.GetCommitFailedFormat(), error));
            return r;
        }
    }
}
