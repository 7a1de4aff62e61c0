/*
 * Builds the Russian messages shown when sheets or the chosen DWG export setup disappear from the
 * model or come back. The sheet methods share one shape: null for a null or empty list, a sentence
 * naming the sheet for one label, and a list sentence for more, shortened by Names. Line joins
 * finished parts through Glue.Sentences.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlraDex.Core.Watch;
using AlraDex.SheetExport.Models;

namespace AlraDex.SheetExport.ViewModels
{
    /// <summary>
    /// What the watch on the model says above the lists.
    /// </summary>
    public static class ReturnNotes
    {
        // How many names are listed before the rest is only counted.
        private const int Shown = 3;

        public const string DwgList = "настройка DWG";

        /// <summary>
        /// Glue.Sentences is the only non-null argument given to the GoneNotice.
        /// </summary>
        public static GoneNotice<long> Notice()
        {
            return new GoneNotice<long>(null, Glue.Sentences, null);
        }

        public static string Deleted(IList<string> labels)
        {
            if (labels == null || labels.Count == 0) return null;
            return labels.Count == 1
                ? "Лист «" + labels[0] + "» удалён в модели и убран из выгрузки."
                : "Удалены в модели и убраны из выгрузки листы: " + Names(labels) + ".";
        }

        public static string Returned(IList<string> labels)
        {
            if (labels == null || labels.Count == 0) return null;
            return labels.Count == 1
                ? "Лист «" + labels[0] + "» снова в модели и снова в выгрузке."
                : "Снова в модели и снова в выгрузке листы: " + Names(labels) + ".";
        }

        public static string Present(IList<string> labels)
        {
            if (labels == null || labels.Count == 0) return null;
            return labels.Count == 1
                ? "Лист «" + labels[0] + "» снова в модели."
                : "Снова в модели листы: " + Names(labels) + ".";
        }

        public static string Skipped(IList<string> labels)
        {
            if (labels == null || labels.Count == 0) return null;
            return labels.Count == 1
                ? "Лист «" + labels[0] + "» удалён в модели и пропущен."
                : "Пропущены листы, удалённые в модели: " + Names(labels) + ".";
        }

        /// <summary>
        /// The name is inserted as given; a null name yields empty quotes.
        /// </summary>
        public static string DwgGone(string name)
        {
            return "Настройка экспорта DWG «" + name + "» удалена в модели, выбрана активная настройка.";
        }

        public static string DwgBack(string name)
        {
            return "Настройка экспорта DWG «" + name + "» вернулась в модель и выбрана снова.";
        }

        public static string Line(params string[] parts)
        {
            return Glue.Sentences(parts);
        }

        /// <summary>
        /// Quotes at most Shown names and counts the rest: five labels A to E give «A», «B», «C» и
        /// ещё 2. The count is formatted with the current culture.
        /// </summary>
        private static string Names(IList<string> labels)
        {
            var shown = string.Join(", ", labels.Take(Shown).Select(s => "«" + s + "»"));
            return labels.Count <= Shown
                ? shown
                : shown + " и ещё " + (labels.Count - Shown).ToString(CultureInfo.CurrentCulture);
        }
    }
}
