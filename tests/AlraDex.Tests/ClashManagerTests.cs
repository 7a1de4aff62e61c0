using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using AlraDex.ClashManager.Models;
using AlraDex.ClashManager.Services;
using AlraDex.Core;
using AlraDex.Core.Elements;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClashReporting;
using MySqlConnector;
using Xunit;
using AlraDex.Core.Db;

namespace AlraDex.Tests
{
    /// <summary>A test on the MariaDB that CI starts (ALRADEX_TEST_DB); without that variable it is reported as skipped.</summary>
    public sealed class DatabaseFactAttribute : FactAttribute
    {
        public DatabaseFactAttribute()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ALRADEX_TEST_DB"))) Skip = "ALRADEX_TEST_DB is not set: no database to test against";
        }
    }

    [Collection("profile")]
    public class ClashManagerTests
    {
        private static string Temp(string name, string text)
        {
            string folder = Path.Combine(Path.GetTempPath(), "alradex-clash-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static ClashResult Clash(string name, long a, string aFile, long b, string bFile, string layer = null)
        {
            var clash = new ClashResult { Guid = name, Name = name, TestName = "T1" };
            clash.FirstParticipant = new ClashElement { ElementId = a, SourceFile = aFile, Layer = layer };
            clash.SecondParticipant = new ClashElement { ElementId = b, SourceFile = bFile };
            return clash;
        }

        [Fact]
        public void The_module_is_found_at_start_and_its_button_names_its_command()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            AlraDexApplication.Modules().OfType<AlraDex.ClashManager.ClashManagerModule>().Single().Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Проверка").GetItems().Single();
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(AlraDexApplication).Assembly.GetType(button.ClassName, true)));
        }

        // Job 1: Russian and English names, the batch's units over the root's, groups, the limit, a broken file.
        [Fact]
        public void XmlReport_is_read_with_ids_files_units_and_limit()
        {
            string path = Temp("r.xml", "<exchange units=\"ft\"><batchtest units=\"m\"><clashtest name=\"Т\"><clashgroup name=\"Этаж 1\">"
                + "<clashresult name=\"К1\" distance=\"-0.05\"><clashpoint><pos3f x=\"1\" y=\"0\" z=\"0\"/></clashpoint><clashobjects>"
                + "<clashobject><layer>L1</layer><smarttags><smarttag><name>ID объекта</name><value>55</value></smarttag>"
                + "<smarttag><name>Файл источника</name><value>D:/x/ОВ.rvt</value></smarttag></smarttags></clashobject>"
                + "<clashobject><objectattribute><name>Element ID</name><value>66</value></objectattribute>"
                + "<pathlink><node>C:/m/Arch.rvt</node><node>Wall</node></pathlink></clashobject></clashobjects></clashresult>"
                + "</clashgroup><clashresult name=\"К2\"/><clashresult name=\"К3\"/></clashtest></batchtest></exchange>");

            ClashReport report = NavisworksXmlReader.Read(path, 2, out int total);

            Assert.Equal((3, 2), (total, report.TotalCount));
            ClashResult item = report.AllItems.First();
            Assert.Equal((55L, "ОВ.rvt", "L1", "Этаж 1"), (item.FirstParticipant.ElementId.Value, item.FirstParticipant.SourceFile, item.FirstParticipant.Layer, item.GroupName));
            Assert.Equal((66L, "Arch.rvt", "Wall"), (item.SecondParticipant.ElementId.Value, item.SecondParticipant.SourceFile, item.SecondParticipant.Name));
            Assert.Equal((-50.0, 3.2808), (Math.Round(item.DistanceMm.Value, 6), Math.Round(item.PointX, 4)));
            File.WriteAllText(path, "<exchange><batchtest>");
            Assert.Throws<XmlException>(() => NavisworksXmlReader.Read(path, 0, out _));
            Assert.Throws<FileNotFoundException>(() => NavisworksXmlReader.Read(path + ".gone"));
        }

        // Job 2: the clash database read through the connection from config.json; a refused connection.
        private static void Insert(MySqlConnection connection, string table, params object[][] rows)
        {
            foreach (object[] row in rows)
            {
                var command = new MySqlCommand("INSERT INTO " + table + " VALUES (" + string.Join(", ", row.Select((_, i) => "@p" + i)) + ")", connection);
                for (int i = 0; i < row.Length; i++) command.Parameters.AddWithValue("@p" + i, row[i]);
                command.ExecuteNonQuery();
            }
        }

        [DatabaseFact]
        public void Database_snapshot_is_read_with_tests_results_and_objects()
        {
            var builder = new MySqlConnectionStringBuilder(Environment.GetEnvironmentVariable("ALRADEX_TEST_DB"));
            string name = "alradex_clash_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string config = Temp("config.json", "{\"clashDatabase\":{\"Host\":\"" + builder.Server + "\",\"Port\":" + builder.Port
                + ",\"User\":\"" + builder.UserID + "\",\"password\":\"" + builder.Password + "\",\"Name\":\"" + name + "\"}}");
            DbSettings db = DbConfigLoader.ReadDbSettings(config);
            builder.Database = string.Empty;
            using (var connection = new MySqlConnection(builder.ConnectionString))
            {
                connection.Open();
                try
                {
                    new MySqlCommand("CREATE DATABASE `" + name + "`; USE `" + name + "`;"
                        + "CREATE TABLE clash_snapshots (id INT PRIMARY KEY, project_id INT, project_name VARCHAR(100), captured_at DATETIME, nwf_filename VARCHAR(100), units VARCHAR(10), total_count INT, active_count INT, resolved_count INT);"
                        + "CREATE TABLE clash_tests (id INT PRIMARY KEY, snapshot_id INT, name VARCHAR(100), test_type VARCHAR(20), status VARCHAR(20));"
                        + "CREATE TABLE clash_results (id BIGINT PRIMARY KEY, test_id INT, name VARCHAR(100), guid VARCHAR(40), status VARCHAR(20), distance DOUBLE, description TEXT, point_x DOUBLE, point_y DOUBLE, point_z DOUBLE, grid_location VARCHAR(40), created_at_native DATETIME);"
                        + "CREATE TABLE clash_objects (result_id BIGINT, object_role INT, revit_element_id BIGINT, layer VARCHAR(40), source_file VARCHAR(100));", connection).ExecuteNonQuery();
                    Insert(connection, "clash_snapshots", new object[] { 1, 7, "Tower", new DateTime(2026, 1, 1, 10, 0, 0), "a.nwf", "m", 2, 2, 0 }, new object[] { 2, 7, "Tower", new DateTime(2026, 2, 1, 10, 0, 0), "b.nwf", "m", 3, 3, 0 });
                    Insert(connection, "clash_tests", new object[] { 1, 2, "Ducts", "hard", "ok" }, new object[] { 2, 2, "Pipes", "hard", "ok" });
                    Insert(connection, "clash_results", new object[] { 10, 1, "C1", "g1", "new", -0.04, null, 1, 2, 3, "A-1", null },
                        new object[] { 11, 1, "C2", "g2", "new", -0.01, null, null, null, null, null, null }, new object[] { 12, 2, "C3", "g3", "new", -0.02, null, null, null, null, null, null });
                    Insert(connection, "clash_objects", new object[] { 10, 1, 501, "L1", "Host.rvt" }, new object[] { 10, 2, 602, "L1", "Arch.rvt" });

                    Assert.Null(ZalviNexDatabase.TestConnection(db));
                    ProjectSnapshot project = Assert.Single(ZalviNexDatabase.Projects(db));
                    Assert.Equal((7, 3), (project.ProjectId, project.LastTotal));
                    CaptureSnapshot snapshot = ZalviNexDatabase.Snapshots(db, 7).First();
                    Assert.Equal(2, snapshot.Id);
                    List<TestSummary> tests = ZalviNexDatabase.Tests(db, 2);
                    Assert.Equal(new[] { ("Ducts", 2), ("Pipes", 1) }, tests.Select(t => (t.Name, t.Total)));

                    ClashReport report = ZalviNexDatabase.LoadResults(db, project, snapshot, tests.Take(1).ToList(), 1, out int available);

                    Assert.Equal((2, ExportFormat.Telretia), (available, report.Source));
                    ClashResult clash = report.AllItems.Single();
                    Assert.Equal(("C1", -40.0, 501L, "Arch.rvt"), (clash.Name, Math.Round(clash.DistanceMm.Value, 6), clash.FirstParticipant.ElementId.Value, clash.SecondParticipant.SourceFile));
                }
                finally
                {
                    new MySqlCommand("DROP DATABASE IF EXISTS `" + name + "`", connection).ExecuteNonQuery();
                }
            }
            db.Port = 1;
            Assert.NotNull(ZalviNexDatabase.TestConnection(db));
            Assert.Throws<MySqlException>(() => ZalviNexDatabase.Projects(db));
        }

        // Job 3: review state saved beside the report and read back; a held file refuses the next writer.
        [Fact]
        public void Review_state_is_saved_and_read_back_and_a_held_file_refuses_writing()
        {
            using (new TestProfile())
            {
                var report = new ClashReport { Source = ExportFormat.Xml, SourcePath = Temp("Tower.xml", "<x/>") };
                string path = IssueFileStore.ResolveFileName(report, null, out string problem);
                Assert.Null(problem);
                Assert.Equal(Path.Combine(Path.GetDirectoryName(report.SourcePath), "Tower.zalvinex.json"), path);
                var row = new IssueItem(Clash("k1", 1, "A", 2, "B"), null);
                row.SetState(ClashState.InWork, "ann");
                row.Comment = "move pipe";
                row.Assignee = "bob";

                Assert.Null(ClashStateStore.Save(path, "Tower", new[] { row.ToData() }, new HashSet<string> { "k1" }));
                ReviewItem read = IssueFileStore.LoadIssues(path).Records["k1"];

                Assert.Equal(("InWork", "move pipe", "bob", "ann"), (read.state, read.comment, read.assignee, read.author));
                Assert.Equal(ClashState.InWork, new IssueItem(row.Item, read).State);
                using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    Assert.NotNull(ClashStateStore.Save(path, "Tower", new[] { row.ToData() }, null));
                }
            }
        }

        // A state file caught half-written is not saved over, so the colleagues' records in it stay.
        [Fact]
        public void Review_state_is_not_saved_over_a_state_file_that_does_not_read()
        {
            string torn = "{\"items\":[{\"key\":\"k2\",\"state\":\"Done\"";
            string path = Temp("Tower.zalvinex.json", torn);
            var row = new IssueItem(Clash("k1", 1, "A", 2, "B"), null);

            Assert.NotNull(ClashStateStore.Save(path, "Tower", new[] { row.ToData() }, new HashSet<string> { "k1" }));
            Assert.Equal(torn, File.ReadAllText(path));
        }

        // Job 4: "new since last load" marks per state file.
        [Fact]
        public void New_marks_are_the_keys_added_since_the_last_load()
        {
            string book = ClashSeenBook.PathFor(Path.GetDirectoryName(Temp("x", "")), "C:\\s\\Tower.zalvinex.json");

            Assert.Null(ClashSeenBook.Advance(book, new[] { "a", "b" }));
            Assert.Equal(new[] { "c" }, ClashSeenBook.Advance(book, new[] { "a", "b", "c" }));
            Assert.Equal(new[] { "c" }, ClashSeenBook.Advance(book, new[] { "a", "b", "c" }));
        }

        // Job 5: filter, group, sort, search and presets.
        [Fact]
        public void Rows_are_filtered_grouped_sorted_and_kept_as_presets()
        {
            var mine = new IssueItem(Clash("k1", 1, "Host.rvt", 2, "Arch.rvt", "L2"), new ReviewItem { state = "InWork", assignee = "Ann", comment = "duct" }) { Order = 0 };
            var other = new IssueItem(Clash("k2", 3, "Arch.rvt", 4, "Arch.rvt", "L1"), null) { Order = 1 };
            mine.Item.DistanceMm = -10;
            other.Item.DistanceMm = -80;
            var rows = new List<IssueItem> { mine, other };
            var context = new ClashKeySet { Me = "ann", ThisModel = "Host", NewKeys = new HashSet<string> { "k2" } };

            Assert.Equal(new[] { mine }, rows.Where(r => RowQueries.MatchesFilter(r, new ClashFilter { OnlyMine = true, OnlyThisModel = true, Search = "DUCT" }, context)));
            Assert.Equal(new[] { other }, rows.Where(r => RowQueries.MatchesFilter(r, new ClashFilter { OnlyNew = true, MinDepthMm = 50 }, context)));
            Assert.Equal("L1", RowQueries.GetGroupKey(other, ReportColumn.Floor, 0));
            rows.Sort(new RowQueries.RowComparer(rows, ReportColumn.TestAndGroup, SortField.Depth));
            Assert.Equal(new[] { other, mine }, rows);

            var presets = new List<ClashFilter>();
            RowQueries.UpsertFilter(presets, "Mine", new ClashFilter { OnlyMine = true });
            RowQueries.UpsertFilter(presets, "mine", new ClashFilter { Search = "x" });
            Assert.Equal("x", Assert.Single(presets).Search);
            Assert.True(RowQueries.RemoveNamedFilter(presets, "MINE"));
        }

        // Job 6: the clash's elements shown in the host and a link, and the user's 3D view cropped to the clash.
        [Fact]
        public void Clash_elements_are_shown_and_the_users_view_is_cropped_to_them()
        {
            var doc = new Document("Host");
            var linkDoc = new Document("Arch");
            doc.Add(new ViewFamilyType(ViewFamily.ThreeDimensional));
            Element pipe = doc.Add(new Element { BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(1, 1, 1) } });
            Element wall = linkDoc.Add(new Element { BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(2, 1, 1) } });
            doc.Add(new RevitLinkInstance(linkDoc, Transform.CreateTranslation(new XYZ(10, 0, 0))));
            var uiapp = new UIApplication(doc);
            UIDocument uidoc = uiapp.ActiveUIDocument;
            ClashResult clash = Clash("k", pipe.Id.IntegerValue, "Host.rvt", wall.Id.IntegerValue, "Arch.rvt");
            var settings = new ClashManagerSettings { UserName = "ann", BoxMarginMm = 0, HideOthers = true };

            ClashActionResult shown = ClashViewService.ShowInModel(uidoc, clash, new ElementLocator(doc));
            Assert.True(shown.Ok, shown.Message);
            Assert.Equal(new[] { pipe.Id }, uidoc.ShownElementIds);

            ClashActionResult cropped = null;
            RevitQueue.Start();
            try
            {
                RevitQueue.Post(app => cropped = ClashViewService.OpenClippedView(uidoc, clash, new ElementLocator(doc), settings), "crop");
                ExternalEvent.RunPending(uiapp);
            }
            finally { RevitQueue.Stop(); }

            Assert.True(cropped.Ok, cropped.Message);
            View3D view = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Single();
            Assert.Equal("ZalviNex_ann", view.Name);
            Assert.Equal((0.0, 12.0), (view.GetSectionBox().Min.X, view.GetSectionBox().Max.X));
            Assert.Contains(pipe.Id, view.TemporaryIsolated);
        }

        // Job 7: participants checked against the model; gone clashes are the ones marked fixed.
        [Fact]
        public void Participants_are_checked_against_the_model_and_links()
        {
            var doc = new Document("Host");
            Element kept = doc.Add(new Element());
            Element removed = doc.Add(new Element());
            var link = new Document("Arch");
            Element linked = link.Add(new Element());
            var rows = new List<IssueItem>
            {
                new IssueItem(Clash("k1", kept.Id.IntegerValue, "Host.rvt", linked.Id.IntegerValue, "Arch.rvt"), null),
                new IssueItem(Clash("k2", removed.Id.IntegerValue, "Host.rvt", 99, "Arch.rvt"), null)
            };
            doc.Delete(removed.Id);
            Func<long, bool> inHost = id => doc.GetElement(ElementIds.From(id)) != null;
            Func<string, long, bool> inLink = (title, id) => link.GetElement(ElementIds.From(id)) != null;
            var matcher = new ElementMatcher();

            ChangeSet changes = matcher.Match(rows, ElementLocator.BaseName, new[] { "Host" }, new[] { "Arch" }, inHost, inLink, false);

            Assert.Equal((LinkStatus.Present, LinkStatus.Present), (rows[0].GetPresence(true), rows[0].GetPresence(false)));
            Assert.Equal((LinkStatus.Deleted, LinkStatus.GoneFromLink), (rows[1].GetPresence(true), rows[1].GetPresence(false)));
            Assert.Equal(2, changes.Gone.Count);
            matcher.ApplyPresence(inHost, true, new ChangeSet());
            Assert.Equal(LinkStatus.DeletedOrClosed, rows[1].GetPresence(true));
            Assert.Equal(new[] { rows[1] }, ClosureAnalyzer.BuildClosureReport(rows, new string[0]).Rows);
        }

        // Job 8: the export writes the rows shown, one line each.
        [Fact]
        public void Export_writes_one_line_per_row()
        {
            var row = new IssueItem(Clash("k1", 5, "Host.rvt", 6, "Arch.rvt"), new ReviewItem { state = "Fixed", comment = "a;b" });
            string path = Temp("e.csv", "");

            ClashManagerViewModel.WriteExport(new[] { row }, path);

            string[] lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("k1;T1;;k1;Fixed;;;\"a;b\";", lines[1]);
            Assert.EndsWith(";5;Host.rvt;6;Arch.rvt", lines[1]);
        }

        // Job 9: settings with their presets saved in the profile and read back; the database from config.json.
        [Fact]
        public void Settings_are_saved_and_read_back()
        {
            using (new TestProfile())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ClashManagerSettings.SettingsPath));
                var settings = new ClashManagerSettings { BoxMarginMm = 250, SharedFolder = "S:\\clash", TelretiaHost = "db.local", LoadLimit = 0 };
                settings.Presets.Add(new ClashFilter { Name = "Mine", OnlyMine = true });
                settings.Presets.Add(new ClashFilter { Name = " " });
                settings.Save();

                ClashManagerSettings read = ClashManagerSettings.Load();

                Assert.Equal((250.0, "S:\\clash", "db.local", 20000), (read.BoxMarginMm, read.SharedFolder, read.TelretiaHost, read.LoadLimit));
                Assert.True(Assert.Single(read.Presets).OnlyMine);
            }
            DbSettings db = DbConfigLoader.ReadDbSettings(Temp("config.json", "{\"clashDatabase\":{\"Host\":\"h\",\"User\":\"u\",\"Name\":\"clashes\"}}"));
            Assert.Equal(("h", 3307, "u", "clashes"), (db.Host, db.Port, db.User, db.Database));
            Assert.Null(DbConfigLoader.ReadDbSettings(Temp("config.json", "{\"other\":{}}")));
        }
    }
}
