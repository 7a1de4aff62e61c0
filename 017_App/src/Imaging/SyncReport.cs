using System.Collections.Generic;
using App.Relations;

namespace Imaging
{
    public class SyncReport
    {
        /// <summary>
        /// Counters start at zero and the lists start empty, so a report with no activity reads as
        /// all zeros.
        /// </summary>
        public int Created, Updated, Skipped, Unchanged;
        public List<string> Failures = new List<string>();
        public List<string> Busy = new List<string>();
        public List<string> Notes = new List<string>();
        public List<LogRow> History = new List<LogRow>();
    }
}
