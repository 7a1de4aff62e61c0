/*
 * Writes a purpose onto each room from the matching row of a SourceSet, all inside one Revit
 * transaction. Rooms already flagged by the audit parameter are counted as skipped. Every other
 * room is looked up by its name key. Rooms that need a row but have none are counted as
 * input-invalid, and the trimmed row purpose is written to the rest. If the commit fails, a fresh
 * report marked rolled back is returned, the per-room counts are lost, and inputInvalidRooms stays
 * zero.
 */
using System.Collections.Generic;
using ApartmentImport;
using ApartmentRooms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using Messages = LocalizedText.Messages;

namespace ApartmentCalc
{
    /// <summary>
    /// Записывает назначение пространству по <c>SourceSet</c>.
    /// </summary>
    public static class ApplyPurposeFromMatrix
    {
        /// <param name="doc">Документ.</param>
        /// <param name="rooms">Вычисленные пространства.</param>
        /// <param name="settings">Настройки.</param>
        /// <param name="set">Таблица назначений.</param>
        /// <returns>Итог записи.</returns>
        /// <param name="inputInvalidRooms">Пространства без строки матрицы, которым она нужна.</param>
        public static ChangeReport Write(
            Document doc,
            IList<Room> rooms,
            ApartmentsSettings settings,
            SourceSet set,
            out int inputInvalidRooms)
        {
            ChangeReport total = new ChangeReport();
            inputInvalidRooms = 0;
            // A missing input or an empty room list returns an empty report with zero invalid
            // rooms, and no transaction is ever opened.
            if (doc == null || rooms == null || rooms.Count == 0 || settings == null || set == null)
            {
                return total;
            }

            string purposeParamName = settings.ParamName(Messages.PurposeParameter());
            string auditParamName = settings.ParamName(Messages.AddedToMatrixParameter());
            // The count is kept locally and copied to the out parameter only after a successful
            // commit, so a rolled-back run reports zero.
            int totalInputInvalid = 0;
            using (Transaction trans = TransactionHelper.BeginTransaction(doc, Messages.ApplyPurposeTransaction()))
            {
                foreach (Room room in rooms)
                {
                    if (RoomParameterUtils.GetParameterFlag(room, auditParamName))
                    {
                        total.Skipped++;
                        continue;
                    }

                    string key = RoomCollector.RoomName(room);
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        // Rooms without a usable name are passed over and are not counted as
                        // skipped or invalid.
                        continue;
                    }

                    MatrixRow row = MatrixOperations.Find(set, key);
                    if (row == null)
                    {
                        // Only names that the set says need a row count toward inputInvalidRooms;
                        // other unmatched names are left alone without a count.
                        if (MatrixOperations.NeedsRow(set, key))
                        {
                            totalInputInvalid++;
                        }

                        continue;
                    }

                    string purpose = row.Purpose.Trim();
                    // The report is handed to TrySetText as well, and Rooms grows only when it
                    // returns true.
                    if (RoomParameterUtils.TrySetText(room, purposeParamName, purpose, total))
                    {
                        total.Rooms++;
                    }
                }

                if (!TransactionHelper.CommitTransaction(trans, out string commitError))
                {
                    return new ChangeReport { RolledBack = true, Failures = { TransactionHelper.FormatError(Messages.CommitFailed(), commitError) } };
                }
            }

            inputInvalidRooms = totalInputInvalid;
            return total;
        }
    }
}
