/*
 * Builds the Russian toast text about inserts deleted in the model or back in it. Null or empty
 * input gives null, so Glue.Toast can leave that part out.
 */
using System.Collections.Generic;
using System.Globalization;
namespace AlraDex.CadManager.ViewModels
{
    /// <summary>
    /// Русский текст уведомлений об удалении вставок в модели и их возвращении.
    /// </summary>
    public static class ReturnNotes
    {
        public static string Deleted(IList<string> names)
        {
            if (names == null || names.Count == 0)
                return null;
            // Several names give only their count in the current culture, so ["A","B","C"] gives
            // ": 3". One name is shown quoted.
            if (names.Count != 1)
                return "Отмеченные вставки удалены в модели: " + names.Count.ToString(CultureInfo.CurrentCulture);
            return "Вставка удалена в модели: «" + names[0] + "»";
        }

        public static string Returned(IList<string> names)
        {
            if (names == null || names.Count == 0)
                return null;
            if (names.Count != 1)
                return "Отмеченные вставки снова в модели: " + names.Count.ToString(CultureInfo.CurrentCulture);
            return "Вставка снова в модели: «" + names[0] + "»";
        }
    }
}
