/*
 * Result record of ApartmentIndex.Conflicts: the shared key, a readable reason, all room IDs with
 * that key, and level names bottom to top.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlraDex.Apartments.Services
{
    /// <summary>Конфликт ID квартиры: причина, помещения и уровни.</summary>
    public class IdConflict
    {
        public string Key { get; set; }
        public string Reason { get; set; }
        public List<ElementId> Rooms { get; } = new List<ElementId>();
        public List<string> Levels { get; } = new List<string>();
    }
}
