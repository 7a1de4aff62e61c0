using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AlraDex.Core.Watch
{
    // Keeps a bound list of names in line with the model's names without replacing the collection.
    public static class NameList
    {
        // Changes only what differs, in place: a name no longer wanted is removed, a name that appeared is inserted at its place, and a name out of order is moved there.
        public static void Sync(ObservableCollection<string> target, IList<string> wanted)
        {
            if (target == null) return;
            // A null wanted counts as empty, so Sync then clears the list.
            var owned = wanted ?? new List<string>();
            var had = new HashSet<string>(owned, System.StringComparer.Ordinal);

            // Going from the end keeps the indexes not yet visited valid. Afterwards every name
            // left in the list is wanted, so the next pass only moves or inserts.
            for (var i = target.Count - 1; i >= 0; i--)
            {
                if (!had.Contains(target[i])) target.RemoveAt(i);
            }
            for (var i = 0; i < owned.Count; i++)
            {
                if (i < target.Count && string.Equals(target[i], owned[i], System.StringComparison.Ordinal)) continue;
                var moveFrom = -1;
                // The search starts past i because every position before i already matches.
                for (var j = i + 1; j < target.Count; j++)
                {
                    if (string.Equals(target[j], owned[i], System.StringComparison.Ordinal)) { moveFrom = j; break; }
                }
                if (moveFrom >= 0) target.Move(moveFrom, i);
                else target.Insert(i, owned[i]);
            }
            while (target.Count > owned.Count) target.RemoveAt(target.Count - 1);
        }

        // Adds the names the list does not have yet, without removing or moving any it already has.
        public static void Add(ObservableCollection<string> target, IList<string> wanted)
        {
            if (target == null || wanted == null || wanted.Count == 0) return;

            var present = new HashSet<string>(target, System.StringComparer.Ordinal);
            for (var i = 0; i < wanted.Count; i++)
            {
                var name = wanted[i];
                // Null names are never inserted, and a name repeated in wanted is inserted once.
                if (name == null || present.Contains(name)) continue;

                // Just after the nearest name listed before it that is already here, and at the start when none is.
                var place = 0;
                for (var j = i - 1; j >= 0; j--)
                {
                    // For example, with wanted [a, b, c] and target [c], a goes to 0 because
                    // nothing before it is present, and b then lands just after a at 1.
                    var before = target.IndexOf(wanted[j]);
                    if (before >= 0) { place = before + 1; break; }
                }
                target.Insert(place, name);
                present.Add(name);
            }
        }
    }
}
