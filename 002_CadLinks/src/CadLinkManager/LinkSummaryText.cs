/*
 * Builds short status messages for unloaded or loaded links. A null or empty list gives null, a
 * single name is embedded between StringTable fragments, and several names collapse to a prefix
 * plus their count.
 */
using System.Collections.Generic;
using System.Globalization;
using Strings;

namespace CadLinkManager
{
    public static class LinkSummaryText
    {
        public static string SummarizeUnloaded(IList<string> names)
        {
            if (names == null || names.Count == 0)
            {
                return null;
            }

            // For a list of three names, the result is the prefix with "3" formatted in the
            // current culture.
            if (names.Count != 1)
            {
                return StringTable.GetString81() + names.Count.ToString(CultureInfo.CurrentCulture);
            }

            // Shares its closing fragment with SummarizeLoaded.
            return StringTable.GetString82() + names[0] + StringTable.GetString83();
        }

        public static string SummarizeLoaded(IList<string> names)
        {
            if (names == null || names.Count == 0)
            {
                return null;
            }

            if (names.Count != 1)
            {
                return StringTable.GetString84() + names.Count.ToString(CultureInfo.CurrentCulture);
            }

            return StringTable.GetString85() + names[0] + StringTable.GetString83();
        }
    }
}
