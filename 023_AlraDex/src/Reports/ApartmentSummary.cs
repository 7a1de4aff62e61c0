/*
 * Collects counters and flags from an apartment processing run and turns them into one summary
 * line built from localized string pieces. ToText starts with the apartment and room totals and
 * adds the typical apartment count when it is positive. It then appends each nonzero count among
 * separated, unassigned, cleaned, skipped and problems, followed by up to four missing parameter
 * names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Apartments.Core;
using ApartmentNumbering;
using App.Localization;

namespace Reports
{
    /// <summary>
    /// Итоги обработки: счётчики и строка сводки для пользователя.
    /// </summary>
    public class ApartmentSummary : o
    {
        public int Kept { get; set; }

        public int Reassigned { get; set; }
        public int Separated { get; set; }
        public int Cleaned { get; set; }
        public int Unassigned { get; set; }
        public int TypicalApartments { get; set; }

        public bool NoRooms { get; set; }

        public bool NoCandidates { get; set; }

        public bool AllLocked { get; set; }

        /// <summary>
        /// Only the number of problems appears in the summary text; the items themselves are not
        /// rendered.
        /// </summary>
        public List<IssueItem> Problems { get; } = new List<IssueItem>();

        public bool Written { get; set; }

        public string ToText()
        {
            string text = StringTable.GetString126() + Apartments + StringTable.GetString323() + Rooms;

            if (TypicalApartments > 0)
                text += StringTable.GetString19() + TypicalApartments;

            List<string> parts = new List<string>();
            if (Separated > 0) parts.Add(StringTable.GetString202() + Separated);
            if (Unassigned > 0) parts.Add(StringTable.GetString21() + Unassigned);
            if (Cleaned > 0) parts.Add(StringTable.GetString2210() + Cleaned);
            if (Skipped > 0) parts.Add(StringTable.GetString23() + Skipped);
            if (Problems.Count > 0) parts.Add(StringTable.GetString273() + Problems.Count);
            // Only the first four missing names are listed, and the rest are dropped without any
            // marker.
            if (MissingParameters.Count > 0)
                parts.Add(StringTable.GetString2410() + string.Join(StringTable.GetString239(), MissingParameters.Take(4)));

            // The separator goes before every part, including the first, so parts A and C give
            // separator, A, separator, C; with no parts the tail is empty.
            string tail = parts.Count > 0 ? StringTable.TextAt488() + string.Join(StringTable.TextAt488(), parts) : string.Empty;
            return text + tail + StringTable.GetString98();
        }
    }
}
