/*
 * Reduces report rows, as string arrays, and per-model facts to check levels for the wizard's
 * badges. Each row's column 1 is the check name and column 2 its status text. Every Warn or Bad
 * row counts toward Problems, and rows whose name prefix maps to a section keep that section's
 * worst level. Model warning counts and parameter fill totals are then summed into the Warnings
 * and Fill levels.
 */
using System.Collections.Generic;
using AlraDex.ModelExport.Services;
using static AlraDex.ModelExport.Services.ReportService;
using ReportTone = App.CheckStatus;
using ReportBookRow = App.ExportSection;

namespace AlraDex.ModelExport.Views
{
    /// <summary>
    /// Уровни проверки для значков мастера выгрузки, собранные из строк отчёта
    /// и из сведений о моделях.
    /// </summary>
    public sealed class ReportBookResult
    {
        /// <summary>Уровень одной строки проверки.</summary>
        public ReportTone Row(ReportBookRow row) =>
            Rows.TryGetValue(row, out var tone) ? tone : ReportTone.None;

        public ReportTone Warnings { get; set; }

        /// <summary>
        /// Заполненность параметров по всем моделям.
        /// </summary>
        public ReportTone Fill { get; set; }

        public ReportTone Problems { get; set; }

        /// <summary>
        /// Only sections matched by at least one row appear here; Row returns None for the others.
        /// </summary>
        public Dictionary<ReportBookRow, ReportTone> Rows { get; } =
            new Dictionary<ReportBookRow, ReportTone>();

        public static ReportBookResult From(IReadOnlyList<string[]> rows, IReadOnlyList<ModelFacts> facts)
        {
            var result = new ReportBookResult();

            var worst = 0;
            // A null rows or facts list is treated as empty.
            foreach (var row in rows ?? (IReadOnlyList<string[]>)new List<string[]>())
            {
                // Rows shorter than two or three columns give an empty check name or status
                // instead of throwing.
                var check = row.Length > 1 ? row[1] ?? string.Empty : string.Empty;
                var tone = ReportTones.Status(row.Length > 2 ? row[2] : string.Empty);
                if (tone == ReportTone.Warn || tone == ReportTone.Bad)
                    worst++;

                // The first row of a section is combined with None through Row, and later rows
                // keep the worse of the two levels.
                if (RowOf(check) is ReportBookRow r)
                    result.Rows[r] = ReportTones.Worst(result.Row(r), tone);
            }
            result.Problems = ReportTones.Problems(worst);

            // -1 means no model reported a count: facts with Warnings -1, 3 and 5 give 8, and all
            // -1 leaves -1 for ReportTones.Warnings.
            var total = -1;
            long all = 0, empty = 0;
            foreach (var f in facts ?? (IReadOnlyList<ModelFacts>)new List<ModelFacts>())
            {
                if (f.Warnings >= 0)
                    total = System.Math.Max(0, total) + f.Warnings;
                foreach (var p in f.Fills)
                {
                    all += p.Total;
                    // Adds Total minus Empty, so the ratio below is the share of filled values:
                    // Total 200 with Empty 50 gives 75.
                    empty += p.Total - p.Empty;
                }
            }
            result.Warnings = ReportTones.Warnings(total);
            // With no parameters counted at all the level is None, which also avoids dividing by
            // zero.
            result.Fill = all == 0 ? ReportTone.None : ReportTones.Fill(empty * 100.0 / all);
            return result;
        }

        /// <summary>Строка книги по началу названия проверки.</summary>
        private static ReportBookRow? RowOf(string check)
        {
            // Names are matched by prefix, ignoring case; a name that matches nothing returns null
            // and counts only toward Problems.
            if (check.StartsWith("Размер файла", System.StringComparison.OrdinalIgnoreCase)) return ReportBookRow.File;
            if (check.StartsWith("Предупреждения", System.StringComparison.OrdinalIgnoreCase)) return ReportBookRow.Warnings;
            if (check.StartsWith("Координаты", System.StringComparison.OrdinalIgnoreCase)) return ReportBookRow.Coordinates;
            if (check.StartsWith("Размер семейств", System.StringComparison.OrdinalIgnoreCase) ||
                check.StartsWith("Семейство", System.StringComparison.OrdinalIgnoreCase))
                return ReportBookRow.Families;
            if (check.StartsWith("Матрица", System.StringComparison.OrdinalIgnoreCase) ||
                check.StartsWith("Параметр", System.StringComparison.OrdinalIgnoreCase))
                return ReportBookRow.Matrix;
            return null;
        }
    }
}
