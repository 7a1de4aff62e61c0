using System.Collections.Generic;

namespace Planning {
    // What the last run covered, kept as element ids, so that a later change in the model can be
    // judged against it.
    public sealed class SelectionState {
        public SourceScope Source { get; set; }
        public ISet<long> Rows { get; set; }
        public ISet<string> RowRooms { get; set; }
        public ISet<long> RowLevels { get; set; }
        public ISet<long> Reserved { get; set; }
        public ISet<long> Listed { get; set; }
        public long Chosen { get; set; }           // the level the rooms were picked under, when there is one
        /// <summary>
        /// Compared with changed level ids when a change is judged; zero or less means none.
        /// </summary>
        public long Lost { get; set; }
    }
}
