/*
 * Builds message text from table strings around item names. The list forms return null for null or
 * empty input, so callers can skip the message. JoinQuoted wraps each item in table strings and
 * joins the items with a separator.
 */
using System.Collections.Generic;
using System.Linq;
using App.Strings;

namespace RevitElementAudit
{
    public static class MessageFormatter
    {
        public static string DescribeList(IList<string> items)
        {
            if (items == null || items.Count == 0)
            {
                return null;
            }
            // One item and several items take different lead strings, but in both cases the items
            // appear quoted.
            return (items.Count == 1 ? StringTable.StringValue110() : StringTable.StringValue109()) + JoinQuoted(items);
        }

        public static string DescribeItems(IList<string> items)
        {
            if (items == null || items.Count == 0)
            {
                return null;
            }
            // Several items become a quoted, joined list. A single item is placed bare between two
            // table strings.
            if (items.Count != 1)
            {
                return StringTable.StringValue111() + JoinQuoted(items);
            }
            return StringTable.StringValue99() + items[0] + StringTable.StringValue112();
        }

        public static string DescribeWithDetail(string name, string detail)
        {
            return StringTable.StringValue113() + name + StringTable.StringValue114()
                   + (string.IsNullOrEmpty(detail)
                       ? string.Empty
                       : StringTable.StringValue115() + detail + StringTable.StringValue102());
        }

        public static string DescribeSingle(string name)
        {
            return StringTable.StringValue113() + name + StringTable.StringValue116();
        }

        private static string JoinQuoted(IEnumerable<string> items)
        {
            return string.Join(StringTable.StringValue117(),
                items.Select(item => StringTable.StringValue32() + item + StringTable.StringValue102()));
        }
    }
}
