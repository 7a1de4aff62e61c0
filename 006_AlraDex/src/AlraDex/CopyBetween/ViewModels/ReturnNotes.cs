using System.Collections.Generic;
using AlraDex.Core.Watch;

namespace AlraDex.CopyBetween.ViewModels
{
    /// <summary>Short notes about items that left the source model or came back to it.</summary>
    public static class ReturnNotes
    {
        /// <summary>"Удалено в модели: ...", naming the model when it is not the active one (model not null).</summary>
        public static string Deleted(string model, IList<string> names)
        {
            return Named("Удалено в модели", model, names);
        }

        /// <summary>"Снова в модели: ..." - items that are back in the model.</summary>
        public static string Returned(string model, IList<string> names)
        {
            return Named("Снова в модели", model, names);
        }

        /// <summary>The lead, the model and up to three of the names; null when there are none.</summary>
        private static string Named(string lead, string model, IList<string> names)
        {
            if (names == null || names.Count == 0) return null;
            return lead + (string.IsNullOrEmpty(model) ? "" : " «" + model + "»") + ": " + Glue.Names(names, 3);
        }
    }
}
