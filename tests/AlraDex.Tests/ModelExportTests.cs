using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AlraDex.Core;
using AlraDex.Core.Xlsx;
using AlraDex.ModelExport;
using AlraDex.ModelExport.Models;
using AlraDex.ModelExport.Services;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ExportCore;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 025, «Экспорт моделей»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class ModelExportTests : IDisposable
    {
        private static readonly Category Walls = new Category(BuiltInCategory.OST_Walls, "Стены");
        private static readonly Category Rooms = new Category(BuiltInCategory.OST_Rooms, "Помещения");
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "alradex-025-" + Guid.NewGuid().ToString("N"));

        public ModelExportTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            try { Directory.Delete(_folder, true); } catch { }
        }

        /// <summary>
        /// A model «Корпус» with a Revit link, a placed and an unplaced room, an empty sheet, an
        /// unused material, a 3D view type and two walls (one with its «Марка» filled).
        /// </summary>
        private static Document Model(string title)
        {
            var doc = new Document(title);
            var linkType = doc.Add(new RevitLinkType { Name = "АР.rvt" });
            doc.Add(new RevitLinkInstance(new Document("АР")) { TypeId = linkType.Id });
            doc.Add(new Room { Name = "Холл", Category = Rooms, Location = new LocationPoint(XYZ.Zero) });
            doc.Add(new Room { Name = "Неразмещённое", Category = Rooms });
            doc.Add(new ViewSheet { Name = "Пустой", SheetNumber = "1" });
            doc.Add(new Material { Name = "Лишний" });
            doc.Add(new ViewFamilyType(ViewFamily.ThreeDimensional));
            doc.Add(new Element { Name = "Стена 1", Category = Walls }).SetParameter("Марка", "С1");
            doc.Add(new Element { Name = "Стена 2", Category = Walls });
            return doc;
        }

        private ExportSettings Settings()
        {
            // Cleanup stays off: its view groups' table (App.ViewTypes) is built from hidden view-type
            // names, blank here, and does not initialise; the cleanup's link step has its own test.
            var s = new ExportSettings { OutputFolder = _folder, ExportRvt = true, ExportNwc = true, ExportIfc = true, CleanupEnabled = false };
            s.Nwc.ScopeView = false;
            return s;
        }

        /// <summary>The batch as the run command gives it: in a Revit turn through the work queue.</summary>
        private static List<PublishItemResult> RunInRevit(ModelExporter exporter, UIApplication uiapp, List<string> sources,
            ExportSettings settings, Action<string> log, Func<bool> cancel)
        {
            List<PublishItemResult> results = null;
            RevitQueue.Start();
            try
            {
                RevitQueue.Post(app => results = exporter.Run(sources, settings, log, cancel), "выгрузка моделей");
                ExternalEvent.RunPending(uiapp);
            }
            finally { RevitQueue.Stop(); }
            return results;
        }

        private static string Status(ReportService report, string check) =>
            report.Rows.First(r => r[1].StartsWith(check, StringComparison.Ordinal))[2];

        // ---- the ribbon ----

        [Fact]
        public void Module_puts_the_export_and_the_check_buttons_each_naming_its_command()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new ModelExportModule().Register(app, "AlraDex");

            var panels = app.GetRibbonPanels("AlraDex");
            foreach (string title in new[] { "Выдача", "Проверка" })
            {
                var button = (PushButton)panels.Single(p => p.Title == title).GetItems().Single();
                Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(ModelExportModule).Assembly.GetType(button.ClassName, true)));
            }
        }

        // ---- job 1: batch export ----

        [Fact]
        public void Batch_opens_saves_rvt_and_exports_nwc_and_ifc_with_the_report_step()
        {
            string source = Path.Combine(_folder, "src", "Корпус.rvt");
            var doc = Model("Корпус");
            var uiapp = new UIApplication(new Application());
            uiapp.Application.ModelFiles[source] = doc;
            var settings = Settings();
            var report = new ReportService(settings.Report);
            var exporter = new ModelExporter(uiapp) { ReportStep = (d, step) => report.CheckModel(d, step) };
            var log = new List<string>();

            var result = RunInRevit(exporter, uiapp, new List<string> { source }, settings, log.Add, () => false).Single();

            Assert.True(result.Ok, result.Error);
            Assert.Empty(result.Warnings);
            Assert.Equal(Path.Combine(_folder, "RVT", "Корпус.rvt"), result.SavedRvtPath);
            Assert.True(File.Exists(result.SavedRvtPath));
            Assert.True(File.Exists(Path.Combine(_folder, "NWC", "Корпус.nwc")));
            Assert.True(File.Exists(Path.Combine(_folder, "IFC", "Корпус.ifc")));
            Assert.False(doc.IsValidObject);
            Assert.Equal("Корпус", report.Facts.Single().Model);
        }

        [Fact]
        public void Cleanup_deletes_the_revit_links_with_their_type_in_the_opened_copy()
        {
            var doc = Model("Корпус");
            var uiapp = new UIApplication(doc);
            int left = -1;
            RevitQueue.Start();
            try
            {
                RevitQueue.Post(app => left = CleanupService.DeleteRvtLinks(doc, null), "очистка");
                ExternalEvent.RunPending(uiapp);
            }
            finally { RevitQueue.Stop(); }

            Assert.Equal(0, left);
            Assert.DoesNotContain(new FilteredElementCollector(doc).ToElements(), e => e is RevitLinkType || e is RevitLinkInstance);
        }

        [Fact]
        public void Batch_reports_a_model_that_fails_with_a_hint_and_goes_on_until_cancelled()
        {
            string good = Path.Combine(_folder, "Б.rvt");
            var uiapp = new UIApplication(new Application());
            uiapp.Application.ModelFiles[good] = Model("Б");
            var settings = Settings();
            settings.ExportNwc = settings.ExportIfc = false;
            var runs = 0;

            var results = RunInRevit(new ModelExporter(uiapp), uiapp, new List<string> { Path.Combine(_folder, "Нет.rvt"), good, good }, settings, null, () => runs++ >= 2);

            Assert.Equal(2, results.Count);
            Assert.False(results[0].Ok);
            Assert.False(string.IsNullOrEmpty(results[0].Error));
            Assert.Equal(ExportHints.Generic, results[0].Hint);
            Assert.True(results[1].Ok, results[1].Error);
        }

        [Fact]
        public void Batch_without_the_navisworks_exporter_warns_and_keeps_the_other_outputs()
        {
            string source = Path.Combine(_folder, "В.rvt");
            var uiapp = new UIApplication(new Application());
            uiapp.Application.ModelFiles[source] = Model("В");
            OptionalFunctionalityUtils.NavisworksExporterInstalled = false;
            try
            {
                var result = RunInRevit(new ModelExporter(uiapp), uiapp, new List<string> { source }, Settings(), null, null).Single();

                Assert.True(result.Ok, result.Error);
                Assert.Single(result.Warnings, w => w.StartsWith("NWC", StringComparison.Ordinal));
                Assert.True(File.Exists(Path.Combine(_folder, "IFC", "В.ifc")));
            }
            finally
            {
                OptionalFunctionalityUtils.NavisworksExporterInstalled = true;
            }
        }

        [Fact]
        public void Naming_stops_a_run_without_format_with_a_blank_own_folder_or_with_a_copy_onto_its_source()
        {
            var s = Settings();
            Assert.Null(ExportNaming.Validate(s, out string common));
            Assert.Null(common);

            s.Rvt.CreateSubfolder = s.Nwc.CreateSubfolder = s.Ifc.CreateSubfolder = false;
            Assert.Null(ExportNaming.Validate(s, out common));
            Assert.Contains(_folder, common);

            s.Rvt.UseOwnFolder = true;
            Assert.NotNull(ExportNaming.Validate(s, out _));

            s.ExportRvt = s.ExportNwc = s.ExportIfc = false;
            Assert.NotNull(ExportNaming.Validate(s, out _));

            var t = Settings();
            t.Rvt.CreateSubfolder = false;
            string source = Path.Combine(_folder, "Г.rvt");
            Assert.NotNull(ExportNaming.Validate(t, source, "Г", new[] { source }));
            Assert.Null(ExportNaming.Validate(t, source, "Г (2)", new[] { source }));
        }

        [Fact]
        public void Naming_takes_the_model_name_from_local_and_server_paths_and_puts_each_format_in_its_folder()
        {
            Assert.Equal("Корпус", ExportNaming.FileName(@"C:\Проект\Корпус.rvt"));
            Assert.Equal("Корпус", ExportNaming.FileName("RSN://srv/Проект/Корпус.rvt"));
            Assert.Equal("Корпус_1", ModelExporter.SafeName("RSN://srv/Корпус_1.rvt"));

            var s = Settings();
            s.Ifc.UseOwnFolder = true;
            s.Ifc.OwnFolder = Path.Combine(_folder, "ifc-out");
            s.Ifc.CreateSubfolder = false;
            Assert.Equal(Path.Combine(_folder, "NWC"), ExportNaming.FolderFor(s, ModelFormat.Nwc));
            Assert.Equal(s.Ifc.OwnFolder, ExportNaming.FolderFor(s, ModelFormat.Ifc));
        }

        // ---- job 2: the check of the open model ----

        private string Matrix()
        {
            string path = Path.Combine(_folder, "матрица.xlsx");
            var sheet = new XlsxReport.Sheet { Name = "Матрица" };
            sheet.Rows.Add(new XlsxReport.Row { Cells = { new XlsxReport.Cell { Text = "Параметр" }, new XlsxReport.Cell { Text = "Стены" } } });
            sheet.Rows.Add(new XlsxReport.Row { Cells = { new XlsxReport.Cell { Text = "Марка" }, new XlsxReport.Cell { Text = "x" } } });
            XlsxReport.Write(new List<XlsxReport.Sheet> { sheet }, path);
            return path;
        }

        [Fact]
        public void Check_reports_base_point_size_warnings_families_and_fill_by_the_matrix_into_a_workbook()
        {
            var doc = Model("Корпус");
            doc.Add(new BasePoint { SharedPosition = new XYZ(10, 0, 0) });
            var family = doc.Add(new Family { Name = "Окно" });
            var symbol = doc.Add(new FamilySymbol { Name = "900", Family = family });
            doc.Add(new FamilyInstance { TypeId = symbol.Id });
            doc.AddWarning(new FailureMessage("Стены перекрываются"));
            doc.SaveAs(Path.Combine(_folder, "Корпус.rvt"), new SaveAsOptions());
            var settings = new ReportSettings
            {
                CheckBasePointNotZero = true, CheckFamilySize = true, MaxFamilySizeMb = 0, MaxFileSizeMb = 1,
                CheckParameterFill = true, MatrixTemplatePath = Matrix(), MatrixCategoryColumn = "A", MatrixFirstParamRow = 1,
                ReportFolder = _folder, OpenReportWhenDone = false,
            };
            var report = new ReportService(settings);

            report.CheckModel(doc, new PublishItemResult { SourcePath = doc.PathName, SavedRvtPath = doc.PathName, Ok = true });

            Assert.Equal("Норма", Status(report, "Размер файла"));
            Assert.Equal("Норма", Status(report, "Координаты проекта"));
            Assert.Equal("1", Status(report, "Предупреждения Revit"));
            Assert.Equal("Превышен", Status(report, "Семейство больше 0 МБ"));
            Assert.Equal("пустых: 1", Status(report, "Параметр «Марка» (Стены)"));
            var fill = report.Facts.Single().Fills.Single();
            Assert.Equal(2, fill.Total);
            string saved = report.Save(null);
            Assert.EndsWith(".xlsx", saved);
            Assert.True(File.Exists(saved));
            Assert.Null(report.SaveError);
        }

        [Fact]
        public void Check_without_a_readable_matrix_reports_the_error_and_writes_the_rows_as_csv()
        {
            var doc = Model("Корпус");
            var report = new ReportService(new ReportSettings
            {
                CheckBasePointNotZero = true, CheckParameterFill = true, MatrixTemplatePath = Path.Combine(_folder, "нет.xlsx"), ReportFolder = _folder,
            });

            report.CheckModel(doc, new PublishItemResult { SourcePath = "Корпус.rvt" });

            Assert.Equal("Ошибка", Status(report, "Матрица параметров"));
            Assert.Equal("Равны нулю", Status(report, "Координаты проекта"));
            string csv = report.SaveCsv(null);
            byte[] bytes = File.ReadAllBytes(csv);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
            Assert.StartsWith("Модель;Проверка;Статус;Детали", Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        }

        [Fact]
        public void Report_tones_grade_fill_warnings_problems_and_status_words()
        {
            Assert.Equal(App.CheckStatus.Good, ReportTones.Fill(99.96));
            Assert.Equal(App.CheckStatus.Warn, ReportTones.Fill(50));
            Assert.Equal(App.CheckStatus.Bad, ReportTones.Fill(49.9));
            Assert.Equal(App.CheckStatus.None, ReportTones.Warnings(-1));
            Assert.Equal(App.CheckStatus.Bad, ReportTones.Warnings(500));
            Assert.Equal(App.CheckStatus.Warn, ReportTones.Problems(5));
            Assert.Equal(App.CheckStatus.Bad, ReportTones.Status("Превышен"));
            Assert.Equal(App.CheckStatus.None, ReportTones.Status("прочитана"));
            Assert.Equal(App.CheckStatus.Warn, ReportTones.Status("пустых: 3"));

            var book = AlraDex.ModelExport.Views.ReportBookResult.From(
                new List<string[]> { new[] { "М", "Размер файла", "Превышен", "" }, new[] { "М", "Координаты проекта", "Норма", "" } },
                new List<ReportService.ModelFacts> { new ReportService.ModelFacts { Warnings = 3 } });
            Assert.Equal(App.CheckStatus.Bad, book.Row(App.ExportSection.File));
            Assert.Equal(App.CheckStatus.Good, book.Row(App.ExportSection.Coordinates));
            Assert.Equal(App.CheckStatus.Warn, book.Warnings);
            Assert.Equal(App.CheckStatus.Warn, book.Problems);
        }

        // ---- job 3: settings and profiles ----

        [Fact]
        public void Settings_and_profiles_are_saved_and_read_back_and_old_fields_migrated()
        {
            using (new TestProfile())
            {
                var s = Settings();
                s.LastProfile = "Выдача";
                Assert.True(SettingsStore.Save(s));
                Assert.Equal("Выдача", SettingsStore.Load().LastProfile);

                var profiles = new List<ExportProfile>
                {
                    new ExportProfile { Name = "АР", Settings = new ExportSettings { ExportViewName = "Navis", LinkWorksetMasks = "*Связи*" } },
                    new ExportProfile { Name = " ар ", Settings = new ExportSettings() },
                };
                Assert.True(SettingsStore.SaveProfiles(profiles));
                var read = SettingsStore.ReadProfiles();

                Assert.Equal(ProfilesState.Ok, read.State);
                var only = Assert.Single(read.Items);
                Assert.Equal("Navis", only.Settings.Nwc.ViewName);
                Assert.Equal("Navis", only.Settings.Ifc.ViewName);
                Assert.Equal("*Связи*", only.Settings.Cleanup.LinkWorksetMasks);
            }
        }

        [Fact]
        public void Profiles_rename_and_delete_work_on_the_stored_list_and_the_schedule_queue_follows()
        {
            using (new TestProfile())
            {
                Assert.True(SettingsStore.SaveProfiles(new List<ExportProfile> { new ExportProfile { Name = "АР" }, new ExportProfile { Name = "КР" } }));
                var queue = new List<string> { "АР", "КР" };
                string next = null;

                var write = SettingsStore.UpdateProfiles(null, items =>
                {
                    items.Single(p => p.Name == "АР").Name = "АР-выдача";
                    next = App.TextLists.GetAdjacentItem(items.Select(p => p.Name).ToList(), "КР");
                    items.RemoveAll(p => p.Name == "КР");
                    return true;
                });
                Assert.True(App.TextLists.ReplaceItem(queue, "АР", "АР-выдача"));
                Assert.True(App.TextLists.RemoveMatching(queue, "КР"));

                Assert.Equal(new[] { "АР-выдача" }, write.Items.Select(p => p.Name));
                Assert.Equal("АР-выдача", next);
                Assert.Equal(new[] { "АР-выдача" }, queue);
                // The backup's suffix is hidden (blank): the backup is the file itself, so this
                // second write is refused and the file it would replace is gone (README).
                Assert.False(write.Saved);
                Assert.False(File.Exists(SettingsStore.ProfilesPath));
            }
        }

        [Fact]
        public void A_torn_profiles_file_reads_as_unreadable_and_is_set_aside_before_it_is_written()
        {
            using (new TestProfile())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsStore.ProfilesPath));
                File.WriteAllText(SettingsStore.ProfilesPath, "<ExportProfiles><Items>");

                Assert.Equal(ProfilesState.Unreadable, SettingsStore.ReadProfiles().State);
                var write = SettingsStore.UpdateProfiles(new List<ExportProfile> { new ExportProfile { Name = "АР" } }, items => true);

                Assert.Equal("<ExportProfiles><Items>", File.ReadAllText(write.SetAside));
                Assert.Equal("АР", write.Items.Single().Name);
            }
        }

        // ---- job 4: the schedule ----

        [Fact]
        public void Schedule_days_read_as_iso_numbers_and_a_slot_over_an_hour_late_is_missed()
        {
            // The start time's patterns are hidden (blank), so no run time is computed here: the
            // day set and the missed-slot rule are what the schedule's next runs rest on.
            Assert.Equal(new HashSet<DayOfWeek> { DayOfWeek.Monday, DayOfWeek.Sunday }, ScheduleCalculator.ParseDays("1,7,9"));
            Assert.Equal("17", ScheduleCalculator.FormatDays(new[] { DayOfWeek.Sunday, DayOfWeek.Monday }));

            var nine = new DateTime(2026, 12, 14, 9, 0, 0);
            var hour = TimeSpan.FromHours(1);
            Assert.False(ScheduleCalculator.IsOverdue(nine.AddHours(1), nine, hour));
            Assert.True(ScheduleCalculator.IsOverdue(nine.AddMinutes(61), nine, hour));
            Assert.Equal(nine, ScheduleCalculator.PickLastRun(nine.AddMinutes(30), nine, nine.AddDays(1), hour));
            Assert.Equal(nine.AddDays(1), ScheduleCalculator.PickLastRun(nine.AddHours(2), nine, nine.AddDays(1), hour));
        }

        [Fact]
        public void Schedule_lock_tells_this_session_from_another_and_a_dead_or_silent_owner()
        {
            using (new TestProfile())
            {
                var mine = ScheduleStore.Mine(DateTime.Now.AddHours(1), "2024");
                Assert.True(ScheduleStore.Save(mine));
                var read = ScheduleStore.Load();
                Assert.True(ScheduleStore.OwnedByMe(read));
                Assert.True(ScheduleStore.OwnerAlive(read));

                read.OwnerPid = int.MaxValue;
                Assert.False(ScheduleStore.OwnedByMe(read));
                Assert.False(ScheduleStore.OwnerAlive(read));

                Assert.True(ScheduleStore.Clear());
                Assert.False(ScheduleStore.Load().Armed);
                Assert.False(ScheduleStore.OwnerAlive(ScheduleStore.Load()));
            }
        }

        // The schedule window (WPF, checked by reading): each resource its constructor looks up is
        // a style of the built XAML for the control it is given to.
        [Fact]
        public void Schedule_window_holds_the_day_button_style_that_its_constructor_looks_up()
        {
            string views = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(views, "AlraDex.sln"))) views = Path.GetDirectoryName(views.TrimEnd('/'));
            views = Path.Combine(views, "025_AlraDex", "src", "AlraDex", "ModelExport", "Views");
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            Dictionary<string, string> styles = XDocument.Load(Path.Combine(views, "ScheduleWindow.2.xaml")).Descendants()
                .Where(e => e.Attribute(x + "Key") != null).ToDictionary(e => (string)e.Attribute(x + "Key"), e => (string)e.Attribute("TargetType"));
            string code = File.ReadAllText(Path.Combine(views, "ScheduleWindow.cs"));

            var looked = Regex.Matches(code, "FindResource\\(\"(\\w+)\"\\)").Select(m => m.Groups[1].Value).ToList();

            Assert.Equal(new[] { "DayToggle" }, looked);
            Assert.Equal("ToggleButton", styles["DayToggle"]);
            Assert.Contains("new System.Windows.Controls.Primitives.ToggleButton", code);
        }
    }
}
