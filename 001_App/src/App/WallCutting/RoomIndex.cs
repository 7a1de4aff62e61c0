/*
 * Keeps items grouped by room name and guarantees that each item belongs to at most one room. An
 * item's identity is the long key that the constructor's delegate derives from it. _byRoom lists
 * the items per room and _owner maps each key to its room. Apart from LoadRooms clearing both,
 * only Add and Remove change them, and they always update the two together. LoadRooms replaces
 * everything from a snapshot, while Reconcile applies a batch in a fixed order (removals, then
 * decided items, then found items) and returns the rooms whose lists changed.
 */
using System.Collections.Generic;

namespace App.WallCutting
{
    /// <summary>
    /// Two structures kept in step: by room (the batch) and by element (the
    /// duplicate guard).
    /// </summary>
    public sealed class RoomIndex<T0>
    {
        /// <summary>
        /// Derives an item's identity key; two items with the same key are treated as the same
        /// element.
        /// </summary>
        private readonly System.Func<T0, long> _number;

        private readonly Dictionary<string, List<T0>> _byRoom =
            new Dictionary<string, List<T0>>(System.StringComparer.Ordinal);

        /// <summary>
        /// Maps each key to its owning room; this is the duplicate guard that Add checks, and its
        /// size is the element count.
        /// </summary>
        private readonly Dictionary<long, string> _owner = new Dictionary<long, string>();

        public RoomIndex(System.Func<T0, long> number)
        {
            if (number == null)
            {
                throw new System.ArgumentNullException(Lookup.StringTable.GetString418());
            }
            _number = number;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy; changing it directly bypasses _owner and breaks
        /// the pairing between the two.
        /// </summary>
        public IDictionary<string, List<T0>> ByRoom
        {
            get { return _byRoom; }
        }

        public int Count
        {
            // Counts owned elements across all rooms, not rooms.
            get { return _owner.Count; }
        }

        public bool ContainsNumber(long number)
        {
            return _owner.ContainsKey(number);
        }

        public string GetRoomName(long number)
        {
            string room;
            return _owner.TryGetValue(number, out room) ? room : null;
        }

        /// <summary>How many elements a room owns.</summary>
        public int CountForRoom(string room)
        {
            List<T0> items;
            // A null or unknown room gives 0, and so does a room that has emptied, since Remove
            // deletes empty lists.
            return room != null && _byRoom.TryGetValue(room, out items) ? items.Count : 0;
        }

        /// <summary>
        /// Replaces the whole index with the given rooms; the owner guard is
        /// rebuilt from them.
        /// </summary>
        public void LoadRooms(IDictionary<string, List<T0>> rooms)
        {
            _byRoom.Clear();
            _owner.Clear();
            if (rooms == null)
            {
                return;
            }
            foreach (KeyValuePair<string, List<T0>> entry in rooms)
            {
                if (entry.Key == null || entry.Value == null)
                {
                    continue;
                }
                foreach (T0 item in entry.Value)
                {
                    // touched is null, so no changes are tracked; if one key appears under two
                    // rooms, the room enumerated first keeps it.
                    Add(item, entry.Key, null);
                }
            }
        }

        /// <summary>
        /// Folds one batch in: removed numbers are dropped, decided elements
        /// are moved to the room they now belong to, and found elements are
        /// added only when nobody owns them yet.
        /// </summary>
        public HashSet<string> Reconcile(
            IEnumerable<long> removed, IEnumerable<T0> decided, IEnumerable<T0> found,
            System.Func<T0, string> roomOf)
        {
            // The rooms whose content changed here, so the caller recounts
            // exactly those.
            HashSet<string> touched = new HashSet<string>(System.StringComparer.Ordinal);

            // Removal is skipped when nothing is owned; unknown keys are ignored by Remove.
            if (removed != null && _owner.Count > 0)
            {
                foreach (long number in removed)
                {
                    Remove(number, touched);
                }
            }

            // Without a room function, only the removals apply.
            if (roomOf == null)
            {
                return touched;
            }

            if (decided != null)
            {
                foreach (T0 item in decided)
                {
                    string room = SafeRoomOf(roomOf, item);
                    // An item whose room cannot be determined, including when roomOf throws, is
                    // skipped and keeps its current room.
                    if (room == null)
                    {
                        continue;
                    }
                    // Moves the element if it was owned elsewhere.
                    Remove(_number(item), touched);
                    // Example: key 7 owned by A and decided into B marks both A and B as touched;
                    // if it is decided into A again, it is re-added at the end of A's list and A
                    // is still marked.
                    Add(item, room, touched);
                }
            }

            if (found != null)
            {
                foreach (T0 item in found)
                {
                    // Runs after the decided items, so an item that is both decided and found
                    // keeps its decided room; owned items are never moved here.
                    if (ContainsNumber(_number(item)))
                    {
                        continue;
                    }
                    string room = SafeRoomOf(roomOf, item);
                    if (room != null)
                    {
                        Add(item, room, touched);
                    }
                }
            }

            return touched;
        }

        private static string SafeRoomOf(System.Func<T0, string> roomOf, T0 item)
        {
            // Any exception from the caller's delegate becomes null, which Reconcile treats as a
            // skip.
            try { return roomOf(item); } catch { return null; }
        }

        private void Add(T0 item, string room, ISet<string> touched)
        {
            long number = _number(item);
            if (_owner.ContainsKey(number))
            {
                // Already owned: first claim wins.
                return;
            }
            List<T0> items;
            if (!_byRoom.TryGetValue(room, out items))
            {
                // A room's list is created on first use, and Remove deletes it again when it
                // empties.
                _byRoom[room] = items = new List<T0>();
            }
            items.Add(item);
            _owner[number] = room;
            if (touched != null)
            {
                touched.Add(room);
            }
        }

        private void Remove(long number, ISet<string> touched)
        {
            string room;
            if (!_owner.TryGetValue(number, out room))
            {
                return;
            }
            _owner.Remove(number);
            List<T0> items;
            if (_byRoom.TryGetValue(room, out items))
            {
                // Every list entry with this key is removed, not just the first.
                items.RemoveAll(delegate (T0 item) { return _number(item) == number; });
                if (items.Count == 0)
                {
                    _byRoom.Remove(room);
                }
            }
            if (touched != null)
            {
                // The old room is marked even when its list has just been deleted.
                touched.Add(room);
            }
        }
    }
}
