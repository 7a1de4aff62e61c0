/*
 * A ChangeReport for matrix merges that adds a no-conflict flag, new keys in insertion order,
 * merged apartment entries and a set of conflict strings deduplicated by case-sensitive
 * current-culture comparison.
 */
using System;
using System.Collections.Generic;
using ApartmentImport;

namespace ApartmentReports
{
    public class MatrixMergeReport : ChangeReport
    {
        public bool NoConflict { get; set; }

        public List<string> NewKeys { get; } = new List<string>();

        public List<Apartment> Entries { get; } = new List<Apartment>();

        public HashSet<string> Conflicts { get; } = new HashSet<string>(StringComparer.CurrentCulture);
    }
}
