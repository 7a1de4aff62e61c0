/*
 * Groups the model's rooms into apartments and writes one shared apartment key onto every room of
 * each group, all inside a single Revit transaction. Assemble first reads every existing key
 * through ProjectKeys, then filters the candidate rooms and links them through OpeningGraph into
 * connected groups. It handles rooms on typical floors in a second pass and asks KeyBook whether
 * each group keeps its majority key or receives a new one. It then joins leftover lone rooms to
 * existing apartments where allowed, writes the ID and level-count parameters, and finally reports
 * problems. The key dictionary, KeyBook and processed set are shared by both allocation passes.
 * PlanAdd validates adding rooms to an existing apartment, and Add then writes that plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlraDex.Apartments.Models;
using AlraDex.Core;
using AlraDex.Core.Elements;

namespace AlraDex.Apartments.Services
{
    public static class AssemblyService
    {
        /// <summary>
        /// Passes no not-enclosed rooms and no source set, so typical-floor handling is off because
        /// it requires a non-null source.
        /// </summary>
        public static AssemblyResult Assemble(Document doc, IList<Room> rooms,
            ApartmentsSettings settings)
        {
            return Assemble(doc, rooms, null, settings, null);
        }

        public static AssemblyResult Assemble(Document doc, IList<Room> rooms,
            IList<Room> notEnclosed, ApartmentsSettings settings,
            SourceSet source)
        {
            AssemblyResult result = new AssemblyResult();
            // Returns an empty result with no flags set, so callers cannot tell this case apart
            // from a run that did nothing.
            if (doc == null || settings == null) return result;

            // Keys, locks and level limits are read once here, before any writes, and every later
            // KeyOf lookup uses these values rather than the parameters written inside the
            // transaction.
            ProjectKeys project = ProjectKeys.Read(doc, settings);
            string idName = settings.ParamName("id");
            string purposeParam = settings.ParamName("purpose");
            string levelsParam = settings.ParamName("levelCount");

            // The seen.Add call in the predicate drops later duplicates of the same room id before
            // the scope and design-option checks run, so the first occurrence wins.
            HashSet<ElementId> seen = new HashSet<ElementId>();
            List<Room> assemblable = (rooms ?? new List<Room>()).Where(
                r => r != null && seen.Add(r.Id)
                    && ApartmentScope.IsApartment(r, settings)
                    && OpeningGraph.InCurrentOption(r)).ToList();

            // A room is excluded when its own lock flag is set or when any room in the project
            // sharing its key is locked; excluded rooms are counted in Skipped.
            List<Room> working = assemblable.Where(
                r => !project.IsLocked(r)).ToList();
            result.Skipped = assemblable.Count - working.Count;

            // Not-enclosed problems are recorded before the early return, so they are reported
            // even when nothing is assembled.
            AddNotEnclosed(doc, notEnclosed, settings, project, result);

            // The three flags are mutually exclusive and checked in this order; for example, three
            // rooms that all pass scope but are all locked give assemblable 3 and working 0, which
            // sets AllLocked.
            if (rooms == null || rooms.Count == 0) result.NoRooms = true;
            else if (assemblable.Count == 0) result.NoCandidates = true;
            else if (working.Count == 0) result.AllLocked = true;

            if (working.Count == 0)
            {
                Sort(result.Problems);
                return result;
            }

            Connectivity edges = OpeningGraph.Analyze(doc, working, settings);
            FloorMap floors = null;
            List<Room> typical = new List<Room>();
            // Typical-floor handling needs the setting, a source and at least one floor; the
            // repeating rooms it finds are removed from pairWorking and grouped separately, taking
            // keys from their matching rooms above.
            if (settings.UseTypicalFloors && source != null && source.Floors.Count > 0)
            {
                floors = FloorMap.Build(doc, source);
                typical = working.Where(floors.IsRepeating).ToList();
            }
            HashSet<ElementId> repeatingIds =
                new HashSet<ElementId>(typical.Select(r => r.Id));
            List<Room> pairWorking = working.Where(
                r => !repeatingIds.Contains(r.Id)).ToList();
            HashSet<ElementId> workingIds = new HashSet<ElementId>(
                working.Select(r => r.Id));

            // Maps room id to its final key; Allocate, ShareKeys and the joiner loop fill it, and
            // the transaction reads it. The book and processed set are shared by both Allocate
            // calls, so typical claims are resolved in the same book and the outside rooms of each
            // key are added only once.
            Dictionary<ElementId, string> keys = new Dictionary<ElementId, string>();
            KeyBook book = new KeyBook(project.Limit);
            HashSet<string> processed = new HashSet<string>(StringComparer.CurrentCulture);

            Func<Room, bool> touched = r => edges.Touched.Contains(r.Id);
            Func<Room, string> keyOf = project.KeyOf;
            Func<Room, long> levelNumber = r => ElementIds.Number(r.LevelId);
            Func<Room, long> roomNumber = r => ElementIds.Number(r.Id);
            // Returns the key already allocated to the group's first room, or empty when that room
            // has no entry yet.
            Func<List<Room>, string> sharedKey = g =>
            {
                string shared;
                return keys.TryGetValue(g[0].Id, out shared) ? shared : string.Empty;
            };

            List<Room> loneWorking = new List<Room>();
            List<Room> loneFree = new List<Room>();
            List<Room> loneTyped = new List<Room>();
            // Allocate must run before Attach so that sharedKey sees allocated keys. ShareKeys
            // runs afterwards so that every room of each group carries the key of its first room.
            List<List<Room>> pairGroups = OpeningGraph.Group(pairWorking, edges.Links);
            LoneRooms.Split(pairGroups, touched, loneFree);
            Allocate(pairGroups, project, workingIds, book, processed, keys, result);
            loneTyped.AddRange(LoneRooms.Attach(pairGroups, loneFree,
                keyOf, levelNumber, roomNumber, sharedKey, loneWorking));
            ShareKeys(pairGroups, keys);

            // Rooms returned by Attach start with an empty key and only regain one if they qualify
            // as joiners below.
            foreach (Room lone in loneTyped) keys[lone.Id] = string.Empty;
            List<AssemblyProblem> typicalProblems = new List<AssemblyProblem>();
            if (typical.Count > 0)
            {
                List<bool> anchored;
                List<List<Room>> typicalGroups = TypicalGroups(doc, typical, floors,
                    edges, keys, project, purposeParam, typicalProblems, out anchored);
                List<Room> loneTypical = new List<Room>();
                List<int> stories = LoneRooms.Split(typicalGroups, touched,
                    loneTypical);
                Allocate(typicalGroups, project, workingIds, book, processed,
                    keys, result);
                loneTyped.AddRange(LoneRooms.Attach(typicalGroups, loneTypical,
                    keyOf, levelNumber, roomNumber, sharedKey, loneWorking));
                ShareKeys(typicalGroups, keys);
                // Counts the group indices returned by Split whose group contains at least one
                // room that got a signature; anchored is index-aligned with typicalGroups.
                result.TypicalApartments = stories.Count(i => anchored[i]);
                // Appending the typical groups lets the write, level-span and problem steps treat
                // them like ordinary groups.
                pairGroups.AddRange(typicalGroups);
            }

            HashSet<string> held = LoneRooms.Held(pairGroups, sharedKey,
                project.KeysOutside(workingIds));
            List<Room> heldBack = new List<Room>();
            List<List<Room>> joiners = LoneRooms.Joiners(loneTyped,
                keyOf, levelNumber, roomNumber, held, heldBack);
            // qualified is index-aligned with joiners. A qualifying group takes the snapshot key
            // of its first room and is added to both completing and loneWorking, so it is reported
            // later as manually kept. Any other group is held back.
            List<bool> qualified = LoneRooms.Join(joiners, keyOf, levelNumber, roomNumber,
                key => project.RoomsOf(key).Where(r => !workingIds.Contains(r.Id)), book, processed);
            List<List<Room>> completing = new List<List<Room>>();
            for (int i = 0; i < joiners.Count; i++)
            {
                if (!qualified[i])
                {
                    heldBack.AddRange(joiners[i]);
                    continue;
                }
                string join = keyOf(joiners[i][0]);
                foreach (Room r in joiners[i]) keys[r.Id] = join;
                completing.Add(joiners[i]);
                loneWorking.AddRange(joiners[i]);
            }
            // Held-back rooms end with an empty key here, and the transaction clears their
            // parameters.
            foreach (Room r in heldBack) keys[r.Id] = string.Empty;

            // Spans are computed before the transaction from the final keys, covering ordinary,
            // typical and completing groups.
            List<KeyValuePair<List<Room>, int>> spans = LevelSpans(
                pairGroups.Concat(completing).ToList(), keys, project,
                workingIds, levelsParam);

            HashSet<ElementId> unassigned = new HashSet<ElementId>();
            // If the commit fails, a fresh result carrying only the rollback message is returned,
            // and the counts gathered so far are discarded.
            using (Transaction tx = ApiContext.Begin(doc, "AlraDex: сбор квартир"))
            {
                if (settings.PreClean != PreCleanMode.None)
                {
                    foreach (Room room in working)
                    {
                        // In WithId mode, rooms with no existing key in the snapshot are left
                        // untouched; Cleaned counts rooms where Clear reports at least one change.
                        if (settings.PreClean == PreCleanMode.WithId
                            && project.KeyOf(room).Length == 0) continue;
                        if (ApartmentCleaner.Clear(room, settings, result, true, false) > 0)
                            result.Cleaned++;
                    }
                }

                // Each group, including typical ones, counts as one apartment. Completing groups
                // below add rooms but no apartments, because they join apartments that already
                // exist outside the working set.
                foreach (List<Room> group in pairGroups)
                {
                    string key = keys[group[0].Id];
                    foreach (Room room in group)
                        ParamService.Set(room, idName, key, result);
                    result.Apartments++;
                    result.Rooms += group.Count;
                }

                foreach (List<Room> group in completing)
                {
                    string a = keys[group[0].Id];
                    foreach (Room r in group)
                        ParamService.Set(r, idName, a, result);
                    result.Rooms += group.Count;
                }

                foreach (KeyValuePair<List<Room>, int> place in spans)
                    foreach (Room room in place.Key)
                        ParamService.SetNumber(room, levelsParam, place.Value, false, result);

                // Only held-back rooms that had a key are cleared; a room counts as unassigned
                // only if its ID parameter reads blank afterwards.
                foreach (Room room in heldBack)
                {
                    if (project.KeyOf(room).Length == 0) continue;
                    ApartmentCleaner.Clear(room, settings, result, true, false);
                    if ((ParamService.GetText(room, idName) ?? string.Empty).Trim().Length == 0)
                        unassigned.Add(room.Id);
                }

                string verdict;
                if (!ApiContext.Commit(tx, out verdict))
                    return new AssemblyResult
                    {
                        Failures = { ApiContext.RolledBack(
                            "Revit отменил запись, модель не изменена.", verdict) }
                    };
                result.Written = true;
                result.Unassigned = unassigned.Count;
            }

            // Reassigned comes from Majority: rooms in a group that held a key other than the
            // group's winning key.
            if (result.Reassigned > 0)
                result.Failures.Add("Внимание: у " + result.Reassigned
                    + " помещений идентификатор квартиры заменён на чужой: геометрия"
                    + " объединила их с другой квартирой (снесённая перегородка, не та дверь)."
                    + " Если старый идентификатор уже в спецификациях или на листах,"
                    + " проверьте и обновите вручную.");

            // Problems are collected after the commit. heldBack is passed as the free rooms,
            // loneWorking as the manual rooms, and unassigned as the stripped set.
            CollectProblems(doc, pairGroups, heldBack, loneWorking, unassigned,
                project, edges, workingIds, typicalProblems, result);
            return result;
        }

        /// <summary>
        /// Groups whose first room has no key entry are skipped and left unchanged.
        /// </summary>
        private static void ShareKeys(List<List<Room>> groups, Dictionary<ElementId, string> keys)
        {
            foreach (List<Room> merged in groups)
            {
                string key;
                if (merged.Count == 0 || !keys.TryGetValue(merged[0].Id, out key)) continue;
                foreach (Room room in merged) keys[room.Id] = key;
            }
        }

        public static bool IsLocked(Room room, string lockParam)
        {
            return ParamService.IsYes(room, lockParam);
        }

        /// <summary>
        /// The result is a fixed prefix plus the first 10 of the 32 hex digits of a GUID in "N"
        /// format, upper-cased.
        /// </summary>
        public static string NewKey()
        {
            return "KV-" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
        }

        /// <summary>
        /// Collects placed rooms with zero area within the requested scope. Errors while reading
        /// the selection are swallowed and whatever was gathered is kept. In the active-view scope,
        /// a view with no resolvable level yields an empty list.
        /// </summary>
        public static List<Room> NotEnclosed(UIDocument uidoc, WorkScope scope,
            ApartmentsSettings settings)
        {
            List<Room> list = new List<Room>();
            Document doc = uidoc == null ? null : uidoc.Document;
            if (doc == null || settings == null) return list;

            IEnumerable<Room> candidates;
            if (scope == WorkScope.Selection)
            {
                List<Room> mine = new List<Room>();
                try
                {
                    foreach (ElementId id in uidoc.Selection.GetElementIds())
                    {
                        Room room = doc.GetElement(id) as Room;
                        if (room != null) mine.Add(room);
                    }
                }
                catch
                {
                }
                candidates = mine;
            }
            else if (scope == WorkScope.ActiveView)
            {
                View view = null;
                try { view = uidoc.ActiveView; }
                catch { }
                Level level = ApartmentScope.LevelOf(view);
                if (level == null) return list;
                ElementId levelId = level.Id;
                candidates = RoomGeometry.AllRooms(doc)
                    .Where(r => ApartmentScope.LevelIdOf(r) == levelId);
            }
            else candidates = RoomGeometry.AllRooms(doc);

            Func<Room, bool> accepted = RoomFilterService.Predicate(settings);
            foreach (Room room in candidates)
            {
                // A null Location means the room is unplaced and a positive Area means it is
                // enclosed, so only placed rooms without area pass this check.
                if (room.Location == null || room.Area > 0) continue;
                if (!ApartmentScope.IsApartment(room, settings)) continue;
                if (!OpeningGraph.InCurrentOption(room)) continue;
                // A null predicate accepts every room.
                if (accepted == null || accepted(room)) list.Add(room);
            }
            return list;
        }

        /// <summary>
        /// For example, number "101", name "Kitchen" and level "L1" give "101  Kitchen  ·  L1"; a
        /// blank number leaves the name first, and a blank level drops the level suffix.
        /// </summary>
        public static string Describe(Document doc, Room room)
        {
            string number = room.Number;
            string name = RoomGeometry.NameOf(room);
            string level = ApartmentScope.LevelName(doc, room);
            string title = (string.IsNullOrWhiteSpace(number) ? string.Empty : number + "  ") + name;
            if (!string.IsNullOrWhiteSpace(level)) title += "  ·  " + level;
            return title;
        }

        /// <summary>
        /// Builds one claim per group from its majority key, smallest room id number and level
        /// numbers, then adds claims for the same key's rooms outside the working set. KeyBook
        /// resolves all claims together; claims[n] matches groups[n] because claims are built in
        /// group order.
        /// </summary>
        private static void Allocate(List<List<Room>> groups, ProjectKeys project,
            HashSet<ElementId> workingIds, KeyBook book, HashSet<string> processed,
            Dictionary<ElementId, string> keys, AssemblyResult result)
        {
            if (groups.Count == 0) return;

            List<KeyClaim> claims = new List<KeyClaim>();
            foreach (List<Room> group in groups)
            {
                int reassigned;
                string key = Majority(group, project, out reassigned);
                result.Reassigned += reassigned;
                claims.Add(new KeyClaim(key,
                    group.Min(r => ElementIds.Number(r.Id)),
                    group.Select(r => ElementIds.Number(r.LevelId)), false));
            }

            // Unions the levels of every group claiming the same non-empty key; for example, two
            // groups both claiming "A" on levels 1 and 2 give "A" → {1, 2}.
            Dictionary<string, HashSet<long>> incompleteSelf = new Dictionary<string, HashSet<long>>(
                StringComparer.CurrentCulture);
            foreach (IGrouping<string, KeyClaim> same in claims
                .Where(c => c.Key.Length > 0)
                .GroupBy(c => c.Key, StringComparer.CurrentCulture))
                incompleteSelf[same.Key] = new HashSet<long>(
                    same.SelectMany(c => c.Levels));

            List<KeyClaim> extra = new List<KeyClaim>();
            foreach (KeyValuePair<string, HashSet<long>> incomplete in incompleteSelf)
            {
                // Add returns false when an earlier Allocate call already handled the key, so each
                // key's outside rooms enter the book only once per Assemble.
                if (!processed.Add(incomplete.Key)) continue;
                IEnumerable<Room> others = project.RoomsOf(incomplete.Key)
                    .Where(r => !workingIds.Contains(r.Id));
                // Outside rooms on a level that no working group claims for the key become an
                // extra claim; for "A" → {1, 2}, outside "A" rooms on level 3 add one extra claim
                // for level 3.
                foreach (IGrouping<long, Room> levelGroup in others
                    .GroupBy(r => ElementIds.Number(r.LevelId)))
                    if (!incomplete.Value.Contains(levelGroup.Key))
                        extra.Add(new KeyClaim(incomplete.Key,
                            levelGroup.Min(r => ElementIds.Number(r.Id)),
                            new[] { levelGroup.Key }, true));
            }

            book.Resolve(claims.Concat(extra));

            for (int n = 0; n < groups.Count; n++)
            {
                KeyClaim claim = claims[n];
                string key;
                if (claim.Kept)
                {
                    key = claim.Key;
                    result.Kept++;
                }
                else
                {
                    // A group that loses its claim gets a fresh key; Separated counts only groups
                    // that had a key to lose.
                    key = NewKey();
                    if (claim.Key.Length > 0) result.Separated++;
                }
                foreach (Room room in groups[n]) keys[room.Id] = key;
            }
        }

        /// <summary>
        /// Existing keys on a single level are skipped. For an existing key, the highest stored
        /// level limit is taken over all groups sharing that key plus its outside rooms; for a new
        /// key, it is taken over the group alone. Only positive values from LevelsToWrite are kept.
        /// </summary>
        private static List<KeyValuePair<List<Room>, int>> LevelSpans(List<List<Room>> groups,
            Dictionary<ElementId, string> keys, ProjectKeys project,
            HashSet<ElementId> workingIds, string levelsParam)
        {
            List<KeyValuePair<List<Room>, int>> pending = new List<KeyValuePair<List<Room>, int>>();
            foreach (List<Room> group in groups)
            {
                string key = keys[group[0].Id];
                int levels = group.Select(r => r.LevelId).Distinct().Count();
                // assigned is true when the key is not already in the project, meaning it was
                // newly issued in this run.
                bool assigned = !project.Has(key);
                if (!assigned && levels < 2) continue;
                IEnumerable<Room> existing = assigned
                    ? group
                    : groups.Where(g => string.Equals(keys[g[0].Id], key,
                        StringComparison.CurrentCulture))
                        .SelectMany(g => g)
                        .Concat(project.RoomsOf(key)
                            .Where(r => !workingIds.Contains(r.Id)));
                int highest = existing.Max(r => ApartmentIndex.LevelLimitOf(r, levelsParam));
                int span = KeyBook.LevelsToWrite(levels, highest, assigned);
                if (span > 0) pending.Add(new KeyValuePair<List<Room>, int>(group, span));
            }
            return pending;
        }

        /// <summary>
        /// Picks the most frequent non-empty key, breaking ties by culture order; for example, keys
        /// A, A, B and blank give A, with reassigned 1. When no key is held, it returns empty with
        /// reassigned 0.
        /// </summary>
        private static string Majority(IList<Room> group, ProjectKeys project, out int reassigned)
        {
            List<string> held = group.Select(project.KeyOf)
                .Where(v => v.Length > 0).ToList();
            var best = held.GroupBy(v => v, StringComparer.CurrentCulture)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.CurrentCulture).FirstOrDefault();
            if (best == null)
            {
                reassigned = 0;
                return string.Empty;
            }
            reassigned = held.Count(v => !string.Equals(v, best.Key, StringComparison.CurrentCulture));
            return best.Key;
        }

        /// <summary>
        /// Gives each typical room a signature built from its level, the key of its matching room
        /// on the typical floor, and its upper-cased purpose. AnchoredGroups then groups the rooms
        /// along links between typical rooms only. Rooms with no match or no key keep a null
        /// signature and get a problem. Groups keep first-appearance order, and anchored marks
        /// groups containing any signed room.
        /// </summary>
        private static List<List<Room>> TypicalGroups(Document doc, List<Room> rooms,
            FloorMap floors, Connectivity connectivity, Dictionary<ElementId, string> keys,
            ProjectKeys project, string purposeParam, List<AssemblyProblem> problems,
            out List<bool> anchored)
        {
            PairFinder pairs = PairFinder.Build(doc, floors.TypicalLevels);
            string[] sig = new string[rooms.Count];
            Dictionary<ElementId, int> index = new Dictionary<ElementId, int>();
            for (int i = 0; i < rooms.Count; i++)
            {
                Room room = rooms[i];
                index[room.Id] = i;
                FloorMap.Link link = floors.LinkOf(room);
                Room above = link == null ? null : pairs.Find(room, link.Typical);
                if (above == null)
                {
                    problems.Add(Problem(doc, room, AssemblyIssue.NoTypicalPair,
                        TypicalFloorService.NoPairReason(link == null ? string.Empty : link.Text), true));
                    continue;
                }
                string above_key;
                // A key allocated earlier in this run takes precedence over the snapshot, so a
                // room above that received a new key in the pair pass passes that new key on.
                string key = keys.TryGetValue(above.Id, out above_key)
                    ? above_key : project.KeyOf(above);
                if (key.Length == 0)
                {
                    problems.Add(Problem(doc, room, AssemblyIssue.NoTypicalPair,
                        "помещение над ним на типовом этаже «" + link.Text
                            + "» не собрано в квартиру", true));
                    continue;
                }
                sig[i] = ElementIds.Text(room.LevelId) + "|" + key + "|"
                    + PurposeOf(room, purposeParam).ToUpperInvariant();
            }

            List<KeyValuePair<int, int>> edges = new List<KeyValuePair<int, int>>();
            foreach (Tuple<ElementId, ElementId> link in connectivity.Links)
            {
                int a, b;
                if (!index.TryGetValue(link.Item1, out a)
                    || !index.TryGetValue(link.Item2, out b)) continue;
                edges.Add(new KeyValuePair<int, int>(a, b));
            }

            int[] of = AnchoredGroups.Build(sig, edges);
            List<List<Room>> groups = new List<List<Room>>();
            Dictionary<int, List<Room>> byId = new Dictionary<int, List<Room>>();
            List<int> ids = new List<int>();
            HashSet<int> alive = new HashSet<int>();
            for (int i = 0; i < rooms.Count; i++)
            {
                List<Room> group;
                if (!byId.TryGetValue(of[i], out group))
                {
                    group = new List<Room>();
                    byId[of[i]] = group;
                    groups.Add(group);
                    ids.Add(of[i]);
                }
                group.Add(rooms[i]);
                if (sig[i] != null) alive.Add(of[i]);
            }
            anchored = ids.Select(alive.Contains).ToList();
            return groups;
        }

        private static string PurposeOf(Room room, string purposeParam)
        {
            return (ParamService.GetText(room, purposeParam) ?? string.Empty).Trim();
        }

        /// <summary>
        /// Applies the same tests as NotEnclosed plus the lock check; each room is reported once,
        /// and the problem cannot be added to.
        /// </summary>
        private static void AddNotEnclosed(Document doc, IList<Room> rooms,
            ApartmentsSettings settings, ProjectKeys project, AssemblyResult result)
        {
            if (rooms == null) return;
            HashSet<ElementId> added = new HashSet<ElementId>();
            foreach (Room room in rooms)
            {
                if (room == null || !added.Add(room.Id)) continue;
                if (room.Location == null || room.Area > 0) continue;
                if (!ApartmentScope.IsApartment(room, settings)) continue;
                if (!OpeningGraph.InCurrentOption(room)) continue;
                if (project.IsLocked(room)) continue;
                result.Problems.Add(Problem(doc, room, AssemblyIssue.NotEnclosed,
                    "не окружено границами, площади нет", false));
            }
        }

        /// <summary>
        /// Reports single-room groups, held-back rooms with a cause chosen by whether their key was
        /// cleared, is still present or never existed, and rooms kept by joining. It then adds
        /// typical-floor problems and doors opening into void from working rooms, and sorts the
        /// result.
        /// </summary>
        private static void CollectProblems(Document doc, List<List<Room>> groups,
            List<Room> free, List<Room> manual, HashSet<ElementId> stripped,
            ProjectKeys project, Connectivity connectivity,
            HashSet<ElementId> workingIds, List<AssemblyProblem> typicalProblems,
            AssemblyResult result)
        {
            foreach (List<Room> lone in groups.Where(g => g.Count == 1))
                result.Problems.Add(Problem(doc, lone[0], AssemblyIssue.SingleRoom,
                    "квартира из одного помещения, проверьте двери и разделители", true));

            foreach (Room room in free)
            {
                string cause = stripped.Contains(room.Id) ? "прежний ID квартиры снят"
                    : (project.KeyOf(room).Length > 0 ? "прежний ID квартиры снять не удалось"
                    : "ID квартиры не выдан");
                result.Problems.Add(Problem(doc, room, AssemblyIssue.NoOpenings,
                    "нет ни двери, ни окна в пол, ни разделителя: " + cause, true));
            }
            foreach (Room room in manual)
                result.Problems.Add(Problem(doc, room, AssemblyIssue.NoOpenings,
                    "нет ни двери, ни окна в пол, ни разделителя: "
                        + "помещение добавлено в квартиру вручную и осталось в ней", true));

            result.Problems.AddRange(typicalProblems);

            foreach (VoidDoor breach in connectivity.DoorsToVoid)
            {
                if (breach.Room == null || !workingIds.Contains(breach.Room.Id)) continue;
                AssemblyProblem problem = Problem(doc, breach.Room,
                    AssemblyIssue.DoorToVoid, breach.Text
                        + " ведёт в пространство без помещения", true);
                // Points the problem at the door instead of the room when the door id is known;
                // RoomId still holds the room.
                if (breach.DoorId != null) problem.Id = breach.DoorId;
                result.Problems.Add(problem);
            }

            Sort(result.Problems);
        }

        /// <summary>
        /// A failure when reading Area counts as zero, and any zero-area room gets CanAdd false
        /// regardless of canAdd.
        /// </summary>
        private static AssemblyProblem Problem(Document doc, Room room, AssemblyIssue issue,
            string reason, bool canAdd)
        {
            double area;
            try { area = room.Area; }
            catch { area = 0; }
            return new AssemblyProblem
            {
                Id = room.Id,
                RoomId = room.Id,
                Issue = issue,
                Name = Describe(doc, room),
                Reason = reason,
                CanAdd = canAdd && area > 0
            };
        }

        /// <summary>
        /// Orders problems by the issue enum value, then by natural order of their descriptions.
        /// </summary>
        private static void Sort(List<AssemblyProblem> problems)
        {
            NaturalOrder order = new NaturalOrder();
            problems.Sort((a, b) =>
            {
                int byIssue = a.Issue.CompareTo(b.Issue);
                return byIssue != 0 ? byIssue : order.Compare(a.Name, b.Name);
            });
        }

        /// <summary>
        /// Any refusal returns at once with Refusal set. The apartment is every placed room in the
        /// current option whose trimmed ID matches the target's, plus the target itself. Rooms to
        /// add exclude duplicates and existing members, and the plan is refused if any room is
        /// locked or if any room's purpose differs from the target's, ignoring case.
        /// </summary>
        public static AddPlan PlanAdd(Document doc, IList<Room> rooms, Room target,
            ApartmentsSettings settings)
        {
            AddPlan plan = new AddPlan();
            if (doc == null || settings == null || target == null)
            {
                plan.Refusal = "Не указано помещение квартиры.";
                return plan;
            }
            string idName = settings.ParamName("id");
            string lockParam = settings.ParamName("locked");
            string purposeParam = settings.ParamName("purpose");

            plan.Key = (ParamService.GetText(target, idName) ?? string.Empty).Trim();
            if (plan.Key.Length == 0)
            {
                plan.Refusal = "У указанного помещения нет ID квартиры. Укажите помещение собранной квартиры.";
                return plan;
            }

            foreach (Room room in RoomGeometry.Placed(doc))
            {
                if (!OpeningGraph.InCurrentOption(room)) continue;
                if (string.Equals((ParamService.GetText(room, idName) ?? string.Empty).Trim(),
                    plan.Key, StringComparison.CurrentCulture)) plan.Apartment.Add(room);
            }
            if (plan.Apartment.All(r => r.Id != target.Id)) plan.Apartment.Add(target);

            if (plan.Apartment.Any(r => IsLocked(r, lockParam)))
            {
                plan.Refusal = "Квартира заблокирована, её состав не меняется."
                    + " Снимите блокировку в разделе «Редактор» и повторите.";
                return plan;
            }

            HashSet<ElementId> inApartment = new HashSet<ElementId>(
                plan.Apartment.Select(r => r.Id));
            HashSet<ElementId> taken = new HashSet<ElementId>();
            foreach (Room room in rooms ?? new List<Room>())
                if (room != null && taken.Add(room.Id) && !inApartment.Contains(room.Id))
                    plan.Rooms.Add(room);

            List<Room> locked = plan.Rooms.Where(r => IsLocked(r, lockParam)).ToList();
            if (locked.Count > 0)
            {
                plan.Refusal = "Помещения заблокированных квартир в другую квартиру не переносятся: "
                    + Listing(doc, locked, null) + ".";
                return plan;
            }

            string purpose = PurposeOf(target, purposeParam);
            List<Room> diverging = plan.Rooms.Where(r => !string.Equals(
                PurposeOf(r, purposeParam), purpose, StringComparison.CurrentCultureIgnoreCase)).ToList();
            if (diverging.Count > 0)
            {
                plan.Refusal = "Назначение помещений не совпадает с назначением квартиры «" + purpose
                    + "»: " + Listing(doc, diverging, purposeParam)
                    + ". В квартиру добавляются помещения того же назначения.";
                return plan;
            }

            // OtherLevel lists the added rooms on levels the apartment does not occupy yet, and
            // does not refuse the plan.
            HashSet<ElementId> levels = new HashSet<ElementId>(plan.Apartment.Select(r => r.LevelId));
            plan.OtherLevel.AddRange(plan.Rooms.Where(r => !levels.Contains(r.LevelId)));
            return plan;
        }

        /// <summary>
        /// The level count is written on all rooms only when the addition raises the number of
        /// levels above both the current count and the highest stored limit; for example, one level
        /// with limit 1 plus a room on a new level gives within 2, so 2 is written.
        /// </summary>
        public static OperationResult Add(Document doc, AddPlan plan, ApartmentsSettings settings)
        {
            OperationResult result = new OperationResult();
            if (doc == null || settings == null || plan == null || plan.Rooms.Count == 0
                || string.IsNullOrWhiteSpace(plan.Key)) return result;
            string idName = settings.ParamName("id");
            string levelsParam = settings.ParamName("levelCount");
            List<Room> whole = plan.Apartment.Concat(plan.Rooms).ToList();
            int among = plan.Apartment.Select(r => r.LevelId).Distinct().Count();
            int within = whole.Select(r => r.LevelId).Distinct().Count();
            int limit = 1;
            foreach (Room room in plan.Apartment)
                limit = Math.Max(limit, ApartmentIndex.LevelLimitOf(room, levelsParam));

            using (Transaction tx = ApiContext.Begin(doc, "AlraDex: добавить в квартиру"))
            {
                // Rooms counts only the writes that Set reports as successful.
                foreach (Room room in plan.Rooms)
                    if (ParamService.Set(room, idName, plan.Key, result)) result.Rooms++;

                if (within > 1 && within > among && within > limit)
                    foreach (Room room in whole)
                        ParamService.SetNumber(room, levelsParam, within, false, result);

                result.Apartments = 1;
                string verdict;
                if (!ApiContext.Commit(tx, out verdict))
                    return new OperationResult
                    {
                        Failures = { ApiContext.RolledBack(
                            "Revit отменил запись, модель не изменена.", verdict) }
                    };
            }
            return result;
        }

        /// <summary>
        /// Describes at most five rooms separated by "; " and appends the number left over; for
        /// example, seven rooms give five titles followed by the count 2.
        /// </summary>
        public static string Listing(Document doc, IList<Room> rooms, string purposeParam)
        {
            IEnumerable<string> described = rooms.Take(5).Select(r =>
            {
                string title = Describe(doc, r);
                if (!string.IsNullOrWhiteSpace(purposeParam))
                {
                    string purpose = PurposeOf(r, purposeParam);
                    title += " ("
                        + (purpose.Length > 0
                            ? "«" + purpose + "»"
                            : "назначение не заполнено")
                        + ")";
                }
                return title;
            });
            string text = string.Join("; ", described);
            if (rooms.Count > 5) text += " и ещё " + (rooms.Count - 5);
            return text;
        }

        /// <summary>
        /// Holds the values read from every placed room in the current option: the trimmed key per
        /// room, including empty ones; the rooms per key; the keys held by any locked room; and the
        /// highest level limit per key.
        /// </summary>
        private sealed class ProjectKeys
        {
            private readonly string _idParam;
            private readonly string _lockParam;
            private readonly Dictionary<ElementId, string> _keys = new Dictionary<ElementId, string>();
            private readonly Dictionary<string, List<Room>> _byKey =
                new Dictionary<string, List<Room>>(StringComparer.CurrentCulture);
            private readonly HashSet<string> _locked =
                new HashSet<string>(StringComparer.CurrentCulture);
            private readonly Dictionary<string, int> _limits =
                new Dictionary<string, int>(StringComparer.CurrentCulture);

            private ProjectKeys(string idParam, string lockParam)
            {
                _idParam = idParam;
                _lockParam = lockParam;
            }

            public static ProjectKeys Read(Document doc, ApartmentsSettings settings)
            {
                ProjectKeys project = new ProjectKeys(settings.ParamName("id"), settings.ParamName("locked"));
                string levelsParam = settings.ParamName("levelCount");
                foreach (Room room in RoomGeometry.Placed(doc))
                {
                    if (!OpeningGraph.InCurrentOption(room)) continue;
                    string key = (ParamService.GetText(room, project._idParam) ?? string.Empty).Trim();
                    project._keys[room.Id] = key;
                    if (key.Length == 0) continue;
                    List<Room> members;
                    if (!project._byKey.TryGetValue(key, out members))
                    {
                        members = new List<Room>();
                        project._byKey[key] = members;
                    }
                    members.Add(room);
                    if (AssemblyService.IsLocked(room, project._lockParam)) project._locked.Add(key);
                    int limit = ApartmentIndex.LevelLimitOf(room, levelsParam), seen;
                    project._limits[key] = project._limits.TryGetValue(key, out seen)
                        ? Math.Max(seen, limit) : limit;
                }
                return project;
            }

            /// <summary>
            /// Rooms missing from the snapshot fall back to reading their parameter directly.
            /// </summary>
            public string KeyOf(Room room)
            {
                if (room == null) return string.Empty;
                string key;
                return _keys.TryGetValue(room.Id, out key)
                    ? key : (ParamService.GetText(room, _idParam) ?? string.Empty).Trim();
            }

            public bool IsLocked(Room room)
            {
                if (AssemblyService.IsLocked(room, _lockParam)) return true;
                string key = KeyOf(room);
                return key.Length > 0 && _locked.Contains(key);
            }

            /// <summary>
            /// Returns the stored list itself, or an empty sequence for an unknown key.
            /// </summary>
            public IEnumerable<Room> RoomsOf(string key)
            {
                List<Room> members;
                return _byKey.TryGetValue(key, out members) ? members : Enumerable.Empty<Room>();
            }

            /// <summary>
            /// Yields the keys held by at least one room outside the given set.
            /// </summary>
            public IEnumerable<string> KeysOutside(HashSet<ElementId> working)
            {
                return _byKey.Where(p => p.Value.Any(r => !working.Contains(r.Id)))
                    .Select(p => p.Key);
            }

            public bool Has(string key)
            {
                return !string.IsNullOrEmpty(key) && _byKey.ContainsKey(key);
            }

            /// <summary>
            /// Unknown keys default to a limit of 1; KeyBook receives this method through its
            /// constructor.
            /// </summary>
            public int Limit(string key)
            {
                int limit;
                return _limits.TryGetValue(key, out limit) ? limit : 1;
            }
        }

        /// <summary>
        /// A null Refusal means the plan may proceed. Rooms are the rooms to add, Apartment holds
        /// the current members, and OtherLevel is the subset of Rooms on new levels.
        /// </summary>
        public class AddPlan
        {
            public string Key { get; set; } = string.Empty;
            public List<Room> Rooms { get; } = new List<Room>();
            public List<Room> Apartment { get; } = new List<Room>();
            public List<Room> OtherLevel { get; } = new List<Room>();
            public string Refusal { get; set; }
        }
    }
}
