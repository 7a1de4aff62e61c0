/*
 * Writes apartment identity and related values onto Revit rooms, and reports what changed in an
 * ApartmentResult or OperationResult. Each public operation checks its inputs, starts a
 * Transaction through LevelElevation, edits room parameters through ParameterMapper or
 * RoomParameterCleaner, and counts changed rooms and apartments. A failed commit returns a fresh
 * result marked RolledBack. Operations that write and then recalculate wrap both steps in a
 * TransactionGroup from StartGroup and assimilate it at the end. Parameter names always pass
 * through settings.ParamName first.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using App.Localization;
using ApartmentNumbering;
using Apartments.Core;

namespace ApartmentReports
{
    /// <summary>
    /// Result of an apartment operation, with recalculation tallies and messages added to the base
    /// counters and failures.
    /// </summary>
    public class ApartmentResult : OperationResult
    {
        /// <summary>
        /// Apartments handled by the recalculation pass; the single-list RecalculateGroups copies
        /// it into Apartments.
        /// </summary>
        public int Recalculated { get; set; }
        /// <summary>
        /// Rooms handled by the recalculation pass; the single-list RecalculateGroups copies it
        /// into Rooms.
        /// </summary>
        public int RecalculatedRooms { get; set; }
        /// <summary>
        /// Rooms the recalculation pass skipped; the single-list RecalculateGroups adds it to
        /// Skipped.
        /// </summary>
        public int RecalcSkipped { get; set; }
        /// <summary>
        /// Set by RecalculateWithSources once it has added the message naming apartments that were
        /// not recalculated.
        /// </summary>
        public bool StaleReported { get; set; }
        /// <summary>
        /// Name of the first apartment written by the grouped RecalculateGroups; stays empty when
        /// nothing was written.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        /// <summary>
        /// Apartment keys that were not recalculated; RecalculateWithSources compares them against
        /// the keys it detached from.
        /// </summary>
        public List<string> NotRecalculated { get; } = new List<string>();
        public List<string> Conflicts { get; } = new List<string>();
    }
}
namespace RoomGrouping
{
    public static partial class ApartmentCalculator
    {
        /// <summary>
        /// The outer transaction group ties the write and the later recalculation together, so a
        /// failed commit can roll back the whole group.
        /// </summary>
        public static ApartmentReports.ApartmentResult RecalculateGroups(Document document, IList<IList<Room>> groups, ApartmentsSettings settings, SourceSet sourceSet)
        {
            ApartmentReports.ApartmentResult result = new ApartmentReports.ApartmentResult();
            // A null document, settings or group list returns an empty result with no message.
            if (document == null || settings == null || groups == null)
            {
                return result;
            }

            // Null and empty groups are dropped here, so only real apartments are counted and the
            // group name picks singular or plural from what is left.
            List<IList<Room>> nonEmptyGroups = groups
                .Where(candidate => candidate != null && candidate.Count > 0)
                .ToList();
            if (nonEmptyGroups.Count == 0)
            {
                return result;
            }

            // Both parameter names are resolved once, before the loop, and shared by every room.
            string idParam = settings.ParamName(StringTable.GetString201());
            string countParam = settings.ParamName(StringTable.GetString226());

            using (TransactionGroup transactionGroup = StartGroup(
                document,
                nonEmptyGroups.Count > 1 ? StringTable.CreateApartmentsGroupName() : StringTable.CreateApartmentGroupName(),
                result))
            {
                // StartGroup has already recorded why the group could not start.
                if (transactionGroup == null)
                {
                    return result;
                }

                using (Transaction transaction = LevelElevation.StartTransaction(document, StringTable.CreateApartmentGroupName()))
                {
                    foreach (IList<Room> apartment in nonEmptyGroups)
                    {
                        // Every room of an apartment gets the same key: an id already on one of
                        // its rooms, or a new one.
                        string key = GetApartmentName(apartment, settings);
                        if (string.IsNullOrEmpty(result.Key))
                        {
                            result.Key = key;
                        }

                        // The value written as the count is the number of distinct levels. For
                        // example, rooms on levels L1, L1 and L2 give 2.
                        int levelCount = CountRoomIds(apartment);
                        foreach (Room room in apartment)
                        {
                            // Both writes run as separate statements, so the count is still
                            // written when the text write reports no change.
                            bool idWritten = ParameterMapper.TrySetText(room, idParam, key, result);
                            bool countWritten = ParameterMapper.TrySetNumber(room, countParam, levelCount, false, result);
                            if (idWritten || countWritten)
                            {
                                // A room counts once even when both parameters changed.
                                result.Rooms++;
                            }
                        }

                        // Every non-empty group counts as an apartment, whether or not any room
                        // changed.
                        result.Apartments++;
                    }

                    // On a failed commit the whole group is rolled back and a fresh result is
                    // returned, so the counts gathered above are discarded.
                    if (!LevelElevation.TryCommit(transaction, out string error))
                    {
                        transactionGroup.RollBack();
                        return RolledBack(StringTable.CreateApartmentRolledBack(), error);
                    }
                }

                // The recalculation pass gets every room of every group as one flat list, after
                // the ids are committed, so it can read the new keys.
                RecalculateGroups(
                    document,
                    nonEmptyGroups.SelectMany(rooms => rooms).ToList(),
                    settings,
                    sourceSet,
                    result);

                // Assimilate merges the write and the recalculation into one undo step.
                transactionGroup.Assimilate();
            }

            return result;
        }

        /// <summary>
        /// Needs a non-null settings. Rooms are ordered by element id, so the same set always
        /// yields the same key. For example, rooms 120 (blank id) and 300 ("A-1") return "A-1".
        /// </summary>
        public static string GetApartmentName(IEnumerable<Room> rooms, ApartmentsSettings settings)
        {
            string idParam = settings.ParamName(StringTable.GetString201());
            foreach (Room room in (rooms ?? Enumerable.Empty<Room>())
                .Where(candidate => candidate != null)
                .OrderBy(candidate => candidate.Id.Value))
            {
                // A value made only of spaces is treated as empty and the search moves on to the
                // next room.
                string value = (ParameterMapper.GetParameterText(room, idParam) ?? string.Empty).Trim();
                if (value.Length > 0)
                {
                    return value;
                }
            }

            // Reached when no room carries an id, including a null or empty input.
            return ApartmentKeys.NewKey();
        }

        /// <summary>
        /// Counts distinct level ids, not rooms: null rooms are ignored and rooms sharing a level
        /// count once.
        /// </summary>
        public static int CountRoomIds(IEnumerable<Room> rooms)
        {
            return (rooms ?? Enumerable.Empty<Room>())
                .Where(room => room != null)
                .Select(room => room.LevelId)
                .Distinct()
                .Count();
        }

        /// <summary>
        /// Builds a flat x,y array from the boundary loop with the largest area. If that gives
        /// fewer than three points, it falls back to the four corners of the bounding box, and
        /// returns null when neither is available.
        /// </summary>
        private static double[] GetRoomOutline(Room room)
        {
            List<CurveLoop> loops = RoomGeometry.GetBoundaryLoops(room);
            CurveLoop largestLoop = null;
            double largestArea = 0;
            // Only a loop with positive area is chosen, so a room whose loops all report zero area
            // goes to the bounding box.
            foreach (CurveLoop loop in loops)
            {
                double area = RoomGeometry.GetLoopArea(loop);
                if (area > largestArea)
                {
                    largestArea = area;
                    largestLoop = loop;
                }
            }

            if (largestLoop != null)
            {
                List<double> coordinates = new List<double>();
                foreach (Curve curve in largestLoop)
                {
                    IList<XYZ> points;
                    // A curve that fails to tessellate is skipped, and the outline is built from
                    // the other curves.
                    try
                    {
                        points = curve.Tessellate();
                    }
                    catch
                    {
                        continue;
                    }

                    if (points != null)
                    {
                        // Each curve's last point is left out because in a connected loop it is
                        // the first point of the next curve. Without this every vertex would
                        // appear twice.
                        for (int index = 0; index < points.Count - 1; index++)
                        {
                            coordinates.Add(points[index].X);
                            coordinates.Add(points[index].Y);
                        }
                    }
                }

                // Six numbers are three x,y points, the fewest that enclose an area.
                if (coordinates.Count >= 6)
                {
                    return coordinates.ToArray();
                }
            }

            BoundingBoxXYZ box = null;
            try
            {
                box = room.get_BoundingBox(null);
            }
            catch
            {
                box = null;
            }

            if (box == null)
            {
                return null;
            }

            // Corners in order (min,min), (max,min), (max,max), (min,max), giving eight numbers; z
            // is dropped.
            return new[] { box.Min.X, box.Min.Y, box.Max.X, box.Min.Y, box.Max.X, box.Max.Y, box.Min.X, box.Max.Y };
        }

        /// <summary>
        /// Recalculates without writing ids first, then copies the recalculation tallies into the
        /// general counters. For example, Recalculated 3, RecalculatedRooms 9 and RecalcSkipped 1
        /// give Apartments 3, Rooms 9 and one more Skipped.
        /// </summary>
        public static ApartmentReports.ApartmentResult RecalculateGroups(Document document, IList<Room> rooms, ApartmentsSettings settings, SourceSet sourceSet)
        {
            ApartmentReports.ApartmentResult result = new ApartmentReports.ApartmentResult();
            if (document == null || settings == null || rooms == null || rooms.Count == 0)
            {
                return result;
            }

            RecalculateGroups(document, rooms, settings, sourceSet, result);
            result.Apartments = result.Recalculated;
            result.Rooms = result.RecalculatedRooms;
            result.Skipped += result.RecalcSkipped;
            return result;
        }

        /// <summary>
        /// Runs RoomParameterCleaner.Clear with both options true on every room of every non-empty
        /// group, in one transaction without a group.
        /// </summary>
        public static ApartmentReports.ApartmentResult CountApartmentRooms(Document document, IList<IList<Room>> groups, ApartmentsSettings settings)
        {
            ApartmentReports.ApartmentResult result = new ApartmentReports.ApartmentResult();
            if (document == null || settings == null || groups == null || groups.Count == 0)
            {
                return result;
            }

            using (Transaction transaction = LevelElevation.StartTransaction(document, StringTable.DeleteRoomsTransactionName()))
            {
                foreach (IList<Room> apartment in groups.Where(candidate => candidate != null && candidate.Count > 0))
                {
                    foreach (Room room in apartment)
                    {
                        // A room counts only when Clear reports more than zero changes; every
                        // non-empty group still counts as an apartment.
                        if (RoomParameterCleaner.Clear(room, settings, result, true, true) > 0)
                        {
                            result.Rooms++;
                        }
                    }

                    result.Apartments++;
                }

                if (!LevelElevation.TryCommit(transaction, out string error))
                {
                    // The fresh rolled-back result drops the room and apartment counts gathered
                    // before the failed commit.
                    return RolledBack(StringTable.DeleteRoomsRolledBack(), error);
                }
            }

            return result;
        }

        /// <summary>
        /// Hands the rooms to RecalculateWithSources, using the source set chosen by
        /// GetActiveSourceSet; null settings pass a null set and get the empty result from that
        /// method.
        /// </summary>
        public static ApartmentReports.ApartmentResult CountApartmentRooms(Document document, IList<Room> rooms, ApartmentsSettings settings)
        {
            return RecalculateWithSources(document, rooms, settings, settings != null ? GetActiveSourceSet(settings) : null);
        }

        // Detach only marks the chosen rooms as apartment-less; the remaining rooms of
        // those apartments are recalculated inside the same transaction group.
        public static ApartmentReports.ApartmentResult RecalculateWithSources(Document document, IList<Room> rooms, ApartmentsSettings settings,
            SourceSet sourceSet)
        {
            ApartmentReports.ApartmentResult result = new ApartmentReports.ApartmentResult();
            if (document == null || settings == null || rooms == null || rooms.Count == 0)
            {
                return result;
            }

            string idParam = settings.ParamName(StringTable.GetString201());
            // Trimmed so that ids differing only by surrounding spaces match the same apartment.
            Func<Room, string> readId = room => (ParameterMapper.GetParameterText(room, idParam) ?? string.Empty).Trim();

            string flagParam = settings.ParamName(StringTable.ApartmentCalcParameter());
            // Related rooms are the rooms that share keys with the chosen rooms. A key is blocked
            // when any room holding it has the flag set, even a room that was not chosen.
            List<Room> relatedRooms = ApartmentGrouper.CollectRoomsWithSharedKeys(document, rooms, settings);
            HashSet<string> flaggedKeys = new HashSet<string>(StringComparer.CurrentCulture);
            foreach (Room related in relatedRooms)
            {
                string key = readId(related);
                if (key.Length > 0 && ParameterMapper.GetParameterFlag(related, flagParam))
                {
                    flaggedKeys.Add(key);
                }
            }

            List<Room> toDetach = new List<Room>();
            HashSet<string> affected = new HashSet<string>(StringComparer.CurrentCulture);
            // Guards against the same room being chosen twice, which would detach and count it
            // twice.
            HashSet<ElementId> seenIds = new HashSet<ElementId>();
            int flaggedSkipped = 0;
            foreach (Room chosen in rooms)
            {
                if (chosen == null || !seenIds.Add(chosen.Id))
                {
                    continue;
                }

                string key = readId(chosen);
                // A room with no key belongs to no apartment, so there is nothing to detach.
                if (key.Length == 0)
                {
                    result.Skipped++;
                }
                else if (flaggedKeys.Contains(key) || ParameterMapper.GetParameterFlag(chosen, flagParam))
                {
                    result.Skipped++;
                    flaggedSkipped++;
                }
                else
                {
                    toDetach.Add(chosen);
                    affected.Add(key);
                }
            }

            if (flaggedSkipped > 0)
            {
                // For example, two flagged rooms add one failure built around the number 2; rooms
                // skipped for a blank key are counted but not reported.
                result.Failures.Add(StringTable.SkippedRooms() + flaggedSkipped + StringTable.RoomSkippedAlreadyDeleted());
            }

            // Nothing to detach: return before any transaction starts, keeping the skip counts and
            // the message.
            if (toDetach.Count == 0)
            {
                return result;
            }

            HashSet<ElementId> detachIds = new HashSet<ElementId>(toDetach.Select(room => room.Id));
            // Remaining rooms are the undetached rooms of the affected apartments only. Apartments
            // that lost no room are not recalculated.
            List<Room> remainingRooms = relatedRooms
                .Where(room => !detachIds.Contains(room.Id) && affected.Contains(readId(room)))
                .ToList();
            using (TransactionGroup transactionGroup = StartGroup(document, StringTable.DetachSelectedRoomsGroupName(), result))
            {
                if (transactionGroup == null)
                {
                    return result;
                }

                using (Transaction transaction = LevelElevation.StartTransaction(document, StringTable.DetachSelectedRoomsGroupName()))
                {
                    foreach (Room room in toDetach)
                    {
                        // The second option is false here, unlike the clearing pass in
                        // CountApartmentRooms.
                        if (RoomParameterCleaner.Clear(room, settings, result, true, false) > 0)
                        {
                            result.Rooms++;
                        }
                    }

                    if (!LevelElevation.TryCommit(transaction, out string error))
                    {
                        transactionGroup.RollBack();
                        return RolledBack(StringTable.DetachRolledBack(), error);
                    }
                }

                // Apartments is the number of distinct keys detached from, not the number of
                // rooms.
                result.Apartments = affected.Count;
                // Detached rooms are excluded from the recalculation and stay apartment-less.
                RecalculateGroups(document, remainingRooms, settings, sourceSet, result);
                transactionGroup.Assimilate();
            }

            // Only keys of apartments touched by this detach are reported, in the order the
            // recalculation listed them.
            List<string> notRecalculated = result.NotRecalculated
                .Where(affected.Contains)
                .ToList();
            if (notRecalculated.Count > 0)
            {
                // At most five keys are named. For example, seven keys give the first five joined
                // by the separator, then a suffix with 2.
                result.Failures.Add(
                    StringTable.AfterDetachApartmentsNotRecalculated()
                    + string.Join(
                        StringTable.GetString239(),
                        notRecalculated.Take(5))
                    + (notRecalculated.Count > 5 ? StringTable.GetString240() + (notRecalculated.Count - 5) : StringTable.NoMoreApartments())
                    + StringTable.AfterDetachNotRecalculatedTail());
                result.StaleReported = true;
            }

            return result;
        }

        // The active source set, else the first one, else the default.
        private static SourceSet GetActiveSourceSet(ApartmentsSettings settings)
        {
            List<SourceSet> sourceSets = SourceSetLoader.LoadSourceSets();
            return sourceSets.FirstOrDefault(sourceSet => string.Equals(
                       sourceSet.Name,
                       settings.ActiveSource,
                       StringComparison.CurrentCultureIgnoreCase))
                ?? sourceSets.FirstOrDefault()
                ?? SourceSet.Default();
        }

        // Named-parameter batch write inside one transaction; a failed commit rolls
        // back every room changed so far.
        public static ApartmentReports.ApartmentResult SetParameterValues(Document document, IList<IList<Room>> groups, IList<KeyValuePair<string, double>> values,
            ApartmentsSettings settings)
        {
            // An empty or null value list returns at once without opening a transaction.
            ApartmentReports.ApartmentResult result = new ApartmentReports.ApartmentResult();
            if (document == null || settings == null || groups == null || values == null || values.Count == 0)
            {
                return result;
            }

            // Keys are mapped once through settings, so callers pass logical names and every room
            // gets the project's real names.
            List<KeyValuePair<string, double>> mappedValues = values
                .Select(pair => new KeyValuePair<string, double>(
                    settings.ParamName(pair.Key),
                    pair.Value))
                .ToList();

            using (Transaction transaction = LevelElevation.StartTransaction(document, StringTable.SetRoomParameterGroupName()))
            {
                foreach (IList<Room> apartment in groups.Where(candidate => candidate != null && candidate.Count > 0))
                {
                    bool apartmentChanged = false;
                    foreach (Room room in apartment)
                    {
                        bool roomChanged = false;
                        foreach (KeyValuePair<string, double> pair in mappedValues)
                        {
                            // The |= operator does not short-circuit, so every pair is still
                            // written after an earlier one reports a change.
                            roomChanged |= ParameterMapper.TrySetNumber(room, pair.Key, pair.Value, true, result);
                        }

                        if (roomChanged)
                        {
                            result.Rooms++;
                            apartmentChanged = true;
                        }
                    }

                    // Unlike the id and clearing passes, an apartment counts only when at least
                    // one of its rooms changed.
                    if (apartmentChanged)
                    {
                        result.Apartments++;
                    }
                }

                if (!LevelElevation.TryCommit(transaction, out string error))
                {
                    return RolledBack(StringTable.SetRoomParameterRolledBack(), error);
                }
            }

            return result;
        }

        public static OperationResult ApplyToRoomGroups(Document document, IList<Room> rooms, bool active, ApartmentsSettings settings)
        {
            // One list is treated as a single apartment; a null list stays null and returns an
            // empty result.
            return ApplyToRoomGroups(document, rooms == null ? null : new List<IList<Room>> { rooms }, active, settings);
        }

        public static OperationResult ApplyToRoomGroups(Document document, IList<IList<Room>> groups, bool active, ApartmentsSettings settings)
        {
            OperationResult result = new OperationResult();
            if (document == null || settings == null || groups == null || groups.Count == 0)
            {
                return result;
            }

            // Active turns the flag on for every room, inactive turns it off; the transaction name
            // follows the same choice.
            string flagParam = settings.ParamName(StringTable.ApartmentCalcParameter());
            using (Transaction transaction = LevelElevation.StartTransaction(document, active ? StringTable.ActivateApartmentsGroupName() : StringTable.DeactivateApartmentsGroupName()))
            {
                foreach (IList<Room> apartment in groups.Where(candidate => candidate != null && candidate.Count > 0))
                {
                    bool apartmentChanged = false;
                    foreach (Room room in apartment)
                    {
                        // A room and its apartment count only when TrySetFlag reports a change.
                        if (ParameterMapper.TrySetFlag(room, flagParam, active, result))
                        {
                            result.Rooms++;
                            apartmentChanged = true;
                        }
                    }

                    if (apartmentChanged)
                    {
                        result.Apartments++;
                    }
                }

                if (!LevelElevation.TryCommit(transaction, out string error))
                {
                    // As elsewhere, the rolled-back result discards the counts gathered before the
                    // failed commit.
                    return new OperationResult
                    {
                        RolledBack = true,
                        Failures = { LevelElevation.FormatRollback(StringTable.SetParameterRolledBack(), error) }
                    };
                }
            }

            return result;
        }

        // Sets a single value for one room; NaN writes no value and clears the flag.
        // A room without the flag parameter reports instead of silently claiming success.
        public static OperationResult SetRoomValue(Document document, Room room, double value, ApartmentsSettings settings)
        {
            OperationResult result = new OperationResult();
            if (document == null || room == null)
            {
                return result;
            }

            // Settings is used without a null check, unlike the group operations.
            string valueParam = settings.ParamName(StringTable.GetString216());
            string flagParam = settings.ParamName(StringTable.TextAt605());
            bool hasValue = !double.IsNaN(value);

            using (Transaction transaction = LevelElevation.StartTransaction(document, StringTable.SetRenderParameterGroupName()))
            {
                // With NaN the && stops before the write, so no number is stored. For example,
                // 12.5 stores 12.5 and sets the flag on.
                bool valueWritten = hasValue && ParameterMapper.TrySetNumber(room, valueParam, value, false, result);
                // TrySetFlag is on the left of ||, so the flag is written every time, even when
                // the value was written.
                if (ParameterMapper.TrySetFlag(room, flagParam, hasValue, result) || valueWritten)
                {
                    result.Rooms++;
                }

                if (!LevelElevation.TryCommit(transaction, out string error))
                {
                    return new OperationResult
                    {
                        RolledBack = true,
                        Failures = { LevelElevation.FormatRollback(StringTable.SetParameterRolledBack(), error) }
                    };
                }
            }

            // Checked after the commit, so the value stays written; the warning is added only when
            // a value was given and the room has no such parameter.
            if (hasValue && room.LookupParameter(flagParam) == null)
            {
                result.Failures.Add(StringTable.TextAt547() + flagParam + StringTable.UsedProjectFallbackOnly());
            }

            return result;
        }

        /// <summary>
        /// Writes the same true or false to the manual parameter on each room in one transaction; a
        /// room counts only when TrySetFlag reports a change.
        /// </summary>
        public static OperationResult SetRoomFlag(Document document, IList<Room> rooms, bool enabled, ApartmentsSettings settings)
        {
            OperationResult result = new OperationResult();
            if (document == null || rooms == null || rooms.Count == 0)
            {
                return result;
            }

            string manualParam = settings.ParamName(StringTable.ManualRoomNumberParameter());
            using (Transaction transaction = LevelElevation.StartTransaction(document, StringTable.SetManualParameterGroupName()))
            {
                foreach (Room room in rooms)
                {
                    if (ParameterMapper.TrySetFlag(room, manualParam, enabled, result))
                    {
                        result.Rooms++;
                    }
                }

                if (!LevelElevation.TryCommit(transaction, out string error))
                {
                    return new OperationResult
                    {
                        RolledBack = true,
                        Failures = { LevelElevation.FormatRollback(StringTable.SetParameterRolledBack(), error) }
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Callers must treat null as "stop now": the reason is already in result.Failures, from
        /// LevelElevation.Refusal or a default message.
        /// </summary>
        private static TransactionGroup StartGroup(Document document, string name, OperationResult result)
        {
            TransactionGroup transactionGroup = LevelElevation.StartTransactionGroup(document, name);
            if (transactionGroup != null)
            {
                return transactionGroup;
            }

            result.Failures.Add(LevelElevation.Refusal ?? StringTable.ApartmentOperationRevitCannotStart());
            return null;
        }

        /// <summary>
        /// Builds a new result rather than marking the caller's, so every count from the failed
        /// attempt is dropped and only the rollback message remains.
        /// </summary>
        private static ApartmentReports.ApartmentResult RolledBack(string message, string error)
        {
            return new ApartmentReports.ApartmentResult
            {
                RolledBack = true,
                Failures = { LevelElevation.FormatRollback(message, error) }
            };
        }
    }
}
