using System;
using System.Collections.Generic;

namespace Planning {
    // A room as it reads now: its id, whether it still stands, and its level.
    public struct RoomRecord {
        public RoomRecord(long key, bool alive, long level) { Key = key; Alive = alive; Level = level; }
        public long Key { get; }
        public bool Alive { get; }
        public long Level { get; }
    }

    // What changed in the model since the last run, as plain identifiers, so that deciding what has
    // to be redone needs no model.
    public sealed class ChangeSet {
        public ISet<long> Deleted { get; set; }               // elements deleted since the last run
        public IList<RoomRecord> Rooms { get; set; }          // changed rooms, as they read now
        public IList<string> FinishRooms { get; set; }
        public Func<long, string> FinishOwner { get; set; }
        public IList<long> Levels { get; set; }               // changed levels
        public bool NewTypeName { get; set; }
        public bool NewParameter { get; set; }
        public Func<long, bool> RoomAlive { get; set; }       // whether a room still stands
    }

    // What has to be redone after a change.
    public sealed class ChangeImpact {
        public bool Rows { get; set; }
        public bool Finish { get; set; }
        public bool Levels { get; set; }
        // The covered levels that changed.
        public HashSet<long> RowLevels { get; } = new HashSet<long>();
        public bool Types { get; set; }
        public bool Parameters { get; set; }
        public bool Any => Rows || Finish || Levels || RowLevels.Count > 0 || Types || Parameters;
    }

    // The level of every room from the last run, kept so that a deleted room can still be traced to
    // the level it was on.
    public sealed class LevelIndex {
        readonly Dictionary<long, long> _levelOf = new Dictionary<long, long>();
        readonly Dictionary<long, List<long>> _roomsOn = new Dictionary<long, List<long>>();

        // How many rooms a level is remembered for.
        public int Remembered => _levelOf.Count;

        public void Remember(
            IEnumerable<KeyValuePair<long, long>> pairs)
        {
            // Each call replaces what was remembered; a null sequence leaves nothing.
            _levelOf.Clear();
            _roomsOn.Clear();
            if (pairs == null) return;
            foreach (KeyValuePair<long, long> p in pairs) {
                // Ids of zero or less are skipped, and a repeated room keeps its first level.
                if (p.Key <= 0 || p.Value <= 0 || _levelOf.ContainsKey(p.Key)) continue;
                _levelOf[p.Key] = p.Value;
                if (!_roomsOn.TryGetValue(p.Value, out List<long> on)) _roomsOn[p.Value] = on = new List<long>();
                on.Add(p.Key);
            }
        }

        public ChangeImpact Assess(SelectionState source, ChangeSet now) {
            var w = new ChangeImpact();
            // Without a last run or a change set there is nothing to redo.
            if (source == null || now == null) return w;
            bool byLevel = source.Source == SourceScope.Level;

            ISet<long> gone = now.Deleted ?? new HashSet<long>();
            foreach (long k in gone) {
                if (Has(source.Rows, k)) w.Rows = true;
                string owner = RoomOf(now.FinishOwner, k);
                if (owner != null && Has(source.RowRooms, owner)) w.Finish = true;
                // Only a run by level reacts to a deleted listed element or to the loss of the
                // last standing room on another listed level.
                if (byLevel && (Has(source.Listed, k) || WasAdditional(k, source, gone, now.RoomAlive))) w.Levels = true;
            }
            if (now.Rooms != null)
                foreach (RoomRecord d in now.Rooms) {
                    // A change to a covered room always redoes the rows, and its other tests are
                    // skipped.
                    if (Has(source.Rows, d.Key)) { w.Rows = true; continue; }
                    // An uncovered room that no longer stands affects nothing.
                    if (!d.Alive) continue;
                    if (IsInScope(source.Source, d.Key, d.Level, source.Chosen, source.Reserved)) w.Rows = true;
                    // A standing room on a level not yet listed changes the level list.
                    if (byLevel && d.Level > 0 && !Has(source.Listed, d.Level)) w.Levels = true;
                }
            if (now.FinishRooms != null)
                foreach (string name in now.FinishRooms)
                    if (name != null && Has(source.RowRooms, name)) w.Finish = true;
            if (now.Levels != null)
                foreach (long id in now.Levels) {
                    if (Has(source.RowLevels, id)) w.RowLevels.Add(id);
                    // && binds tighter than ||, so this is a listed level, or the level recorded
                    // as Lost when that is positive.
                    if (byLevel && (Has(source.Listed, id) || source.Lost > 0 && id == source.Lost))
                        w.Levels = true;
                }
            w.Types = now.NewTypeName;
            w.Parameters = now.NewParameter;
            return w;
        }

        // Whether an element falls in the run's scope: by level, only what is on the chosen level;
        // for the whole model, everything; otherwise only the elements already covered.
        public static bool IsInScope(SourceScope source, long element, long level, long chosen,
            ICollection<long> drawn) {
            switch (source) {
            // With no chosen level, nothing is in scope.
            case SourceScope.Level: return chosen > 0 && level == chosen;
            case SourceScope.Model: return true;
            default: return drawn != null && drawn.Contains(element);
            }
        }

        // Whether a deleted room was the last standing one remembered on a listed level other than
        // the chosen one.
        bool WasAdditional(long element, SelectionState source, ISet<long> gone, Func<long, bool> alive)
        {
            // A room not passed to the last Remember cannot be traced to a level.
            if (!_levelOf.TryGetValue(element, out long level)) return false;
            if (level == source.Chosen || !Has(source.Listed, level)) return false;
            // Every remembered level has an entry in _roomsOn, so this look-up cannot miss.
            foreach (long other in _roomsOn[level])
                if (other != element && !gone.Contains(other) && Alive(alive, other)) return false;
            return true;
        }

        static bool Alive(Func<long, bool> alive, long key) {
            if (alive == null) return false;
            try { return alive(key); } catch { return false; }
        }

        static string RoomOf(Func<long, string> owner, long key) {
            if (owner == null) return null;
            try { return owner(key); } catch { return null; }
        }

        /// <summary>
        /// A null set contains nothing.
        /// </summary>
        static bool Has<T>(ICollection<T> set, T item) => set?.Contains(item) == true;
    }
}
