/*
 * Text helpers that assemble message-window content from StringTable fragments and caller data.
 * WrapDisplayName maps a known failure message to display text by exact comparison. DescribeNames,
 * DescribeCount and BuildReport turn names and counts into sentences or multi-line summaries, and
 * the two constants limit how many names appear.
 */
using System.Collections.Generic;
using System.Linq;
using Strings;

namespace CadLinkManager
{
    /// <summary>
    /// Text helpers for the result message windows.
    /// </summary>
    public static class ReportText
    {
        /// <summary>
        /// At most this many names are passed to Glue.Names by DescribeNames; the rest are left to that
        /// call.
        /// </summary>
        public const int NamesShown = 10;
        /// <summary>
        /// BuildReport lists at most this many names and reports the remainder as a count.
        /// </summary>
        public const int LinesShown = 25;

        /// <summary>Message for a failed operation; null for some known messages.</summary>
        public static string WrapDisplayName(string ex)
        {
            // A null message is treated as empty and compared like any other value.
            string text = ex ?? string.Empty;
            // These three known messages give null, meaning there is no text to show for them.
            if (text == StringTable.GetString47() || text == StringTable.GetString49() || text == StringTable.GetString51())
            {
                return null;
            }

            if (text == StringTable.GetString50())
            {
                return StringTable.GetString59();
            }

            if (text == StringTable.GetString52())
            {
                return StringTable.GetString60();
            }

            if (text == StringTable.GetString54())
            {
                return StringTable.GetString61();
            }

            if (text == StringTable.GetString55())
            {
                return StringTable.GetString62();
            }

            // Four different inputs share one output text.
            if (text == StringTable.GetString48() || text == StringTable.GetString53() || text == StringTable.GetString56() || text == StringTable.GetString57())
            {
                return StringTable.GetString63();
            }

            if (text == StringTable.GetString58())
            {
                return StringTable.GetString64();
            }

            // An unrecognised message is wrapped between fragments. An empty message is replaced
            // by a placeholder string, so the wrapper never encloses nothing.
            return StringTable.GetString65() + (text.Length == 0 ? StringTable.GetString66() : text) + StringTable.GetString67();
        }

        public static string WrapQuoted(string reason)
        {
            return StringTable.GetString68() + reason + StringTable.GetString45();
        }

        public static string JoinWithSeparator(string name, string category)
        {
            return name + StringTable.GetString69() + category;
        }

        public static string DescribeNames(IList<string> left)
        {
            // A null list becomes empty, and a count of 0 falls through to the multi-name branch,
            // so the output contains "0".
            left = left ?? new List<string>();
            if (left.Count == 1)
            {
                return StringTable.GetString70() + left[0] + StringTable.GetString71();
            }

            // Glue.Names receives the NamesShown limit and decides how names beyond it are
            // presented.
            return StringTable.GetString35() + left.Count + StringTable.GetString72() + AlraDex.Core.Watch.Glue.Names(left, NamesShown, null) + StringTable.GetString73();
        }

        public static string DescribeCount(int aggregated, bool transformation)
        {
            // The special wording is used only when both conditions hold. For example, (1, false)
            // gives the generic prefix followed by "1", as does (4, true).
            if (transformation && aggregated == 1)
            {
                return StringTable.GetString75();
            }

            return StringTable.GetString74() + aggregated;
        }

        /// <summary>
        /// Summary block for the result window: total, the named sample, and the not-shown count.
        /// </summary>
        public static string BuildReport(int deleted, IList<string> names)
        {
            // Null names are treated as an empty list, so the report then has only the first line.
            names = names ?? new List<string>();
            List<string> lines = new List<string>
            {
                deleted == 0 ? StringTable.GetString76() : StringTable.GetString74() + deleted + StringTable.GetString45()
            };
            // Example: deleted 3 with 30 names gives the count line, a blank line, a header
            // containing 30, 25 name lines, and a final line with the remaining 5.
            if (names.Count > 0)
            {
                lines.Add(string.Empty);
                lines.Add(StringTable.GetString77() + names.Count + StringTable.GetString45());
                foreach (string name in names.Take(LinesShown))
                {
                    lines.Add(StringTable.GetString78() + name);
                }

                if (names.Count > LinesShown)
                {
                    lines.Add(StringTable.GetString79() + (names.Count - LinesShown));
                }
            }

            // The lines are joined with a StringTable separator, so no trailing separator is
            // added.
            return string.Join(StringTable.GetString80(), lines);
        }
    }
}
