using System.Collections.Generic;
using AlraDex.Core.Watch;

namespace AlraDex.TableImport.ViewModels
{
    /// <summary>Short notes about tables whose views were deleted or unlinked in the model, and came back.</summary>
    public static class ReturnNotes
    {
        public static GoneNotice<long> Notice() => new GoneNotice<long>(null, Glue.Sentences, null);

        public static string Toast(params string[] parts) => Glue.Toast(parts);

        public static string Line(params string[] parts) => Glue.Sentences(parts);

        /// <summary>Tables gone from the list: their views deleted, or their links removed; null when none.</summary>
        public static string TablesGone(IList<string> deleted, IList<string> unlinked)
        {
            return Glue.Toast(Named("Вид удалён в модели", "Виды удалены в модели", deleted),
                Named("Связь с книгой снята", "Связь с книгой снята у видов", unlinked));
        }

        /// <summary>Tables back in the list; the one named first was chosen again.</summary>
        public static string TablesBack(string deletedName, IList<string> deleted, string unlinkedName, IList<string> unlinked)
        {
            return Glue.Toast(deletedName == null ? null : "Вид «" + deletedName + "» снова в модели и выбран",
                Named("Вид снова в модели", "Виды снова в модели", deleted),
                unlinkedName == null ? null : "Связь вида «" + unlinkedName + "» с книгой вернулась, он выбран",
                Named("Связь с книгой вернулась", "Связь с книгой вернулась у видов", unlinked));
        }

        /// <summary>The chosen table left the list.</summary>
        public static string TableGone(string name, bool deleted)
        {
            return deleted ? "Вид «" + name + "» удалён в модели" : "Связь вида «" + name + "» с книгой снята";
        }

        /// <summary>The view the new table was to go into left the list.</summary>
        public static string ViewGone(string name, bool deleted)
        {
            return (deleted ? "Вид «" + name + "», в который вставляли, удалён в модели" : "У вида «" + name + "», в который вставляли, снята связь с книгой") + ".";
        }

        /// <summary>The view the new table was to go into is back.</summary>
        public static string ViewBack(string name, bool deleted, bool chosen)
        {
            return (deleted ? "Вид «" + name + "» снова в модели" : "Связь вида «" + name + "» с книгой вернулась")
                + (chosen ? ", таблица будет вставлена в него." : ".");
        }

        private static string Named(string one, string many, IList<string> names)
        {
            if (names == null || names.Count == 0) return null;
            return (names.Count == 1 ? one : many) + ": " + Glue.Names(names, 3);
        }
    }
}
