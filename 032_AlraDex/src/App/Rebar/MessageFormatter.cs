/*
 * Builds count phrases that use one word form for a count of 1 and another for larger counts, and
 * returns null for zero or negative counts. CreateFormatter passes FormatLabel, Glue.Spaced and a
 * null comparer to a GoneNotice keyed by long.
 */
using System;
using System.Collections.Generic;
using Resources;
using AlraDex.Core.Watch;

namespace App.Rebar
{
    /// <summary>Подписи с количеством для сообщений.</summary>
    public static class MessageFormatter
    {
        public static string FormatCountWithUnit(int count)
        {
            // A count of 1 takes Text245 and, e.g., 3 takes Text244. The count and closing Text112
            // follow.
            if (count > 0)
                return (count == 1 ? StringTable.Text245() : StringTable.Text244()) + StringTable.Text246() + count.ToString() + StringTable.Text112();
            return null;
        }

        public static string FormatCountLabel(int count)
        {
            if (count > 0)
                return (count == 1 ? StringTable.Text248() : StringTable.Text247()) + StringTable.Text249() + count.ToString() + StringTable.Text112();
            return null;
        }

        /// <summary>
        /// The label argument does not reach the text; only count shapes the result.
        /// </summary>
        public static string FormatLabel(string label, int count)
        {
            return FormatCountWithUnit(count);
        }

        public static GoneNotice<long> CreateFormatter()
        {
            return new GoneNotice<long>(new Func<string, int, string>(FormatLabel), new Func<string[], string>(Glue.Spaced), (IEqualityComparer<long>)null);
        }
    }
}
