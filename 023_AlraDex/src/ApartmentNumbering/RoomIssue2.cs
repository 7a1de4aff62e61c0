using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ApartmentNumbering
{
    /// <summary>Строка списка проблем помещений.</summary>
    public class RoomIssue2
    {
        /// <summary>
        /// Single room behind the row; null for a conflict with no rooms.
        /// </summary>
        public ElementId Id { get; set; }

        /// <summary>Помещения ошибки кв/коммерческие ID (при наличии).</summary>
        public List<ElementId> Ids { get; set; }
        public ValidationIssue Kind { get; set; }

        /// <summary>Помещение: номер и название. Прочее: заголовок ошибки.</summary>
        public string Name { get; set; }

        /// <summary>Пояснение.</summary>
        public string Reason { get; set; }
        public string RoomName { get; set; } = string.Empty;
        public string Purpose { get; set; } = string.Empty;

        /// <summary>Ключ кв/коммерческое (для IdConflict).</summary>
        public string Key { get; set; } = string.Empty;

        /// <summary>Отображаемый текст строки.</summary>
        public string Display => Name;

        /// <summary>Пояснение к строке.</summary>
        public string Detail => Reason;

        /// <summary>
        /// Only unplaced rooms may be deleted from the list; other kinds need a fix in the model.
        /// </summary>
        public bool CanDelete => Kind == ValidationIssue.Unplaced;

        /// <summary>
        /// Rooms to select or delete: the conflict list when it has items, else the single Id, else
        /// nothing.
        /// </summary>
        public IEnumerable<ElementId> RoomIds
        {
            get
            {
                if (Ids != null && Ids.Count > 0) return Ids;
                return Id != null ? new[] { Id } : Enumerable.Empty<ElementId>();
            }
        }

        public override string ToString() => Display;
    }
}
