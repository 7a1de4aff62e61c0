/*
 * Collects the deletion jobs and counters built by CleanupPlanner; Copies is recomputed on each
 * read as the total number of ids across all jobs.
 */
using System.Collections.Generic;
using System.Linq;

namespace Annotations
{
    public sealed class CleanupResult
    {
        internal readonly List<CleanupJob> Jobs = new List<CleanupJob>();
        public readonly CheckReport Outcome = new CheckReport();

        public int Related;
        public int Copies { get { return Jobs.Sum( job => job.Delete.Count ); } }
    }
}
