/*
 * Shows one line per project: the name, or a prefix plus ProjectId when the name is empty, then
 * the last capture in local time and its total.
 */
using System;

using Strings;

namespace ClashReporting
{
    // Projekt v centrální databázi.
    public class ProjectSnapshot
    {
        public int ProjectId;
        public string ProjectName;
        public DateTime LastCaptured;
        public int LastTotal;

        public string Display => (string.IsNullOrEmpty(ProjectName) ? StringTable.GetString522() + ProjectId : ProjectName) + StringTable.GetString523() + LastCaptured.ToLocalTime().ToString(StringTable.GetString496()) + StringTable.GetString524() + LastTotal;
        public override string ToString() { return Display; }
    }
}
