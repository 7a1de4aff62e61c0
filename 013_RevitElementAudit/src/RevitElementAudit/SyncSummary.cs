/*
 * Tallies from one workset operation: items done, items already in place, and failures.
 */
using System.Collections.Generic;

namespace AlraDex.Worksets.Services
{
    public class WorksetOpResult
    {
        public int Done;
        public int Already;
        public int Failed
        {
            // A non-negative FailedTotal overrides the list. At the default of -1, the number of
            // Failures entries is used instead.
            get { return FailedTotal < 0 ? Failures.Count : FailedTotal; }
        }
        public List<string> Failures = new List<string>();
        public int FailedTotal = -1;
    }
}
