/*
 * Writes a purpose value from the apartment matrix into each given room inside one Revit
 * transaction. For each room it looks up a matrix row by the room's name. When a row is found, the
 * row's trimmed purpose is written and the room is counted. When no row is found but a named row
 * exists, the room is counted into the out value instead. If the commit fails, only the rollback
 * failure is returned.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Запись функционального назначения в помещения по квартирной матрице.
    /// </summary>
    public static class PurposeFill
    {
        public static OperationResult FillPurpose(Autodesk.Revit.DB.Document doc, IList<Room> rooms, ApartmentsSettings settings, SourceSet source,
            out int noPurposeInMatrix)
        {
            var result = new OperationResult();
            noPurposeInMatrix = 0;
            // With any missing input, no transaction is opened: an empty result comes back and the
            // out count stays 0.
            if (doc == null || rooms == null || rooms.Count == 0 || settings == null || source == null) return result;
            string pName = settings.ParamName("purpose");
            string locked = settings.ParamName("locked");
            int foundNoPurpose = 0;
            using (var tx = global::AlraDex.Core.ApiContext.Begin(doc, "AlraDex: функциональное назначение"))
            {
                foreach (Room r in rooms)
                {
                    // The locked check runs before the name check, so a locked room with no name
                    // still counts as skipped.
                    if (ParamService.IsYes(r, locked)) { result.Skipped++; continue; }
                    string name = RoomGeometry.NameOf(r);
                    // A room with a blank name is passed over silently and is not counted
                    // anywhere.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    MatrixRow m = MatrixMatch.FindForPurposeFill(source, name);
                    if (m != null)
                    {
                        if (ParamService.Set(r, pName, m.Purpose.Trim(), result)) result.Rooms++;
                    }
                    else if (MatrixMatch.HasNamedRow(source, name))
                    {
                        // Counted only when FindForPurposeFill returned null but HasNamedRow still
                        // finds the name.
                        foundNoPurpose++;
                    }
                }
                string err;
                // On a failed commit a fresh result is returned, so the room and skip counts
                // gathered so far are dropped and the out count stays 0.
                if (!global::AlraDex.Core.ApiContext.Commit(tx, out err))
                    return new OperationResult { Failures = { global::AlraDex.Core.ApiContext.RolledBack(
                        "Revit отменил запись, модель не изменена.", err) } };
            }
            // Set only after a successful commit, so the caller never sees a count for changes
            // that were rolled back.
            noPurposeInMatrix = foundNoPurpose;
            return result;
        }
    }
}
