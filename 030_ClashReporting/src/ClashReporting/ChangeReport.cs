/*
 * Turns a ChangeSet from ElementMatcher into text for the user, built by joining StringTable
 * fragments with counts and link names. Summarize covers only the disappeared occurrences, while
 * SummarizeSelected also covers the reappeared ones and can name one clash that a caller's
 * predicate picks. Which wording is used depends on whether every gone occurrence is
 * DeletedOrClosed. Link names are collected through AddUnique and worded through JoinNames, and
 * the counts come from CountElements and CountRows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Strings;

namespace ClashReporting
{
    /// <summary>
    /// Words the outcome of a refresh for the user.
    /// </summary>
    public static class ChangeReport
    {
        public static string? Summarize(ChangeSet changes)
        {
            // A null set, or one with no gone occurrences, yields null even when Back has entries,
            // because this method never reports reappearances.
            if (changes == null || changes.Gone.Count == 0)
                return null;

            var gone = changes.Gone;
            // This is the mixed case: sources are named, and ClosedNote adds its fragment only if
            // some of the occurrences are DeletedOrClosed.
            if (!AllClosed(gone))
                return StringTable.GetString266() + DescribeSources(gone) + StringTable.GetString267() + CountElements(gone).ToString() + StringTable.GetString268() + CountRows(gone).ToString() + StringTable.GetString269() + ClosedNote(gone);

            // When everything is DeletedOrClosed, no source list is given and ClosedHint(true) is
            // used instead.
            return StringTable.GetString270() + CountElements(gone).ToString() + StringTable.GetString268() + CountRows(gone).ToString() + StringTable.GetString235() + ClosedHint(true);
        }

        public static string? SummarizeSelected(ChangeSet changes, Func<IssueItem, bool>? selected)
        {
            if (changes == null)
                return null;

            string? goneText = null;
            if (changes.Gone.Count > 0)
            {
                var gone = changes.Gone;
                // A null predicate gives no match and so the generic wording. If a row has both
                // sides gone, only the first of its occurrences is named.
                var match = selected != null ? gone.FirstOrDefault(o => selected(o.Row)) : null;
                // For example, the entries (keyA,5,row1), (keyA,5,row2) and (keyB,7,row2) count as
                // 2 elements and 2 rows.
                var counts = CountElements(gone).ToString() + StringTable.GetString268() + CountRows(gone).ToString();
                if (AllClosed(gone))
                {
                    goneText = match != null
                        ? StringTable.GetString271() + DisplayName(match) + StringTable.GetString272() + ClosedHint(false) + StringTable.GetString273() + counts + StringTable.GetString260()
                        : StringTable.GetString270() + counts + StringTable.GetString235() + ClosedHint(true) + StringTable.GetString260();
                }
                else
                {
                    // With a match, sources are described for the matched occurrence alone, but
                    // the counts and ClosedNote still cover every gone occurrence.
                    goneText = match != null
                        ? StringTable.GetString271() + DisplayName(match) + StringTable.GetString275() + DescribeSources(new List<ElementEntry> { match }) + StringTable.GetString276() + counts + ClosedNote(gone) + StringTable.GetString260()
                        : StringTable.GetString274() + DescribeSources(gone) + StringTable.GetString267() + counts + StringTable.GetString269() + ClosedNote(gone) + StringTable.GetString260();
                }
            }

            // The reappearance text is built whether or not anything is gone, so a change set with
            // only reappearances still produces text.
            var backText = changes.Back.Count > 0
                ? StringTable.GetString277() + DescribeRestored(changes.Back) + StringTable.GetString267() + CountElements(changes.Back).ToString() + StringTable.GetString260()
                : null;

            // Either part may be null; both parts are passed to TextJoiner.JoinLines.
            return Batching.TextJoiner.JoinLines(new[] { goneText, backText });
        }

        /// <summary>
        /// Null or no links gives one fixed fragment, exactly one link is quoted by name, and two
        /// or more give another fixed fragment that names none of them. The other flag adds a
        /// prefix to the last two cases.
        /// </summary>
        public static string JoinNames(bool other, List<string> links)
        {
            if (links == null || links.Count == 0)
                return StringTable.GetString45();

            var text = links.Count == 1 ? StringTable.GetString41() + links[0] + StringTable.GetString42() : StringTable.GetString278();
            if (!other)
                return text;
            return StringTable.GetString279() + text;
        }

        public static void AddUnique(List<string> links, string link)
        {
            if (links == null || string.IsNullOrEmpty(link))
                return;
            // Duplicates are checked case-insensitively with a linear scan, so the first spelling
            // seen is kept.
            if (!links.Any(existing => string.Equals(existing, link, StringComparison.OrdinalIgnoreCase)))
                links.Add(link);
        }

        private static bool AllClosed(List<ElementEntry> entries)
        {
            // An empty list counts as not all closed.
            return entries.Count > 0 && entries.All(o => o.Presence == LinkStatus.DeletedOrClosed);
        }

        private static string DescribeSources(IEnumerable<ElementEntry> entries)
        {
            var other = false;
            var links = new List<string>();
            foreach (var entry in entries)
            {
                // Only GoneFromLink occurrences supply a link name. Any other presence just sets
                // the other flag.
                if (entry.Presence == LinkStatus.GoneFromLink)
                    AddUnique(links, entry.Row.GetLink(entry.First));
                else
                    other = true;
            }
            return JoinNames(other, links);
        }

        private static string DescribeRestored(List<ElementEntry> entries)
        {
            // An empty list also takes this branch, because All is true for an empty sequence.
            if (entries.All(o => o.Place == ReferenceKind.Host))
                return StringTable.GetString45();

            var links = new List<string>();
            foreach (var entry in entries.Where(o => o.Place == ReferenceKind.Link))
                AddUnique(links, entry.Row.GetLink(entry.First));

            // A link is named only when every entry is a Link and together they give exactly one
            // distinct link name.
            if (!entries.All(o => o.Place == ReferenceKind.Link) || links.Count != 1)
                return StringTable.GetString280();
            return StringTable.GetString41() + links[0] + StringTable.GetString42();
        }

        private static string ClosedHint(bool all)
        {
            return all ? StringTable.GetString282() : StringTable.GetString281();
        }

        private static string ClosedNote(IEnumerable<ElementEntry> entries)
        {
            if (!entries.Any(o => o.Presence == LinkStatus.DeletedOrClosed))
                return string.Empty;
            return StringTable.GetString283();
        }

        private static string DisplayName(ElementEntry entry)
        {
            var name = entry.Participant.Name;
            if (!string.IsNullOrWhiteSpace(name))
                return name;
            // If the name is blank, the element id is used instead, formatted with the invariant
            // culture so the digits do not depend on the current locale.
            return StringTable.GetString284() + entry.Number.ToString(CultureInfo.InvariantCulture);
        }

        private static int CountElements(List<ElementEntry> entries)
        {
            // Occurrences are distinct by key plus element id, compared case-insensitively, so one
            // element shared by several clashes is counted once.
            return entries
                .Select(o => o.Key + StringTable.GetString285() + o.Number.ToString(CultureInfo.InvariantCulture))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        private static int CountRows(List<ElementEntry> entries)
        {
            // Rows are de-duplicated using IssueItem's default equality.
            return entries.Select(o => o.Row).Distinct().Count();
        }
    }
}
