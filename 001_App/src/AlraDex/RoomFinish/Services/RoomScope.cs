/*
 * Keeps a room-to-level map from the last Remember call and uses it with the viewer state in a
 * RoomView to decide which parts of the view an edit in a RoomEdit makes stale. The answer is a
 * RoomHit of flags plus the set of row levels touched. Remember has to run before Inspect for a
 * deleted room to be traced back to the level it stood on. Callbacks for room liveness and finish
 * ownership are wrapped, so a throwing callback counts as a dead room or as no owner.
 */
using System;
using System.Collections.Generic;
using AlraDex.RoomFinish.Models;
using RoomSource = Planning.SourceScope;

namespace AlraDex.RoomFinish.Services
{
    /// <summary>
    /// Remembers which level every room stands on, so that an edit can be
    /// checked against what the viewer shows even after the rooms it touched
    /// are gone from the model.
    /// </summary>
    public sealed class RoomScope
    {
        /// <summary>
        /// Room id to level id; only the first pair seen for a room is kept.
        /// </summary>
        private readonly Dictionary<long, long> _levelOf = new Dictionary<long, long>();
        /// <summary>
        /// Level id to the rooms on it, the reverse of _levelOf; Remember fills both together so
        /// they stay in step.
        /// </summary>
        private readonly Dictionary<long, List<long>> _roomsOn = new Dictionary<long, List<long>>();

        public int Remembered { get { return _levelOf.Count; } }

        /// <summary>Remembers where every room is, replacing what was known before.</summary>
        public void Remember(IEnumerable<KeyValuePair<long, long>> rooms)
        {
            _levelOf.Clear();
            _roomsOn.Clear();
            if (rooms == null) return;
            foreach (KeyValuePair<long, long> pair in rooms)
            {
                // Ids of zero or less and repeated room ids are skipped: for pairs (5,2) then
                // (5,3), room 5 stays on level 2.
                if (pair.Key <= 0 || pair.Value <= 0 || _levelOf.ContainsKey(pair.Key)) continue;
                _levelOf[pair.Key] = pair.Value;
                List<long> on;
                if (!_roomsOn.TryGetValue(pair.Value, out on)) _roomsOn[pair.Value] = on = new List<long>();
                on.Add(pair.Key);
            }
        }

        /// <summary>
        /// Decides which parts of the view an edit touches: its rows, its finish,
        /// its list of levels, the levels of particular rows, new types and new
        /// parameters.
        /// </summary>
        public RoomHit Inspect(RoomView view, RoomEdit edit)
        {
            RoomHit hit = new RoomHit();
            if (view == null || edit == null) return hit;
            bool byLevel = view.Source == RoomSource.Level;
            // A null deleted set counts as empty; the same set goes to Empties so rooms deleted in
            // the same edit cannot keep a level alive.
            ISet<long> deleted = edit.Deleted ?? new HashSet<long>();

            foreach (long key in deleted)
            {
                if (Has(view.Rows, key)) hit.Rows = true;
                // A deleted id may also be a finish element: if the owner callback returns a room
                // number shown in the rows, the finish column is stale.
                string owner = Owner(edit.FinishOwner, key);
                if (owner != null && Has(view.RowRooms, owner)) hit.Finish = true;
                // In level mode the level list changes when the deleted id is itself a listed
                // level or was the last live room on a listed level.
                if (byLevel && (Has(view.Listed, key) || Empties(key, view, deleted, edit.RoomAlive))) hit.Levels = true;
            }

            if (edit.Rooms != null)
            {
                foreach (EditedRoom touched in edit.Rooms)
                {
                    // A room already shown makes the rows stale whether it was deleted or changed,
                    // so no further checks are needed for it.
                    if (Has(view.Rows, touched.Key)) { hit.Rows = true; continue; }
                    if (!touched.Alive) continue;
                    // A live room that is not shown yet refreshes the rows if it now falls under
                    // the view's source.
                    if (Belongs(view.Source, touched.Key, touched.Level, view.Chosen, view.Reserved)) hit.Rows = true;
                    // A live room on a level missing from the list means the list must grow.
                    if (byLevel && touched.Level > 0 && !Has(view.Listed, touched.Level)) hit.Levels = true;
                }
            }
            if (edit.FinishRooms != null)
            {
                // Finish changes arrive as room numbers; any number shown in the rows marks the
                // finish stale.
                foreach (string number in edit.FinishRooms)
                    if (number != null && Has(view.RowRooms, number)) hit.Finish = true;
            }
            if (edit.Levels != null)
            {
                foreach (long level in edit.Levels)
                {
                    // Levels shown in rows are collected in every mode; the level list itself is
                    // checked only in level mode.
                    if (Has(view.RowLevels, level)) hit.RowLevels.Add(level);
                    if (!byLevel) continue;
                    // A changed level that is listed, or that equals the Lost level id, changes
                    // the list; a Lost of zero or less never matches.
                    if (Has(view.Listed, level)) hit.Levels = true;
                    else if (view.Lost > 0 && level == view.Lost) hit.Levels = true;
                }
            }
            hit.Types = edit.NewTypeName;
            hit.Parameters = edit.NewParameter;
            return hit;
        }

        /// <summary>
        /// Level source takes only rooms on the chosen level and none when chosen is zero or less;
        /// Model source takes every room; any other source takes only keys in reserved, and none
        /// when reserved is null.
        /// </summary>
        public static bool Belongs(RoomSource source, long key, long level, long chosen, ICollection<long> reserved)
        {
            if (source == RoomSource.Level) return chosen > 0 && level == chosen;
            if (source == RoomSource.Model) return true;
            return reserved != null && reserved.Contains(key);
        }

        /// <summary>
        /// True once <paramref name="room"/> was the last live room on a level
        /// the viewer lists, other than the chosen one.
        /// </summary>
        private bool Empties(long room, RoomView view, ISet<long> deleted, Func<long, bool> alive)
        {
            long level;
            // A room that was never remembered cannot be traced to a level, so it never empties
            // one.
            if (!_levelOf.TryGetValue(room, out level)) return false;
            // The chosen level and levels the viewer does not list never count as emptied.
            if (level == view.Chosen || !Has(view.Listed, level)) return false;
            List<long> its;
            if (!_roomsOn.TryGetValue(level, out its)) return true;
            foreach (long other in its)
            {
                // Rooms deleted in the same edit are skipped, and one live room is enough to keep
                // the level. Example: level 7 holds rooms 1 and 2; deleting both makes Empties(1)
                // true, while deleting only 1 with 2 alive makes it false.
                if (other == room || deleted.Contains(other)) continue;
                if (Alive(alive, other)) return false;
            }
            return true;
        }

        private static bool Alive(Func<long, bool> alive, long room)
        {
            // With no callback, or one that throws, the room counts as not alive.
            if (alive == null) return false;
            try { return alive(room); } catch { return false; }
        }

        private static string Owner(Func<long, string> owner, long number)
        {
            if (owner == null) return null;
            // A missing or throwing owner callback yields null, which Inspect reads as "no finish
            // owner".
            try { return owner(number); } catch { return null; }
        }

        private static bool Has<T>(ICollection<T> set, T value)
        {
            // A null collection contains nothing.
            return set != null && set.Contains(value);
        }
    }
}
