/*
 * Builds count phrases with the three-form Russian plural rule and a text describing a selection
 * of parameters. DescribeItems lists at most five distinct names and reports the number of
 * distinct categories across all of them through CountPhrase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;

namespace App.Markers
{
    public static class Plural
    {
        public static string CountPhrase(int count)
        {
            return count + StringTable.GetText7() + PluralForm(count, StringTable.GetText11(), StringTable.GetText12(), StringTable.GetText13());
        }

        /// <summary>
        /// Russian plural: the first form for 1, 21, 31…; the second for 2–4, 22–24…;
        /// the third for 0, 5–20, 25–30… (11–14 always take the third).
        /// </summary>
        public static string PluralForm(int count, string one, string few, string many)
        {
            // The absolute value makes a negative count take the same form as its positive.
            int lastTwo = Math.Abs(count) % 100;
            if (lastTwo >= 11 && lastTwo <= 14)
            {
                // For 112, lastTwo is 12, so the third form is chosen even though the last digit
                // is 2.
                return many;
            }

            int last = lastTwo % 10;
            // For 101, last is 1 and the first form is chosen; for 23, last is 3 and the second
            // form is chosen.
            return last == 1 ? one : (last >= 2 && last <= 4 ? few : many);
        }

        public static string DescribeItems(IList<ParameterRecord> parameters)
        {
            List<ParameterRecord> items = (parameters ?? new List<ParameterRecord>()).Where(p => p != null).ToList();
            // A category shared by several parameters is counted once.
            int categoryCount = items.SelectMany(p => p.Categories).ToHashSet().Count;
            // Duplicate names are listed once, while items.Count below still counts every
            // parameter.
            List<string> names = items.Select(p => StringTable.GetText99() + p.Name + StringTable.GetText93()).Distinct().ToList();

            // With 8 names, the first five are listed, followed by a suffix carrying 3.
            string list = names.Count <= 5
                ? string.Join(StringTable.GetText107(), names)
                : string.Join(StringTable.GetText107(), names.Take(5)) + StringTable.GetText108() + (names.Count - 5);

            // Exactly one parameter takes the singular head, which has no count.
            string head = items.Count == 1
                ? StringTable.GetText112() + list + StringTable.GetText111()
                : StringTable.GetText109() + items.Count + StringTable.GetText110() + list + StringTable.GetText111();

            return head + Environment.NewLine + Environment.NewLine + StringTable.GetText113() + CountPhrase(categoryCount) + StringTable.GetText114();
        }
    }
}
