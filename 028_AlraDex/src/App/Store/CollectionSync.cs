/*
 * Edits an ObservableCollection of strings in place toward a snapshot list, using single removes,
 * moves and inserts so each step raises its own change notification. MatchOrder makes the
 * collection equal to the snapshot. InsertMissing only adds absent strings and leaves existing
 * items where they are. Both compare strings ordinally.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace App.Store
{
    // Aligns an ObservableCollection to exactly the strings of a snapshot, in the snapshot's order.
    public static class CollectionSync
    {
        public static void MatchOrder(ObservableCollection<string> items, IList<string> snapshot)
        {
            if (items == null)
            {
                return;
            }
            snapshot = snapshot ?? new List<string>();
            var wanted = new HashSet<string>(snapshot, StringComparer.Ordinal);
            // Removal runs backwards so that the indexes not yet visited stay valid. Afterwards
            // every remaining item occurs in the snapshot, though duplicates may remain.
            for (int index = items.Count - 1; index >= 0; index--)
            {
                if (!wanted.Contains(items[index]))
                {
                    items.RemoveAt(index);
                }
            }
            // For each slot, a matching later item is moved up, or else the string is inserted.
            // Example: items [a,c] and snapshot [c,a,b]. Slot 0 moves c from index 1, slot 1
            // already holds a, and slot 2 inserts b.
            for (int position = 0; position < snapshot.Count; position++)
            {
                if (position >= items.Count || !string.Equals(items[position], snapshot[position], StringComparison.Ordinal))
                {
                    int found = -1;
                    for (int later = position + 1; later < items.Count; later++)
                    {
                        if (string.Equals(items[later], snapshot[position], StringComparison.Ordinal))
                        {
                            found = later;
                            break;
                        }
                    }
                    if (found >= 0)
                    {
                        items.Move(found, position);
                    }
                    else
                    {
                        items.Insert(position, snapshot[position]);
                    }
                }
            }
            // Once the loop is done, the first snapshot.Count items equal the snapshot, so any
            // extra copies sit at the end and are trimmed here.
            while (items.Count > snapshot.Count)
            {
                items.RemoveAt(items.Count - 1);
            }
        }

        // Missing items go in right after the nearest preceding item that is already present,
        // or at the start when there is none.
        public static void InsertMissing(ObservableCollection<string> items, IList<string> snapshot)
        {
            if (items == null || snapshot == null || snapshot.Count == 0)
            {
                return;
            }
            var present = new HashSet<string>(items, StringComparer.Ordinal);
            for (int position = 0; position < snapshot.Count; position++)
            {
                string item = snapshot[position];
                if (item == null || present.Contains(item))
                {
                    continue;
                }
                // The position comes from the closest earlier snapshot string found in the
                // collection, using its first occurrence. Example: items [a,c] and snapshot
                // [a,b,c,d]. b goes after a at index 1, and d goes after c at index 3.
                int insertAt = 0;
                for (int earlier = position - 1; earlier >= 0; earlier--)
                {
                    int found = items.IndexOf(snapshot[earlier]);
                    if (found >= 0)
                    {
                        insertAt = found + 1;
                        break;
                    }
                }
                items.Insert(insertAt, item);
                // Recording the insert means a string repeated in the snapshot is added only once.
                present.Add(item);
            }
        }
    }
}
