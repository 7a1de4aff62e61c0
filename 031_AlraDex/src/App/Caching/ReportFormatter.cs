/*
 * Builds the user-facing texts for link reload, copy and unload outcomes from counts, name lists
 * and UnloadReport objects. Every fixed text fragment and separator comes from StringTable, so
 * these methods only decide which fragments to use and how to join them. Two generic helpers
 * filter or count checked items. The private Lines iterator caps long lists at LinesShown entries
 * plus one overflow line for both DescribeChanges and DescribeReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;

namespace App.Caching
{
    /// <summary>
    /// Provides basic display methods for textual values used
    /// in GUI for different Revit objects.
    /// </summary>
    public static class ReportFormatter
    {
        /// <summary>
        /// Maximum number of individual names to show.
        /// </summary>
        public const int NamesShown = 10;

        /// <summary>
        /// Maximum number of lines to show before switching to a summary line.
        /// </summary>
        public const int LinesShown = 25;

        public const string UnloadForAllText = "Выгрузить у всех участников (после синхронизации)";

        /// <summary>
        /// The result depends only on the flag, and each of the two states maps to one table
        /// string.
        /// </summary>
        public static string ModeLabel(bool isLoaded)
        {
            return isLoaded ? StringTable.GetString127() : StringTable.GetString126();
        }

        public static string ModeHint(bool isLoaded)
        {
            return isLoaded ? StringTable.GetString129() : StringTable.GetString128();
        }

        /// <summary>
        /// Compares reloadType against three table strings in order using ordinal value equality,
        /// and the first match wins. Any other value, including null, falls through to the default
        /// label.
        /// </summary>
        public static string ActionLabel(string reloadType)
        {
            if (reloadType == StringTable.GetString18())
            {
                return StringTable.GetString130();
            }

            if (reloadType == StringTable.GetString19())
            {
                return StringTable.GetString131();
            }

            if (reloadType == StringTable.GetString20())
            {
                return StringTable.GetString132();
            }

            return StringTable.GetString133();
        }

        /// <summary>
        /// Returns a subset of items for which the specified predicate is true.
        /// </summary>
        public static List<T> WhereChecked<T>(IEnumerable<T> items, Func<T, bool> isChecked)
        {
            // A null sequence is treated as empty, and null elements are dropped before isChecked
            // runs, so the predicate never receives null. The returned list is new and keeps the
            // source order.
            return (items ?? Enumerable.Empty<T>()).Where(item => item != null && isChecked(item)).ToList();
        }

        /// <summary>
        /// Counts items that match the specified predicate and are not members
        /// of the specified collection of items (<paramref name="visible"/>
        /// is used for this). If the second argument is null, predicate is
        /// the only one to be used. Collection of items can be null as well.
        /// </summary>
        public static int CountExcluding<T>(IEnumerable<T> items, IEnumerable<T> visible, Func<T, bool> isChecked)
        {
            // The set uses T's default equality comparer, so duplicates in visible collapse, while
            // duplicates in items are each counted. For example, items {a, b, c}, all checked,
            // with visible {b} gives 2.
            var visibleSet = new HashSet<T>(visible ?? Enumerable.Empty<T>());
            return (items ?? Enumerable.Empty<T>()).Count(item => item != null && isChecked(item) && !visibleSet.Contains(item));
        }

        /// <summary>
        /// Returns textual description for the specified collection of changed links
        /// and the number of links left unloaded.
        /// </summary>
        public static string DescribeNames(IList<string> loaded, int leftUnloaded)
        {
            // A null list becomes empty and then takes the multi-name branch, because 0 is not 1,
            // so the count line reads 0.
            loaded = loaded ?? new List<string>();

            var lines = new List<string>();
            // A single name is embedded in a sentence. Otherwise the count is shown and the names
            // are joined with NamesShown as the limit.
            if (loaded.Count == 1)
            {
                lines.Add(StringTable.GetString134() + loaded[0] + StringTable.GetString135());
                lines.Add(StringTable.GetString136());
            }
            else
            {
                lines.Add(StringTable.GetString137() + loaded.Count.ToString() + StringTable.GetString72());
                lines.Add(TextHelpers.JoinWithLimit(loaded, NamesShown, null));
                lines.Add(StringTable.GetString138());
            }

            lines.Add(StringTable.GetString139());

            // Zero or a negative value adds no line.
            if (leftUnloaded > 0)
            {
                lines.Add(StringTable.GetString140() + leftUnloaded.ToString() + StringTable.GetString35());
            }

            // Null or empty lines are filtered out before joining, so an empty result from
            // JoinWithLimit leaves no blank line.
            return string.Join(StringTable.GetString114(), lines.Where(x => !string.IsNullOrEmpty(x)));
        }

        public static string DescribeCopies(int ok, CacheMode command)
        {
            // The ternary binds looser than the concatenation, so the whole count concatenation is
            // the false branch. For ok == 1 only the singular prefix is used, and any other value,
            // including 0, is written as a number.
            var prefix = ok == 1 ? StringTable.GetString142() : StringTable.GetString141() + ok.ToString() + StringTable.GetString72();
            // Only LocalCopy and Central produce text. Any other mode returns null instead of the
            // prefix alone.
            switch (command)
            {
                case CacheMode.LocalCopy:
                    return prefix + StringTable.GetString143();
                case CacheMode.Central:
                    return prefix + StringTable.GetString144();
                default:
                    return null;
            }
        }

        /// <summary>
        /// For example, selected 3 with linksDone 0 gives the prefix followed by 3. With linksDone
        /// 2, the separator and 2 are appended.
        /// </summary>
        public static string CountLabel(int selected, int linksDone, bool removeMode)
        {
            var changed = (removeMode ? StringTable.GetString146() : StringTable.GetString145()) + selected.ToString();
            if (linksDone <= 0)
            {
                return changed;
            }

            return changed + StringTable.GetString60() + linksDone.ToString();
        }

        public static string DescribeChanges(string title, IList<string> filesFound, IList<string> filesNotFound)
        {
            filesFound = filesFound ?? new List<string>();
            filesNotFound = filesNotFound ?? new List<string>();
            // When both lists are empty the method returns null, not an empty string.
            if (filesFound.Count == 0 && filesNotFound.Count == 0)
            {
                return null;
            }

            var result = new List<string>();
            if (filesFound.Count > 0)
            {
                result.Add(title + StringTable.GetString51() + filesFound.Count.ToString() + StringTable.GetString35());
                result.AddRange(Lines(filesFound));
            }

            if (filesNotFound.Count > 0)
            {
                // The empty entry becomes a blank line between the two sections when joined. It is
                // added only when the found section is already present, so the output never starts
                // with a blank line.
                if (result.Count > 0)
                {
                    result.Add(string.Empty);
                }

                result.Add(StringTable.GetString147() + filesNotFound.Count.ToString() + StringTable.GetString35());
                result.AddRange(Lines(filesNotFound));
            }

            return string.Join(StringTable.GetString114(), result);
        }

        public static string JoinPair(string first, string second)
        {
            return first + StringTable.GetString51() + second;
        }

        public static string WrapInLabel(string folder)
        {
            return StringTable.GetString148() + folder + StringTable.GetString35();
        }

        public static string DescribeDeleted(UnloadReport result, bool single)
        {
            // The singular wording is used only when single is true and exactly one item was
            // deleted. For example, single with Deleted 3 still gets the numeric text.
            if (!single || result.Deleted != 1)
            {
                return StringTable.GetString149() + result.Deleted.ToString();
            }

            return StringTable.GetString150();
        }

        public static string DescribeReport(UnloadReport result)
        {
            // Sections are appended in a fixed order: deleted count, also-deleted key/value pairs,
            // busy items, failures, and links left unloaded. Each optional section after the first
            // is preceded by an empty entry, which becomes a blank line once joined.
            var text = new List<string> { StringTable.GetString149() + result.Deleted.ToString() + StringTable.GetString35() };
            if (result.AlsoDeleted.Count > 0)
            {
                text.Add(StringTable.GetString151() + string.Join(StringTable.GetString152(), result.AlsoDeleted.Select(x => x.Key + StringTable.GetString120() + x.Value.ToString() + StringTable.GetString121())) + StringTable.GetString35());
            }

            if (result.Busy.Count > 0)
            {
                text.Add(string.Empty);
                text.Add(StringTable.GetString153() + result.Busy.Count.ToString() + StringTable.GetString35());
                text.AddRange(Lines(result.Busy));
            }

            if (result.Failures.Count > 0)
            {
                text.Add(string.Empty);
                text.Add(StringTable.GetString154() + result.Failures.Count.ToString() + StringTable.GetString35());
                text.AddRange(Lines(result.Failures));
            }

            if (result.LeftUnloaded.Count > 0)
            {
                text.Add(string.Empty);
                // The singular or plural prefix depends on whether exactly one link was left
                // unloaded. The names are joined with NamesShown as the limit.
                text.Add((result.LeftUnloaded.Count == 1 ? StringTable.GetString156() : StringTable.GetString155()) + TextHelpers.JoinWithLimit(result.LeftUnloaded, NamesShown, null) + StringTable.GetString157());
            }

            return string.Join(StringTable.GetString114(), text);
        }

        /// <summary>
        /// The iterator is lazy and yields at most LinesShown prefixed lines, followed by one line
        /// giving the remainder. For example, 30 entries yield 25 lines plus an overflow line
        /// carrying 5, while exactly 25 entries yield no overflow line.
        /// </summary>
        private static IEnumerable<string> Lines(IList<string> lines)
        {
            foreach (var line in lines.Take(LinesShown))
            {
                yield return StringTable.GetString32() + line;
            }

            if (lines.Count > LinesShown)
            {
                yield return StringTable.GetString214() + (lines.Count - LinesShown).ToString();
            }
        }
    }
}
