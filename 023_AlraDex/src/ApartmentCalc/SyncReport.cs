/*
 * Tallies created, updated and skipped items of a sync and keeps failures, rollback text and a
 * note count.
 */
using System.Collections.Generic;

namespace ApartmentCalc
{
    public class SyncReport
    {
        public int Created { get; set; }

        public int Updated { get; set; }

        public int Skipped { get; set; }

        public List<string> Failures { get; } = new List<string>();

        public string RolledBack { get; set; }

        public int Notes { get; set; }
    }
}
