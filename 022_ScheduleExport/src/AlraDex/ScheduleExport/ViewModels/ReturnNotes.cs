using AlraDex.Core.Watch;

using System.Collections.Generic;
using System.Linq;

namespace AlraDex.ScheduleExport.ViewModels
{
    /// <summary>
    /// Сообщения о спецификациях, пропавших из модели и вернувшихся в неё.
    /// </summary>
    public static class ReturnNotes
    {
        /// <summary>
        /// At most this many names are quoted, and the rest are only counted.
        /// </summary>
        private const int Shown = 3;

        /// <summary>Отслеживание пропавших спецификаций по номеру Id.</summary>
        public static GoneNotice<long> Notice()
        {
            // Notices are keyed by the numeric Id, the same value as ScheduleItemViewModel.Key.
            return new GoneNotice<long>(null, Glue.Spaced, null);
        }

        /// <summary>Сообщение о спецификациях, удалённых в модели.</summary>
        public static string Deleted(IList<string> names)
        {
            // Null or empty input gives null, not empty text, so Toast can leave out that part.
            if (names == null || names.Count == 0) return null;
            if (names.Count != 1) return "Спецификации удалены в модели: " + Names(names) + ".";
            return "Спецификация «" + names[0] + "» удалена в модели.";
        }

        /// <summary>Сообщение о спецификациях, снова найденных в модели.</summary>
        public static string Returned(IList<string> names)
        {
            if (names == null || names.Count == 0) return null;
            if (names.Count != 1) return "Спецификации снова в модели: " + Names(names) + ".";
            return "Спецификация «" + names[0] + "» снова в модели.";
        }

        /// <summary>Сообщение о пропущенных спецификациях, удалённых в модели.</summary>
        public static string Skipped(IList<string> names)
        {
            if (names == null || names.Count == 0) return null;
            if (names.Count != 1) return "Пропущены спецификации, удалённые в модели: " + Names(names) + ".";
            return "Спецификация «" + names[0] + "» удалена в модели и пропущена.";
        }

        /// <summary>Что сказать на экране: пропажи и возвраты вместе.</summary>
        public static string Toast(IList<string> deleted, IList<string> returned)
        {
            // Either part may be null when its list is null or empty.
            return Glue.Spaced(Deleted(deleted), Returned(returned));
        }

        private static string Names(IList<string> names)
        {
            string list = string.Join(", ", names.Take(Shown).Select(n => "«" + n + "»"));
            // With five names, three are quoted, followed by " и ещё 2". With three or fewer, no
            // tail is added.
            return names.Count > Shown ? list + " и ещё " + (names.Count - Shown).ToString() : list;
        }
    }
}
