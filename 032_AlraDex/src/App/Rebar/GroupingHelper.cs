/*
 * Splits items into own and foreign lists by a predicate, and builds position labels from
 * string-table fragments.
 */
using System;
using System.Collections.Generic;
using Resources;

namespace App.Rebar
{
    /// <summary>Разделение элементов на свои и чужие и подписи позиций.</summary>
    public static class GroupingHelper
    {
        public static PartitionResult<T> Partition<T>(IEnumerable<T> items, Func<T, bool> isOwn)
        {
            var result = new PartitionResult<T>();
            // A null sequence gives an empty result. Otherwise isOwn runs once per item, and each
            // list keeps the input order.
            if (items == null) return result;
            foreach (var item in items)
                (isOwn(item) ? result.Own : result.Foreign).Add(item);
            return result;
        }

        public static string FormatPosition(int position)
        {
            // Zero or a negative position gives null, so callers can drop the label.
            if (position > 0) return StringTable.Text250() + position.ToString();
            return null;
        }

        public static string FormatRange(int position, int count, int extra)
        {
            if (position <= 0) return null;
            string text = StringTable.Text251() + position.ToString() + StringTable.Text252() + count.ToString() + StringTable.Text253();
            // The extra fragment is added only for a positive extra, while count is inserted as it
            // is.
            if (extra > 0) text = text + StringTable.Text254() + extra.ToString() + StringTable.Text255();
            return text + StringTable.Text256();
        }

        public sealed class PartitionResult<T>
        {
            public int Total { get { return Own.Count + Foreign.Count; } }
            public List<T> Own { get; } = new List<T>();
            public List<T> Foreign { get; } = new List<T>();
        }
    }
}
