/*
 * Settable holder with no behaviour of its own: one source scope value, sets of long ids, a set of
 * strings, and two single long ids.
 */
using System.Collections.Generic;
using AlraDex.RoomFinish.Models;
using RoomSource = Planning.SourceScope;

namespace AlraDex.RoomFinish.Services
{
    public sealed class RoomView
    {
        public RoomSource Source { get; set; }
        public ISet<long> Rows { get; set; }
        public ISet<string> RowRooms { get; set; }
        public ISet<long> RowLevels { get; set; }
        public ISet<long> Reserved { get; set; }
        public ISet<long> Listed { get; set; }
        public long Chosen { get; set; }
        public long Lost { get; set; }
    }
}
