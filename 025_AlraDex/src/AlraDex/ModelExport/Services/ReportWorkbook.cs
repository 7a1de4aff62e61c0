/*
 * Builds the worksheets of an XLSX check report from per-model facts and from check result rows.
 * Build always makes the summary sheet first. It then adds the checks, parameter-fill, element and
 * family sheets, each only when its source data is non-empty. Every sheet is made of XlsxReport
 * rows and cells produced by small helpers such as Cell, Line, Tile, Section and BarRow, and is
 * coloured through CellKind values mapped from ReportTones verdicts. Check rows are string arrays
 * read by index as model, check, status and detail, and a missing index is read as an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlraDex.Core.Xlsx;
using static AlraDex.ModelExport.Services.ReportService;
using ReportTone = App.CheckStatus;

namespace AlraDex.ModelExport.Services
{
    /// <summary>Сборка листов книги отчёта.</summary>
    public static class ReportWorkbook
    {
        /// <summary>
        /// Cells per summary bar chart. A bar row spends 8 columns on the label, 3 on the value and
        /// these 12 on the bar, which is 23 of the 24 grid columns.
        /// </summary>
        private const int BarCells = 12;

        /// <summary>
        /// Width of each of the 24 narrow summary columns; full-width cells there merge across 23
        /// extra columns.
        /// </summary>
        private const double GridWidth = 4.2;

        private const int TopRows = 12;

        private const string AccentTab = "FF0696D7";

        /// <summary>
        /// Tab colour used only for the element sheet; the other sheets use AccentTab.
        /// </summary>
        private const string FailTab = "FFB3261E";

        /// <summary>
        /// Sheet order is fixed: summary, checks, parameters, elements, families. A null facts list
        /// is treated as empty. The families sheet receives only the families that pass
        /// NeedsAttention, not every family.
        /// </summary>
        public static List<XlsxReport.Sheet> Build(
            IReadOnlyList<ModelFacts> facts, IReadOnlyList<string[]> rows, string matrixNote)
        {
            // The summary is added even when both facts and rows are null or empty, so the result
            // always holds at least one sheet.
            var sheets = new List<XlsxReport.Sheet> { Summary(facts, rows, matrixNote) };
            if (rows != null && rows.Count > 0) sheets.Add(Checks(rows));

            var fills = (facts ?? new List<ModelFacts>()).SelectMany(f => f.Fills).ToList();
            if (fills.Count > 0) sheets.Add(Parameters(facts));

            var filled = (facts ?? new List<ModelFacts>()).SelectMany(f => f.ElementFills).ToList();
            if (filled.Count > 0) sheets.Add(ElementMatrix(facts));

            var heavy = (facts ?? new List<ModelFacts>()).SelectMany(f => f.Families)
                .Where(NeedsAttention).ToList();
            if (heavy.Count > 0) sheets.Add(Families(heavy));
            return sheets;
        }

        /// <summary>
        /// Lays out a dashboard on a 24-column grid: title, subtitle, four KPI tiles with captions,
        /// then up to four sections (checks, largest categories, worst parameter fills, heaviest
        /// families). Each section after checks appears only when it has data.
        /// </summary>
        static XlsxReport.Sheet Summary(
            IReadOnlyList<ModelFacts> facts, IReadOnlyList<string[]> rows, string matrixNote)
        {
            var sheet = new XlsxReport.Sheet { Name = "Сводка", ShowGridLines = false, TabColor = AccentTab };
            for (int i = 0; i < 24; i++) sheet.ColumnWidths.Add(GridWidth);

            // An empty ModelFacts stands in when no facts exist, so the subtitle code can read
            // Model and project fields without a null check.
            var first = facts != null && facts.Count > 0 ? facts[0] : new ModelFacts();
            bool many = facts != null && facts.Count > 1;
            sheet.Rows.Add(new XlsxReport.Row
            {
                Height = 30,
                Cells = { Cell("AlraDex · Проверка модели", CellKind.Title, mergeAcross: 23) }
            });
            // With one model the subtitle reads model, project and time. With several it reads the
            // model count, then "Сводный отчёт", then the time.
            string subtitle = (many ? "Моделей проверено: " + facts.Count : first.Model)
                + "   ·   " + Where(first, many)
                + "   ·   " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture);
            sheet.Rows.Add(new XlsxReport.Row
            {
                Height = SubtitleHeight(subtitle),
                Cells = { Cell(subtitle, CellKind.Subtitle, mergeAcross: 23) }
            });
            sheet.Rows.Add(new XlsxReport.Row { Height = 6 });

            int problems = CountProblems(rows);
            int elements = facts != null ? facts.Sum(f => f.Elements) : 0;
            // Models with a negative Warnings value are left out of the sum. If no model has a
            // non-negative value, the total is -1, and the tile then shows blank text in the good
            // colour.
            int warnings = facts != null && facts.Any(f => f.Warnings >= 0)
                ? facts.Where(f => f.Warnings >= 0).Sum(f => f.Warnings) : -1;
            double fileMb = facts != null ? facts.Sum(f => f.FileSizeMb) : 0;
            var fills = (facts ?? new List<ModelFacts>()).SelectMany(f => f.Fills).ToList();
            // Fill percent is weighted by Total, and Math.Max(1, …) avoids division by zero when
            // all totals are 0. For example, fills of Total 80/Empty 20 and Total 20/Empty 0 give
            // (60+20)*100/100 = 80. The value -1 means there are no fills at all.
            double fillPercent = fills.Count == 0
                ? -1 : fills.Sum(f => f.Total - f.Empty) * 100.0 / Math.Max(1, fills.Sum(f => f.Total));

            // Four tiles of 6 columns each fill the 24-column row. The third tile shows the fill
            // percent, or the file size in MB when there are no fills, or nothing when the size is
            // also 0.
            sheet.Rows.Add(Tiles(
                Tile(elements.ToString("N0", CultureInfo.CurrentCulture), CellKind.Accent),
                Tile(warnings < 0 ? "" : warnings.ToString("N0", CultureInfo.CurrentCulture),
                     warnings < 0 ? CellKind.KpiGood : Kpi(ReportTones.Warnings(warnings))),
                Tile(fillPercent < 0
                        ? (fileMb > 0 ? fileMb.ToString("N1", CultureInfo.CurrentCulture) : "")
                        : fillPercent.ToString("0.0", CultureInfo.CurrentCulture) + " %",
                     fillPercent < 0 ? CellKind.Accent : Kpi(ReportTones.Fill(fillPercent))),
                Tile(problems.ToString(CultureInfo.CurrentCulture), Kpi(ReportTones.Problems(problems)))));
            // Captions must stay in tile order. The third and fourth use the same conditions as
            // their tiles, so a changed tile condition needs the matching caption change.
            sheet.Rows.Add(TileCaptions(
                "элементов в модели",
                "предупреждений Revit",
                fillPercent < 0 ? "размер файла, МБ" : "параметров заполнено",
                problems == 0 ? "замечаний нет" : "замечаний в проверках"));
            sheet.Rows.Add(new XlsxReport.Row { Height = 8 });

            Section(sheet, "Проверки");
            // Only the first 40 rows appear here, and the model column is dropped; the checks
            // sheet lists every row. Spans of 8, 4 and 12 columns fill the grid.
            foreach (var row in (rows ?? new List<string[]>()).Take(40))
            {
                string check = row.Length > 1 ? row[1] : string.Empty;
                string status = row.Length > 2 ? row[2] : string.Empty;
                string detail = row.Length > 3 ? row[3] : string.Empty;
                sheet.Rows.Add(new XlsxReport.Row { Cells =
                {
                    Cell(check, CellKind.Normal, mergeAcross: 7),
                    Cell(status, StatusKind(status), mergeAcross: 3),
                    Cell(detail, CellKind.Muted, mergeAcross: 11)
                } });
            }
            sheet.Rows.Add(new XlsxReport.Row());

            // Categories from all models are merged case-insensitively and their counts summed.
            // The top 12 by count are kept, and each group keeps the first spelling it met.
            var categories = (facts ?? new List<ModelFacts>()).SelectMany(f => f.Categories)
                .GroupBy(c => c.Category, StringComparer.OrdinalIgnoreCase)
                .Select(g => new CategoryCount { Category = g.Key, Count = g.Sum(x => x.Count) })
                .OrderByDescending(c => c.Count).Take(12).ToList();
            if (categories.Count > 0)
            {
                Section(sheet, "Состав модели: больше всего элементов");
                // The list is sorted descending, so the first count is the largest and bars are
                // relative to it. For example, counts 500 and 250 give bars of 100 and 50 percent.
                int max = categories[0].Count;
                foreach (var category in categories)
                    sheet.Rows.Add(BarRow(category.Category, category.Count.ToString("N0", CultureInfo.CurrentCulture),
                        max == 0 ? 0 : category.Count * 100.0 / max));
                sheet.Rows.Add(new XlsxReport.Row());
            }

            var fillRows = (facts ?? new List<ModelFacts>()).SelectMany(f => f.Fills).ToList();
            if (fillRows.Count > 0)
            {
                // The 12 lowest percentages are kept; on equal percent the requirement with more
                // elements comes first.
                var worst = fillRows.OrderBy(f => f.Percent).ThenByDescending(f => f.Total).Take(12).ToList();
                Section(sheet, "Заполнение параметров: где хуже всего");
                foreach (var fill in worst)
                    sheet.Rows.Add(BarRow(fill.Parameter + "  ·  " + fill.Category,
                        fill.Percent.ToString("0.0", CultureInfo.CurrentCulture) + " %", fill.Percent));
                // A requirement counts as complete only when its Empty is 0. The counts are per
                // fill entry, so the same requirement in two models counts twice.
                int complete = fillRows.Count(f => f.Empty == 0);
                int emptyTotal = facts != null ? facts.Sum(f => f.EmptiesTotal) : 0;
                sheet.Rows.Add(Line(Cell("Заполнено полностью: " + complete + " из " + fillRows.Count
                        + " требований матрицы"
                        + (emptyTotal > 0 ? ";  элементов с пропусками: " + emptyTotal.ToString("N0", CultureInfo.CurrentCulture)
                            + ", поимённо на листе «Элементы»" : "")
                        + (string.IsNullOrWhiteSpace(matrixNote) ? "" : "   ·   " + matrixNote),
                    CellKind.Muted, mergeAcross: 23)));
                sheet.Rows.Add(new XlsxReport.Row { Height = 8 });
            }

            // The heaviest families are ranked over all families, including those that
            // NeedsAttention would skip.
            var biggest = (facts ?? new List<ModelFacts>()).SelectMany(f => f.Families)
                .OrderByDescending(f => f.Mb).Take(12).ToList();
            if (biggest.Count > 0)
            {
                Section(sheet, "Самые тяжёлые семейства");
                // The guard keeps bars at 0 when even the heaviest family reports no positive
                // size.
                double max = biggest[0].Mb;
                foreach (var family in biggest)
                    sheet.Rows.Add(BarRow(family.Name, family.Mb.ToString("0.0", CultureInfo.CurrentCulture) + " МБ",
                        max <= 0 ? 0 : family.Mb * 100.0 / max));
            }
            return sheet;
        }

        /// <summary>
        /// Estimates the wrapped line count at 95 characters per line, clamped to 1–4, and allows
        /// 15 points per line plus 6. For example, 200 characters gives ceil(2.1) = 3 lines and a
        /// height of 51.
        /// </summary>
        static double SubtitleHeight(string text)
        {
            int lines = Math.Max(1, Math.Min(4, (int)Math.Ceiling((text ?? string.Empty).Length / 95.0)));
            return 6 + lines * 15;
        }

        /// <summary>
        /// With several models it returns a fixed label. Otherwise it joins the non-blank project
        /// name and "№ number", or falls back to a placeholder when both are blank.
        /// </summary>
        static string Where(ModelFacts facts, bool many)
        {
            if (many) return "Сводный отчёт";
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(facts.ProjectName)) parts.Add(facts.ProjectName);
            if (!string.IsNullOrWhiteSpace(facts.ProjectNumber)) parts.Add("№ " + facts.ProjectNumber);
            return parts.Count > 0 ? string.Join("   ·   ", parts) : "Проект без названия";
        }

        /// <summary>
        /// One header row plus one row per check row. The header is frozen and the autofilter spans
        /// the header and data, so 10 rows give A1:D11.
        /// </summary>
        static XlsxReport.Sheet Checks(IReadOnlyList<string[]> rows)
        {
            var sheet = new XlsxReport.Sheet
            {
                Name = "Проверки",
                TabColor = AccentTab,
                FreezeRows = 1,
                AutoFilterRange = "A1:D" + (rows.Count + 1).ToString(CultureInfo.InvariantCulture),
                ColumnWidths = { 28, 46, 18, 70 }
            };
            sheet.Rows.Add(new XlsxReport.Row { Cells =
            {
                Cell("Модель", CellKind.Header), Cell("Проверка", CellKind.Header), Cell("Статус", CellKind.Header),
                Cell("Детали", CellKind.Header)
            } });
            foreach (var row in rows)
                sheet.Rows.Add(new XlsxReport.Row { Cells =
                {
                    Cell(row.Length > 0 ? row[0] : string.Empty, CellKind.Normal),
                    Cell(row.Length > 1 ? row[1] : string.Empty, CellKind.Normal),
                    Cell(row.Length > 2 ? row[2] : string.Empty, StatusKind(row.Length > 2 ? row[2] : string.Empty)),
                    Cell(row.Length > 3 ? row[3] : string.Empty, CellKind.Muted)
                } });
            return sheet;
        }

        /// <summary>
        /// Builds a parameter-by-category matrix of fill percentages. Names are deduplicated
        /// case-insensitively and sorted in the current culture. A pair with no fill entry shows
        /// "не требуется" in place of a number.
        /// </summary>
        static XlsxReport.Sheet Parameters(IReadOnlyList<ModelFacts> facts)
        {
            var all = (facts ?? new List<ModelFacts>()).SelectMany(f => f.Fills).ToList();
            var parameters = all.Select(f => f.Parameter).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCulture).ToList();
            var categories = all.Select(f => f.Category).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCulture).ToList();

            var sheet = new XlsxReport.Sheet { Name = "Параметры", TabColor = AccentTab, FreezeRows = 1 };
            sheet.ColumnWidths.Add(34);
            for (int i = 0; i < categories.Count; i++) sheet.ColumnWidths.Add(12);

            var header = new XlsxReport.Row { Cells = { Cell("Параметр \\ категория", CellKind.Header) } };
            foreach (string category in categories) header.Cells.Add(Cell(category, CellKind.Header));
            sheet.Rows.Add(header);

            // The key joins parameter and category with a tab and compares case-insensitively,
            // matching the Distinct lists above. When several models report the same pair, only
            // the first entry is shown.
            var lookup = all.GroupBy(f => f.Parameter + "\t" + f.Category, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (string parameter in parameters)
            {
                var row = new XlsxReport.Row { Cells = { Cell(parameter, CellKind.Normal) } };
                foreach (string category in categories)
                {
                    ParamFill fill;
                    if (!lookup.TryGetValue(parameter + "\t" + category, out fill))
                    {
                        row.Cells.Add(new XlsxReport.Cell { Text = "не требуется", Kind = CellKind.Muted });
                        continue;
                    }
                    // The percent is stored as a number rounded to one decimal. A Good fill tone
                    // maps to Ok and Warn to Warn; every other tone maps to Fail.
                    row.Cells.Add(new XlsxReport.Cell
                    {
                        Number = Math.Round(fill.Percent, 1),
                        Kind = ReportTones.Fill(fill.Percent) == ReportTone.Good ? CellKind.Ok
                            : ReportTones.Fill(fill.Percent) == ReportTone.Warn ? CellKind.Warn
                            : CellKind.Fail
                    });
                }
                sheet.Rows.Add(row);
            }
            return sheet;
        }

        /// <summary>
        /// Lists one row per element fill record. There are four fixed columns, then one column per
        /// parameter name found in any element's Values. The autofilter's last column index is 4
        /// plus the number of names.
        /// </summary>
        static XlsxReport.Sheet ElementMatrix(IReadOnlyList<ModelFacts> facts)
        {
            var all = (facts ?? new List<ModelFacts>()).SelectMany(f => f.ElementFills).ToList();
            int emptyTotal = facts != null ? facts.Sum(f => f.EmptiesTotal) : 0;
            var names = all.SelectMany(r => r.Values.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.CurrentCulture).ToList();
            var sheet = new XlsxReport.Sheet
            {
                Name = "Элементы",
                FreezeRows = 1,
                AutoFilterRange = "A1:" + XlsxReport.ColumnName(4 + names.Count) + (all.Count + 1)
                    .ToString(CultureInfo.InvariantCulture),
                ColumnWidths = { 14, 24, 40, 16 },
                TabColor = FailTab
            };
            foreach (string name in names) sheet.ColumnWidths.Add(22);

            var header = new XlsxReport.Row { Cells =
            {
                Cell("ID элемента", CellKind.Header), Cell("Категория", CellKind.Header),
                Cell("Тип", CellKind.Header), Cell("Уровень", CellKind.Header)
            } };
            foreach (string name in names) header.Cells.Add(Cell(name, CellKind.Header));
            sheet.Rows.Add(header);

            // Elements with the most missing values come first, then they are ordered by category
            // in the current culture, then by Id.
            foreach (var element in all.OrderByDescending(r => r.Missing)
                                        .ThenBy(r => r.Category, StringComparer.CurrentCulture)
                                        .ThenBy(r => r.Id))
            {
                var row = new XlsxReport.Row { Cells =
                {
                    new XlsxReport.Cell { Number = element.Id, Kind = CellKind.Label },
                    Cell(element.Category, CellKind.Normal),
                    Cell(element.TypeName, CellKind.Muted),
                    Cell(element.Level, CellKind.Muted)
                } };
                foreach (string name in names)
                {
                    string value;
                    // A name absent from the element's Values gives an empty cell. A null value
                    // shows "нет" in fail colour, an empty string shows "есть", and any other
                    // value is shown as is, both in ok colour.
                    if (!element.Values.TryGetValue(name, out value)) row.Cells.Add(new XlsxReport.Cell { Kind = CellKind.Label });
                    else row.Cells.Add(value == null ? Cell("нет", CellKind.Fail)
                        : Cell(value.Length == 0 ? "есть" : value, CellKind.Ok));
                }
                sheet.Rows.Add(row);
            }
            // EmptiesTotal can exceed the listed records. In that case a trailing note, spanning 4
            // columns, states how many were shown out of the total.
            if (emptyTotal > all.Count)
                sheet.Rows.Add(new XlsxReport.Row { Cells = { Cell("Показаны первые " + all.Count.ToString("N0", CultureInfo.CurrentCulture)
                    + " элементов с пропусками из " + emptyTotal.ToString("N0", CultureInfo.CurrentCulture)
                    + ": исправьте эти и проверьте снова", CellKind.Muted, 3) } });
            return sheet;
        }

        /// <summary>
        /// A family needs attention when it is flagged oversized or has no instances.
        /// </summary>
        static bool NeedsAttention(FamilySize family)
        {
            return family.Oversized || family.Instances == 0;
        }

        /// <summary>
        /// One row per family with size, instance count, nesting and advice. Rows are ordered
        /// unused-and-oversized first, then other unused ones, then by size descending.
        /// </summary>
        static XlsxReport.Sheet Families(List<FamilySize> families)
        {
            var sheet = new XlsxReport.Sheet
            {
                Name = "Семейства",
                TabColor = AccentTab,
                FreezeRows = 1,
                AutoFilterRange = "A1:F" + (families.Count + 1).ToString(CultureInfo.InvariantCulture),
                ColumnWidths = { 52, 24, 14, 16, 14, 36 }
            };
            sheet.Rows.Add(new XlsxReport.Row { Cells =
            {
                Cell("Семейство", CellKind.Header), Cell("Категория", CellKind.Header), Cell("Размер, МБ", CellKind.Header),
                Cell("Экземпляров", CellKind.Header), Cell("Вложенное", CellKind.Header), Cell("Что делать", CellKind.Header)
            } });
            foreach (var family in families.OrderByDescending(f => f.Instances == 0 && f.Oversized)
                                            .ThenByDescending(f => f.Instances == 0).ThenByDescending(f => f.Mb))
            {
                bool unused = family.Instances == 0;
                // Advice is chosen in order. Unused families are caught before the nesting test,
                // so the nested-instance branch only applies to placed families, which here are
                // oversized ones.
                string advice = unused && family.Oversized ? "тяжёлое и не размещено, проверьте вложения и удалите"
                    : unused ? "не размещено в проекте, проверьте вложения"
                    : family.NestedInstances >= family.Instances ? "тяжелее порога, стоит только внутри других семейств"
                    : "оптимизировать: тяжелее порога";
                sheet.Rows.Add(new XlsxReport.Row { Cells =
                {
                    Cell(family.Name, CellKind.Normal),
                    Cell(family.Category, CellKind.Muted),
                    new XlsxReport.Cell { Number = Math.Round(family.Mb, 2), Kind = CellKind.Label },
                    new XlsxReport.Cell { Number = family.Instances, Kind = CellKind.Label },
                    Cell(family.Nesting, family.Nesting == "да" ? CellKind.Muted : CellKind.Muted),
                    Cell(advice, unused ? CellKind.Fail : CellKind.Warn)
                } });
            }
            return sheet;
        }

        /// <summary>
        /// MergeAcross counts extra columns to the right, so 0 is a single cell and 23 covers the
        /// 24-column summary grid.
        /// </summary>
        static XlsxReport.Cell Cell(string text, CellKind kind, int mergeAcross = 0)
        {
            return new XlsxReport.Cell { Text = text, Kind = kind, MergeAcross = mergeAcross };
        }

        static XlsxReport.Row Line(XlsxReport.Cell cell)
        {
            return new XlsxReport.Row { Cells = { cell } };
        }

        /// <summary>
        /// Tiles merge across 5 extra columns, giving 6 columns each, so four tiles fill the grid.
        /// </summary>
        static XlsxReport.Cell Tile(string number, CellKind kind)
        {
            return new XlsxReport.Cell { Text = number, Kind = kind, MergeAcross = 5 };
        }

        /// <summary>
        /// Adds a 3-point full-width rule row followed by the header row with the section title.
        /// </summary>
        static void Section(XlsxReport.Sheet sheet, string title)
        {
            sheet.Rows.Add(new XlsxReport.Row { Height = 3,
                Cells = { new XlsxReport.Cell { Kind = CellKind.Rule, MergeAcross = 23 } } });
            sheet.Rows.Add(Line(Cell(title, CellKind.Header, mergeAcross: 23)));
        }

        static XlsxReport.Row Tiles(params XlsxReport.Cell[] tiles)
        {
            var row = new XlsxReport.Row { Height = 34 };
            foreach (var tile in tiles) row.Cells.Add(tile);
            return row;
        }

        static XlsxReport.Row TileCaptions(params string[] captions)
        {
            var row = new XlsxReport.Row();
            foreach (string caption in captions) row.Cells.Add(Cell(caption, CellKind.TileCaption, mergeAcross: 5));
            return row;
        }

        /// <summary>
        /// The percent is clamped to 0–100 and scaled to 12 blocks, rounding halves away from zero.
        /// Any positive percent shows at least one block. For example, 37.5 gives 4.5, rounded to 5
        /// blocks, and 2 gives 0.24, which becomes 0 and is then raised to 1.
        /// </summary>
        static XlsxReport.Row BarRow(string label, string value, double percent)
        {
            int blocks = (int)Math.Round(Math.Max(0, Math.Min(100, percent)) / 100.0 * BarCells,
                MidpointRounding.AwayFromZero);
            if (blocks == 0 && percent > 0) blocks = 1;
            var row = new XlsxReport.Row { Cells = { Cell(label, CellKind.Normal, mergeAcross: 7), Cell(value, CellKind.Muted, mergeAcross: 2) } };
            for (int i = 0; i < BarCells; i++)
                row.Cells.Add(new XlsxReport.Cell { Kind = i < blocks ? CellKind.BarFilled : CellKind.BarEmpty });
            return row;
        }

        /// <summary>
        /// Any tone other than Good, Warn or Bad gets the neutral Label kind.
        /// </summary>
        static CellKind StatusKind(string status)
        {
            switch (ReportTones.Status(status))
            {
                case ReportTone.Good: return CellKind.Ok;
                case ReportTone.Warn: return CellKind.Warn;
                case ReportTone.Bad: return CellKind.Fail;
                default: return CellKind.Label;
            }
        }

        /// <summary>
        /// Good and any tone other than Bad or Warn map to the good KPI colour.
        /// </summary>
        static CellKind Kpi(ReportTone tone)
        {
            switch (tone)
            {
                case ReportTone.Bad: return CellKind.KpiBad;
                case ReportTone.Warn: return CellKind.KpiWarn;
                default: return CellKind.KpiGood;
            }
        }

        /// <summary>
        /// Counts rows whose status maps to Warn or Fail, and returns 0 for null rows. The result
        /// drives both the problems tile and its caption.
        /// </summary>
        static int CountProblems(IReadOnlyList<string[]> rows)
        {
            return rows == null ? 0 : rows.Count(r =>
            {
                var kind = StatusKind(r.Length > 2 ? r[2] : string.Empty);
                return kind == CellKind.Warn || kind == CellKind.Fail;
            });
        }
    }
}
