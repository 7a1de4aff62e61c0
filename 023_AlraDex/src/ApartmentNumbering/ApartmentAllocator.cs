using System;
using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

using Apartments.Core;
using App.Localization;
using RoomGrouping;

using AlraDex.Apartments.Models;

namespace ApartmentNumbering
{
    /// <summary>
    /// Przypisuje przeznaczenie pomieszczeniom mieszkalnym na podstawie zestawu źródłowego.
    /// </summary>
    public static class ApartmentAllocator
    {
        /// <summary>
        /// Assigns purposes from sourceSet to rooms and counts names the set could not match. The
        /// unmatched out value is set only after a successful commit and stays 0 on early return or
        /// rollback.
        /// </summary>
        public static AllocationResult AllocateApartments(Document document, IList<Room> rooms, ApartmentsSettings settings, SourceSet sourceSet, out int unmatched)
        {
            var result = new AllocationResult();
            unmatched = 0;

            // Missing input or an empty room list returns an empty result without opening a
            // transaction.
            if (document == null || rooms == null || rooms.Count == 0 || settings == null || sourceSet == null) return result;

            var purposeParam = settings.ParamName(StringTable.GetString279());
            var assignedAtParam = settings.ParamName(StringTable.GetAssignedAtKey());

            var unmatchedByTypeEa = 0;

            using (var transaction = LevelElevation.StartTransaction(document, StringTable.GetAllocationTransactionName()))
            {
                foreach (var room in rooms)
                {
                    // Rooms already flagged by the assigned-at parameter are counted as skipped
                    // and left unchanged.
                    if (ParameterMapper.GetParameterFlag(room, assignedAtParam))
                    {
                        result.Skipped++;
                        continue;
                    }

                    var modelType = RoomGeometry.GetRoomName(room);
                    if (string.IsNullOrWhiteSpace(modelType)) continue;

                    var row = MatrixRowLookup.FindRowByName(sourceSet, modelType);
                    if (row != null)
                    {
                        // A failed write skips the room and does not count it, so Rooms counts
                        // only successful writes.
                        if (!ParameterMapper.TrySetText(room, purposeParam, row.Purpose.Trim(), result)) continue;
                        result.Rooms++;
                        continue;
                    }

                    // Counted only when no row was found by FindRowByName but HasRowNamed still
                    // reports one.
                    if (MatrixRowLookup.HasRowNamed(sourceSet, modelType)) unmatchedByTypeEa++;
                }

                if (!LevelElevation.TryCommit(transaction, out var reason))
                {
                    // On commit failure a fresh result replaces the accumulated counts, so Rooms
                    // and Skipped read 0.
                    return new AllocationResult
                    {
                        RolledBack = true,
                        Failures = { LevelElevation.CreateFailure(StringTable.GetCommitFailedMessage(), reason) }
                    };
                }
            }

            unmatched = unmatchedByTypeEa;
            return result;
        }
    }
}
