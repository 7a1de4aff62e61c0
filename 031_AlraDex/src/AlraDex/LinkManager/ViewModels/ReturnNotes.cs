/*
 * Builds notification texts for links deleted from the model or back in it, choosing singular or
 * plural wording by list size. Name lists go through Glue.Names with the limit Shown.
 */
using System.Collections.Generic;
using AlraDex.Core.Watch;

namespace AlraDex.LinkManager.ViewModels
{
    /// <summary>Сообщения об удалённых и вернувшихся связях.</summary>
    public static class ReturnNotes
    {
        private const int Shown = 5;

        public static GoneNotice<long> Notice() => new GoneNotice<long>(null, Glue.Toast, null);

        public static string Deleted(IList<string> names)
        {
            // A null or empty list gives null instead of a message.
            if (names == null || names.Count == 0)
                return null;
            return (names.Count == 1 ? "Связь удалена в модели: " : "Связи удалены в модели: ")
                + Glue.Names(names, Shown);
        }

        public static string Returned(IList<string> names)
        {
            if (names == null || names.Count == 0)
                return null;
            return (names.Count == 1 ? "Связь снова в модели: " : "Связи снова в модели: ")
                + Glue.Names(names, Shown);
        }

        /// <summary>Склеивает части сообщения.</summary>
        public static string Toast(params string[] parts) => Glue.Toast(parts);
    }
}
