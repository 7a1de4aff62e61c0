using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraDex.Core.Elements;
using AlraDex.Core.Watch;
using AlraDex.ScheduleExport;
using AlraDex.ScheduleExport.Models;
using AlraDex.ScheduleExport.Services;
using AlraDex.ScheduleExport.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScheduleExport;
using Xunit;
using Hidden = Resources.Strings;

namespace AlraDex.Tests
{
    /// <summary>Part 022, «Спецификации в Excel»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class ScheduleExportTests
    {
        /// <summary>
        /// «Двери»: a header row with the name merged across three columns, then a body whose first row is
        /// bold, italic, underlined, filled and centred, and whose last column merges two rows.
        /// </summary>
        private static ViewSchedule Doors(Document doc)
        {
            var schedule = doc.Add(new ViewSchedule { Name = "Двери" });
            var header = schedule.GetTableData().GetSectionData(SectionType.Header);
            header.SetCellText(0, 0, " двери ");
            header.SetCellText(0, 2, string.Empty);
            header.MergeCells(new TableMergedCell(0, 0, 0, 2));
            var body = Body(schedule, "Марка|Ширина|Кол-во", "Д1|900|2", "Д2|1200|");
            body.MergeCells(new TableMergedCell(1, 2, 2, 2));
            body.SetCellStyle(0, 0, new TableCellStyle
            {
                IsFontBold = true, IsFontItalic = true, IsFontUnderline = true,
                BackgroundColor = new Color(255, 200, 0), FontHorizontalAlignment = HorizontalAlignmentStyle.Center
            });
            body.SetCellStyle(1, 1, new TableCellStyle { FontHorizontalAlignment = HorizontalAlignmentStyle.Right });
            return schedule;
        }

        /// <summary>Body rows, cells split at «|».</summary>
        private static TableSectionData Body(ViewSchedule schedule, params string[] rows)
        {
            var body = schedule.GetTableData().GetSectionData(SectionType.Body);
            for (int r = 0; r < rows.Length; r++)
            {
                string[] cells = rows[r].Split('|');
                for (int c = 0; c < cells.Length; c++) body.SetCellText(r, c, cells[c]);
            }
            return body;
        }

        private static string[] Texts(List<ScheduleCell> row) => row.Select(c => c.Skip ? "-" : c.Text).ToArray();

        [Fact]
        public void ModulePutsAButtonOnTheRibbonThatNamesItsCommand()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new ScheduleExportModule().Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Экспорт").GetItems().Single();
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(ScheduleExportModule).Assembly.GetType(button.ClassName, true)));
        }

        [Fact]
        public void CheckedSchedulesAreReadWithTitleAndFormattingAndGetSafeUniqueFileNames()
        {
            var doc = new Document("Корпус");
            var doors = Doors(doc);
            var keys = doc.Add(new ViewSchedule { Name = "Авторы", Definition = new ScheduleDefinition { IsKeySchedule = true } });
            Body(keys, "Иванов");

            var listed = ScheduleReader.Collect(doc);
            Assert.Equal(new[] { "Авторы", "Двери" }, listed.Select(s => s.Name));
            Assert.Equal(new[] { "Ключевая", "Спецификация" }, listed.Select(ScheduleReader.KindLabel));

            var table = ScheduleReader.Read(doors, true, true);
            Assert.Equal(new[] { " двери ", "-", "-" }, Texts(table.Rows[0]));
            Assert.Equal(3, table.Rows[0][0].ColSpan);
            Assert.Equal(new[] { "Марка", "Ширина", "Кол-во" }, Texts(table.Rows[1]));
            var head = table.Rows[1][0];
            Assert.True(head.Bold && head.Italic && head.Underline);
            Assert.Equal("FFC800", head.BackgroundHex);
            Assert.Equal("center", head.Align);
            Assert.Equal("right", table.Rows[2][1].Align);
            Assert.Equal(2, table.Rows[2][2].RowSpan);
            Assert.Equal(new[] { "Д2", "1200", "-" }, Texts(table.Rows[3]));

            // A key schedule has no name row: one is put first, bold and centred across the table.
            var title = ScheduleReader.Read(keys, true, true).Rows[0].Single();
            Assert.Equal("Авторы", title.Text);
            Assert.True(title.Bold);
            Assert.Equal("center", title.Align);

            // Separate files take the prefix and a safe, unique name; one book takes its own name.
            Assert.Equal("2 файлов CSV со схемой «A_»",
                ScheduleExportViewModel.BuildOutputSummary(ScheduleExportViewModel.ModeCsvFiles, 2, " A_", "Книга"));
            Assert.Equal("Одна таблица Excel: Книга.xlsx, листов: 2",
                ScheduleExportViewModel.BuildOutputSummary(ScheduleExportViewModel.ModeExcelBook, 2, " A_", " Книга "));
            var used = FileNames.CreateNameSet();
            string folder = Path.Combine(Path.GetTempPath(), "alradex-schedules-" + Guid.NewGuid().ToString("N"));
            string first = FileNames.MakeUniquePath(folder, FileNames.SanitizeWithSuffix(" A_", "Двери/Окна"), ".csv", used);
            string second = FileNames.MakeUniquePath(folder, FileNames.SanitizeWithSuffix(" A_", "двери/окна"), ".csv", used);
            Assert.Equal(Path.Combine(folder, "A_Двери_Окна.csv"), first);
            Assert.Equal(Path.Combine(folder, "A_двери_окна" + Hidden.Bv() + 2 + Hidden.ar() + ".csv"), second);

            // The XML escapes and style fragments are hidden (blank): the writer stops before it opens the file.
            string book = Path.Combine(folder, "Книга.xlsx");
            Assert.Throws<ArgumentException>(() => SpreadsheetWriter.SaveWorkbook(new[] { table }, book, true));
            Assert.False(File.Exists(book));
        }

        [Fact]
        public void TheScheduleInTheActiveViewIsReadWithoutTitleOrFormattingWhenTheyAreOff()
        {
            var doc = new Document("Корпус");
            var doors = Doors(doc);
            var ui = new UIApplication(doc).Open(doc);
            Assert.Null(doc.ActiveView as ViewSchedule);

            ui.ActiveView = doors;

            var current = doc.ActiveView as ViewSchedule;
            Assert.Same(doors, current);
            var table = ScheduleReader.Read(current, false, false);
            Assert.Equal(new[] { "Марка", "Ширина", "Кол-во" }, Texts(table.Rows[0]));
            Assert.Equal(3, table.Rows.Count);
            Assert.False(table.Rows[0][0].Bold);
            Assert.Null(table.Rows[0][0].BackgroundHex);
        }

        [Fact]
        public void SetsAndConfigsAreSavedRenamedDeletedAndReadBack()
        {
            using (new TestProfile())
            {
                var settings = ScheduleSettingsStore.Load();
                Assert.Empty(settings.Sets);
                settings.Sets.Add(new ScheduleSet { Name = "Этаж 1", ScheduleNames = { "Двери", "Окна" } });
                settings.Sets.Add(new ScheduleSet { Name = "Этаж 2", ScheduleNames = { "Двери" } });
                settings.Configs.Add(new ExportConfig
                {
                    Name = "CSV", Folder = "/tmp/out", SeparateFiles = true, FilePrefix = "A_", FileName = "Книга",
                    Format = ExportFormat.Csv, ExportTitle = false, KeepFormatting = false
                });
                settings.Current = settings.Configs[0].Clone();
                settings.LastSetName = "Этаж 1";
                settings.LastConfigName = "CSV";
                settings.OpenFolder = OpenFolderMode.Never;
                ScheduleSettingsStore.Save(settings);

                var back = ScheduleSettingsStore.Load();
                Assert.Equal(new[] { "Этаж 1", "Этаж 2" }, back.Sets.Select(s => s.Name));
                Assert.Equal(new[] { "Двери", "Окна" }, back.Sets[0].ScheduleNames);
                var config = back.Configs.Single();
                Assert.Equal(new object[] { "CSV", "/tmp/out", true, "A_", "Книга", ExportFormat.Csv, false, false },
                    new object[] { config.Name, config.Folder, config.SeparateFiles, config.FilePrefix, config.FileName, config.Format, config.ExportTitle, config.KeepFormatting });
                Assert.Equal(ExportFormat.Csv, back.Current.Format);
                Assert.Equal(("Этаж 1", "CSV", OpenFolderMode.Never), (back.LastSetName, back.LastConfigName, back.OpenFolder));

                // Renaming into another set's name is refused; the set's own name in another case is not a clash.
                Assert.True(NameRules.ContainsName(back.Sets.Select(s => s.Name), "Этаж 1", " этаж 2 "));
                Assert.False(NameRules.ContainsName(back.Sets.Select(s => s.Name), "Этаж 1", "ЭТАЖ 1"));
                back.Sets[0].Name = "Подвал";
                back.Sets.RemoveAll(s => string.Equals(s.Name, "этаж 2", StringComparison.OrdinalIgnoreCase));
                ScheduleSettingsStore.Save(back);

                Assert.Equal(new[] { "Подвал" }, ScheduleSettingsStore.Load().Sets.Select(s => s.Name));
            }
        }

        [Fact]
        public void AddedRenamedAndDeletedSchedulesFollowAndACheckedDeletedOneIsSkippedAndNoted()
        {
            var doc = new Document("Корпус");
            var doors = doc.Add(new ViewSchedule { Name = "Двери" });
            var windows = doc.Add(new ViewSchedule { Name = "Окна" });
            var rows = ScheduleReader.Collect(doc).Select(v => new ScheduleItemViewModel(v, ScheduleReader.KindLabel(v))).ToList();
            rows[0].IsChecked = true;

            doc.Delete(doors.Id);
            windows.Name = "Окна и витражи";
            var walls = doc.Add(new ViewSchedule { Name = "Ведомость стен" });
            var set = new ChangeSet();
            set.Record(ChangeOps.Done, new[] { "Правка" }, 3, new[] { walls.Id.Value }, new[] { windows.Id.Value }, new[] { doors.Id.Value });
            var change = new ModelChange(doc, set);

            // As the view model's ModelChanged: the listed ids deleted and the schedules changed, merged within them.
            List<ElementId> deleted = change.DeletedOf(rows.Select(r => r.Id));
            List<ElementId> changed = change.ChangedOf(typeof(ViewSchedule));
            var touched = new HashSet<long>(deleted.Concat(changed).Select(ElementIds.Number));
            var reserve = new RowReserve<long, ScheduleItemViewModel>();
            var notice = ReturnNotes.Notice();
            var merged = RowSync.Merge(rows, changed.Select(id => doc.GetElement(id)).OfType<ViewSchedule>().Where(ScheduleReader.IsListed),
                touched, r => r.Key, v => ElementIds.Number(v.Id), v => new ScheduleItemViewModel(v, ScheduleReader.KindLabel(v)),
                (r, v) => r.Update(v, ScheduleReader.KindLabel(v)), reserve);

            Assert.Equal(new[] { "Окна и витражи", "Ведомость стен" }, merged.Rows.Select(r => r.Name));
            var gone = merged.Removed.Single();
            Assert.True(gone.IsChecked);
            Assert.Null(gone.Resolve(doc));
            Assert.True(reserve.Contains(gone.Key));
            notice.Gone(gone.Key, gone.Name, null);
            Assert.Equal("Спецификация «Двери» удалена в модели.", ReturnNotes.Toast(new[] { gone.Name }, notice.Back(new KeyValuePair<long, string>[0])));

            // The next export skips it and says so once.
            Assert.Equal("Спецификация «Двери» удалена в модели и пропущена.", ReturnNotes.Skipped(notice.TakeUntold()));
            Assert.Empty(notice.TakeUntold());
        }

        [Fact]
        public void OnlyUserSchedulesAreListedAndAOneColumnHeaderGetsATitleOfItsOwn()
        {
            var doc = new Document("Корпус");
            doc.Add(new ViewSchedule { Name = "Шаблон", IsTemplate = true });
            doc.Add(new ViewSchedule { Name = "Изменения", IsTitleblockRevisionSchedule = true });
            doc.Add(new ViewSchedule { Name = "Примечания", IsInternalKeynoteSchedule = true });
            doc.Add(new ViewSchedule { Name = "Вложенная", Definition = new ScheduleDefinition { IsEmbedded = true } });
            var materials = doc.Add(new ViewSchedule { Name = "Материалы", Definition = new ScheduleDefinition { IsMaterialTakeoff = true } });

            Assert.Equal(new[] { materials }, ScheduleReader.Collect(doc));
            Assert.Equal("Ведомость материалов", ScheduleReader.KindLabel(materials));

            // One column can't show a merge, so its name row stays an ordinary row.
            var header = materials.GetTableData().GetSectionData(SectionType.Header);
            header.SetCellText(0, 0, "Материалы");
            var table = ScheduleReader.Read(materials, true, true);
            Assert.Equal(new[] { "Материалы", "Материалы" }, table.Rows.Select(r => r[0].Text));
            Assert.True(table.Rows[0][0].Bold);
            Assert.False(table.Rows[1][0].Bold);
            Assert.Equal(0, ScheduleReader.Read(materials, false, true).Rows.Count(r => r[0].Bold));
        }

        [Fact]
        public void ASecondNameRowIsDroppedAndWhiteOrOneCellMergesAddNothing()
        {
            var doc = new Document("Корпус");
            var doors = Doors(doc);
            var header = doors.GetTableData().GetSectionData(SectionType.Header);
            header.SetCellText(1, 0, "ДВЕРИ");
            header.MergeCells(new TableMergedCell(1, 0, 1, 2));
            var body = doors.GetTableData().GetSectionData(SectionType.Body);
            body.MergeCells(new TableMergedCell(0, 1, 0, 1));
            body.SetCellStyle(0, 1, new TableCellStyle { BackgroundColor = new Color(255, 255, 255) });

            var table = ScheduleReader.Read(doors, true, true);

            Assert.Equal(" двери ", table.Rows[0][0].Text);
            Assert.Equal("Марка", table.Rows[1][0].Text);
            var plain = table.Rows[1][1];
            Assert.Equal((1, 1, false), (plain.ColSpan, plain.RowSpan, plain.Skip));
            Assert.Null(plain.BackgroundHex);
        }

        [Fact]
        public void OutputSummaryAndFileNamesFollowTheModeAndStaySafe()
        {
            Assert.Equal("Отметьте спеки для выгрузки", ScheduleExportViewModel.BuildOutputSummary(ScheduleExportViewModel.ModeCsvFiles, 0, "A", null));
            Assert.Equal("3 файлов Excel", ScheduleExportViewModel.BuildOutputSummary(ScheduleExportViewModel.ModeExcelSheets, 3, "  ", null));
            Assert.Equal("Одна таблица Excel: спецификация.xlsx, листов: 1", ScheduleExportViewModel.BuildOutputSummary("?", 1, null, " "));

            Assert.Equal("a_b", FileNames.SanitizeFileName(" a/b.. "));
            Assert.Equal(Hidden.Bu(), FileNames.SanitizeFileName(" . "));
            Assert.Equal(FileNames.MaxLength, FileNames.SanitizeFileName(new string('я', 200)).Length);
            var used = FileNames.CreateNameSet();
            FileNames.MakeUniquePath("out", "Двери", ".xlsx", used);
            Assert.Equal(Path.Combine("out", "Двери.csv"), FileNames.MakeUniquePath("out", "Двери", ".csv", used));
            Assert.Throws<ArgumentException>(() => SpreadsheetWriter.SaveWorkbook(new List<ScheduleTable>(), "out/none.xlsx", true));
        }

        [Fact]
        public void NamesOfSetsAreMadeUniqueAndABrokenSettingsFileGivesDefaults()
        {
            Assert.Equal(new[] { "A", "a" + Hidden.Bv() + 2 + Hidden.ar(), string.Empty, "B" },
                NameRules.MakeUniqueNames(new[] { " A", "a", null, "B" }));
            Assert.False(NameRules.ContainsName(new[] { "A" }, null, "  "));

            using (new TestProfile())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ScheduleSettingsStore.FilePath));
                File.WriteAllText(ScheduleSettingsStore.FilePath, "<ScheduleExportSettings><Sets>");
                var settings = ScheduleSettingsStore.Load();
                Assert.Empty(settings.Sets);
                Assert.Equal(OpenFolderMode.Ask, settings.OpenFolder);
            }
        }

        [Fact]
        public void NoticesNameUpToThreeSchedulesAndCountTheRest()
        {
            Assert.Null(ReturnNotes.Deleted(new string[0]));
            Assert.Equal("Спецификация «А» снова в модели.", ReturnNotes.Returned(new[] { "А" }));
            Assert.Equal("Пропущены спецификации, удалённые в модели: «А», «Б», «В» и ещё 2.",
                ReturnNotes.Skipped(new[] { "А", "Б", "В", "Г", "Д" }));
            Assert.Equal("Спецификации удалены в модели: «А», «Б». Спецификация «В» снова в модели.",
                ReturnNotes.Toast(new[] { "А", "Б" }, new[] { "В" }));
            Assert.Equal("Спецификация «В» снова в модели.", ReturnNotes.Toast(null, new[] { "В" }));
        }
    }
}
