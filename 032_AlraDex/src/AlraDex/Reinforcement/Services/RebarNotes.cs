using Autodesk.Revit.DB.Structure;
using AlraDex.Core.Watch;

namespace AlraDex.Reinforcement.Services
{
    /// <summary>
    /// Тексты уведомлений об арматурных элементах, удалённых из модели или вернувшихся в неё.
    /// </summary>
    public static class RebarNotes
    {
        public static string Removed(int count)
        {
            // Null for zero or negative counts, meaning nothing to report.
            return count > 0
                ? (count == 1 ? "Элемент удалён" : "Элементы удалены") + " в модели: " + count + "."
                : null;
        }

        public static string Restored(int count)
        {
            return count > 0
                ? (count == 1 ? "Элемент вернулся" : "Элементы вернулись") + " в модель: " + count + "."
                : null;
        }

        /// <summary>
        /// The kind argument is ignored; every kind gets the same text.
        /// </summary>
        public static string RowsGone(string kind, int count) { return Removed(count); }

        /// <summary>
        /// Уведомление об исчезнувших элементах, ключ это id арматурного элемента.
        /// </summary>
        public static GoneNotice<long> Notice()
        {
            // Notices use the removal text only, joined with the spaced separator.
            return new GoneNotice<long>(RowsGone, Glue.Spaced, null);
        }
    }
}
