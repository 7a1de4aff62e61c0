/*
 * Holds the filter options of the clash list, plus what a filter needs to know about the current
 * user, the model and the keys of new clashes. FoundAfterDate turns the typed date text into a day
 * value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Strings;

namespace ClashReporting
{
	// Volby filtru na horní liště.
	public class ClashFilter
	{
		public string Name;
		public bool OnlyThisModel;
		public bool OnlyMine;
		public string Test;
		public string Floor;
		public string Pair;
		public string State;
		public string SourceStatus;
		public string Search = string.Empty;
		public string Assignee;
		public double MinDepthMm;
		public bool OnlyNew;
		public string FoundAfter;
		public bool OnlyGone;
		public ReportColumn Grouping;
		public SortField Sort;

		// Mělká kopie filtru.
		public ClashFilter Clone()
        {
            return (ClashFilter)MemberwiseClone();
        }

        public DateTime? FoundAfterDate
        {
            get
            {
                if (string.IsNullOrWhiteSpace(FoundAfter))
                {
                    return null;
                }

                DateTime parsed;
                // Blank text gives null, and so does text that does not exactly match the table's
                // format under invariant culture. Surrounding spaces are trimmed, and any time
                // part is dropped through Date.
                return DateTime.TryParseExact(FoundAfter.Trim(), StringTable.GetString97(), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
                    ? (DateTime?)parsed.Date
                    : null;
            }
        }
    }

    // Vstup filtru: uživatel, aktuální model a klíče nových kolizí.
    public sealed class ClashKeySet
    {
        public string Me = string.Empty;
        public string ThisModel = string.Empty;
        public ICollection<string> ThisModelNames;
        public ISet<string> NewKeys;
    }
}
