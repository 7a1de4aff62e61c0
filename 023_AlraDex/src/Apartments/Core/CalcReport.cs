/*
 * Settable counters and flags describing one calculation run; nothing in this class ties the
 * values to each other.
 */
namespace Apartments.Core
{
    public sealed class CalcReport
    {
        public bool Ran { get; set; }

        public int Remarks { get; set; }

        public int Apartments { get; set; }

        public bool Stale { get; set; }

        public int StaleCount { get; set; }

        public int Unmatched { get; set; }
    }
}
