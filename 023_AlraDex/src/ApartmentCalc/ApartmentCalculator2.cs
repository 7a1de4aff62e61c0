/*
 * Writes apartment values into Revit room parameters inside named transactions and finds rooms
 * again by their apartment key. The manual writers normalize the value first. They then drop null
 * and repeated rooms, skip locked rooms, count each successful write in a ChangeReport and commit.
 * A failed commit replaces the report with a rolled-back one that carries the commit error.
 * BuildApartments refuses the whole batch if any room is locked, while ApplyApartments gives new
 * keys to clustered rooms and rolls back on any write failure. Both then add apartment entries
 * read from sources inside the same transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using ApartmentImport;
using ApartmentRooms;

namespace ApartmentCalc
{
    public static partial class ApartmentCalculator2
    {
        public const string PurposeAndCalcTransaction = "AlraDex: назначение и расчёт квартиры";

        public static ChangeReport CalculateApartments(
            Document doc,
            IList<Room> rooms,
            string value,
            ApartmentsSettings settings)
        {
            // Without settings no parameter name can be resolved, so an empty report comes back
            // and the document is not touched.
            if (settings == null)
                return new ChangeReport();
            return AssignManually(doc, rooms,
                settings.ParamName(LocalizedText.Messages.ParamApartment()), value,
                settings, LocalizedText.Messages.TxGp());
        }

        public static ChangeReport CalculateApartmentsWithKey(
            Document doc,
            IList<Room> rooms,
            string paramName,
            string value,
            ApartmentsSettings settings)
        {
            // Differs from CalculateApartments only in taking the parameter name from the caller
            // and in the transaction name.
            return AssignManually(doc, rooms, paramName, value, settings,
                LocalizedText.Messages.TxGpSingle());
        }

        // общая реализация: txName — имя транзакции в журнале Revit.
        private static ChangeReport AssignManually(
            Document doc,
            IList<Room> rooms,
            string paramName,
            string value,
            ApartmentsSettings settings,
            string txName)
        {
            var result = new ChangeReport();
            // The checks below use the normalized value, so a value that normalizes to empty
            // writes nothing.
            string fav = ProblemActionFactory.Norm(value);
            // Any missing input returns a report with zero counts, and no transaction is opened.
            if (doc == null || settings == null || rooms == null
                || rooms.Count == 0 || fav.Length == 0 || string.IsNullOrWhiteSpace(paramName))
                return result;

            string lockParam = settings.ParamName(LocalizedText.Messages.ParamLocked());

            using (var tx = ApartmentCalculation.TransactionHelper.OpenTransaction(doc, txName))
            {
                // A room passed twice is written and counted once.
                foreach (var room in DistinctRooms(rooms))
                {
                    // A locked room is counted as skipped and never written; the other rooms are
                    // still processed.
                    if (RoomParameterUtils.GetParameterFlag(room, lockParam))
                    { result.Skipped++; continue; }
                    // The report is passed in so the write can record problems; Rooms grows only
                    // when the write succeeds.
                    if (RoomParameterUtils.TrySetText(room, paramName, fav, result))
                        result.Rooms++;
                }

                string txError;
                // On a failed commit the counts gathered so far are dropped and a fresh
                // rolled-back report is returned instead.
                if (!ApartmentCalculation.TransactionHelper.CommitTransaction(tx, out txError))
                    return BuildTxFailure(txError);
            }
            return result;
        }

        public static ChangeReport CalculateWithTransaction(
            Document doc,
            IList<Room> rooms,
            string value,
            ApartmentsSettings settings)
        {
            var result = new ChangeReport();
            string normalized = ProblemActionFactory.Norm(value);
            if (doc == null || settings == null || rooms == null
                || rooms.Count == 0 || normalized.Length == 0)
                return result;

            string lockParam = settings.ParamName(LocalizedText.Messages.ParamLocked());

            using (var tx = ApartmentCalculation.TransactionHelper.OpenTransaction(doc, LocalizedText.Messages.TxSetValue()))
            {
                foreach (var room in DistinctRooms(rooms))
                {
                    if (RoomParameterUtils.GetParameterFlag(room, lockParam))
                    { result.Skipped++; continue; }
                    // Same flow as AssignManually, but each room is written through
                    // TryWriteRoomValue rather than a named parameter.
                    if (TryWriteRoomValue(room, normalized, result))
                        result.Rooms++;
                }

                string txError;
                if (!ApartmentCalculation.TransactionHelper.CommitTransaction(tx, out txError))
                    return BuildTxFailure(txError);
            }
            return result;
        }

        public static RoomIndex.ApartmentBuildResult BuildApartments(
            Document doc,
            IList<Room> rooms,
            string value,
            ApartmentsSettings settings,
            SourceSet sources)
        {
            var result = new RoomIndex.ApartmentBuildResult();
            string normalized = ProblemActionFactory.Norm(value);
            if (doc == null || settings == null || rooms == null
                || rooms.Count == 0 || normalized.Length == 0)
                return result;

            string apartmentParam = settings.ParamName(LocalizedText.Messages.ParamApartment());
            // Materialized because the list is walked by the lock check and the write loop, and is
            // also handed to AppendApartmentEntries.
            List<Room> distinct = DistinctRooms(rooms).ToList();
            // All or nothing: with 5 distinct rooms and one of them locked, Skipped becomes 5,
            // Rooms stays 0 and no transaction opens.
            if (HasLockedRooms(distinct, settings))
            {
                result.Skipped = distinct.Count;
                return result;
            }

            using (var tx = ApartmentCalculation.TransactionHelper.OpenTransaction(doc, LocalizedText.Messages.TxBuildApartments()))
            {
                foreach (var room in distinct)
                {
                    if (RoomParameterUtils.TrySetText(room, apartmentParam, normalized, result))
                        result.Rooms++;
                }

                // Runs inside the open transaction, so the entries and the parameter writes commit
                // or fail together.
                AppendApartmentEntries(doc, distinct, settings, sources, result.Entries, result.Conflicts, result);

                string txError;
                if (!ApartmentCalculation.TransactionHelper.CommitTransaction(tx, out txError))
                    return BuildTxFailure<RoomIndex.ApartmentBuildResult>(txError);
            }
            return result;
        }

        public static List<Room> FindRoomsByApartment(Document doc, string key, ApartmentsSettings settings)
        {
            var found = new List<Room>();
            string normalized = ProblemActionFactory.Norm(key);
            // A room never matches an empty key, because the key is checked for being non-empty
            // here.
            if (doc == null || settings == null || normalized.Length == 0)
                return found;

            string keyParam = settings.ParamName(LocalizedText.Messages.ParamApartmentKey());
            foreach (Room room in RoomSelector2.GetAllRooms(doc))
            {
                // Both sides are normalized and compared in the current culture, the same rule
                // GroupRoomsByApartment uses.
                if (string.Equals(ProblemActionFactory.Norm(RoomParameterUtils.GetParameterText(room, keyParam)),
                        normalized, StringComparison.CurrentCulture))
                    found.Add(room);
            }
            return found;
        }

        public static Dictionary<string, List<Room>> GroupRoomsByApartment(
            Document doc,
            IEnumerable<string> keys,
            ApartmentsSettings settings)
        {
            var groups = new Dictionary<string, List<Room>>(StringComparer.CurrentCulture);
            if (doc == null || settings == null || keys == null)
                return groups;

            // Keys are normalized and empty ones dropped; duplicates share one bucket, and a
            // requested key with no rooms keeps an empty list.
            foreach (string key in keys.Select(ProblemActionFactory.Norm).Where(k => k.Length > 0))
            {
                if (!groups.ContainsKey(key))
                    groups[key] = new List<Room>();
            }
            // Skips the scan over every room in the document when no usable key is left.
            if (groups.Count == 0)
                return groups;

            string keyParam = settings.ParamName(LocalizedText.Messages.ParamApartmentKey());
            foreach (Room room in RoomSelector2.GetAllRooms(doc))
            {
                string roomKey = ProblemActionFactory.Norm(RoomParameterUtils.GetParameterText(room, keyParam));
                List<Room> bucket;
                // Rooms whose key was not requested are ignored.
                if (roomKey.Length > 0 && groups.TryGetValue(roomKey, out bucket))
                    bucket.Add(room);
            }
            return groups;
        }

        public static bool HasLockedRooms(IEnumerable<Room> rooms, ApartmentsSettings settings)
        {
            if (rooms == null || settings == null)
                return false;
            string lockParam = settings.ParamName(LocalizedText.Messages.ParamLocked());
            // Null rooms are ignored, and Any stops at the first locked room.
            return rooms.Any(room => room != null && RoomParameterUtils.GetParameterFlag(room, lockParam));
        }

        public static List<RoomCluster> BuildRoomGroups(IList<Room> rooms, ApartmentsSettings settings)
        {
            if (rooms == null || rooms.Count == 0 || settings == null)
                return new List<RoomCluster>();

            string levelsParam = settings.ParamName(LocalizedText.Messages.ParamFloors());
            List<KeyValuePair<int, int>> pairs = null;
            // The document comes from the first non-null room; if every entry is null, pairs stays
            // null.
            Document doc = rooms.FirstOrDefault(room => room != null)?.Document;
            if (doc != null)
            {
                // Linked pairs are read only when some level holds at least four non-null rooms;
                // three rooms on each of two levels leaves pairs null.
                if (rooms.Where(room => room != null)
                        .GroupBy(RoomSelector2.GetRoomLevelId)
                        .Any(group => group.Count() >= 4))
                {
                    pairs = ApartmentCalculation.RoomLimitReader.ToIndexPairs(rooms,
                        ApartmentCalculation.RoomLimitReader.ReadLinkedPairs(doc, rooms, settings));
                }
            }
            // One cluster room is built for each input position, so the indexes in pairs and in
            // cluster.Rooms point back into rooms.
            return ClusterSolver.Solve(rooms.Select(room => ToClusterRoom(room, levelsParam)).ToList(), pairs);
        }

        public static bool HasUnresolvedConflicts(IList<Room> rooms, ApartmentsSettings settings)
        {
            // Clusters are rebuilt on every call, so this repeats the linked-pair reading.
            return ClusterSolver.HasUnresolved(BuildRoomGroups(rooms, settings));
        }

        public static RoomIndex.ApplyResult ApplyApartments(
            Document doc,
            IList<Room> rooms,
            ApartmentsSettings settings,
            SourceSet sources)
        {
            var result = new RoomIndex.ApplyResult();
            if (doc == null || settings == null || rooms == null || rooms.Count == 0)
                return result;

            List<RoomCluster> clusters = BuildRoomGroups(rooms, settings);
            // Without conflicts, nothing is written and no transaction opens; NoConflict tells the
            // caller why.
            if (!ClusterSolver.HasConflicts(clusters))
            {
                result.NoConflict = true;
                return result;
            }

            string keyParam = settings.ParamName(LocalizedText.Messages.ParamApartmentKey());
            string levelsParam = settings.ParamName(LocalizedText.Messages.ParamFloors());

            using (var tx = ApartmentCalculation.TransactionHelper.OpenTransaction(doc, LocalizedText.Messages.TxApplyApartments()))
            {
                // Clusters marked Keeps hold on to their key; every other cluster gets one new key
                // for all of its rooms.
                foreach (RoomCluster cluster in clusters.Where(c => !c.Keeps))
                {
                    string key = ApartmentBuilder.NewApartmentKey();
                    // The level count is written only when it is positive.
                    int levels = ClusterSolver.CountLevels(cluster);
                    foreach (int index in cluster.Rooms)
                    {
                        Room room = rooms[index];
                        if (RoomParameterUtils.TrySetText(room, keyParam, key, result))
                            result.Rooms++;
                        if (levels > 0)
                            RoomParameterUtils.TrySetNumber(room, levelsParam, levels, false, result);
                    }
                    result.NewKeys.Add(key);
                    result.Apartments++;
                }

                // Any failure collected from the writes undoes every cluster, so keys are never
                // applied halfway.
                if (result.Failures.Count > 0)
                {
                    // A rollback error is ignored so that the failure report is still returned.
                    try
                    {
                        tx.RollBack();
                    }
                    catch
                    {
                    }
                    // The returned report leads with the rollback message, followed by the
                    // original failures; counts and new keys are dropped.
                    var rolledBack = new RoomIndex.ApplyResult
                    {
                        RolledBack = true,
                        Failures = { LocalizedText.Messages.ApplyRolledBack() }
                    };
                    rolledBack.Failures.AddRange(result.Failures);
                    return rolledBack;
                }

                // Entries are added only when sources are given, whereas BuildApartments always
                // passes sources and lets a null fall back to the default set.
                if (sources != null)
                    AppendApartmentEntries(doc, rooms, settings, sources, result.Entries, result.Conflicts, result);

                string txError;
                if (!ApartmentCalculation.TransactionHelper.CommitTransaction(tx, out txError))
                    return BuildTxFailure<RoomIndex.ApplyResult>(txError);
            }
            return result;
        }

        private static void AppendApartmentEntries(
            Document doc,
            IList<Room> rooms,
            ApartmentsSettings settings,
            SourceSet sources,
            List<Apartment> entries,
            HashSet<string> conflicts,
            ChangeReport report)
        {
            ISet<string> found;
            // A null source set is replaced by SourceSet.Default().
            List<Apartment> apartments = ApartmentCalculation.RoomLimitReader.ReadApartments(
                doc, rooms, settings, sources ?? SourceSet.Default(), out found);
            entries.AddRange(apartments);
            // found may be null; conflict names are merged into a set, so the same name is kept
            // once.
            if (found != null)
                conflicts.UnionWith(found);
            // The apartments just read are written back through ApartmentCalculator into the
            // caller's report.
            ApartmentCalculator.WriteApartments(doc, apartments, settings, report);
        }

        /// <summary>
        /// A lazy filter that drops null rooms and every repeat of an ElementId after the first; a
        /// null sequence yields nothing.
        /// </summary>
        private static IEnumerable<Room> DistinctRooms(IEnumerable<Room> rooms)
        {
            var seen = new HashSet<ElementId>();
            foreach (Room room in rooms ?? Enumerable.Empty<Room>())
            {
                if (room == null || !seen.Add(room.Id))
                    continue;
                yield return room;
            }
        }

        private static ChangeReport BuildTxFailure(string txError)
        {
            return BuildTxFailure<ChangeReport>(txError);
        }

        /// <summary>
        /// Builds an empty result of the caller's type, marked as rolled back, holding one failure
        /// line made from the commit-failed text and the error.
        /// </summary>
        private static T BuildTxFailure<T>(string txError) where T : ChangeReport, new()
        {
            T result = new T();
            result.RolledBack = true;
            result.Failures.Add(ApartmentCalculation.TransactionHelper.FormatMessage(
                LocalizedText.Messages.TxCommitFailed(), txError));
            return result;
        }
    }
}
