/*
 * Extends OperationResult with the outcome of editing one apartment: its key, conflict and
 * not-recalculated lists, recalculation counters and a flag that stale data was already reported.
 * The lists are get-only, so callers add items instead of replacing them.
 */
using Autodesk.Revit.DB;
using AlraDex.Apartments.Models;
using System.Collections.Generic;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
namespace AlraDex.Apartments.Services
{
    // Итог правки квартиры
    public class EditResult : OperationResult
    {
        public string Key { get; set; } = string.Empty;
        public List<string> Conflicts { get; } = new List<string>();
        public List<string> NotRecalculated { get; } = new List<string>();
        public int Recalculated { get; set; }
        public int RecalculatedRooms { get; set; }
        public int RecalcSkipped { get; set; }
        public bool StaleReported { get; set; }
    }
}
