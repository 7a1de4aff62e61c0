/*
 * Two display records from the project history: one capture run with its counts, and one clash
 * test of that run. Each formats itself in Display, which ToString returns, so list controls show
 * the same text.
 */
using System;

using Strings;

namespace ClashReporting
{
    // Běh zjišťování v historii projektu. NWF slouží jen k zobrazení.
    public class CaptureSnapshot
    {
        public int Id;
        public DateTime CapturedAt;
        public string NwfFilename;
        public string Units;
        public int Total;
        public int Active;
        public int Resolved;

        /// <summary>
        /// The capture time is converted to local time before formatting, and the file-name part is
        /// appended only when NwfFilename is non-empty.
        /// </summary>
        public string Display => CapturedAt.ToLocalTime().ToString(StringTable.GetString496()) + StringTable.GetString525() + Total + StringTable.GetString526() + Active + (string.IsNullOrEmpty(NwfFilename) ? string.Empty : StringTable.GetString523() + NwfFilename);
        public override string ToString() { return Display; }
    }

    // Clash test konkrétního běhu.
    public class TestSummary
    {
        public int Id;
        public string Name;
        public string TestType;
        public string Status;
        public int Total;

        public string Display => (string.IsNullOrEmpty(Name) ? StringTable.GetString398() : Name) + StringTable.GetString523() + Total;
        public override string ToString() { return Display; }
    }
}
