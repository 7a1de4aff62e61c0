/*
 * A ChangeReport that also carries the merged apartment entries and a set of conflict strings,
 * compared case-sensitively under the current culture.
 */
using System;
using System.Collections.Generic;
using ApartmentImport;

namespace ApartmentReports
{
    public class ApartmentMergeReport : ChangeReport
    {
        public List<Apartment> Entries { get; } = new List<Apartment>();

        public HashSet<string> Conflicts { get; } = new HashSet<string>(StringComparer.CurrentCulture);
    }
}
