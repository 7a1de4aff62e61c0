using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraDex.Core;
using AlraDex.Core.Xlsx;
using AlraDex.TableImport;
using AlraDex.TableImport.Commands;
using AlraDex.TableImport.Models;
using AlraDex.TableImport.Services;
using AlraDex.TableImport.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ImportSourceTracking;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 019, «Импорт из Excel»: its jobs through the window's host on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class TableImportTests
    {
        /// <summary>A project with what the builders look for: a drafting view type, a text type, a solid fill, line weights and a legend.</summary>
        private sealed class Model : IDisposable
        {
            public readonly Document Doc = new Document("Проект");
            public readonly UIDocument UiDocument;
            public readonly string Book = Path.Combine(Path.GetTempPath(), "alradex-table-" + Guid.NewGuid().ToString("N") + ".xlsx");

            public Model()
            {
                Doc.Add(new ViewFamilyType(ViewFamily.Drafting));
                Doc.Add(new TextNoteType { Name = "2.5 мм" });
                Doc.Add(new FilledRegionType { Name = "Сплошная" });
                Doc.Add(new FillPatternElement(new FillPattern(true)) { Name = "Сплошная заливка" });
                var lines = new Category(BuiltInCategory.OST_Lines, "Линии");
                foreach (int weight in new[] { 1, 3, 5 })
                {
                    var sub = new Category(BuiltInCategory.OST_Lines, "Вес " + weight) { LineWeight = weight };
                    sub.Style = Doc.Add(new GraphicsStyle { Name = sub.Name, GraphicsStyleCategory = sub });
                    lines.SubCategories.Add(sub);
                }
                Doc.Add(new Element { Name = "линии", Category = lines });
                Doc.Add(new View { Name = "Условные обозначения", ViewType = ViewType.Legend });
                var app = new UIApplication(Doc);
                UiDocument = app.ActiveUIDocument;
                var sheet = new XlsxReport.Sheet { Name = "Ведомость" };
                sheet.Rows.Add(new XlsxReport.Row { Cells = { new XlsxReport.Cell { Text = "Ведомость", Kind = CellKind.Header, MergeAcross = 1 } } });
                sheet.Rows.Add(new XlsxReport.Row { Cells = { new XlsxReport.Cell { Text = "Стены" }, new XlsxReport.Cell { Number = 12.5 } } });
                sheet.Rows.Add(new XlsxReport.Row { Cells = { new XlsxReport.Cell { Text = "Окна" }, new XlsxReport.Cell { Number = 4 } } });
                XlsxReport.Write(new List<XlsxReport.Sheet> { sheet, new XlsxReport.Sheet { Name = "Пусто" } }, Book);
            }

            public ImportSettings Settings(ImportViewKind kind = ImportViewKind.Drafting) =>
                new ImportSettings { LastFile = Book, SheetName = "Ведомость", ViewName = "Ведомость", ViewKind = kind, DrawGrid = true };

            /// <summary>As the window's host does: the edit posted to the work queue, run in Revit's turn.</summary>
            public T InRevit<T>(Func<T> edit) =>
                RevitTurn.Run(new UIApplication(Doc), "тест", edit);

            public List<Element> On(View view) =>
                new FilteredElementCollector(Doc).WhereElementIsNotElementType().Where(e => e.OwnerViewId == view.Id).ToList();

            public void Dispose() => File.Delete(Book);
        }

        [Fact]
        public void The_module_puts_a_button_on_the_ribbon_that_names_its_command()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new TableImportModule().Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Экспорт").GetItems().Single();
            Assert.Equal(typeof(TableImportCommand), typeof(TableImportModule).Assembly.GetType(button.ClassName, true));
        }

        [Fact]
        public void Reads_a_workbook_its_sheets_and_the_area_of_its_used_cells_or_a_typed_range()
        {
            using (var model = new Model())
            {
                XlsxWorkbookInfo book = XlsxWorkbookReader.ReadInfo(model.Book, out string error);
                XlsxSheet sheet = XlsxWorkbookReader.ReadSheet(model.Book, "Ведомость", out error);
                var custom = new ImportSettings { Area = ImportArea.Custom, Range = "A2:B3" };

                Assert.Equal(new[] { "Ведомость", "Пусто" }, book.SheetNames);
                Assert.Equal("A1:B3", TableArea.Resolve(sheet, new ImportSettings(), out error).ToString());
                Assert.Equal("A2:B3", TableArea.Resolve(sheet, custom, out error).ToString());
                Assert.Null(XlsxWorkbookReader.ReadInfo(model.Book + ".нет", out error));
                Assert.NotNull(error);
            }
        }

        [Fact]
        public void Builds_a_drafting_view_with_texts_borders_fills_and_merges()
        {
            using (var model = new Model())
            {
                TableBuildResult built = null;
                string error = model.InRevit(() => TableRefresh.Import(model.Doc, model.Settings(), null, out built));

                Assert.Null(error);
                Assert.IsType<ViewDrafting>(built.View);
                Assert.Equal(("Ведомость", 3, 2, 1, 1), (built.View.Name, built.Rows, built.Columns, built.MergesMade, built.MergesTotal));
                List<Element> drawn = model.On(built.View);
                Assert.Equal(new[] { "12.5", "4", "Ведомость", "Окна", "Стены" }, drawn.OfType<TextNote>().Select(t => t.Text).OrderBy(t => t));
                Assert.NotEmpty(drawn.OfType<DetailCurve>());
                Assert.NotEmpty(drawn.OfType<FilledRegion>());
            }
        }

        [Fact]
        public void Rebuilding_an_existing_view_clears_its_own_content_first()
        {
            using (var model = new Model())
            {
                TableBuildResult first = null, again = null;
                model.InRevit(() => TableRefresh.Import(model.Doc, model.Settings(), null, out first));
                View view = first.View;
                int drawn = model.On(view).Count;

                string error = model.InRevit(() => TableRefresh.Import(model.Doc, model.Settings(), view, out again));

                Assert.Null(error);
                Assert.Same(view, again.View);
                Assert.Equal(drawn, model.On(view).Count);
                Assert.Contains("с вида удалено: надписей 5", again.Warning);
            }
        }

        [Fact]
        public void A_legend_is_a_copy_of_the_project_legend_at_the_scale_and_size_asked()
        {
            using (var model = new Model())
            {
                TableBuildResult plain = null, legend = null;
                ImportSettings doubled = model.Settings(ImportViewKind.Legend);
                doubled.ViewScale = 50;
                doubled.SizeFactor = 2;
                model.InRevit(() => TableRefresh.Import(model.Doc, model.Settings(), null, out plain));

                model.InRevit(() => TableRefresh.Import(model.Doc, doubled, null, out legend));

                Assert.Equal((ViewType.Legend, 50, "Ведомость (2)"), (legend.View.ViewType, legend.View.Scale, legend.View.Name));
                Assert.Equal(2 * plain.TotalWidthMm, legend.TotalWidthMm, 6);
                Assert.Equal(5, model.On(legend.View).OfType<TextNote>().Count());
            }
        }

        [Fact]
        public void A_legend_needs_one_in_the_project_and_the_model_stays_as_it_was()
        {
            using (var model = new Model())
            {
                model.Doc.Delete(new FilteredElementCollector(model.Doc).OfClass(typeof(View)).Single().Id);
                TableBuildResult built = null;

                string error = model.InRevit(() => TableRefresh.Import(model.Doc, model.Settings(ImportViewKind.Legend), null, out built));

                Assert.StartsWith("Revit не умеет создавать легенды", error);
                Assert.Empty(new FilteredElementCollector(model.Doc).OfClass(typeof(View)));
            }
        }

        [Fact]
        public void The_width_on_the_sheet_is_the_usual_title_block_less_its_margins()
        {
            var doc = new Document("Проект");
            var titleBlocks = new Category(BuiltInCategory.OST_TitleBlocks, "Основные надписи");
            foreach (double mm in new[] { 420, 420, 297 })
            {
                var block = doc.Add(new FamilyInstance { Category = titleBlocks });
                block.SetParameter(BuiltInParameter.SHEET_WIDTH, XlsxUnits.MmToFeet(mm));
            }

            double width = TableImportCommand.ResolveTargetWidthMm(doc, out bool locked);

            Assert.True(locked);
            Assert.Equal(380, width, 6);
            Assert.Equal(0, TableImportCommand.ResolveTargetWidthMm(new Document("Пустой"), out locked));
            Assert.False(locked);
        }

        [Fact]
        public void Builds_a_schedule_whose_body_is_hidden_by_its_comments_filter_and_whose_header_holds_the_cells()
        {
            using (var model = new Model())
            {
                TableBuildResult built = null;

                string error = model.InRevit(() => TableRefresh.Import(model.Doc, model.Settings(ImportViewKind.Schedule), null, out built));

                Assert.Null(error);
                var schedule = Assert.IsType<ViewSchedule>(built.View);
                ScheduleFilter filter = schedule.Definition.GetFilters().Single();
                Assert.Equal(new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS), schedule.Definition.GetFields()[filter.FieldId.IntegerValue].ParameterId);
                Assert.Equal((ScheduleFilterType.Equal, "AlraDex_(ExcelImport)", false), (filter.FilterType, filter.Value, schedule.Definition.ShowHeaders));
                TableSectionData header = schedule.GetTableData().GetSectionData(SectionType.Header);
                Assert.Equal((3, 2), (header.NumberOfRows, header.NumberOfColumns));
                Assert.Equal(new[] { "Ведомость", "", "Стены", "12.5", "Окна", "4" },
                    Enumerable.Range(0, 3).SelectMany(r => Enumerable.Range(0, 2).Select(c => header.GetCellText(r, c))));
                TableMergedCell merge = header.GetMergedCell(0, 1);
                Assert.Equal((0, 0, 0, 1), (merge.Top, merge.Left, merge.Bottom, merge.Right));
                Assert.True(header.GetTableCellStyle(0, 0).IsFontBold);
            }
        }

        [Fact]
        public void Each_view_keeps_its_link_whose_file_is_ok_changed_or_missing()
        {
            using (var model = new Model())
            {
                TableBuildResult built = null;
                model.InRevit(() => TableRefresh.Import(model.Doc, model.Settings(), null, out built));
                DateTime written = File.GetLastWriteTimeUtc(model.Book);

                KeyValuePair<View, ImportRecord> linked = Sheets.ImportRecordStore.LoadAllRecords(model.Doc).Single();
                ImportRecord link = linked.Value;
                File.SetLastWriteTimeUtc(model.Book, written.AddSeconds(1));
                ValidationStatus nearlySame = link.CheckSource();
                File.SetLastWriteTimeUtc(model.Book, written.AddSeconds(3));
                ValidationStatus later = link.CheckSource();
                File.SetLastWriteTimeUtc(model.Book, written);
                ValidationStatus same = link.CheckSource();
                File.AppendAllText(model.Book, " ");
                ValidationStatus longer = link.CheckSource();
                File.Delete(model.Book);

                Assert.Same(built.View, linked.Key);
                Assert.Equal(("Ведомость", "A1:B3", ImportViewKind.Drafting), (link.SheetName, link.Range, link.ViewKind));
                Assert.Equal(new[] { ValidationStatus.Ok, ValidationStatus.Changed, ValidationStatus.Ok, ValidationStatus.Changed, ValidationStatus.Missing },
                    new[] { nearlySame, later, same, longer, link.CheckSource() });
            }
        }

        [Fact]
        public void Refreshing_rebuilds_from_the_changed_book_and_marks_the_link_fresh()
        {
            using (var model = new Model())
            {
                TableBuildResult built = null;
                model.InRevit(() => TableRefresh.Import(model.Doc, model.Settings(), null, out built));
                var sheet = new XlsxReport.Sheet { Name = "Ведомость" };
                sheet.Rows.Add(new XlsxReport.Row { Cells = { new XlsxReport.Cell { Text = "Двери" } } });
                XlsxReport.Write(new List<XlsxReport.Sheet> { sheet }, model.Book);
                ImportRecord link = Sheets.ImportRecordStore.LoadRecord(built.View);
                ValidationStatus before = link.CheckSource();
                string warning = null;

                string error = model.InRevit(() => TableRefresh.Refresh(model.Doc, built.View, link, out warning));

                Assert.Equal((ValidationStatus.Changed, (string)null), (before, error));
                Assert.Equal(new[] { "Двери" }, model.On(built.View).OfType<TextNote>().Select(t => t.Text));
                Assert.Equal(ValidationStatus.Ok, Sheets.ImportRecordStore.LoadRecord(built.View).CheckSource());
            }
        }

        [Fact]
        public void Replacing_the_source_rebuilds_from_the_new_book_and_links_the_view_to_it()
        {
            using (var model = new Model())
            {
                TableBuildResult built = null;
                model.InRevit(() => TableRefresh.Import(model.Doc, model.Settings(), null, out built));
                string other = Path.ChangeExtension(model.Book, ".2.xlsx");
                var sheet = new XlsxReport.Sheet { Name = "Ведомость" };
                sheet.Rows.Add(new XlsxReport.Row { Cells = { new XlsxReport.Cell { Text = "Кровля" }, new XlsxReport.Cell { Text = "Полы" } } });
                XlsxReport.Write(new List<XlsxReport.Sheet> { sheet }, other);
                ImportRecord link = Sheets.ImportRecordStore.LoadRecord(built.View);
                link.FilePath = other;
                string warning = null;

                string error = model.InRevit(() => TableRefresh.Refresh(model.Doc, built.View, link, out warning));
                File.Delete(other);

                Assert.Null(error);
                Assert.Equal(new[] { "Кровля", "Полы" }, model.On(built.View).OfType<TextNote>().Select(t => t.Text).OrderBy(t => t));
                Assert.Equal((other, "A1:B1"), (Sheets.ImportRecordStore.LoadRecord(built.View).FilePath, Sheets.ImportRecordStore.LoadRecord(built.View).Range));
            }
        }

        [Fact]
        public void A_book_that_is_gone_an_empty_sheet_or_a_range_that_does_not_parse_is_told_and_nothing_is_built()
        {
            using (var model = new Model())
            {
                ImportSettings badRange = model.Settings();
                badRange.Area = ImportArea.Custom;
                badRange.Range = "не диапазон";
                ImportSettings noPrintArea = model.Settings();
                noPrintArea.Area = ImportArea.PrintArea;
                ImportSettings noBook = model.Settings();
                noBook.LastFile = model.Book + ".нет";
                ImportSettings emptySheet = model.Settings();
                emptySheet.SheetName = "Пусто"; // as Excel writes it: <dimension ref="A1"/> and no rows
                TableBuildResult built = null;

                string[] errors = new[] { badRange, noPrintArea, noBook, emptySheet }.Select(s => model.InRevit(() => TableRefresh.Import(model.Doc, s, null, out built))).ToArray();

                Assert.Equal("не понят диапазон «не диапазон» (ожидается вид A1:F20)", errors[0]);
                Assert.Equal("у листа «Ведомость» не задана область печати", errors[1]);
                Assert.NotNull(errors[2]);
                Assert.Equal("лист «Пусто» пуст", errors[3]);
                Assert.Empty(new FilteredElementCollector(model.Doc).OfClass(typeof(ViewDrafting)));
            }
        }

        [Fact]
        public void Unlinking_leaves_the_view_without_a_link()
        {
            using (var model = new Model())
            {
                TableBuildResult built = null;
                model.InRevit(() => TableRefresh.Import(model.Doc, model.Settings(), null, out built));

                model.InRevit(() =>
                {
                    using (Transaction tx = ApiContext.Begin(model.Doc, "снятие связи"))
                    {
                        bool removed = Sheets.ImportRecordStore.DeleteRecord(built.View);
                        tx.Commit();
                        return removed;
                    }
                });

                Assert.Empty(Sheets.ImportRecordStore.LoadAllRecords(model.Doc));
                Assert.True(built.View.IsValidObject);
            }
        }

        [Fact]
        public void The_form_is_saved_and_read_back_within_its_working_ranges()
        {
            using (new TestProfile())
            {
                ImportSettingsStore.Save(new ImportSettings { LastFile = "книга.xlsx", SheetName = "Лист", Area = ImportArea.PrintArea, ViewKind = ImportViewKind.Schedule, ViewScale = 50000, SizeFactor = 0.01, TargetWidthMm = 10, DrawGrid = true });

                ImportSettings read = ImportSettingsStore.Load();

                Assert.Equal(("книга.xlsx", "Лист", ImportArea.PrintArea, ImportViewKind.Schedule, true),
                    (read.LastFile, read.SheetName, read.Area, read.ViewKind, read.DrawGrid));
                Assert.Equal((20000, 0.1, 50.0), (read.ViewScale, read.SizeFactor, read.TargetWidthMm));
                File.WriteAllText(ImportSettingsStore.FilePath, "<не xml");
                Assert.Equal(100, ImportSettingsStore.Load().ViewScale);
            }
        }

        private static XlsxCell Cell(XlsxSheet sheet, int row, int col, string text, XlsxCellStyle style = null)
        {
            var cell = new XlsxCell { Row = row, Col = col, Text = text, Style = style ?? XlsxCellStyle.Default };
            sheet.Cells[XlsxSheet.Key(row, col)] = cell;
            return cell;
        }

        [Fact]
        public void A_border_takes_the_thicker_side_and_the_grid_is_drawn_only_where_asked()
        {
            using (var model = new Model())
            {
                var sheet = new XlsxSheet { Name = "Лист", LastRow = 2, LastCol = 1 };
                Cell(sheet, 1, 1, "а", new XlsxCellStyle { BorderBottom = XlsxBorderStyle.Thick });
                Cell(sheet, 2, 1, "б", new XlsxCellStyle { BorderTop = XlsxBorderStyle.Thin });
                var area = new TableArea { RowFrom = 1, RowTo = 2, ColFrom = 1, ColTo = 1 };
                List<string> Lines(bool keepFormatting, bool drawGrid)
                {
                    var s = new ImportSettings { ViewName = "Т", KeepFormatting = keepFormatting, DrawGrid = drawGrid };
                    View view = model.InRevit(() =>
                    {
                        using (Transaction tx = ApiContext.Begin(model.Doc, "таблица"))
                        {
                            View built = TableBuilder.Build(model.Doc, sheet, area, s, null).View;
                            tx.Commit();
                            return built;
                        }
                    });
                    return model.On(view).OfType<DetailCurve>().Select(c => c.LineStyle.Name).OrderBy(n => n).ToList();
                }

                Assert.Equal(new[] { "Вес 5" }, Lines(true, false));
                Assert.Equal(new[] { "Вес 1", "Вес 1", "Вес 1", "Вес 1", "Вес 1", "Вес 1", "Вес 5" }, Lines(true, true));
                Assert.Equal(Enumerable.Repeat("Вес 1", 7), Lines(false, false));
            }
        }

        [Fact]
        public void Merges_are_placed_by_visible_position_and_one_that_shrinks_to_a_cell_is_dropped()
        {
            var sheet = new XlsxSheet { Name = "Лист", LastRow = 4, LastCol = 2 };
            sheet.HiddenRows.Add(2);
            sheet.Merges.Add(new XlsxMerge { RowFrom = 1, RowTo = 3, ColFrom = 1, ColTo = 1 });
            sheet.Merges.Add(new XlsxMerge { RowFrom = 2, RowTo = 3, ColFrom = 2, ColTo = 2 });
            sheet.Merges.Add(new XlsxMerge { RowFrom = 4, RowTo = 6, ColFrom = 1, ColTo = 2 });
            var area = new TableArea { RowFrom = 1, RowTo = 4, ColFrom = 1, ColTo = 2 };

            List<XlsxMerge> inside = area.MergesInside(sheet);

            Assert.Equal(new[] { (0, 1, 0, 0), (2, 2, 0, 1) }, inside.Select(m => (m.RowFrom, m.RowTo, m.ColFrom, m.ColTo)));
            Assert.Equal(new[] { 1, 3, 4 }, area.VisibleRows(sheet));
        }

        [Fact]
        public void Fitting_to_the_sheet_shrinks_a_table_but_never_enlarges_it_nor_below_a_tenth()
        {
            var sheet = new XlsxSheet { Name = "Лист", LastRow = 1, LastCol = 1 };
            var area = new TableArea { RowFrom = 1, RowTo = 1, ColFrom = 1, ColTo = 1 };
            area.NaturalSizeMm(sheet, out double width, out double height);

            Assert.Equal(0.5, area.FitFactor(sheet, width / 2), 6);
            Assert.Equal(1, area.FitFactor(sheet, width * 3));
            Assert.Equal(0.1, area.FitFactor(sheet, width / 100));
        }

        [Fact]
        public void The_result_tells_the_size_and_warns_of_merges_not_made()
        {
            var outcome = new ImportOutcome { ViewName = "Ведомость", Rows = 3, Columns = 2, WidthMm = 120.4, HeightMm = 30, MergesMade = 1, MergesTotal = 2 };
            var schedule = new ImportOutcome { ViewName = "Спец", Schedule = true, Rows = 1, Columns = 1, WidthMm = 50, MergesMade = 0, MergesTotal = 0 };

            Assert.StartsWith("Таблица «Ведомость» вставлена: 3 × 2 ячеек, 120 × 30 мм", TableImportViewModel.ResultText(outcome, true));
            Assert.Contains("Объединено 1 из 2", TableImportViewModel.ResultText(outcome, true));
            Assert.True(TableImportViewModel.Warns(outcome));
            Assert.StartsWith("Спецификация «Спец» обновлена: 1 × 1 ячеек", TableImportViewModel.ResultText(schedule, false));
            Assert.False(TableImportViewModel.Warns(schedule));
            Assert.True(TableImportViewModel.TryFactor(" 1,5 ", out double factor) && factor == 1.5);
            Assert.False(TableImportViewModel.TryFactor("0", out factor));
        }

        [Fact]
        public void A_row_s_status_goes_back_to_unknown_only_when_its_link_is_replaced()
        {
            var link = new ImportRecord { FilePath = "книга.xlsx" };
            ImportViewItem row = ImportViewItem.Of(null, new TableEntry(7, "Ведомость", ImportViewKind.Legend, link));
            ValidationStatus fresh = row.Status;
            row.SetStatus(ValidationStatus.Changed);

            row.Fill(new TableEntry(7, "Ведомость 2", ImportViewKind.Legend, link));
            ValidationStatus kept = row.Status;
            row.Fill(new TableEntry(7, "Ведомость 2", ImportViewKind.Legend, new ImportRecord()));

            Assert.Equal((ValidationStatus.Unknown, ValidationStatus.Changed, ValidationStatus.Unknown), (fresh, kept, row.Status));
            Assert.Equal("Ведомость 2", row.Name);
            Assert.False(row.IsDraft);
        }
    }
}
