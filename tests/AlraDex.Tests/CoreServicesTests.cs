using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using AlraDex.Core.Db;
using AlraDex.Core.Export;
using AlraDex.Core.Licensing;
using AlraDex.Core.Settings;
using AlraDex.Core.Telemetry;
using AlraDex.Core.Xlsx;
using MySqlConnector;
using Xunit;

namespace AlraDex.Tests
{
    public class CoreServicesTests
    {
        private static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), "alradex-test-" + Guid.NewGuid().ToString("N") + extension);
        }

        [Fact]
        public void XlsxReport_workbook_reads_back_through_both_readers()
        {
            string path = TempFile(".xlsx");
            try
            {
                var sheet = new XlsxReport.Sheet { Name = "Сводка" };
                sheet.Rows.Add(new XlsxReport.Row { Cells = { new XlsxReport.Cell { Text = "Заголовок", Kind = CellKind.Header, MergeAcross = 1 } } });
                sheet.Rows.Add(new XlsxReport.Row { Cells = { new XlsxReport.Cell { Text = "Стены" }, new XlsxReport.Cell { Number = 12.5 } } });
                XlsxReport.Write(new List<XlsxReport.Sheet> { sheet, new XlsxReport.Sheet { Name = "Сводка" } }, path);

                Assert.Equal(new[] { "Сводка", "Сводка (2)" }, XlsxReader.SheetNames(path));
                Dictionary<(int Row, string Column), string> cells = XlsxReader.ReadSheet(path, "сводка", out string note);
                Assert.Null(note);
                Assert.Equal("Стены", cells[(2, "A")]);
                Assert.Equal("12.5", cells[(2, "B")]);
                Assert.Equal(28, XlsxReader.ColToIndex("AB"));

                XlsxSheet read = XlsxWorkbookReader.ReadSheet(path, "Сводка", out string error);
                Assert.Null(error);
                XlsxCell header = read.Cells.Values.Single(c => c.Row == 1 && c.Col == 1);
                Assert.Equal("Заголовок", header.Text);
                Assert.True(header.Style.Bold);
                Assert.Contains(read.Merges, m => m.RowFrom == 1 && m.ColFrom == 1 && m.ColTo == 2);
                XlsxCell number = read.Cells.Values.Single(c => c.Row == 2 && c.Col == 2);
                Assert.True(number.IsNumber);
                Assert.Equal(12.5, number.Number);

                Assert.Null(XlsxReader.ReadSheet(path, "Нет такого", out note));
                Assert.NotNull(note);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void XlsxReader_finds_a_sheet_given_by_an_absolute_package_path()
        {
            string path = TempFile(".xlsx");
            try
            {
                var sheet = new XlsxReport.Sheet { Name = "Лист" };
                sheet.Rows.Add(new XlsxReport.Row { Cells = { new XlsxReport.Cell { Text = "Стены" } } });
                XlsxReport.Write(new List<XlsxReport.Sheet> { sheet }, path);
                using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Update))
                {
                    string name = "xl/_rels/workbook.xml.rels", xml;
                    using (var reader = new StreamReader(zip.GetEntry(name).Open())) xml = reader.ReadToEnd();
                    zip.GetEntry(name).Delete();
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write(xml.Replace("Target=\"worksheets/", "Target=\"/xl/worksheets/"));
                }
                Dictionary<(int Row, string Column), string> cells = XlsxReader.ReadSheet(path, "Лист", out string note);
                Assert.Null(note);
                Assert.Equal("Стены", cells[(1, "A")]);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Elapsed_formats_show_total_minutes_and_whole_seconds_under_the_fraction()
        {
            Assert.Equal("90:00", XlsxNumberFormat.Format(90 / 1440.0, "[mm]:ss", CultureInfo.InvariantCulture));
            Assert.Equal("0:00:01.60", XlsxNumberFormat.Format(1.6 / 86400, "[h]:mm:ss.00", CultureInfo.InvariantCulture));
        }

        [Fact]
        public void TableWriter_writes_csv_and_one_sheet_per_table()
        {
            string csv = TempFile(".csv"), xlsx = TempFile(".xlsx");
            try
            {
                var rows = new List<IList<string>> { new List<string> { "1;2", "он сказал \"да\"" } };
                TableWriter.WriteCsv(new List<string> { "A", "B" }, rows, csv);
                Assert.Equal("A;B\r\n\"1;2\";\"он сказал \"\"да\"\"\"\r\n", File.ReadAllText(csv));

                TableWriter.WriteXlsx(new List<TableWriter.Table>
                {
                    new TableWriter.Table { Name = "Квартиры", Header = new List<string> { "Номер" }, Rows = rows },
                    new TableWriter.Table { Name = "Помещения", Header = new List<string> { "Имя" } }
                }, xlsx);
                Assert.Equal(new[] { "Квартиры", "Помещения" }, XlsxReader.SheetNames(xlsx));
                var cells = XlsxReader.ReadSheet(xlsx, "Квартиры", out _);
                Assert.Equal("Номер", cells[(1, "A")]);
                Assert.Equal("1;2", cells[(2, "A")]);
            }
            finally
            {
                File.Delete(csv);
                File.Delete(xlsx);
            }
        }

        /// <summary>Runs where CI has started MariaDB (ALRADEX_TEST_DB); elsewhere it shows as skipped.</summary>
        [DatabaseFact]
        public void DbSchema_creates_what_is_missing_and_then_nothing()
        {
            string server = Environment.GetEnvironmentVariable("ALRADEX_TEST_DB");
            var builder = new MySqlConnectionStringBuilder(server);
            var settings = new DbSettings { Host = builder.Server, Port = (int)builder.Port, User = builder.UserID,
                Password = builder.Password, Database = "alradex_test_" + Guid.NewGuid().ToString("N").Substring(0, 8) };
            var table = new DbTable { Name = "history", PrimaryKey = "id" };
            table.Columns.Add(new DbColumn("id", "BIGINT NOT NULL AUTO_INCREMENT"));
            try
            {
                SchemaReport first = DbSchema.Ensure(settings, new[] { table });
                Assert.Null(first.Error);
                Assert.True(first.DatabaseCreated);
                Assert.Equal(new[] { "history" }, first.TablesCreated);

                table.Columns.Add(new DbColumn("model_name", "VARCHAR(255) NOT NULL DEFAULT ''"));
                table.Indexes["ix_model"] = new[] { "model_name" };
                SchemaReport second = DbSchema.Ensure(settings, new[] { table });
                Assert.Equal(new[] { "history.model_name" }, second.ColumnsAdded);
                Assert.Equal(new[] { "history.ix_model" }, second.IndexesAdded);
                Assert.False(DbSchema.Ensure(settings, new[] { table }).AnythingChanged);
            }
            finally
            {
                using (var connection = new MySqlConnection(DbSchema.ConnectionString(settings, false)))
                {
                    connection.Open();
                    new MySqlCommand("DROP DATABASE IF EXISTS `" + settings.Database + "`", connection).ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void DecidePaid_asks_for_sign_in_without_a_live_session()
        {
            var now = new DateTime(2026, 12, 15, 0, 0, 0, DateTimeKind.Utc);
            var active = new AccountState { State = SubscriptionState.Active, CheckedAtUtc = now };
            Assert.Equal(Subscription.PaidVerdict.SignInNeeded, Subscription.DecidePaid(null, now));
            // A cached Active state without a session (the session is kept only DPAPI-protected)
            // is not enough, whether the check succeeded or the session was rejected.
            Assert.Equal(Subscription.PaidVerdict.SignInNeeded, Subscription.DecidePaid(new SubscriptionOutcome { Ok = true, State = active }, now));
            Assert.Equal(Subscription.PaidVerdict.SignInNeeded, Subscription.DecidePaid(new SubscriptionOutcome { SessionExpired = true, State = active }, now));
        }

        [Fact]
        public void Offline_grace_counts_whole_days_and_distrusts_a_clock_set_back()
        {
            var checkedAt = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
            var state = new AccountState { CheckedAtUtc = checkedAt };
            Assert.Equal(int.MaxValue, new AccountState().DaysSinceCheck(checkedAt));
            Assert.Equal(14, state.DaysSinceCheck(checkedAt.AddDays(14.9)));
            Assert.True(state.DaysSinceCheck(checkedAt.AddDays(15)) > Subscription.OfflineGraceDays);
            state.SeeClock(checkedAt.AddDays(20));
            Assert.Equal(20, state.DaysSinceCheck(checkedAt.AddDays(19.5)));
            Assert.Equal(int.MaxValue, state.DaysSinceCheck(checkedAt.AddDays(10)));
        }

        [Fact]
        public void Seat_list_enrolls_up_to_the_limit_and_keeps_known_machines()
        {
            SeatList seats = SeatList.Parse(string.Empty);
            Assert.True(seats.TouchOrAdd("hw1", "PC-1", 2, "2026-12-01T00:00:00Z"));
            Assert.True(seats.TouchOrAdd("hw2", "PC-2", 2, "2026-12-01T00:00:00Z"));
            Assert.False(seats.TouchOrAdd("hw3", "PC-3", 2, "2026-12-01T00:00:00Z"));
            Assert.True(seats.TouchOrAdd("hw1", "PC-1", 2, "2026-12-02T00:00:00Z"));

            SeatList again = SeatList.Parse(seats.ToJson());
            Assert.Equal(2, again.Count);
            Assert.Equal("2026-12-01T00:00:00Z", again.Seats["hw1"].FirstSeen);
            Assert.Equal("2026-12-02T00:00:00Z", again.Seats["hw1"].LastSeen);
        }
    }

    [Collection("profile")]
    public class CoreServicesProfileTests
    {
        [Fact]
        public void Telemetry_queues_ndjson_lines_and_opting_out_clears_the_queue()
        {
            using (var profile = new TestProfile())
            {
                string queue = profile.PathOf("telemetry", "queue.ndjson");
                Telemetry.ActionResult("ModelExport", "export", "success", 12, 3);
                Spool.Stop();
                string line = File.ReadAllLines(queue).Single();
                Assert.StartsWith("{", line);
                Assert.Contains("\"event_type\":\"action_result\"", line);
                Assert.Contains("\"element_count\":3", line);

                Telemetry.Enabled = false;
                try
                {
                    Assert.False(File.Exists(queue));
                    Telemetry.AppError("ModelExport", "IOException");
                    Spool.Stop();
                    Assert.False(File.Exists(queue));
                }
                finally
                {
                    Telemetry.Enabled = true;
                }
            }
        }

        [Fact]
        public void Telemetry_queue_past_its_cap_keeps_the_newest_whole_lines()
        {
            using (var profile = new TestProfile())
            {
                string queue = profile.PathOf("telemetry", "queue.ndjson");
                Directory.CreateDirectory(Path.GetDirectoryName(queue));
                string old = "{\"event_type\":\"old\",\"pad\":\"" + new string('x', 100) + "\"}";
                File.WriteAllLines(queue, Enumerable.Repeat(old, 21000));
                Telemetry.AppError("ModelExport", "Newest");
                Spool.Stop();
                string[] lines = File.ReadAllLines(queue);
                Assert.True(new FileInfo(queue).Length <= 1024 * 1024);
                Assert.Contains("Newest", lines.Last());
                Assert.All(lines.Take(lines.Length - 1), l => Assert.Equal(old, l));
            }
        }

        [Fact]
        public void Settings_bundle_carries_settings_without_secrets_or_personal_files()
        {
            string bundle = Path.Combine(Path.GetTempPath(), "alradex-bundle-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                using (var source = new TestProfile())
                {
                    Directory.CreateDirectory(source.PathOf("presets"));
                    File.WriteAllText(source.PathOf("ribbon.txt"), "Ar");
                    File.WriteAllText(source.PathOf("presets", "tool.txt"), "Мой\tнабор");
                    File.WriteAllText(source.PathOf("history-db.xml"), "<DbSettings><Host>db</Host><PasswordProtected>c2VjcmV0</PasswordProtected></DbSettings>");
                    File.WriteAllText(source.PathOf("account.xml"), "<AccountState />");
                    SettingsBundle.Report saved = SettingsBundle.Save(bundle);
                    Assert.Null(saved.Problem);
                    Assert.Equal(3, saved.Files);
                    Assert.Equal(1, saved.Cleaned);
                }
                using (var target = new TestProfile())
                {
                    Assert.Equal(new[] { "history-db.xml", "presets/tool.txt", "ribbon.txt" }, SettingsBundle.Peek(bundle, out string problem));
                    Assert.Null(problem);
                    Assert.Equal(3, SettingsBundle.Apply(bundle).Files);
                    Assert.Equal("Мой\tнабор", File.ReadAllText(target.PathOf("presets", "tool.txt")));
                    Assert.Equal("<DbSettings><Host>db</Host><PasswordProtected></PasswordProtected></DbSettings>", File.ReadAllText(target.PathOf("history-db.xml")));
                    Assert.False(File.Exists(target.PathOf("account.xml")));

                    using (ZipArchive zip = ZipFile.Open(bundle, ZipArchiveMode.Update)) zip.CreateEntry("../outside.xml");
                    Assert.Equal(3, SettingsBundle.Peek(bundle, out problem).Count);
                    using (ZipArchive zip = ZipFile.Open(bundle, ZipArchiveMode.Update)) zip.GetEntry("alradex-profile.txt").Delete();
                    Assert.NotNull(SettingsBundle.Apply(bundle).Problem);
                }
            }
            finally
            {
                File.Delete(bundle);
            }
        }
    }
}
