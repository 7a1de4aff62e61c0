using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AlraDex.Core;
using AlraDex.Core.Db;
using AlraDex.ModelHistory;
using AlraDex.ModelHistory.Models;
using AlraDex.ModelHistory.Services;
using AlraDex.ModelHistory.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using ChangeTracking;
using ChangeTracking.B;
using MySqlConnector;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 026, «История модели»: its jobs on the Revit stand-in and MariaDB, then the rules they rest on.</summary>
    [Collection("profile")]
    public class ModelHistoryTests
    {
        private static readonly Category Walls = new Category(BuiltInCategory.OST_Walls, "Стены");
        private static readonly Category Tags = new Category(BuiltInCategory.OST_Dimensions, "Размеры", CategoryType.Annotation);

        /// <summary>A workshared model «Tower» (central //srv/Tower.rvt), active in Revit, with walls on a level and workset.</summary>
        private sealed class Model
        {
            public readonly UIControlledApplication App = new UIControlledApplication();
            public readonly Document Doc = new Document("Tower_anna") { IsWorkshared = true, CentralPath = "//srv/Tower.rvt", PathName = "C:/local/Tower_anna.rvt" };
            public readonly Element Type, Level;

            public Model()
            {
                App.Application.Username = "anna";
                Doc.GetWorksetTable().Add(new Workset(new WorksetId(1), "Общий"));
                Type = Doc.Add(new Element { Name = "Кирпич 250" });
                Level = Doc.Add(new Level { Name = "Этаж 1" });
                new UIApplication(App.Application).Open(Doc);
            }

            public Element Wall(string name)
            {
                return Doc.Add(new Element { Name = name, Category = Walls, TypeId = Type.Id, LevelId = Level.Id, WorksetId = new WorksetId(1) });
            }

            public void Changed(Document doc, string operation, IEnumerable<Element> added, IEnumerable<Element> modified, IEnumerable<ElementId> deleted)
            {
                App.Application.RaiseDocumentChanged(new DocumentChangedEventArgs(doc, UndoOperation.TransactionCommitted, new List<string> { operation },
                    (added ?? new Element[0]).Select(e => e.Id).ToList(), (modified ?? new Element[0]).Select(e => e.Id).ToList(), (deleted ?? new ElementId[0]).ToList()));
            }
        }

        private static DbSettings Refused()
        {
            return new DbSettings { Host = "127.0.0.1", Port = 1, User = "u", Database = "d" };
        }

        /// <summary>
        /// A fresh database on the test server. The user has no password: the recorder reads the
        /// connection back from the profile, where a password is kept DPAPI-protected (Windows only).
        /// </summary>
        private static DbSettings Database()
        {
            var builder = new MySqlConnectionStringBuilder(Environment.GetEnvironmentVariable("ALRADEX_TEST_DB_NOPASS") ?? Environment.GetEnvironmentVariable("ALRADEX_TEST_DB"));
            return new DbSettings { Host = builder.Server, Port = (int)builder.Port, User = builder.UserID, Password = builder.Password,
                Database = "alradex_history_" + Guid.NewGuid().ToString("N").Substring(0, 8) };
        }

        private static void Drop(DbSettings settings)
        {
            using (var connection = new MySqlConnection(DbSchema.ConnectionString(settings, false)))
            {
                connection.Open();
                new MySqlCommand("DROP DATABASE IF EXISTS `" + settings.Database + "`", connection).ExecuteNonQuery();
            }
        }

        private static void SaveSettings(DbSettings connection, bool onlyModel = true, int retentionDays = 180)
        {
            new HistorySettings { Enabled = true, OnlyModelElements = onlyModel, RetentionDays = retentionDays, Connection = connection }.Save();
        }

        private static HistoryEntry Entry(DateTime moment, string user, string model, ChangeKind action, long id, string category)
        {
            return new HistoryEntry { MomentUtc = moment, UserName = user, ModelName = model, Action = action, ElementId = id, Category = category };
        }

        [Fact]
        public void Module_puts_its_button_on_the_check_panel_and_runs_the_recorder_with_the_session()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");
            var module = AlraDexApplication.Modules().OfType<ModelHistoryModule>().Single();

            module.Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Проверка").GetItems().Single();
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(AlraDexApplication).Assembly.GetType(button.ClassName, true)));
            Assert.IsAssignableFrom<ISessionModule>(module);
        }

        // Job 1 (and the first half of job 2): a workshared model's changes, one entry per element,
        // recorded through the module's session; the server refuses, so at shutdown they are in the queue file.
        [Fact]
        public void Changes_of_a_workshared_model_are_recorded_and_kept_in_the_queue_file_at_shutdown()
        {
            using (var profile = new TestProfile())
            {
                SaveSettings(Refused());
                var model = new Model();
                Element kept = model.Wall("Наружная"), moved = model.Wall("Внутренняя"), gone = model.Wall("Снесённая");
                Element tag = model.Doc.Add(new Element { Name = "Марка", Category = Tags });
                var module = new ModelHistoryModule();

                module.StartSession(model.App);
                model.Changed(model.Doc, "Стена", new[] { kept }, new[] { moved, gone, tag }, null);
                model.Doc.Delete(gone.Id);
                model.Changed(model.Doc, "Удалить", null, null, new[] { gone.Id, new ElementId(999L) });
                module.StopSession();

                List<HistoryEntry> queued = HistoryQueueFile.Take();
                Assert.Equal(new[] { (ChangeKind.Added, kept.Id.Value), (ChangeKind.Modified, moved.Id.Value), (ChangeKind.Modified, gone.Id.Value),
                    (ChangeKind.Deleted, gone.Id.Value), (ChangeKind.Deleted, 999L) }, queued.Select(e => (e.Action, e.ElementId)));
                HistoryEntry first = queued[0];
                Assert.Equal(("anna", "Tower", "Стены", "Кирпич 250", "Наружная", "Этаж 1", "Общий", "Стена"),
                    (first.UserName, first.ModelName, first.Category, first.TypeName, first.ElementName, first.LevelName, first.WorksetName, first.Operation));
                Assert.True(DateTime.UtcNow - first.MomentUtc < TimeSpan.FromMinutes(1));
                // The deleted wall is described from what the session saw; the unknown one waits for the database.
                Assert.Equal(("Стены", "Снесённая", "Удалить"), (queued[3].Category, queued[3].ElementName, queued[3].Operation));
                Assert.Equal(string.Empty, queued[4].Category);
                Assert.False(HistoryQueueFile.Exists());
            }
        }

        [Fact]
        public void Only_the_active_workshared_project_is_recorded_and_a_large_change_is_one_summary()
        {
            using (var profile = new TestProfile())
            {
                SaveSettings(Refused(), onlyModel: false);
                var model = new Model();
                Element wall = model.Wall("Стена");
                Element tag = model.Doc.Add(new Element { Name = "Марка", Category = Tags });
                var family = new Document("Дверь") { IsFamilyDocument = true, IsWorkshared = true, Application = model.App.Application };
                var other = new Document("Другая") { IsWorkshared = true, Application = model.App.Application };
                var many = Enumerable.Range(0, 301).Select(i => model.Wall("W" + i)).ToList();
                var recorder = new HistoryRecorder();

                recorder.Attach(model.App);
                foreach (Document doc in new[] { family, other })
                    model.Changed(doc, "Чужая", new[] { doc.Add(new Element { Name = "X", Category = Walls }) }, null, null);
                model.Doc.IsWorkshared = false;
                model.Changed(model.Doc, "Без наборов", new[] { wall }, null, null);
                model.Doc.IsWorkshared = true;
                model.Changed(model.Doc, "Марка", new[] { tag }, null, null);
                model.Changed(model.Doc, "Массив", many, null, null);
                recorder.Flush();

                List<HistoryEntry> queued = HistoryQueueFile.Take();
                Assert.Equal(2, queued.Count);
                // With «only model elements» off, an annotation is recorded.
                Assert.Equal(("Размеры", tag.Id.Value), (queued[0].Category, queued[0].ElementId));
                Assert.Equal((0L, ChangeKind.Modified, "301", "Массив"), (queued[1].ElementId, queued[1].Action, queued[1].ElementName, queued[1].Operation));
            }
        }

        // Job 2: saving the settings restarts the recorder, whose send has nothing queued and leaves the
        // refusing server alone, so a change made right after is recorded and kept in the queue file.
        [Fact]
        public void With_the_server_refusing_a_change_made_right_after_saving_the_settings_reaches_the_queue_file()
        {
            using (var profile = new TestProfile())
            {
                SaveSettings(Refused());
                var model = new Model();
                Element wall = model.Wall("Стена");
                var recorder = new HistoryRecorder();
                recorder.Attach(model.App);

                SaveSettings(Refused(), onlyModel: false);
                recorder.Reset();
                SpinWait.SpinUntil(() => recorder.LastError != null, 1000);
                model.Changed(model.Doc, "Стена", new[] { wall }, null, null);
                recorder.Flush();

                Assert.Equal(new[] { wall.Id.Value }, HistoryQueueFile.Take().Select(e => e.ElementId));
            }
        }

        [Fact]
        public void Recording_stays_off_until_it_is_enabled_with_a_connection()
        {
            using (var profile = new TestProfile())
            {
                new HistorySettings { Enabled = false, Connection = Refused() }.Save();
                var model = new Model();
                var recorder = new HistoryRecorder();

                recorder.Attach(model.App);
                model.Changed(model.Doc, "Стена", new[] { model.Wall("Стена") }, null, null);
                recorder.Flush();

                Assert.False(recorder.Enabled);
                Assert.False(HistoryQueueFile.Exists());
            }
        }

        // Job 2: what shutdown left in the queue file is written at the next start; a deleted element
        // that the session never saw is described from its last row; the daily purge follows the send.
        [DatabaseFact]
        public void Queue_left_at_shutdown_is_written_at_the_next_start_with_deleted_elements_described()
        {
            DbSettings db = Database();
            try
            {
                using (var profile = new TestProfile())
                {
                    Assert.Null(HistoryDatabase.EnsureSchema(db).Error);
                    DateTime now = DateTime.UtcNow;
                    var old = Entry(now.AddDays(-400), "boris", "Tower", ChangeKind.Added, 700, "Двери");
                    old.ElementName = "Д-1";
                    HistoryDatabase.Write(db, new[] { old, Entry(now.AddDays(-1), "boris", "Tower", ChangeKind.Modified, 701, "Окна") });
                    HistoryQueueFile.Append(new[] { Entry(now, "anna", "Tower", ChangeKind.Deleted, 700, string.Empty), Entry(now, "anna", "Tower", ChangeKind.Added, 702, "Стены") });
                    SaveSettings(db);
                    var recorder = new HistoryRecorder();
                    var written = new ManualResetEventSlim();
                    recorder.Written += written.Set;

                    recorder.Attach(new Model().App);

                    Assert.True(written.Wait(TimeSpan.FromSeconds(20)), recorder.LastError);
                    for (int i = 0; i < 100 && HistorySettings.ReadPurgeMark() == 0; i++) Thread.Sleep(100);
                    recorder.Flush();
                    List<HistoryEntry> rows = HistoryDatabase.Read(db, new HistoryFilter { ModelName = "Tower" });
                    Assert.Equal(new[] { (ChangeKind.Added, 702L, "Стены"), (ChangeKind.Deleted, 700L, "Двери"), (ChangeKind.Modified, 701L, "Окна") },
                        rows.Select(r => (r.Action, r.ElementId, r.Category)));
                    Assert.Equal("Д-1", rows[1].ElementName);
                    Assert.Equal((2, false), (recorder.WrittenThisSession, HistoryQueueFile.Exists()));
                    Assert.True(HistorySettings.ReadPurgeMark() > 0);
                }
            }
            finally
            {
                Drop(db);
            }
        }

        // Job 3: the feed as the view model asks for it.
        [DatabaseFact]
        public void History_is_read_by_period_action_user_category_element_and_model()
        {
            DbSettings db = Database();
            try
            {
                SchemaReport created = HistoryDatabase.EnsureSchema(db);
                Assert.Equal((true, "alradex_history"), (created.DatabaseCreated, created.TablesCreated.Single()));
                Assert.False(HistoryDatabase.EnsureSchema(db).AnythingChanged);
                DateTime now = DateTime.UtcNow;
                HistoryDatabase.Write(db, new[]
                {
                    Entry(now.AddDays(-2), "anna", "Tower", ChangeKind.Added, 10, "Стены"),
                    Entry(now.AddDays(-10), "boris", "Tower", ChangeKind.Modified, 11, "Двери"),
                    Entry(now.AddHours(-1), "boris", "Other", ChangeKind.Deleted, 10, "Стены"),
                    Entry(now.AddDays(-40), "anna", "Tower", ChangeKind.Deleted, 12, "Окна"),
                });
                Func<HistoryFilter, long[]> ids = filter => HistoryDatabase.Read(db, filter).Select(e => e.Id).ToArray();
                long[] all = ids(new HistoryFilter());

                Assert.Equal(4, all.Length);
                Assert.Equal(new[] { all[1] }, ids(new HistoryFilter { ModelName = "Tower", FromUtc = now.AddDays(-7) }));
                Assert.Equal(new[] { all[0], all[3] }, ids(new HistoryFilter { Action = ChangeKind.Deleted }));
                Assert.Equal(new[] { all[0], all[2] }, ids(new HistoryFilter { UserName = "boris" }));
                Assert.Equal(new[] { all[0], all[1] }, ids(new HistoryFilter { Category = "Стены" }));
                Assert.Equal(new[] { all[1] }, ids(new HistoryFilter { ElementId = 10, ModelName = "Tower" }));
                Assert.Equal(all.Take(2), ids(new HistoryFilter { Limit = 2 }));
                Assert.Equal(new[] { "anna", "boris" }, HistoryDatabase.Distinct(db, "user_name", "Tower"));
                Assert.Equal(new[] { "Двери", "Окна", "Стены" }, HistoryDatabase.Distinct(db, "category", null));
                Assert.Empty(HistoryDatabase.Distinct(db, "operation", null));
                Assert.Null(ConnectionTester.Check(db));
            }
            finally
            {
                Drop(db);
            }
        }

        [Fact]
        public void A_refused_connection_gives_its_error_to_the_feed_and_the_settings_test()
        {
            DbSettings refused = Refused();

            Assert.ThrowsAny<MySqlException>(() => HistoryDatabase.Read(refused, new HistoryFilter()));
            Assert.NotNull(HistoryDatabase.EnsureSchema(refused).Error);
            Assert.NotNull(ConnectionTester.Check(refused));
            Assert.Empty(HistoryDatabase.Distinct(refused, "user_name", null));
            Assert.Empty(HistoryDatabase.LastKnown(refused, "Tower", new long[] { 1 }));
            Assert.NotNull(ConnectionProbe.Purge(refused, 30).Error);
            // Settings not filled in read nothing and write nothing.
            Assert.Empty(HistoryDatabase.Read(new DbSettings { Host = string.Empty }, null));
        }

        // Job 4: the purge deletes what is older than the retention, in batches, and keeps the rest.
        [DatabaseFact]
        public void Purge_deletes_rows_past_the_retention_in_batches()
        {
            DbSettings db = Database();
            try
            {
                HistoryDatabase.EnsureSchema(db);
                DateTime now = DateTime.UtcNow;
                var rows = Enumerable.Range(0, Retention.BatchSize + 1).Select(i => Entry(now.AddDays(-31), "anna", "Tower", ChangeKind.Added, i, "Стены")).ToList();
                rows.Add(Entry(now.AddDays(-29), "anna", "Tower", ChangeKind.Added, 1, "Стены"));
                HistoryDatabase.Write(db, rows);

                Assert.Equal((true, 0L), (ConnectionProbe.Purge(db, 0).Finished, ConnectionProbe.Purge(db, 0).Deleted));
                Retention.PurgeResult result = ConnectionProbe.Purge(db, 30);

                Assert.Equal((true, Retention.BatchSize + 1L, 2), (result.Finished, result.Deleted, result.Batches));
                Assert.Equal(now.AddDays(-29).Date, HistoryDatabase.Read(db, null).Single().MomentUtc.Date);
            }
            finally
            {
                Drop(db);
            }
        }

        // Job 5.
        [Fact]
        public void Settings_and_connection_are_saved_and_read_back()
        {
            using (var profile = new TestProfile())
            {
                Assert.Equal((false, true, 180), (HistorySettings.Load().Enabled, HistorySettings.Load().OnlyModelElements, HistorySettings.Load().RetentionDays));
                var settings = new HistorySettings { Enabled = true, OnlyModelElements = false, RetentionDays = 30,
                    Connection = new DbSettings { Host = "db.local", Port = 3310, User = "bim", Database = "history" } };

                settings.Save();
                HistorySettings read = HistorySettings.Load();

                Assert.Equal((true, false, 30), (read.Enabled, read.OnlyModelElements, read.RetentionDays));
                Assert.Equal(("db.local", 3310, "bim", "history"), (read.Connection.Host, read.Connection.Port, read.Connection.User, read.Connection.Database));
                Assert.True(File.Exists(profile.PathOf("model-history-settings.xml")) && File.Exists(profile.PathOf(Constants.ProductInstall + "-db.xml")));
                // A purge recorded since the settings were loaded is not written back over.
                HistorySettings.MarkPurge(500);
                settings.Save();
                Assert.Equal(500, HistorySettings.Load().LastPurgeTicks);
                File.WriteAllText(profile.PathOf("model-history-settings.xml"), "<broken");
                Assert.Equal(180, HistorySettings.Load().RetentionDays);
            }
        }

        [Fact]
        public void Purge_runs_are_bounded_and_due_once_a_day()
        {
            var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
            var endless = new Store { Next = (after, limit) => Enumerable.Range(1, limit).Select(i => after + i).ToList() };

            Retention.PurgeResult stopped = Retention.PurgeInBatches(endless, now, () => now, _ => { }, _ => false);
            Retention.PurgeResult denied = Retention.PurgeInBatches(new Store { Fail = new InvalidOperationException("denied") }, now, () => now, _ => { }, e => e.Message == "denied");
            Retention.PurgeResult failed = Retention.PurgeInBatches(new Store { Fail = new InvalidOperationException("gone") }, now, () => now, _ => { }, _ => false);
            Retention.PurgeResult empty = Retention.PurgeInBatches(new Store { Bound = null }, now, () => now, _ => { }, _ => false);

            Assert.Equal((false, Retention.MaxBatches, (long)Retention.MaxBatches * Retention.BatchSize), (stopped.Finished, stopped.Batches, stopped.Deleted));
            Assert.True(denied.Denied && denied.Error == null && !denied.Finished);
            Assert.Contains("gone", failed.Error);
            Assert.True(empty.Finished);
            Assert.Equal((0, 7, 365, Retention.MaxDays), (Retention.ClampRetentionDays(-5), Retention.ClampRetentionDays(3), Retention.ClampRetentionDays(365), Retention.ClampRetentionDays(99999)));
            Assert.True(Retention.IsPurgeDue(0, now));
            Assert.False(Retention.IsPurgeDue(Retention.MarkPurgeTicks(now, true), now.AddHours(23)));
            Assert.True(Retention.IsPurgeDue(Retention.MarkPurgeTicks(now, false), now.AddHours(1)));
            Assert.True(Retention.IsPurgeDue(now.AddDays(2).Ticks, now));
            Assert.True(new[] { 1044, 1142, 1143, 1227 }.All(Retention.IsAccessDenied) && !Retention.IsAccessDenied(1045));
        }

        private sealed class Store : Retention.IRetentionStore
        {
            public long? Bound = long.MaxValue;
            public Func<long, int, List<long>> Next;
            public Exception Fail;

            public long? FindUpperBound(DateTime cutoffUtc) => Fail != null ? throw Fail : Bound;

            public List<long> ReadIdBatch(long afterId, long upToId, DateTime cutoffUtc, int limit) => Next(afterId, limit);

            public int DeleteIds(IList<long> ids) => ids.Count;
        }

        [Fact]
        public void Queue_file_lines_round_trip_and_damaged_ones_are_skipped()
        {
            using (var profile = new TestProfile())
            {
                var entry = Entry(new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Local), "a\tb", "C:\\m\\Tower", ChangeKind.Deleted, 42, "Стены\nи\rещё");

                HistoryEntry back = HistoryQueueFile.Parse(HistoryQueueFile.Format(entry));

                Assert.Equal((entry.MomentUtc.ToUniversalTime(), DateTimeKind.Utc), (back.MomentUtc, back.MomentUtc.Kind));
                Assert.Equal(("a\tb", "C:\\m\\Tower", "Стены\nи\rещё", ChangeKind.Deleted, 42L), (back.UserName, back.ModelName, back.Category, back.Action, back.ElementId));
                Assert.Null(HistoryQueueFile.Parse("1\t0\t5"));
                Assert.Null(HistoryQueueFile.Parse("1\t7\t5\t\t\t\t\t\t\t\t"));
                Assert.Null(HistoryQueueFile.Parse("x\t0\t5\t\t\t\t\t\t\t\t"));
                File.WriteAllText(ProfileFolder.PathOf(HistoryQueueFile.FileName), "alradex-history-queue 1\n" + HistoryQueueFile.Format(entry) + "\nbroken\n");
                Assert.Single(HistoryQueueFile.Take());
                File.WriteAllText(ProfileFolder.PathOf(HistoryQueueFile.FileName), "other 2\n" + HistoryQueueFile.Format(entry) + "\n");
                Assert.Empty(HistoryQueueFile.Take());
            }
        }

        [Fact]
        public void Outbox_puts_failed_sends_back_in_front_and_drops_the_oldest_past_its_cap()
        {
            var queue = new Helpers.HistoryUploadQueue(3);
            HistoryEntry[] e = Enumerable.Range(0, 6).Select(i => Entry(DateTime.UtcNow, "u", "m", ChangeKind.Added, i, "c")).ToArray();

            queue.Enqueue(e.Take(2));
            List<HistoryEntry> sending = queue.BeginSend();
            queue.Acknowledge(sending.Take(1).ToList());
            queue.Enqueue(new[] { e[2] });
            // What shutdown takes includes the part still being sent.
            Assert.Equal(new[] { e[1], e[2] }, queue.DrainAll());

            queue.Enqueue(new[] { e[2] });
            queue.RequeueInFlight(new[] { e[1] });
            Assert.Equal(new[] { e[1], e[2] }, queue.DrainAll());
            queue.Enqueue(e.Skip(2));
            Assert.Equal(e.Skip(3), queue.DrainAll());
            Assert.False(queue.HasUnsent);
        }

        [Fact]
        public void Deleted_elements_are_described_by_model_and_judged_by_category()
        {
            var cache = new EntryCache(2);
            cache.Store(Entry(DateTime.UtcNow, "u", "Tower", ChangeKind.Added, 5, "Стены"));
            cache.Store(Entry(DateTime.UtcNow, "u", "Tower", ChangeKind.Added, 6, string.Empty));
            Func<string, bool?> isModel = c => c == "Стены" ? true : c == "Марки" ? false : (bool?)null;

            Assert.Equal("Стены", cache.Find(" tower ", 5).Category);
            Assert.Null(cache.Find("Tower", 6));
            Assert.False(EntryFilter.IsIncluded(Entry(DateTime.UtcNow, "u", "m", ChangeKind.Deleted, 1, string.Empty), true, isModel));
            Assert.False(EntryFilter.IsIncluded(Entry(DateTime.UtcNow, "u", "m", ChangeKind.Deleted, 1, "Марки"), true, isModel));
            Assert.True(EntryFilter.IsIncluded(Entry(DateTime.UtcNow, "u", "m", ChangeKind.Deleted, 1, "Новая"), true, isModel));
            Assert.True(EntryFilter.IsIncluded(Entry(DateTime.UtcNow, "u", "m", ChangeKind.Deleted, 1, "Марки"), false, isModel));
            Assert.Equal(("Tower", "Tower.v2", "Local", "Title"), (PathNames.ResolveName("//srv/Tower.rvt", "C:/x/Local.rvt", "T"),
                PathNames.StripPathAndExtension("X:\\Proj\\Tower.v2.rvt\\"), PathNames.ResolveName(" ", "C:/x/Local.rvt", "T"), PathNames.ResolveName(null, null, " Title ")));
            Assert.Null(PathNames.NameIfNotEqual("tower", "C:/x/Tower.rvt"));
        }

        [Fact]
        public void Feed_reloads_after_its_interval_or_after_the_write_it_waited_for()
        {
            var start = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
            var plan = new HistoryReloadPlan(TimeSpan.FromSeconds(30));
            Assert.False(plan.Returned(start));

            plan.Started(start);
            plan.Delivered(start.AddSeconds(12), true, false, false, DateTime.MinValue);
            Assert.Equal(start.AddSeconds(30), plan.WantAt);
            plan.Delivered(start.AddSeconds(13), false, true, false, start.AddSeconds(5));
            Assert.Equal(start.AddSeconds(13), plan.WantAt);

            plan.Started(start.AddSeconds(20));
            plan.Delivered(start.AddSeconds(21), false, true, true, start);
            Assert.Null(plan.WantAt);
            plan.Written(start.AddSeconds(25));
            Assert.Equal((start.AddSeconds(25), false), (plan.WantAt.Value, plan.AfterWrite));
            Assert.True(plan.Returned(start.AddSeconds(50)));
        }

        [Fact]
        public void Feed_rows_name_the_element_and_show_only_what_still_exists()
        {
            var entry = Entry(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), "anna", "Tower", ChangeKind.Modified, 7, "Стены");
            entry.ElementName = "Кирпич";
            entry.LevelName = "Этаж 1";
            entry.Operation = "Стена";

            Assert.Equal(("Стены: Кирпич", "id 7 · Этаж 1 · «Стена»", true), (new HistoryRow(entry).Title, new HistoryRow(entry).Detail, new HistoryRow(entry).CanShow));
            Assert.Equal("элемент 8", new HistoryRow(Entry(DateTime.UtcNow, "", "", ChangeKind.Deleted, 8, string.Empty)).Title);
            Assert.False(new HistoryRow(Entry(DateTime.UtcNow, "", "", ChangeKind.Deleted, 8, string.Empty)).CanShow);
        }
    }
}
