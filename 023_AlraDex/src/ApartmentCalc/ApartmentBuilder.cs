/*
 * Assigns apartment IDs to Revit rooms by grouping connected rooms, reusing or replacing the IDs
 * they already carry, and writing the results inside one transaction. BuildApartmentsFromSource
 * first indexes every active room in the project through ProjectIndex, filters the given rooms
 * down to unlocked candidates, links them by connectivity and splits off rooms on typical floors.
 * ResolveKeys then decides for each group whether it keeps its most common current ID, shares a
 * fresh ID with stacked groups, or gets its own fresh ID. Leftover rooms are bucketed by their
 * current ID and either stamped with it or left blank, CountLevels derives level counts for
 * multi-level apartments, and conflict checks can block whole sets before anything is written.
 * CollectApartment and ApplyApartment form a separate two-step lock flow: the first validates and
 * builds a proposal, and the second stamps it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlraDex.Apartments.Models;
using ApartmentImport;
using ApartmentRooms;

namespace ApartmentCalc
{

public static partial class ApartmentBuilder
{
    /// <summary>
    /// Runs the full build with no selection and no typical-floor source, so unenclosed-room
    /// reporting and typical-floor matching are both skipped.
    /// </summary>
    public static ApartmentResult BuildApartments(Document doc, IList<Room> rooms, ApartmentsSettings settings) =>
        BuildApartmentsFromSource(doc, rooms, null, settings, null);

    /// <summary>
    /// Stamps rooms, optionally following user-selected typical apartments first.
    /// </summary>
    public static ApartmentResult BuildApartmentsFromSource(Document doc, IList<Room> rooms, IList<Room> selectedRooms,
        ApartmentsSettings settings, SourceSet typicalApartments)
    {
        // Returned without any flag set when doc or settings is null.
        var result = new ApartmentResult();

        if (doc == null || settings == null)
            return result;

        // The index reads every active room in the document once, so later ID, lock and
        // level-limit lookups see the project as it was before this run writes anything.
        var project = ProjectIndex.CreateIndex(doc, settings);
        var idParam = settings.ParamName(Params.Number);
        var purposeParam = settings.ParamName(Params.Purpose);
        var levelsParam = settings.ParamName(Params.Levels);
        // seen drops repeated entries by Id, so a room listed twice is filtered, counted and
        // grouped only once.
        var seen = new HashSet<ElementId>();
        var validIndependent = (rooms ?? new List<Room>())
            .Where(r => r != null && seen.Add(r.Id) && RoomSelector2.MatchesPurpose(r, settings) && RoomLinker.IsElementActive(r))
            .ToList();
        // A room counts as locked when its own lock flag is set or any room sharing its ID has the
        // flag, so one locked room protects its whole apartment. For example, 10 valid rooms with
        // 3 in locked apartments give Skipped = 3 and 7 candidates.
        var candidates = validIndependent
            .Where(r => !project.IsRoomLocked(r))
            .ToList();
        result.Skipped = validIndependent.Count - candidates.Count;
        // Unenclosed-room problems are gathered before the early exit, so they are still reported
        // when nothing can be stamped.
        CountProjectProblems(doc, selectedRooms, settings, project, result);

        // The flags are exclusive and are checked from the broadest cause down: no input at all,
        // then no room passing the filters, then every valid room locked.
        if (rooms == null || rooms.Count == 0)
        {
            result.NoRooms = true;
        }
        else if (validIndependent.Count == 0)
        {
            result.NoCandidates = true;
        }
        else if (candidates.Count == 0)
        {
            result.AllLocked = true;
        }

        // With no candidates nothing is written; only the project-level problems collected above
        // are returned, sorted.
        if (candidates.Count == 0)
        {
            SortProblems(result.Problems);
            return result;
        }

        // Connectivity is computed over the candidates. Its Touched set and Links drive grouping
        // below, and its DoorsToVoid list feeds the final problem report.
        var connectivity = RoomLinker.BuildConnectivity(doc, candidates, settings);

        TypicalFloorMatcher typicalFloors = null;
        var typical = new List<Room>();
        // Typical-floor handling needs the setting on, a source set, and at least one floor in it.
        // Otherwise typical stays empty and every candidate goes through independent grouping.
        if (settings.UseTypicalFloors && typicalApartments != null && typicalApartments.Floors.Count > 0)
        {
            typicalFloors = TypicalFloorMatcher.Create(doc, typicalApartments);
            typical = candidates.Where(typicalFloors.Contains).ToList();
        }
        // Candidates on typical floors are removed from independent grouping, so each room is
        // grouped by only one of the two passes.
        var repeatingIds = new HashSet<ElementId>(typical.Select(r => r.Id));
        var independent = candidates.Where(r => !repeatingIds.Contains(r.Id)).ToList();
        // workingIds marks the rooms this run may rewrite. Project rooms outside it are treated as
        // fixed context when deciding which IDs are still in use elsewhere.
        var workingIds = new HashSet<ElementId>(candidates.Select(r => r.Id));
        // keys maps each room Id to the ID it will receive; an empty string means the room ends up
        // with no ID.
        var keys = new Dictionary<ElementId, string>();

        var selector = new CandidateSelector(project.GetLimit);
        // seenKeys is shared by every ResolveKeys and BuildCandidates call, so ResolveKeys adds
        // the out-of-run claims for an existing ID only the first time it meets that ID in this
        // build.
        var seenKeys = new HashSet<string>(StringComparer.CurrentCulture);
        Func<Room, bool> isConnected = r => connectivity.Touched.Contains(r.Id);
        Func<Room, string> keyOf = project.GetRoomKey;
        Func<Room, long> idOf = r => r.TypedId();
        Func<Room, long> levelIdOf = r => r.TypedLevelId();
        // groupKeyOf reads the ID resolved for a set's first room, so it only gives a real ID
        // after ResolveKeys has handled that set.
        Func<List<Room>, string> groupKeyOf = set => keys.TryGetValue(set[0].Id, out var key) ? key : string.Empty;
        var joinedRooms = new List<Room>();
        var unassigned = new List<Room>();
        var singles = new List<Room>();
        // RemoveSingletons moves rooms out of groups into singles using isConnected.
        // AssignToGroups returns the singles it could not place, and those join unassigned.
        var groups = RoomLinker.GroupRoomsByLinks(independent, connectivity.Links);
        Grouper.RemoveSingletons(groups, isConnected, singles);
        // ResolveKeys runs before AssignToGroups because groupKeyOf needs each group's resolved
        // ID. CopyKeys then spreads that ID to any rooms AssignToGroups added to a group.
        ResolveKeys(groups, project, workingIds, selector, seenKeys, keys, result);
        unassigned.AddRange(Grouper.AssignToGroups(groups, singles, keyOf, idOf, levelIdOf, groupKeyOf, joinedRooms));
        CopyKeys(groups, keys);

        // Unplaced singles are provisionally marked blank; the bucketing pass below may still
        // stamp them with their current ID.
        foreach (var room in unassigned)
            keys[room.Id] = string.Empty;

        var problems = new List<ProblemModel>();
        // Typical rooms go through the same resolve, assign and copy steps, but they are grouped
        // by GroupTypicalApartments, which also adds its own problems and returns per-group
        // anchored flags.
        if (typical.Count > 0)
        {
            var typicalGroups = GroupTypicalApartments(doc, typical, typicalFloors, connectivity, keys, project,
                purposeParam, problems, out var anchored);
            var typicalSingles = new List<Room>();
            var typicalIndices = Grouper.RemoveSingletons(typicalGroups, isConnected, typicalSingles);
            ResolveKeys(typicalGroups, project, workingIds, selector, seenKeys, keys, result);
            unassigned.AddRange(Grouper.AssignToGroups(typicalGroups, typicalSingles, keyOf, idOf, levelIdOf, groupKeyOf, joinedRooms));
            CopyKeys(typicalGroups, keys);
            // Counts the indices returned by RemoveSingletons whose anchored flag is set.
            result.TypicalApartments = typicalIndices.Count(i => anchored[i]);
            // Typical groups join groups only after their IDs are resolved, so stamping, level
            // counting and conflict checks treat both kinds alike.
            groups.AddRange(typicalGroups);
        }

        // openKeys combines IDs already given to groups with existing IDs that still have rooms
        // outside this run; BucketByKey fills buckets and others from unassigned against them.
        var openKeys = Grouper.CollectKeys(groups, groupKeyOf, project.GetOpenKeys(workingIds));
        var others = new List<Room>();
        var buckets = Grouper.BucketByKey(unassigned, keyOf, idOf, levelIdOf, openKeys, others);
        // accepted[i] tells whether bucket i may keep its rooms' current ID. The selector weighs
        // each bucket against the same ID's rooms outside this run.
        var accepted = Grouper.BuildCandidates(buckets, keyOf, idOf, levelIdOf,
            key => project.GetRoomsByKey(key).Where(r => !workingIds.Contains(r.Id)), selector, seenKeys);
        var joined = new List<List<Room>>();
        // Accepted buckets take the ID of their first room and are stamped, while rejected buckets
        // fall to others.
        for (var i = 0; i < buckets.Count; i++)
        {
            if (accepted[i])
            {
                var key = keyOf(buckets[i][0]);
                foreach (var room in buckets[i])
                    keys[room.Id] = key;
                joined.Add(buckets[i]);
                joinedRooms.AddRange(buckets[i]);
            }
            else
            {
                others.AddRange(buckets[i]);
            }
        }

        // Rooms in others end with a blank entry in keys, so needsClean is true for any of them
        // that currently carries an ID.
        foreach (var room in others)
            keys[room.Id] = string.Empty;

        // Level counts are computed for all stamped sets before anything is written. spanRooms
        // holds every room in a set that will get a level count, and needsClean treats those rooms
        // as changed too.
        var typicalLevels = CountLevels(groups.Concat(joined).ToList(), keys, project, workingIds, levelsParam);
        var zeroKeyRooms = new HashSet<ElementId>();
        var spanRooms = new HashSet<ElementId>(typicalLevels.SelectMany(pair => pair.Key).Select(r => r.Id));
        // needsClean picks the rooms a conflict check must cover. Under PreClean All that is every
        // room, and under WithId every room with a current ID. Otherwise it is only rooms whose ID
        // changes or that get a level count.
        Func<Room, bool> needsClean = r =>
        {
            if (settings.PreClean == PreCleanMode.All)
                return true;
            if (settings.PreClean == PreCleanMode.WithId && project.GetRoomKey(r).Length > 0)
                return true;
            var assigned = keys.TryGetValue(r.Id, out var key) ? key : string.Empty;
            if (!string.Equals(project.GetRoomKey(r), assigned, StringComparison.CurrentCulture))
                return true;
            return spanRooms.Contains(r.Id);
        };
        var namer = new ApartmentNamer(doc, LocalizedText.Messages.mJ());
        var blocked = new HashSet<List<Room>>();
        // FindConflict is asked only about each set's changing rooms. Any conflict is reported and
        // the whole set is kept out of every write below, including pre-cleaning.
        foreach (var set in groups.Concat(joined))
        {
            var conflict = namer.FindConflict(set.Where(needsClean));
            if (conflict != null)
            {
                namer.Report(result, null, conflict);
                blocked.Add(set);
            }
        }
        var blockedIds = new HashSet<ElementId>(blocked.SelectMany(set => set).Select(r => r.Id));

        // All writes share one transaction. If the commit fails, the partly filled result is
        // dropped and a rolled-back result carrying only the failure text is returned.
        using (var t = TransactionHelper.Start(doc, "Apartments: separate apartments"))
        {
            // Pre-cleaning resets ID-related parameters on candidates before restamping. Under
            // WithId, rooms with no current ID are left alone; Cleaned counts rooms where
            // UpdateRoomParameters reported a positive count.
            if (settings.PreClean != PreCleanMode.None)
            {
                foreach (var room in candidates)
                {
                    if (blockedIds.Contains(room.Id))
                        continue;
                    if (settings.PreClean == PreCleanMode.WithId && project.GetRoomKey(room).Length == 0)
                        continue;
                    if (ParameterSyncer.UpdateRoomParameters(room, settings, result, true, false) > 0)
                        result.Cleaned++;
                }
            }

            // Each unblocked group is stamped with its first room's ID, which CopyKeys made common
            // to the set, and counts as one apartment.
            foreach (var set in groups)
            {
                if (blocked.Contains(set))
                    continue;

                var key = keys[set[0].Id];
                foreach (var r in set)
                    RoomParameterUtils.TrySetText(r, idParam, key, result);

                result.Apartments++;
                result.Rooms += set.Count;
            }

            // Joined buckets only add to the room count, since they keep an existing ID rather
            // than forming a new apartment.
            foreach (var set in joined)
            {
                if (blocked.Contains(set))
                    continue;

                var key = keys[set[0].Id];
                foreach (var r in set)
                    RoomParameterUtils.TrySetText(r, idParam, key, result);

                result.Rooms += set.Count;
            }

            // The level count is written as a number to every room of a set that spans levels,
            // unless the set was blocked.
            foreach (var pair in typicalLevels)
            {
                if (blocked.Contains(pair.Key))
                    continue;

                foreach (var room in pair.Key)
                    RoomParameterUtils.TrySetNumber(room, levelsParam, (double)pair.Value, false, result);
            }

            // Left-out rooms that still carry an ID are cleaned. A room whose ID parameter reads
            // blank afterwards is recorded as unassigned.
            foreach (var room in others)
            {
                if (project.GetRoomKey(room).Length != 0)
                {
                    ParameterSyncer.UpdateRoomParameters(room, settings, result, true, false);
                    if ((RoomParameterUtils.GetParameterText(room, idParam) ?? string.Empty).Trim().Length == 0)
                        zeroKeyRooms.Add(room.Id);
                }
            }

            if (!TransactionHelper.TryCommit(t, out var error))
                return new ApartmentResult { RolledBack = true, Failures = { TransactionHelper.FormatFailure("Revert: ", error) } };
        }

        // Written is set only after a successful commit; Unassigned counts left-out rooms whose ID
        // was cleared.
        result.Written = true;
        result.Unassigned = zeroKeyRooms.Count;
        // Reassigned is filled by ResolveKeys from rooms in kept groups whose ID differed from the
        // group's winning ID.
        if (result.Reassigned > 0)
            result.Failures.Add("Reassigned " + result.Reassigned + " room(s) that had an outdated Apartment ID to another apartment.");

        // Problems are built after the commit from the final lists of stamped, left-out and joined
        // rooms.
        CountProblems(doc, groups, others, joinedRooms, zeroKeyRooms, project, connectivity, workingIds, problems, result);

        return result;
    }

    /// <summary>
    /// Spreads each set's first-room ID to all of its rooms. Sets that are empty, or whose first
    /// room has no entry yet, are skipped and their rooms' entries stay as they were.
    /// </summary>
    static void CopyKeys(List<List<Room>> source, Dictionary<ElementId, string> keys)
    {
        foreach (var set in source)
        {
            if (set.Count == 0 || !keys.TryGetValue(set[0].Id, out var key))
                continue;

            foreach (var room in set)
                keys[room.Id] = key;
        }
    }

    /// <summary>
    /// Returns the boolean flag of the given lock parameter; ProjectIndex and CollectApartment use
    /// it to detect locked rooms.
    /// </summary>
    public static bool RoomHasKey(Room room, string lockParameter) => RoomParameterUtils.GetParameterFlag(room, lockParameter);

    /// <summary>
    /// A fresh ID is "RB-" plus the first 10 hex digits of a new GUID in upper case, for example
    /// RB-3F2A9C01D4, so every fresh ID is 13 characters long.
    /// </summary>
    public static string NewApartmentKey() => "RB-" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();

    /// <summary>
    /// The rooms a command works on: the rooms on the active view's level, the selected rooms, or all rooms.
    /// </summary>
    public static List<Room> CollectRooms(UIDocument document, RoomSource mode, ApartmentsSettings settings)
    {
        // Returns an empty list when there is no document or settings, or when the active view has
        // no level.
        var result = new List<Room>();
        var doc = document?.Document;
        if (doc == null || settings == null) return result;

        IEnumerable<Room> rooms;
        switch (mode)
        {
            case RoomSource.ActiveView:
            {
                View view;
                // Reading ActiveView can throw; a failure is treated as having no view.
                try { view = document.ActiveView; } catch { view = null; }

                var level = RoomSelector2.GetViewLevel(view);
                if (level == null) return result;

                var levelId = level.Id;
                rooms = RoomCollector.GetAllRooms(doc).Where(r => RoomSelector2.GetRoomLevelId(r) == levelId);
                break;
            }
            case RoomSource.Selection:
            {
                var selected = new List<Room>();
                // A failure while reading the selection keeps the rooms gathered before it;
                // elements that are not rooms are ignored.
                try
                {
                    foreach (ElementId id in document.Selection.GetElementIds())
                        if (doc.GetElement(id) is Room room)
                            selected.Add(room);
                }
                catch
                {
                }
                rooms = selected;
                break;
            }
            default:
            {
                rooms = RoomCollector.GetAllRooms(doc);
                break;
            }
        }

        // Every source passes the same gate: the room is placed, has positive area, matches the
        // purpose, is active, and is accepted by the settings filter when one exists.
        var filter = FilterBuilder.BuildRoomFilter(settings);
        foreach (var room in rooms)
        {
            if (room.Location != null && room.Area > 0.0 && RoomSelector2.MatchesPurpose(room, settings) && RoomLinker.IsElementActive(room))
            {
                if (filter == null || filter(room))
                    result.Add(room);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds number:name@level and drops the number prefix or the level suffix when blank. For
    /// example, number 101, name Kitchen and level L2 give 101:Kitchen@L2, and with no number the
    /// result is Kitchen@L2.
    /// </summary>
    public static string BuildRoomLabel(Document doc, Room room)
    {
        var number = room.Number;
        var name = RoomCollector.GetName(room);
        var level = RoomSelector2.GetRoomLevelName(doc, room);

        var key = (string.IsNullOrWhiteSpace(number) ? string.Empty : number + ":") + name;
        if (!string.IsNullOrWhiteSpace(level))
            key += "@" + level;
        return key;
    }

    /// <summary>
    /// Each group claims its most common current ID, and the selector weighs these claims against
    /// the same IDs' rooms outside the run. Kept claims reuse their ID, unkept claims in one
    /// planned stack share a fresh ID, and every other group gets its own fresh ID.
    /// </summary>
    static void ResolveKeys(List<List<Room>> groups, ProjectIndex project, HashSet<ElementId> workingIds,
        CandidateSelector selector, HashSet<string> seenKeys, Dictionary<ElementId, string> keys, ApartmentResult result)
    {
        if (groups.Count == 0)
            return;

        var claims = new List<Candidate>();
        // outdated[i] counts rooms in group i carrying some other non-empty ID; they become
        // Reassigned only when the group keeps its claim.
        var outdated = new List<int>();
        foreach (var group in groups)
        {
            var key = MostCommonKey(group, project, out var otherKeys);
            outdated.Add(otherKeys);
            // A claim holds the ID, the group's smallest element id and the levels it covers. The
            // last argument is false here and true for the outside claims below.
            claims.Add(new Candidate(key, group.Min(r => r.TypedId()), group.Select(r => r.TypedLevelId()), false));
        }

        // Unions, per non-empty ID, every level its claiming groups cover; for example, two groups
        // claiming A-1 on levels 1 and 2 give A-1 -> {1, 2}.
        var claimedLevels = claims
            .Where(c => c.Key.Length > 0)
            .GroupBy(c => c.Key, StringComparer.CurrentCulture)
            .ToDictionary(g => g.Key, g => new HashSet<long>(g.SelectMany(c => c.Levels)), StringComparer.CurrentCulture);
        var outside = new List<Candidate>();
        // For each ID met for the first time in this build, its out-of-run rooms on levels no
        // group claims become outside claims, one per level, so the selector can weigh the
        // apartment's other floors.
        foreach (var pair in claimedLevels)
        {
            if (!seenKeys.Add(pair.Key))
                continue;

            foreach (var level in project.GetRoomsByKey(pair.Key)
                         .Where(r => !workingIds.Contains(r.Id))
                         .GroupBy(r => r.TypedLevelId()))
            {
                if (!pair.Value.Contains(level.Key))
                    outside.Add(new Candidate(pair.Key, level.Min(r => r.TypedId()), new[] { level.Key }, true));
            }
        }

        // MarkKept decides Kept for both kinds of claim, but only the in-run claims are read
        // afterwards.
        selector.MarkKept(claims.Concat(outside));
        var stacks = PairStackedClaims(groups, claims, project);
        var stackKeys = new Dictionary<int, string>();
        // Separated counts groups that had an ID but received a fresh one. A later group in the
        // same stack reuses that stack's fresh ID and is not counted again.
        for (var i = 0; i < groups.Count; i++)
        {
            var claim = claims[i];
            string key;
            if (claim.Kept)
            {
                key = claim.Key;
                result.Kept++;
                result.Reassigned += outdated[i];
            }
            else if (stacks.TryGetValue(i, out var stack) && stackKeys.TryGetValue(stack, out var stackKey))
            {
                key = stackKey;
            }
            else
            {
                key = NewApartmentKey();
                if (claim.Key.Length > 0)
                    result.Separated++;
                if (stacks.TryGetValue(i, out stack))
                    stackKeys[stack] = key;
            }

            foreach (var room in groups[i])
                keys[room.Id] = key;
        }
    }

    /// <summary>
    /// Maps group indices to stack numbers for unkept groups claiming the same ID. An ID is planned
    /// only when it has at least two such groups and a level limit of at least 2, and only stacks
    /// of two or more groups get a number.
    /// </summary>
    static Dictionary<int, int> PairStackedClaims(List<List<Room>> groups, List<Candidate> claims, ProjectIndex project)
    {
        var result = new Dictionary<int, int>();
        var next = 0;
        foreach (var bucket in Enumerable.Range(0, groups.Count)
                     .Where(i => !claims[i].Kept && claims[i].Key.Length > 0)
                     .GroupBy(i => claims[i].Key, StringComparer.CurrentCulture))
        {
            var indices = bucket.ToList();
            var limit = project.GetLimit(bucket.Key);
            if (indices.Count < 2 || limit < 2)
                continue;

            // Ranks only the levels used by this ID's groups, by elevation and then by level id on
            // ties; for example, elevations 0, 10 and 20 give ranks 0, 1 and 2.
            var levelRanks = indices
                .SelectMany(i => groups[i])
                .GroupBy(r => r.TypedLevelId())
                .Select(g => new { Id = g.Key, Elevation = GetLevelElevation(g.First()) })
                .OrderBy(l => l.Elevation)
                .ThenBy(l => l.Id)
                .Select((l, rank) => new { l.Id, Rank = rank })
                .ToDictionary(l => l.Id, l => l.Rank);

            // Each placement pairs a group index with the ranks of its rooms' levels and the
            // envelope of its rooms' bounds; StackPlanner.Plan splits the placements into stacks
            // given the limit.
            var placements = indices
                .Select(i => new Placement(i,
                    groups[i].Select(r => levelRanks[r.TypedLevelId()]),
                    StackPlanner.Envelope(groups[i].Select(RoomLimitReader.GetBounds))))
                .ToList();
            foreach (var stack in StackPlanner.Plan(placements, limit))
            {
                if (stack.Count < 2)
                    continue;

                foreach (var index in stack)
                    result[index] = next;
                // next keeps increasing across all IDs, so stack numbers from different IDs never
                // collide.
                next++;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns 0.0 when the room has no level or reading the level throws, so such rooms rank as if
    /// at elevation 0.
    /// </summary>
    static double GetLevelElevation(Room room)
    {
        try
        {
            var level = room.Level;
            return level != null ? level.Elevation : 0.0;
        }
        catch
        {
            return 0.0;
        }
    }

    /// <summary>
    /// Pairs each set with the number of levels its apartment spans, when that number is positive.
    /// A new ID, one absent from the index, counts distinct levels across every set sharing it,
    /// while an existing ID counts only the set's own levels and is skipped below two. ClampCount
    /// gets that count together with the largest stored level count.
    /// </summary>
    static List<KeyValuePair<List<Room>, int>> CountLevels(List<List<Room>> groups, Dictionary<ElementId, string> keys,
        ProjectIndex project, HashSet<ElementId> workingIds, string levelsParam)
    {
        var result = new List<KeyValuePair<List<Room>, int>>();
        foreach (var set in groups)
        {
            var key = keys[set[0].Id];
            var isNew = !project.HasKeyRooms(key);
            var levels = isNew
                ? groups.Where(s => string.Equals(keys[s[0].Id], key, StringComparison.CurrentCulture))
                    .SelectMany(s => s)
                    .ToList()
                : set;
            // For example, a fresh ID shared by sets on levels 1 and 2 gives a count of 2 for each
            // of those sets.
            var count = levels.Select(r => r.LevelId).Distinct().Count();
            if (!isNew && count < 2)
                continue;

            var weighed = isNew
                ? levels
                : groups.Where(s => string.Equals(keys[s[0].Id], key, StringComparison.CurrentCulture))
                    .SelectMany(s => s)
                    .Concat(project.GetRoomsByKey(key).Where(r => !workingIds.Contains(r.Id)));
            // weighed always includes the set's own rooms, so Max never sees an empty sequence.
            // For existing IDs it also adds the ID's out-of-run rooms.
            var maximum = weighed.Max(r => RoomLimitReader.ReadLevelCount(r, levelsParam));
            var typicalLevelCount = CandidateSelector.ClampCount(count, maximum, isNew);
            if (typicalLevelCount > 0)
                result.Add(new KeyValuePair<List<Room>, int>(set, typicalLevelCount));
        }

        return result;
    }

    /// <summary>
    /// Returns the non-empty ID carried by the most rooms, breaking ties by culture-aware order,
    /// and counts rooms carrying another ID. For example, IDs A, A, B and one blank give A with
    /// otherKeys 1; with no IDs at all it returns an empty string and 0.
    /// </summary>
    static string MostCommonKey(IList<Room> rooms, ProjectIndex project, out int otherKeys)
    {
        var keys = rooms.Select(project.GetRoomKey).Where(k => k.Length > 0).ToList();
        var best = keys
            .GroupBy(k => k, StringComparer.CurrentCulture)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.CurrentCulture)
            .FirstOrDefault();
        if (best == null)
        {
            otherKeys = 0;
            return string.Empty;
        }

        otherKeys = keys.Count(k => !string.Equals(k, best.Key, StringComparison.CurrentCulture));
        return best.Key;
    }

    /// <summary>
    /// The trimmed purpose text, or an empty string when the parameter is missing.
    /// </summary>
    static string Purpose(Room r, string purposeParam) =>
        (RoomParameterUtils.GetParameterText(r, purposeParam) ?? string.Empty).Trim();

    /// <summary>
    /// Reports each selected room that is placed, matches the purpose, is active and unlocked, yet
    /// has no positive area. The Space lookup runs only once, on the first such room, and decides
    /// which of two fix texts each room gets.
    /// </summary>
    static void CountProjectProblems(Document doc, IList<Room> everyRoom, ApartmentsSettings settings,
        ProjectIndex project, ApartmentResult result)
    {
        if (everyRoom == null)
            return;

        var notEnclosed = new HashSet<ElementId>();
        HashSet<ElementId> boundedSpaces = null;

        foreach (var room in everyRoom)
        {
            // notEnclosed only serves to skip repeated entries.
            if (room == null || !notEnclosed.Add(room.Id))
                continue;
            if (room.Location == null || room.Area > 0.0 || !RoomSelector2.MatchesPurpose(room, settings) || !RoomLinker.IsElementActive(room))
                continue;
            if (project.IsRoomLocked(room))
                continue;

            if (boundedSpaces == null)
            {
                boundedSpaces = new HashSet<ElementId>(
                    SpaceCollector.Collect(doc, element => true)
                        .OfType<Autodesk.Revit.DB.Mechanical.Space>()
                        .Where(space => space.Room != null)
                        .Select(space => space.Room.Id));
            }
            var reason = boundedSpaces.Contains(room.Id)
                ? "Room is not enclosed, but it has a Bounded Space. Draw its Space boundary, then set its Space to Enclosed and Calculation Type to Automatic in Modify Space."
                : "No Space is placed in this Room. Place one, then set its Space to Enclosed and Calculation Type to Automatic in Modify Space.";
            result.Problems.Add(Problem(doc, room, ProblemKind.NotEnclosed, reason, false));
        }
    }

    /// <summary>
    /// Builds the final problem list: one-room apartments, left-out rooms, joined rooms, problems
    /// from typical grouping, and doors into void for rooms in this run, all sorted at the end. A
    /// left-out room's reason depends on whether cleaning blanked its ID, it still has its pre-run
    /// ID, or it never had one.
    /// </summary>
    static void CountProblems(Document doc, List<List<Room>> stamped, List<Room> leftOut, List<Room> joinedRooms,
        HashSet<ElementId> blankIds,
        ProjectIndex project,
        ConnectivityGraph connectivity, HashSet<ElementId> workingIds, List<ProblemModel> problems, ApartmentResult result)
    {
        foreach (var group in stamped.Where(set => set.Count == 1))
            result.Problems.Add(Problem(doc, group[0], ProblemKind.SingleRoom, "It forms its own apartment of one room, so its layout area reads 0.0 m. Draw an opening between it and the apartment next to it, or place its Apartment ID by hand so it can be told apart.", true));

        foreach (var room in leftOut)
        {
            var never = blankIds.Contains(room.Id)
                ? "It was left out above, so its layout area reads 0.0 m."
                : (project.GetRoomKey(room).Length > 0
                    ? "Its Apartment ID could not even be cleaned — possibly no permission to edit it."
                    : "Its Apartment ID is empty.");
            result.Problems.Add(Problem(doc, room, ProblemKind.NoOpenings, "No Openings: touches no other counted room. " + never, true));
        }

        foreach (var room in joinedRooms)
            result.Problems.Add(Problem(doc, room, ProblemKind.NoOpenings,
                "No Openings: no sensible opening could be measured into the apartments it stacks on or under. Draw an arch or door between them, or place its Apartment ID by hand.", true));

        result.Problems.AddRange(problems);

        foreach (var door in connectivity.DoorsToVoid)
        {
            if (door.Room != null && workingIds.Contains(door.Room.Id))
            {
                var problem = Problem(doc, door.Room, ProblemKind.DoorToVoid, door.Text + LocalizedText.Messages.mr(), true);
                // The door's own id, when known, replaces the room id as the problem's Id, while
                // RoomId stays the room.
                if (door.DoorId != null)
                    problem.Id = door.DoorId;
                result.Problems.Add(problem);
            }
        }

        SortProblems(result.Problems);
    }

    /// <summary>
    /// CanAdd is true only when requested and the room's area reads positive; an area read that
    /// throws counts as 0.
    /// </summary>
    static ProblemModel Problem(Document doc, Room room, ProblemKind issue, string reason, bool canAdd)
    {
        double area;
        try
        {
            area = room.Area;
        }
        catch
        {
            area = 0.0;
        }

        return new ProblemModel
        {
            Id = room.Id,
            RoomId = room.Id,
            Issue = issue,
            Name = BuildRoomLabel(doc, room),
            Reason = reason,
            CanAdd = canAdd && area > 0.0,
        };
    }

    /// <summary>
    /// Orders problems by issue kind, then by room label through NaturalStringComparer.
    /// </summary>
    static void SortProblems(List<ProblemModel> problems)
    {
        var order = new NaturalStringComparer();
        problems.Sort((first, second) =>
        {
            var byIssue = first.Issue.CompareTo(second.Issue);
            return byIssue == 0 ? order.Compare(first.Name, second.Name) : byIssue;
        });
    }

    /// <summary>
    /// Builds a lock proposal. Apartment holds the active rooms already carrying the target's ID
    /// plus the target, Rooms holds the other given rooms to add, and OtherLevel those of them on
    /// levels the apartment lacks. A refusal ends the method early when the target has no ID, the
    /// apartment is locked, a room to add is locked or carries a locked ID, or purposes differ.
    /// </summary>
    public static ApartmentGroup CollectApartment(Document doc, IList<Room> rooms, Room target, ApartmentsSettings settings)
    {
        var result = new ApartmentGroup();
        if (doc == null || settings == null || target == null)
        {
            result.Refusal = "Lock Apartment has no target room.";
            return result;
        }

        var idParam = settings.ParamName(Params.Number);
        var lockParam = settings.ParamName(Params.Lock);
        var purposeParam = settings.ParamName(Params.Purpose);

        result.Key = (RoomParameterUtils.GetParameterText(target, idParam) ?? string.Empty).Trim();
        if (result.Key.Length == 0)
        {
            result.Refusal = "The target room has no Apartment ID to lock.";
            return result;
        }

        // lockedKeys collects every ID carried by at least one locked active room in the project.
        var lockedKeys = new HashSet<string>(StringComparer.CurrentCulture);
        foreach (var room in RoomCollector.GetRooms(doc))
        {
            if (!RoomLinker.IsElementActive(room))
                continue;

            var number = (RoomParameterUtils.GetParameterText(room, idParam) ?? string.Empty).Trim();
            if (string.Equals(number, result.Key, StringComparison.CurrentCulture))
                result.Apartment.Add(room);
            if (number.Length > 0 && RoomHasKey(room, lockParam))
                lockedKeys.Add(number);
        }
        // Makes sure the target belongs to Apartment even when the scan did not include it.
        if (result.Apartment.All(room => room.Id != target.Id))
            result.Apartment.Add(target);
        if (result.Apartment.Any(room => RoomHasKey(room, lockParam)))
        {
            result.Refusal = LocalizedText.Messages.mT();
            return result;
        }

        var working = new HashSet<ElementId>(result.Apartment.Select(r => r.Id));
        var repeatingIds = new HashSet<ElementId>();
        // repeatingIds only skips duplicates; rooms already in the apartment are not added again.
        foreach (var room in rooms ?? new List<Room>())
        {
            if (room == null || !repeatingIds.Add(room.Id) || working.Contains(room.Id))
                continue;
            result.Rooms.Add(room);
        }
        // Rooms to add are refused when they are locked themselves or carry an ID that some locked
        // room has.
        var editable = result.Rooms.Where(room =>
        {
            var number = (RoomParameterUtils.GetParameterText(room, idParam) ?? string.Empty).Trim();
            return RoomHasKey(room, lockParam)
                || lockedKeys.Contains(number);
        }).ToList();
        if (editable.Count > 0)
        {
            result.Refusal = "This location already has locked room(s) with a different or empty Apartment ID: "
                + DescribeRooms(doc, editable, null)
                + ". Separate those apartments before locking this one.";
            return result;
        }

        // Purposes are compared trimmed and case-insensitively, so a blank target purpose only
        // matches rooms whose purpose is also blank.
        var purpose = Purpose(target, purposeParam);
        var differentPurpose = result.Rooms.Where(r => !string.Equals(Purpose(r, purposeParam), purpose,
            StringComparison.CurrentCultureIgnoreCase)).ToList();
        if (differentPurpose.Count > 0)
        {
            result.Refusal = LocalizedText.Messages.mU() + purpose + LocalizedText.Messages.Dq()
                + DescribeRooms(doc, differentPurpose, purposeParam)
                + LocalizedText.Messages.mu();
            return result;
        }

        // OtherLevel lists rooms to add on levels where the apartment has no room yet; they stay
        // in Rooms as well.
        var currentLevels = new HashSet<ElementId>(result.Apartment.Select(r => r.LevelId));
        result.OtherLevel.AddRange(result.Rooms.Where(r => !currentLevels.Contains(r.LevelId)));
        return result;
    }

    /// <summary>
    /// Writes the proposal's ID to each room in Rooms and raises the stored level count on all
    /// rooms when the enlarged apartment spans more levels than before and more than its largest
    /// stored count. For example, an apartment on level 1 with stored count 1 that gains rooms on
    /// level 2 gets 2 written to every room.
    /// </summary>
    public static ChangeReport ApplyApartment(Document doc, ApartmentGroup proposal, ApartmentsSettings settings)
    {
        var result = new ChangeReport();
        if (doc == null || settings == null || proposal == null || proposal.Rooms.Count == 0 || string.IsNullOrWhiteSpace(proposal.Key))
            return result;

        var idParam = settings.ParamName(Params.Number);
        var levelWeightParam = settings.ParamName(Params.Levels);
        var apartment = proposal.Apartment.Concat(proposal.Rooms).ToList();
        var currentLevels = proposal.Apartment.Select(r => r.LevelId).Distinct().Count();
        var expectedLevels = apartment.Select(r => r.LevelId).Distinct().Count();
        // maximumWeight starts at 1, so it is at least 1 even when no room stores a count.
        var maximumWeight = 1;
        foreach (var room in proposal.Apartment)
            maximumWeight = Math.Max(maximumWeight, RoomLimitReader.ReadLevelCount(room, levelWeightParam));
        using (var t = TransactionHelper.Start(doc, "Apartments: lock apartment"))
        {
            foreach (var room in proposal.Rooms)
            {
                if (RoomParameterUtils.TrySetText(room, idParam, proposal.Key, result))
                    result.Rooms++;
            }

            if (expectedLevels > 1 && expectedLevels > currentLevels
                && expectedLevels > maximumWeight)
            {
                foreach (var room in apartment)
                    RoomParameterUtils.TrySetNumber(room, levelWeightParam, (double)expectedLevels, false, result);
            }

            // Set to 1 whether or not any room write succeeded; a failed commit returns a
            // rolled-back report with only the failure.
            result.Apartments = 1;
            if (!TransactionHelper.TryCommit(t, out var failure)) return new ChangeReport { RolledBack = true, Failures = { TransactionHelper.FormatFailure("Revert: ", failure) } };
        }

        return result;
    }

    /// <summary>
    /// Lists at most five room labels joined by commas, each with its purpose appended when a
    /// purpose parameter is given. When there are more rooms, the number left out is appended; for
    /// example, 8 rooms show five labels followed by 3.
    /// </summary>
    public static string DescribeRooms(Document doc, IList<Room> rooms, string purposeParam)
    {
        var labels = rooms.Take(5).Select(room =>
        {
            var label = BuildRoomLabel(doc, room);
            if (!string.IsNullOrWhiteSpace(purposeParam))
            {
                var purpose = Purpose(room, purposeParam);
                label = label + LocalizedText.Messages.IF()
                    + (purpose.Length > 0
                        ? LocalizedText.Messages.Na() + purpose + LocalizedText.Messages.FX()
                        : LocalizedText.Messages.VK())
                    + LocalizedText.Messages.gk();
            }
            return label;
        });
        var text = string.Join(", ", labels);
        if (rooms.Count > 5)
            text = text + LocalizedText.Messages.CQ() + (rooms.Count - 5).ToString();
        return text;
    }

    /// <summary>
    /// Proposal passed from CollectApartment to ApplyApartment: Key is the trimmed ID, Apartment
    /// the rooms already carrying it, and Rooms those to be stamped.
    /// </summary>
    public class ApartmentGroup
    {
        public string Refusal { get; set; }

        public string Key { get; set; } = string.Empty;

        public List<Room> Rooms { get; } = new List<Room>();

        public List<Room> Apartment { get; } = new List<Room>();

        public List<Room> OtherLevel { get; } = new List<Room>();
    }

    /// <summary>
    /// Snapshot, taken at construction, of every active room's trimmed ID, the rooms per ID, the
    /// IDs with any locked room, and per ID the largest stored level count. Blank IDs are recorded
    /// per room but are never indexed by ID.
    /// </summary>
    private sealed class ProjectIndex
    {
        private readonly string _idParam;
        private readonly string _lockParam;
        private readonly Dictionary<ElementId, string> _keys = new Dictionary<ElementId, string>();
        private readonly Dictionary<string, List<Room>> _byKey = new Dictionary<string, List<Room>>(StringComparer.CurrentCulture);
        private readonly HashSet<string> _locked = new HashSet<string>(StringComparer.CurrentCulture);
        private readonly Dictionary<string, int> _limits = new Dictionary<string, int>(StringComparer.CurrentCulture);

        private ProjectIndex(string idParam, string lockParam)
        {
            _idParam = idParam;
            _lockParam = lockParam;
        }

        public static ProjectIndex CreateIndex(Document doc, ApartmentsSettings settings)
        {
            var index = new ProjectIndex(settings.ParamName(Params.Number), settings.ParamName(Params.Lock));
            var levelsParam = settings.ParamName(Params.Levels);
            foreach (var room in RoomCollector.GetRooms(doc))
            {
                if (!RoomLinker.IsElementActive(room))
                    continue;

                var key = (RoomParameterUtils.GetParameterText(room, index._idParam) ?? string.Empty).Trim();
                index._keys[room.Id] = key;
                if (key.Length == 0)
                    continue;

                if (!index._byKey.TryGetValue(key, out var rooms))
                {
                    rooms = new List<Room>();
                    index._byKey[key] = rooms;
                }
                rooms.Add(room);
                if (RoomHasKey(room, index._lockParam))
                    index._locked.Add(key);

                var limit = RoomLimitReader.ReadLevelCount(room, levelsParam);
                // The limit per ID is the largest level count read from any of its rooms; for
                // example, rooms reading 1, 3 and 2 give 3.
                index._limits[key] = index._limits.TryGetValue(key, out var current) ? Math.Max(current, limit) : limit;
            }

            return index;
        }

        public string GetRoomKey(Room room)
        {
            if (room == null)
                return string.Empty;
            // Rooms missing from the snapshot, such as inactive ones, are read live from the
            // parameter.
            if (!_keys.TryGetValue(room.Id, out var key))
                return (RoomParameterUtils.GetParameterText(room, _idParam) ?? string.Empty).Trim();
            return key;
        }

        public bool IsRoomLocked(Room room)
        {
            if (RoomHasKey(room, _lockParam))
                return true;

            var key = GetRoomKey(room);
            return key.Length > 0 && _locked.Contains(key);
        }

        public IEnumerable<Room> GetRoomsByKey(string key)
        {
            if (!_byKey.TryGetValue(key, out var rooms))
                return Enumerable.Empty<Room>();
            return rooms;
        }

        /// <summary>
        /// An ID stays open while any of its rooms lies outside the given working set.
        /// </summary>
        public IEnumerable<string> GetOpenKeys(HashSet<ElementId> working) =>
            _byKey.Where(pair => pair.Value.Any(room => !working.Contains(room.Id))).Select(pair => pair.Key);

        /// <summary>
        /// Null or empty IDs never count as present.
        /// </summary>
        public bool HasKeyRooms(string key) => !string.IsNullOrEmpty(key) && _byKey.ContainsKey(key);

        /// <summary>
        /// IDs unknown to the index default to a limit of 1.
        /// </summary>
        public int GetLimit(string key) => _limits.TryGetValue(key, out var limit) ? limit : 1;
    }
}

}
