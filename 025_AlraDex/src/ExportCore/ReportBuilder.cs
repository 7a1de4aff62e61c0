/*
 * Constants and small helpers for building an audit report over model facts and family records.
 * They check whether facts span more than one model, estimate a row height from text length,
 * compose a project label from name and number, flag families and count empty rows. Every piece of
 * user-facing text comes from StringTable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Strings;
using AlraDex.ModelExport.Services;

namespace ExportCore
{
    public static class ReportBuilder
    {
        private const int BarCells = 12;
        private const double GridWidth = 4.2;
        private const int TopRows = 12;

        public const int SummaryChecks = 40;
        public const string ModelColumn = "Модель";

        private const string AccentTab = "FF0696D7";
        private const string FailTab = "FFB3261E";

        /// <summary>
        /// Concatenates StringTable pieces around the fixed SummaryChecks count and the value,
        /// which is formatted with a format string from StringTable in the current culture.
        /// </summary>
        public static string BuildSummaryText(int value)
        {
            return StringTable.LoadString717() + SummaryChecks.ToString(CultureInfo.CurrentCulture) + StringTable.LoadString442() + value.ToString(StringTable.LoadString718(), CultureInfo.CurrentCulture) + StringTable.LoadString719();
        }

        private static bool HasManyModels(IReadOnlyList<ModelAuditor.ModelFact> facts)
        {
            // A null list gives false. A null Model counts as empty, and the comparison ignores
            // case, so models "A" and "a" count as one and give false.
            return facts != null && facts.Select((ModelAuditor.ModelFact fact) => fact.Model ?? string.Empty).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
        }

        private static double EstimateRowHeight(string text)
        {
            // Assumes about 95 characters per line and clamps to 1–4 lines. For example, 200
            // characters gives ceil(2.1) = 3 lines and 6 + 45 = 51; empty text gives 21; anything
            // over 380 characters stops at 66.
            int lines = Math.Max(1, Math.Min(4, (int)Math.Ceiling((text ?? string.Empty).Length / 95.0)));
            return 6.0 + (double)lines * 15.0;
        }

        private static string DescribeProject(ModelAuditor.ModelFact fact, bool combined)
        {
            // A combined report gets one fixed label instead of any single project's name.
            if (combined)
            {
                return StringTable.LoadString740();
            }

            List<string> parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(fact.ProjectName))
            {
                parts.Add(fact.ProjectName);
            }

            if (!string.IsNullOrWhiteSpace(fact.ProjectNumber))
            {
                parts.Add(StringTable.LoadString741() + fact.ProjectNumber);
            }

            // Neither name nor number is set, so a fallback label is returned.
            if (parts.Count <= 0)
            {
                return StringTable.LoadString742();
            }

            return string.Join(StringTable.LoadString723(), parts);
        }

        private static bool IsFlaggedFamily(ModelAuditor.FamilyRecord family)
        {
            // Flags a family that is oversized or has no placed instances.
            return family.Oversized || family.Instances == 0;
        }

        private static int CountEmptyRows(IReadOnlyList<string[]> rows)
        {
            // A null list counts as zero; only zero-length rows count as empty.
            return rows?.Count((string[] row) => row.Length == 0) ?? 0;
        }

        private sealed class ModelItem<T>
        {
            public readonly string Model;
            public readonly T Item;

            public ModelItem(string model, T item)
            {
                // A null model becomes empty text, so later grouping or comparison never sees
                // null.
                this.Model = model ?? string.Empty;
                this.Item = item;
            }
        }
    }
}
