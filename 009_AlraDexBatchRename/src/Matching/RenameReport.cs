/*
 * Collects a count of renamed items and a list of failure texts.
 */
using System.Collections.Generic;

namespace AlraDex.BatchRename.Matching
{
    public class RenameReport
    {
        public int Renamed;
        public List<string> Failures = new List<string>();
    }
}
