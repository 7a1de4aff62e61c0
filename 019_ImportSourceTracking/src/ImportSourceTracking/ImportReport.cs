/*
 * Carries one import's outcome: an error, or the view's key, name, schedule flag, row and column
 * counts, notes, size in millimetres, and merges made against the total.
 */
using System.Collections.Generic;

namespace ImportSourceTracking
{
    public sealed class ImportReport
    {
        public string Error { get; set; }

        public long Key { get; set; }
        public string ViewName { get; set; }
        public bool Schedule { get; set; }
        public int Rows { get; set; }
        public int Columns { get; set; }
        public List<string> Notes { get; } = new List<string>();

        public double WidthMm { get; set; }
        public double HeightMm { get; set; }

        public int MergesMade { get; set; }
        public int MergesTotal { get; set; }
    }
}
