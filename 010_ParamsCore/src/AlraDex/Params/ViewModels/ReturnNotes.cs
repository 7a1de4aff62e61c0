/*
 * Builds messages about elements deleted from the model or returned by undo. Each returns null
 * when the count is zero or negative so callers can skip the message, and numbers use the current
 * culture.
 */
using System.Collections.Generic;
using System.Globalization;
using AlraDex.Core.Watch;

namespace AlraDex.Params.ViewModels
{
    /// <summary>Сообщения об элементах, удалённых из модели или возвращённых отменой.</summary>
    public static class ReturnNotes
    {
        public static string Deleted(int count)
        {
            if (count > 0)
                return "Удалено в модели элементов из состава: " + Number(count) + ".";
            return null;
        }

        public static string Deleted(int count, int left)
        {
            if (count > 0)
                return Deleted(count) + " Осталось: " + Number(left) + ".";
            return null;
        }

        public static string Returned(int count, int total)
        {
            if (count > 0)
                return "Отмена вернула в состав элементов: " + Number(count) + ". Всего: " + Number(total) + ".";
            return null;
        }

        public static GoneNotice<long> Notice()
        {
            // The formatter ignores its first argument and words only the count through Deleted;
            // Glue.Sentences and a null comparer are passed as given.
            return new GoneNotice<long>((kind, count) => Deleted(count), Glue.Sentences,
                                        (IEqualityComparer<long>)null);
        }

        private static string Number(int value)
        {
            return value.ToString(CultureInfo.CurrentCulture);
        }
    }
}
