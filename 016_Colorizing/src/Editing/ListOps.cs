using System.Collections.Generic;
using System.Linq;

namespace Editing
{
    public enum CollectionAction
    {
        /// <summary>
        /// Zero is the enum default, so an unset CollectionAction means Replace.
        /// </summary>
        Replace = 0,
        Add = 1,
        Remove = 2,
    }
    /// <summary>
    /// Pure set arithmetic for a selection of element ids. A pick set either replaces the current
    /// selection, extends it (<see cref="CollectionAction.Add"/>) or trims it
    /// (<see cref="CollectionAction.Remove"/>).
    /// </summary>
    public static class ListOps
    {
        /// <summary>
        /// Merges <paramref name="current"/> with <paramref name="pick"/> under
        /// <paramref name="mode"/>. <see cref="CollectionAction.Add"/> keeps the current order and
        /// appends new pick ids; <see cref="CollectionAction.Remove"/> drops pick ids from the current
        /// set; any other mode replaces the selection with the pick.
        /// </summary>
        public static List<long> Combine(IEnumerable<long> current, IEnumerable<long> pick, CollectionAction mode)
        {
            // Null input counts as empty. Distinct keeps the first occurrence and its order, so no
            // result ever holds an id twice.
            var currentList = (current ?? System.Array.Empty<long>()).Distinct().ToList();
            var pickList = (pick ?? System.Array.Empty<long>()).Distinct().ToList();

            switch (mode)
            {
                case CollectionAction.Add:
                    var seen = new HashSet<long>(currentList);
                    // seen.Add returns false for ids already selected or repeated, so only new ids
                    // are appended, in pick order. For example, current [1,2] and pick [2,3] give
                    // [1,2,3].
                    return currentList.Concat(pickList.Where(seen.Add)).ToList();
                case CollectionAction.Remove:
                    var drop = new HashSet<long>(pickList);
                    // Pick ids that are not selected are ignored. For example, current [1,2,3] and
                    // pick [2,9] give [1,3].
                    return currentList.Where(id => !drop.Contains(id)).ToList();
                default:
                    // Replace returns the deduplicated pick, so an empty pick clears the
                    // selection.
                    return pickList;
            }
        }

        /// <summary>
        /// Summary of a just-made pick under <paramref name="mode"/>.
        /// </summary>
        /// <param name="pick">Size of the pick set itself.</param>
        /// <param name="before">Selection size before the pick.</param>
        /// <param name="after">Selection size after the pick.</param>
        public static string DescribeChange(CollectionAction mode, int pick, int before, int after)
        {
            switch (mode)
            {
                case CollectionAction.Add:
                    // after - before is the number actually added, which can be less than pick.
                    // For example, a pick of 5 with 2 already selected reports 3 added.
                    return Resources.StringTable.Text232() + (after - before).ToString() + Resources.StringTable.Text233() + pick.ToString() + Resources.StringTable.Text234() + after.ToString();
                case CollectionAction.Remove:
                    // before - after counts only ids that were selected, so it can be less than
                    // pick.
                    return Resources.StringTable.Text235() + (before - after).ToString() + Resources.StringTable.Text233() + pick.ToString() + Resources.StringTable.Text236() + after.ToString();
                default:
                    return Resources.StringTable.Text237() + after.ToString();
            }
        }

        /// <summary>
        /// Short summary of how the selection size changed under <paramref name="mode"/>.
        /// </summary>
        /// <param name="before">Selection size before the pick.</param>
        /// <param name="after">Selection size after the pick.</param>
        public static string DescribeCount(CollectionAction mode, int before, int after)
        {
            switch (mode)
            {
                case CollectionAction.Add:
                    return Resources.StringTable.Text238() + (after - before).ToString();
                case CollectionAction.Remove:
                    return Resources.StringTable.Text239() + (before - after).ToString();
                default:
                    return Resources.StringTable.Text169() + after.ToString();
            }
        }
    }
}
