/*
 * Plain data carriers with no logic beyond one derived flag. EditedRoom is a read-only value of
 * key, alive flag and level, fixed by its constructor. RoomEdit bundles sets, lists, flags and two
 * lookup delegates as settable properties. RoomHit gathers five flags plus a set of level ids.
 */
using System;
using System.Collections.Generic;

namespace AlraDex.RoomFinish.Services
{
    public struct EditedRoom
    {
        public EditedRoom(long key, bool alive, long level)
        {
            Key = key;
            Alive = alive;
            Level = level;
        }
        public long Key { get; }
        public bool Alive { get; }
        public long Level { get; }
    }

    public sealed class RoomEdit
    {
        public ISet<long> Deleted { get; set; }
        public IList<EditedRoom> Rooms { get; set; }
        public IList<string> FinishRooms { get; set; }
        public Func<long, string> FinishOwner { get; set; }
        public IList<long> Levels { get; set; }
        public bool NewTypeName { get; set; }
        public bool NewParameter { get; set; }
        public Func<long, bool> RoomAlive { get; set; }
    }

    public sealed class RoomHit
    {
        public bool Rows { get; set; }
        public bool Finish { get; set; }
        public bool Levels { get; set; }
        public bool Types { get; set; }
        public bool Parameters { get; set; }

        /// <summary>
        /// Any is true once any flag is set or RowLevels holds at least one id. RowLevels is
        /// created with the object and has no setter, so callers add to it rather than replace it.
        /// </summary>
        public bool Any { get { return Rows || Finish || Levels || RowLevels.Count > 0 || Types || Parameters; } }

        public HashSet<long> RowLevels { get; } = new HashSet<long>();
    }
}
