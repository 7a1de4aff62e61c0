/*
 * Turns a report's table rows and the model profiles into one status per section plus three
 * summary statuses. Build matches each row's name to a section by prefix and keeps the worst
 * status seen, counts warning and bad rows, then totals profile warnings and fill samples.
 * GetStatus treats a missing section as None.
 */
using System;
using System.Collections.Generic;
using App.Strings;

namespace App
{
    /// <summary>
    /// The marks of a report: one per section, plus the warnings, fill and problem summaries.
    /// </summary>
    public sealed class ReportResult
    {
        public CheckStatus Warnings { get; set; }
        public CheckStatus Fill { get; set; }
        public CheckStatus Problems { get; set; }

        public Dictionary<ExportSection, CheckStatus> Rows { get; } = new Dictionary<ExportSection, CheckStatus>();

        public CheckStatus GetStatus(ExportSection section)
        {
            CheckStatus status;
            if (!Rows.TryGetValue(section, out status)) return CheckStatus.None;
            return status;
        }

        public static ReportResult Build(IReadOnlyList<string[]> rows, IReadOnlyList<p.ModelProfile> profiles)
        {
            var result = new ReportResult();
            int problems = 0;
            foreach (string[] row in rows ?? new List<string[]>())
            {
                // Column 1 holds the name and column 2 the status; short rows or a null name fall
                // back to an empty string.
                string name = row.Length <= 1 ? string.Empty : row[1] ?? string.Empty;
                CheckStatus status = StatusCalculator.Parse(row.Length > 2 ? row[2] : string.Empty);
                // Every warning or bad row counts as a problem, even one whose name matches no
                // section.
                if (status == CheckStatus.Warn || status == CheckStatus.Bad) problems++;
                ExportSection? section = SectionOf(name);
                if (section.HasValue)
                    result.Rows[section.Value] = StatusCalculator.Worst(result.GetStatus(section.Value), status);
            }
            result.Problems = StatusCalculator.FromProblems(problems);

            // -1 means no profile reported a count; the first non-negative count resets it to 0
            // before adding. Counts -1, 3 and 2 give 5, while all -1 stays -1.
            int warnings = -1;
            long total = 0;
            long filled = 0;
            foreach (p.ModelProfile profile in profiles ?? new List<p.ModelProfile>())
            {
                if (profile.Warnings >= 0) warnings = Math.Max(0, warnings) + profile.Warnings;
                foreach (p.FillSample fill in profile.Fills)
                {
                    total += fill.Total;
                    filled += fill.Total - fill.Empty;
                }
            }
            result.Warnings = StatusCalculator.FromWarnings(warnings);
            // Samples totalling 200 with 50 empty give 150 * 100 / 200 = 75 percent; no samples
            // give None.
            result.Fill = total == 0 ? CheckStatus.None : StatusCalculator.FromFillPercent(filled * 100d / total);
            // Profile warnings fill the Warnings row only when it is still None after the table.
            if (result.GetStatus(ExportSection.Warnings) == CheckStatus.None)
                result.Rows[ExportSection.Warnings] = result.Warnings;
            return result;
        }

        private static ExportSection? SectionOf(string name)
        {
            // The first matching prefix wins, compared without case, so the order of checks
            // decides names that match several.
            if (name.StartsWith(StringTable.StringAt184(), StringComparison.OrdinalIgnoreCase)) return ExportSection.File;
            if (name.StartsWith(StringTable.StringAt185(), StringComparison.OrdinalIgnoreCase)) return ExportSection.Warnings;
            if (name.StartsWith(StringTable.StringAt186(), StringComparison.OrdinalIgnoreCase)) return ExportSection.Coordinates;
            if (name.StartsWith(StringTable.StringAt187(), StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(StringTable.StringAt188(), StringComparison.OrdinalIgnoreCase)) return ExportSection.Families;
            if (name.StartsWith(StringTable.StringAt189(), StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(StringTable.StringAt190(), StringComparison.OrdinalIgnoreCase)) return ExportSection.Matrix;
            return null;
        }
    }
}
