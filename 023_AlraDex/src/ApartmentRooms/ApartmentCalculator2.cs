/*
 * Room groups become apartments here: rooms receive a shared apartment key, a level count, numeric
 * values or flags, and the apartments they touch are rebuilt and committed through Recalc. Each
 * public entry point writes inside one using block opened with A.A and checks the result of A.A
 * before going on; when that check fails, it returns a fresh rolled-back report and drops the
 * counts gathered so far. The two recalculating paths wrap the write and Recalc in a
 * TransactionGroup from StartGroup and assimilate it only after both have run. Recalc reads the
 * apartment keys back from the rooms after they are written. Recalc adds into the caller's report
 * and lists in NotRecalculated every key found on the rooms that did not end up committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ApartmentCalc;
using ApartmentImport;
using App.Recalc;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;

namespace ApartmentRooms;

public static class ApartmentCalculator2
{
    /// <summary>
    /// Writes each non-empty group's apartment key and its level count to its rooms, then recalculates the
    /// apartments of all those rooms inside one transaction group.
    /// </summary>
    public static RecalcReport ApplyToRoomGroups(Document doc, IList<IList<Room>> roomGroups, ApartmentsSettings settings, SourceSet sources)
    {
        RecalcReport result = new RecalcReport();
        // Missing inputs give an empty report rather than an exception; the caller sees zero
        // counts and no failures.
        if (doc == null || settings == null || roomGroups == null) { return result; }

        // Null and empty groups are dropped first, so the transaction group name, the loop and
        // Recalc all see only groups that hold rooms.
        var flat = roomGroups.Where(g => g != null && g.Count > 0).ToList();
        if (flat.Count == 0) { return result; }

        string key = settings.ParamName(LocalizedText.Messages.bw());
        string guid = settings.ParamName(LocalizedText.Messages.CJ());
        // The group name depends on whether one or several groups are applied; a null group means
        // the refusal is already recorded in result.
        using (var tg = StartGroup(doc, flat.Count > 1 ? LocalizedText.Messages.la() : LocalizedText.Messages.lA(), result))
        {
            if (tg == null) { return result; }
            using (var tr = A.A(doc, LocalizedText.Messages.lA()))
            {
                foreach (var list in flat)
                {
                    string k = GetApartmentKey(list, settings);
                    // Only the first group's key is kept in the report, even when several groups
                    // are applied.
                    if (string.IsNullOrEmpty(result.Key)) { result.Key = k; }
                    // Rooms on levels L1, L1 and L2 give 2; every room of the group receives the
                    // same count.
                    int guidVal = CountDistinctLevels(list);
                    foreach (var r in list)
                    {
                        // The non-short-circuit | makes both setters run for every room; the room
                        // counts once if either wrote.
                        if (RoomParameterUtils.TrySetText(r, key, k, result) | RoomParameterUtils.TrySetNumber(r, guid, guidVal, false, result)) { result.Rooms++; }
                    }
                    result.Apartments++;
                }
                string err;
                if (!A.A(tr, out err))
                {
                    // Rolling back the group discards the written keys and counts, and the
                    // returned Fail report replaces result.
                    tg.RollBack();
                    return Fail(LocalizedText.Messages.lB(), err);
                }
            }
            // Recalc runs after the write block has closed, on all rooms of all groups together,
            // and still inside the group.
            Recalc(doc, flat.SelectMany(g => g).ToList(), settings, sources, result);
            // Assimilate merges the group's transactions, so the write and the recalculation
            // become one undo step.
            tg.Assimilate();
        }
        return result;
    }

    /// <summary>
    /// Returns the first non-empty apartment key among the rooms in id order, or a new key when none is set.
    /// </summary>
    public static string GetApartmentKey(IEnumerable<Room> rooms, ApartmentsSettings settings)
    {
        string key = settings.ParamName(LocalizedText.Messages.bw());
        // Ordering by id makes the choice independent of selection order: ids 300 with key B, 120
        // blank and 200 with key A give A.
        foreach (var r in (rooms ?? Enumerable.Empty<Room>()).Where(x => x != null).OrderBy(x => x.Id.Value))
        {
            // Trimming makes a whitespace-only value count as unset.
            string v = (RoomParameterUtils.GetParameterText(r, key) ?? string.Empty).Trim();
            if (v.Length > 0) { return v; }
        }
        // A new key is returned only when no room carries a non-blank key, including when rooms is
        // null.
        return ApartmentBuilder.NewApartmentKey();
    }

    /// <summary>
    /// Counts the distinct levels the rooms sit on.
    /// </summary>
    public static int CountDistinctLevels(IEnumerable<Room> rooms)
    {
        return (rooms ?? Enumerable.Empty<Room>()).Where(r => r != null).Select(r => r.LevelId).Distinct().Count();
    }

    /// <summary>
    /// Recalculates the apartments of the given rooms and reports the totals as the changed apartments and rooms.
    /// </summary>
    public static RecalcReport ApplyToRoomGroups(Document doc, IList<Room> rooms, ApartmentsSettings settings, SourceSet sources)
    {
        RecalcReport result = new RecalcReport();
        if (doc == null || settings == null || rooms == null || rooms.Count == 0) { return result; }

        Recalc(doc, rooms, settings, sources, result);
        // These assignments replace the write counts with the recalculated ones, since this
        // overload writes nothing itself.
        result.Apartments = result.Recalculated;
        result.Rooms = result.RecalculatedRooms;
        // Apartments skipped during the commit are added to the caller-facing skip count.
        result.Skipped += result.RecalcSkipped;
        return result;
    }

    /// <summary>
    /// Builds and commits the apartments of the given rooms, recording conflicts, failures and the keys that
    /// could not be recalculated.
    /// </summary>
    private static void Recalc(Document doc, IList<Room> rooms, ApartmentsSettings settings, SourceSet sources, RecalcReport result)
    {
        if (rooms == null || rooms.Count == 0) { return; }

        string key = settings.ParamName(LocalizedText.Messages.bw());
        // Keys compare with the current culture and are case-sensitive, so K1 and k1 are two keys.
        var keys = new HashSet<string>(StringComparer.CurrentCulture);
        foreach (var room in rooms)
        {
            string v = (RoomParameterUtils.GetParameterText(room, key) ?? string.Empty).Trim();
            if (v.Length > 0) { keys.Add(v); }
        }

        List<Apartment> apartments;
        ISet<string> conflicts;
        try
        {
            // A null source set falls back to SourceSet.Default.
            apartments = t.A(doc, rooms, settings, sources ?? SourceSet.Default(), out conflicts);
        }
        catch (Exception ex)
        {
            result.Failures.Add(ExceptionFormatter.A(LocalizedText.Messages.lb(), ex));
            // When the apartments cannot be built, every key read from the rooms is reported as
            // not recalculated.
            result.NotRecalculated.AddRange(keys);
            return;
        }

        // A null conflict set is treated as empty, and conflicts already in the report are not
        // added again.
        foreach (string conflict in conflicts ?? new HashSet<string>())
        {
            if (!result.Conflicts.Contains(conflict)) { result.Conflicts.Add(conflict); }
        }

        // done starts as every built key; the steps below remove keys that did not really commit.
        var done = new HashSet<string>(apartments.Select(x => x.Key), StringComparer.CurrentCulture);
        if (apartments.Count > 0)
        {
            ChangeReport report;
            try
            {
                report = ApartmentCalculator.CommitApartments(doc, apartments, settings);
            }
            catch (Exception ex)
            {
                result.Failures.Add(ExceptionFormatter.A(LocalizedText.Messages.lb(), ex));
                // Only keys not yet listed are added, so keys from an earlier call into the same
                // report are not duplicated.
                result.NotRecalculated.AddRange(keys.Where(k => !result.NotRecalculated.Contains(k)));
                return;
            }

            foreach (string failure in report.Failures)
            {
                // Failures from the commit are copied only while the report holds fewer than 20,
                // counting failures already present.
                if (result.Failures.Count < 20) { result.Failures.Add(failure); }
            }
            foreach (string missing in report.MissingParameters)
            {
                result.MissingParameters.Add(missing);
            }
            result.ApproxAreaRooms += report.ApproxAreaRooms;
            result.ManualFactorRooms += report.ManualFactorRooms;
            // A commit that changed nothing and skipped nothing but reported failures counts as
            // failed for every apartment, so all keys become not recalculated below.
            if (report.Apartments == 0 && report.Skipped == 0 && report.Failures.Count > 0)
            {
                done.Clear();
            }
            // These totals are added, not assigned, because the report may already hold counts
            // from the caller.
            result.Recalculated += report.Apartments;
            result.RecalculatedRooms += report.Rooms;
            result.RecalcSkipped += report.Skipped;
            if (report.Skipped > 0)
            {
                // A skip leaves locked apartments uncommitted when settings.CalcLocked is off, so
                // their keys are removed from done and reported as not recalculated.
                foreach (var apartment in apartments.Where(x => x.Locked && !settings.CalcLocked))
                {
                    done.Remove(apartment.Key);
                }
            }
        }

        foreach (string k in keys)
        {
            // Example: rooms carry K1 and K2 and only K1 was built and committed; K2 is added
            // unless already listed.
            if (!done.Contains(k) && !result.NotRecalculated.Contains(k)) { result.NotRecalculated.Add(k); }
        }
    }

    /// <summary>
    /// Saves a full apartment for each selected group, writing the room parameters of every room.
    /// </summary>
    public static RecalcReport ApplyToRoomsWithDefaultSource(Document doc, IList<IList<Room>> roomGroups, ApartmentsSettings settings)
    {
        RecalcReport result = new RecalcReport();
        if (doc == null || settings == null || roomGroups == null || roomGroups.Count == 0) { return result; }

        using (var tr = A.A(doc, LocalizedText.Messages.lC()))
        {
            foreach (var roomList in roomGroups.Where(g => g != null && g.Count > 0))
            {
                foreach (Room room in roomList)
                {
                    // Apartments counts every non-empty group, even when no room in it changed; no
                    // recalculation follows.
                    if (ParameterSyncer.UpdateRoomParameters(room, settings, result, true, true) > 0) { result.Rooms++; }
                }
                result.Apartments++;
            }
            string err;
            if (!A.A(tr, out err)) { return Fail(LocalizedText.Messages.lc(), err); }
        }
        return result;
    }

    /// <summary>
    /// Applies the rooms with the active source.
    /// </summary>
    public static RecalcReport ApplyToRoomsWithDefaultSource(Document doc, IList<Room> rooms, ApartmentsSettings settings)
    {
        // A null settings passes null sources, and ApplyWithConflictDetection then returns an
        // empty report.
        return ApplyWithConflictDetection(doc, rooms, settings, settings != null ? ActiveSource(settings) : null);
    }

    /// <summary>
    /// Writes the room parameters of the selected rooms whose apartment is not flagged, then recalculates the
    /// remaining rooms of the affected apartments and reports those left stale.
    /// </summary>
    public static RecalcReport ApplyWithConflictDetection(Document doc, IList<Room> rooms, ApartmentsSettings settings, SourceSet sources)
    {
        RecalcReport result = new RecalcReport();
        if (doc == null || settings == null || rooms == null || rooms.Count == 0) { return result; }

        string idParam = settings.ParamName(LocalizedText.Messages.bw());
        string flagParam = settings.ParamName(LocalizedText.Messages.LY());
        // Keys are trimmed so that a blank value reads as no key, matching GetApartmentKey and
        // Recalc.
        Func<Room, string> keyOf = x => (RoomParameterUtils.GetParameterText(x, idParam) ?? string.Empty).Trim();

        // related is the room list the flags and remaining rooms are drawn from; flags are checked
        // across it, not only on the selection.
        List<Room> related = t.A(doc, rooms, settings);
        var flaggedKeys = new HashSet<string>(StringComparer.CurrentCulture);
        foreach (var room in related)
        {
            string k = keyOf(room);
            // One flagged room marks its whole key, so every selected room with that key is
            // blocked below.
            if (k.Length > 0 && RoomParameterUtils.GetParameterFlag(room, flagParam)) { flaggedKeys.Add(k); }
        }

        var targets = new List<Room>();
        var affected = new HashSet<string>(StringComparer.CurrentCulture);
        var seen = new HashSet<ElementId>();
        int blocked = 0;
        foreach (var room in rooms)
        {
            // Null rooms and repeated ids are skipped silently and not counted as skipped.
            if (room == null || !seen.Add(room.Id)) { continue; }
            string k = keyOf(room);
            if (k.Length == 0)
            {
                result.Skipped++;
            }
            else if (flaggedKeys.Contains(k) || RoomParameterUtils.GetParameterFlag(room, flagParam))
            {
                result.Skipped++;
                blocked++;
            }
            else
            {
                targets.Add(room);
                affected.Add(k);
            }
        }
        if (blocked > 0)
        {
            // All blocked rooms are reported as one failure message carrying their count.
            result.Failures.Add(LocalizedText.Messages.lD() + blocked.ToString() + LocalizedText.Messages.ld());
        }
        if (targets.Count == 0) { return result; }

        var detachIds = new HashSet<ElementId>(targets.Select(x => x.Id));
        // The apartments of the changed rooms are rebuilt from their other rooms, those in related
        // that share an affected key but are not targets.
        var remaining = related.Where(x => !detachIds.Contains(x.Id) && affected.Contains(keyOf(x))).ToList();

        using (var tg = StartGroup(doc, LocalizedText.Messages.lE(), result))
        {
            if (tg == null) { return result; }
            using (var tr = A.A(doc, LocalizedText.Messages.lE()))
            {
                foreach (var room in targets)
                {
                    // Parameters are written before the recalculation, inside the same transaction
                    // group.
                    if (ParameterSyncer.UpdateRoomParameters(room, settings, result, true, false) > 0) { result.Rooms++; }
                }
                string err;
                if (!A.A(tr, out err))
                {
                    tg.RollBack();
                    return Fail(LocalizedText.Messages.le(), err);
                }
            }
            // Apartments is the number of distinct keys among the target rooms, set before Recalc
            // adds its own totals.
            result.Apartments = affected.Count;
            Recalc(doc, remaining, settings, sources, result);
            tg.Assimilate();
        }

        // Only apartments this call changed are reported as stale; keys left over from other rooms
        // are ignored.
        var stale = result.NotRecalculated.Where(affected.Contains).ToList();
        if (stale.Count > 0)
        {
            // Up to five keys are listed; with 7 stale keys, five are named and the count 2 is
            // appended.
            string more = stale.Count <= 5
                ? LocalizedText.Messages.lf()
                : LocalizedText.Messages.CQ() + (stale.Count - 5).ToString();
            result.Failures.Add(LocalizedText.Messages.lF() + string.Join(LocalizedText.Messages.Cp(), stale.Take(5)) + more + LocalizedText.Messages.lG());
            // StaleReported marks that the message was added.
            result.StaleReported = true;
        }
        return result;
    }

    /// <summary>
    /// Resolves the saved active source when it exists, the first source otherwise, or a built-in default.
    /// </summary>
    private static SourceSet ActiveSource(ApartmentsSettings settings)
    {
        var sources = SourceSetStore.A();
        // The saved active name is matched ignoring case; with no match the first stored source is
        // used, and with none stored the default.
        return sources.FirstOrDefault(s => string.Equals(s.Name, settings.ActiveSource, StringComparison.CurrentCultureIgnoreCase))
            ?? sources.FirstOrDefault()
            ?? SourceSet.Default();
    }

    /// <summary>
    /// Writes the given numeric values, by their configured parameter names, to every room of each group.
    /// </summary>
    public static RecalcReport ApplyNumericParameters(Document doc, IList<IList<Room>> roomGroups, IList<KeyValuePair<string, double>> gridSources, ApartmentsSettings settings)
    {
        var result = new RecalcReport();
        if (doc == null || settings == null || roomGroups == null || gridSources == null || gridSources.Count == 0) { return result; }

        // Each key is turned into a parameter name through settings.ParamName before writing, and
        // the values stay unchanged.
        var namedGrid = gridSources.Select(kv => new KeyValuePair<string, double>(settings.ParamName(kv.Key), kv.Value)).ToList();

        using (var tr = A.A(doc, LocalizedText.Messages.lg()))
        {
            foreach (var roomList in roomGroups.Where(g => g != null && g.Count > 0))
            {
                bool placed = false;
                foreach (Room room in roomList)
                {
                    bool wrote = false;
                    // |= keeps every parameter write running for each room; the room counts once
                    // if any of them wrote.
                    foreach (var kv in namedGrid) { wrote |= RoomParameterUtils.TrySetNumber(room, kv.Key, kv.Value, true, result); }
                    if (wrote) { result.Rooms++; placed = true; }
                }
                // Unlike the default-source path, a group counts as an apartment only when at
                // least one of its rooms changed.
                if (placed) { result.Apartments++; }
            }
            string err;
            if (!A.A(tr, out err)) { return Fail(LocalizedText.Messages.lH(), err); }
        }
        return result;
    }

    /// <summary>
    /// Sets or clears the flag of one group of rooms.
    /// </summary>
    public static ChangeReport ApplyRoomFlags(Document doc, IList<Room> rooms, bool grouping, ApartmentsSettings settings)
    {
        Document d = doc;
        List<IList<Room>> l1;
        // A null room list stays null, so the group overload returns an empty report.
        if (rooms != null) { l1 = new List<IList<Room>>(); l1.Add(rooms); } else { l1 = null; }
        return ApplyRoomFlags(d, l1, grouping, settings);
    }

    /// <summary>
    /// Sets or clears the flag of every room in each non-empty group.
    /// </summary>
    public static ChangeReport ApplyRoomFlags(Document doc, IList<IList<Room>> roomGroups, bool grouping, ApartmentsSettings settings)
    {
        ChangeReport result = new ChangeReport();
        if (doc == null || settings == null || roomGroups == null || roomGroups.Count == 0) { return result; }

        string guid = settings.ParamName(LocalizedText.Messages.LY());
        using (var tr = A.A(doc, grouping ? LocalizedText.Messages.lI() : LocalizedText.Messages.lh()))
        {
            foreach (var roomList in roomGroups.Where(g => g != null && g.Count > 0))
            {
                bool wrote = false;
                foreach (Room room in roomList)
                {
                    // Apartments counts groups in which at least one room's flag was written.
                    if (RoomParameterUtils.TrySetFlag(room, guid, grouping, result)) { result.Rooms++; wrote = true; }
                }
                if (wrote) { result.Apartments++; }
            }
            string err;
            if (!A.A(tr, out err))
            {
                // On a failed check the counts are discarded and a rolled-back report with one
                // failure is returned.
                return new ChangeReport { RolledBack = true, Failures = { A.A(LocalizedText.Messages.li(), err) } };
            }
        }
        return result;
    }

    /// <summary>
    /// Writes one room's value, inside its own transaction, and sets its flag when the value is a number.
    /// </summary>
    public static ChangeReport SetRoomValue(Document doc, Room room, double guidValue, ApartmentsSettings settings)
    {
        ChangeReport result = new ChangeReport();
        if (doc == null || room == null) { return result; }

        string guid = settings.ParamName(LocalizedText.Messages.CE());
        string pad = settings.ParamName(LocalizedText.Messages.fq());
        // NaN means no value: the number is not written and the flag is cleared instead of set.
        bool wrote = !double.IsNaN(guidValue);

        using (var tr = A.A(doc, LocalizedText.Messages.lJ()))
        {
            bool ok = wrote && RoomParameterUtils.TrySetNumber(room, guid, guidValue, false, result);
            // The non-short-circuit | makes the flag write run even when the number write was
            // skipped or failed.
            if (RoomParameterUtils.TrySetFlag(room, pad, wrote, result) | ok) { result.Rooms++; }
            string err;
            if (!A.A(tr, out err))
            {
                return new ChangeReport { RolledBack = true, Failures = { A.A(LocalizedText.Messages.li(), err) } };
            }
        }
        // After the block closes, a room that lacks the pad parameter gets a failure naming it,
        // but only when a value was given.
        if (wrote && room.LookupParameter(pad) == null)
        {
            result.Failures.Add(LocalizedText.Messages.Fn() + pad + LocalizedText.Messages.lj());
        }
        return result;
    }

    /// <summary>
    /// Sets or clears the flag of every given room inside one transaction.
    /// </summary>
    public static ChangeReport SetRoomFlagForAll(Document doc, IList<Room> rooms, bool value, ApartmentsSettings settings)
    {
        ChangeReport result = new ChangeReport();
        if (doc == null || rooms == null || rooms.Count == 0) { return result; }

        string key = settings.ParamName(LocalizedText.Messages.Ly());
        using (var tr = A.A(doc, LocalizedText.Messages.lK()))
        {
            foreach (Room room in rooms)
            {
                // Each room that took the flag counts once; there is no per-group count here.
                if (RoomParameterUtils.TrySetFlag(room, key, value, result)) { result.Rooms++; }
            }
            string err;
            if (!A.A(tr, out err))
            {
                return new ChangeReport { RolledBack = true, Failures = { A.A(LocalizedText.Messages.li(), err) } };
            }
        }
        return result;
    }

    /// <summary>
    /// Opens a transaction group, or records a refusal and returns null.
    /// </summary>
    static TransactionGroup StartGroup(Document doc, string name, ChangeReport result)
    {
        var tg = A.b(doc, name);
        if (tg != null) { return tg; }
        // A.Refusal, when set, is preferred over the fixed message, and callers must stop when
        // this returns null.
        result.Failures.Add(A.Refusal ?? LocalizedText.Messages.lk());
        return null;
    }

    /// <summary>
    /// Builds a rolled-back report with one failure from the label and error text, for returning in
    /// place of the partly filled report.
    /// </summary>
    static RecalcReport Fail(string label, string err)
    {
        return new RecalcReport { RolledBack = true, Failures = { A.A(label, err) } };
    }
}
