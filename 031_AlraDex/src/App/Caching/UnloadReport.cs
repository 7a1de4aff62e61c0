/*
 * Collects the outcome of UnloadAndDeleteLinks: how many links were removed, the names that
 * failed, were busy or stayed unloaded, a closed-workset flag, and per-category counts of elements
 * removed along with them.
 */
using System.Collections.Generic;

namespace App.Caching
{
    public class UnloadReport
    {
        public int Deleted;
        public int Unnamed;
        public bool AnyClosedWorksetFailed;

        /// <summary>
        /// Derived on each read, so it always agrees with the two lists.
        /// </summary>
        public int Failed { get { return Failures.Count + Busy.Count; } }

        /// <summary>
        /// Merges counts for the same category using an ordinal key match and keeps first-insertion
        /// order. For example, ("Walls", 2) then ("Walls", 3) leave a single ("Walls", 5). Empty
        /// categories and non-positive counts are ignored.
        /// </summary>
        public void AddDeletedCount(string category, int count)
        {
            if (string.IsNullOrEmpty(category) || count <= 0) return;
            for (var i = 0; i < AlsoDeleted.Count; i++)
            {
                if (AlsoDeleted[i].Key != category) continue;
                AlsoDeleted[i] = new KeyValuePair<string, int>(category, AlsoDeleted[i].Value + count);
                return;
            }
            AlsoDeleted.Add(new KeyValuePair<string, int>(category, count));
        }

        /// <summary>
        /// True only when all four lists are empty. Deleted, Unnamed and the closed-workset flag
        /// are not considered.
        /// </summary>
        public bool Plain
        {
            get
            {
                return Failures.Count == 0 && Busy.Count == 0 && LeftUnloaded.Count == 0 && AlsoDeleted.Count == 0;
            }
        }

        public List<string> Failures = new List<string>();
        public List<string> Busy = new List<string>();
        public List<string> LeftUnloaded = new List<string>();
        public List<KeyValuePair<string, int>> AlsoDeleted = new List<KeyValuePair<string, int>>();
    }
}
