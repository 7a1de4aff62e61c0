using System;
using System.Collections.Generic;

namespace AlraDex.Updater
{
    /// <summary>Что показать из списка правок по выпускам.</summary>
    internal static class WhatsNew
    {
        /// <summary>Сколько строк правок во всех выпусках.</summary>
        public static int Count(IList<ReleaseChanges> releases)
        {
            int n = 0;
            if (releases == null) return 0;
            foreach (ReleaseChanges r in releases)
                if (r != null) n += r.Items.Count;
            return n;
        }

        /// <summary>«Заголовок: текст» делится на заголовок и текст; без «: » заголовок пуст.</summary>
        public static void Split(string item, out string title, out string body)
        {
            item = item ?? string.Empty;
            int colon = item.IndexOf(": ", StringComparison.Ordinal);
            title = colon > 0 ? item.Substring(0, colon).Trim() : string.Empty;
            body = colon > 0 ? item.Substring(colon + 2).Trim() : item;
        }

        /// <summary>
        /// Правки выпусков новее <paramref name="from"/> и не новее <paramref name="release"/>; без
        /// прежней версии — только сам выпуск. Порядок — как в манифесте.
        /// </summary>
        public static List<ReleaseChanges> Missed(IList<ReleaseChanges> changes, string from, string release)
        {
            List<ReleaseChanges> missed = new List<ReleaseChanges>();
            Version top = Installer.ParseVersion(release);
            if (changes == null || top == null) return missed;
            Version bottom = Installer.ParseVersion(from);
            foreach (ReleaseChanges c in changes)
            {
                Version v = c != null ? Installer.ParseVersion(c.Version) : null;
                if (v == null || v > top || c.Items.Count == 0) continue;
                if (bottom == null ? v == top : v > bottom) missed.Add(c);
            }
            return missed;
        }
    }
}
