/*
 * Reads clash data from a MySQL database using SELECT queries only and builds the same ClashReport
 * model as the XML reader. The calls follow a drill-down: Projects lists each project's latest
 * snapshot, Snapshots lists the captures of one project, Tests lists the tests of one snapshot
 * with result counts, and LoadResults loads the chosen tests' results and then their participants
 * through LoadObjects on the same connection. Each public method opens its own connection from the
 * settings and disposes it before returning. Lengths are converted with the snapshot's units, and
 * null columns pass through small helpers that map them to null or 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySqlConnector;
using AlraDex.ClashManager.Models;
using ClashItem = ClashReporting.ClashResult;
using ClashParticipant = ClashReporting.ClashElement;
using ClashReport = ClashReporting.ClashReport;
using ClashSource = ClashReporting.ExportFormat;
using TelretiaDbSettings = AlraDex.Core.Db.DbSettings;
using TelretiaProjectRow = ClashReporting.ProjectSnapshot;
using TelretiaSnapshotRow = ClashReporting.CaptureSnapshot;
using TelretiaTestRow = ClashReporting.TestSummary;
using ClashTest = ClashReporting.ClashTest;

namespace AlraDex.ClashManager.Services
{
    /// <summary>Выгрузка коллизий из базы TELRETIA. Только чтение.</summary>
    public static class ZalviNexDatabase
    {
        /// <summary>
        /// Connecting waits at most 8 seconds and each command 120 seconds; a null password is sent
        /// as empty. Port is cast to uint, so the settings must hold a non-negative port.
        /// </summary>
        static string ConnectionString(TelretiaDbSettings s)
        {
            return new MySqlConnectionStringBuilder
            {
                Server = s.Host,
                Port = (uint)s.Port,
                UserID = s.User,
                Password = s.Password ?? string.Empty,
                Database = s.Database,
                ConnectionTimeout = 8,
                DefaultCommandTimeout = 120,
                AllowPublicKeyRetrieval = true
            }.ConnectionString;
        }

        /// <summary>
        /// Returns an already opened connection; the caller owns it and disposes it with using.
        /// </summary>
        static MySqlConnection Open(TelretiaDbSettings s)
        {
            MySqlConnection conn = new MySqlConnection(ConnectionString(s));
            conn.Open();
            return conn;
        }

        /// <summary>Проверка подключения и наличия таблиц TELRETIA.</summary>
        public static string TestConnection(TelretiaDbSettings settings)
        {
            // Returns null on success and a message otherwise; the query also checks that
            // clash_snapshots exists, since a missing table throws and lands in the catch.
            if (settings == null || !settings.IsFilled)
            {
                return "Заполните адрес, пользователя и имя базы.";
            }
            try
            {
                using (MySqlConnection conn = Open(settings))
                using (MySqlCommand cmd = new MySqlCommand("SELECT COUNT(*) FROM clash_snapshots", conn))
                {
                    long count = Convert.ToInt64(cmd.ExecuteScalar());
                    // An empty table yields a message even though the connection itself worked.
                    return count > 0 ? null : "Подключение есть, но снимков коллизий в базе пока нет.";
                }
            }
            catch (Exception ex)
            {
                // Any exception, including connection and SQL errors, is turned into text here
                // instead of being thrown to the caller.
                return Core.RevitErrors.Explain(ex);
            }
        }

        /// <summary>Проекты с последним снимком.</summary>
        public static List<TelretiaProjectRow> Projects(TelretiaDbSettings settings)
        {
            List<TelretiaProjectRow> result = new List<TelretiaProjectRow>();
            // The latest snapshot per project is picked by highest id, not by capture time; the
            // rows are then sorted by capture time, newest first.
            using (MySqlConnection conn = Open(settings))
            using (MySqlCommand cmd = new MySqlCommand(@"
                SELECT s.project_id, s.project_name, s.captured_at, s.total_count
                FROM clash_snapshots s
                JOIN (SELECT project_id, MAX(id) AS max_id
                      FROM clash_snapshots GROUP BY project_id) last ON last.max_id = s.id
                ORDER BY s.captured_at DESC", conn))
            using (MySqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // A null capture time becomes DateTime.MinValue, and a null total becomes 0
                    // through Int.
                    result.Add(new TelretiaProjectRow
                    {
                        ProjectId = reader.GetInt32(0),
                        ProjectName = Str(reader, 1),
                        LastCaptured = Date(reader, 2) ?? DateTime.MinValue,
                        LastTotal = Int(reader, 3)
                    });
                }
            }
            return result;
        }

        public static List<TelretiaSnapshotRow> Snapshots(TelretiaDbSettings settings, int projectId, int limit = 100)
        {
            List<TelretiaSnapshotRow> result = new List<TelretiaSnapshotRow>();
            using (MySqlConnection conn = Open(settings))
            using (MySqlCommand cmd = new MySqlCommand(@"
                SELECT id, captured_at, nwf_filename, units, total_count, active_count, resolved_count
                FROM clash_snapshots
                WHERE project_id = @project
                ORDER BY captured_at DESC, id DESC
                LIMIT @limit", conn))
            {
                // Rows come newest first, with id breaking ties on equal capture times; limit
                // defaults to 100.
                cmd.Parameters.AddWithValue("@project", projectId);
                cmd.Parameters.AddWithValue("@limit", limit);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new TelretiaSnapshotRow
                        {
                            Id = reader.GetInt32(0),
                            CapturedAt = Date(reader, 1) ?? DateTime.MinValue,
                            NwfFilename = Str(reader, 2),
                            Units = Str(reader, 3),
                            Total = Int(reader, 4),
                            Active = Int(reader, 5),
                            Resolved = Int(reader, 6)
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>Проверки (наборы) снимка со счётчиком коллизий.</summary>
        public static List<TelretiaTestRow> Tests(TelretiaDbSettings settings, int snapshotId)
        {
            List<TelretiaTestRow> result = new List<TelretiaTestRow>();
            // LEFT JOIN with COUNT(r.id) keeps tests that have no results and reports 0 for them,
            // since COUNT skips the nulls of unmatched rows.
            using (MySqlConnection conn = Open(settings))
            using (MySqlCommand cmd = new MySqlCommand(@"
                SELECT t.id, t.name, t.test_type, t.status, COUNT(r.id)
                FROM clash_tests t
                LEFT JOIN clash_results r ON r.test_id = t.id
                WHERE t.snapshot_id = @snapshot
                GROUP BY t.id, t.name, t.test_type, t.status
                ORDER BY t.name", conn))
            {
                cmd.Parameters.AddWithValue("@snapshot", snapshotId);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new TelretiaTestRow
                        {
                            Id = reader.GetInt32(0),
                            Name = Str(reader, 1),
                            TestType = Str(reader, 2),
                            Status = Str(reader, 3),
                            Total = Int(reader, 4)
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Коллизии выбранных наборов. limit ограничивает число строк, чтобы большой
        /// отчёт не подвесил Revit.
        /// </summary>
        public static ClashReport LoadResults(
            TelretiaDbSettings settings,
            TelretiaProjectRow project,
            TelretiaSnapshotRow snapshot,
            ICollection<TelretiaTestRow> tests,
            int limit,
            out int available)
        {
            available = 0;
            // Nothing is queried without a snapshot and at least one test; the caller then gets
            // null and available stays 0.
            if (snapshot == null || tests == null || tests.Count == 0)
            {
                return null;
            }

            List<int> testIds = new List<int>();
            Dictionary<int, ClashTest> byId = new Dictionary<int, ClashTest>();
            // SourcePath uses project id 0 when no project is given; the title falls back to
            // TELRETIA when the project name is missing and shows the capture time after
            // ToLocalTime.
            ClashReport report = new ClashReport
            {
                Source = ClashSource.Telretia,
                SourcePath = "telretia://" + settings.Host + "/" + (project != null ? project.ProjectId : 0),
                Title = (project != null && !string.IsNullOrEmpty(project.ProjectName)
                            ? project.ProjectName : "TELRETIA")
                    + " · снимок от " + snapshot.CapturedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
            };

            // Tests are added in the caller's order; byId lets each result row find its test. A
            // repeated id replaces the earlier map entry, but both tests stay in the report.
            foreach (TelretiaTestRow row in tests)
            {
                testIds.Add(row.Id);
                ClashTest test = new ClashTest { Name = row.Name, TestType = row.TestType, Status = row.Status };
                byId[row.Id] = test;
                report.Tests.Add(test);
            }

            // The IN list is built from integers formatted with the invariant culture.
            string inList = string.Join(",", testIds.ConvertAll(i => i.ToString(CultureInfo.InvariantCulture)));
            double toFeet = ClashUnits.ToFeetFactor(snapshot.Units);
            double toMm = ClashUnits.ToMmFactor(snapshot.Units);
            Dictionary<long, ClashItem> byResultId = new Dictionary<long, ClashItem>();

            using (MySqlConnection conn = Open(settings))
            {
                using (MySqlCommand count = new MySqlCommand(
                    "SELECT COUNT(*) FROM clash_results WHERE test_id IN (" + inList + ")", conn))
                {
                    // available counts every result of the selected tests before the limit
                    // applies, so the caller can tell how many rows were cut.
                    available = Convert.ToInt32(count.ExecuteScalar());
                }

                // Ordering by test_id then id makes the limit keep leading tests whole first: with
                // limit 500 and tests of 300 and 400 results, the first keeps 300 and the second
                // 200. A limit of 0 returns no rows.
                using (MySqlCommand cmd = new MySqlCommand(@"
                    SELECT id, test_id, name, guid, status, distance, description,
                           point_x, point_y, point_z, grid_location, created_at_native
                    FROM clash_results
                    WHERE test_id IN (" + inList + @")
                    ORDER BY test_id, id
                    LIMIT @limit", conn))
                {
                    cmd.Parameters.AddWithValue("@limit", limit);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int testId = reader.GetInt32(1);
                            ClashTest test;
                            // Rows whose test id is not in the map are skipped.
                            if (!byId.TryGetValue(testId, out test))
                            {
                                continue;
                            }

                            ClashItem item = new ClashItem
                            {
                                TestName = test.Name,
                                Name = Str(reader, 2),
                                Guid = Str(reader, 3),
                                SourceStatus = Str(reader, 4),
                                Description = Str(reader, 6),
                                GridLocation = Str(reader, 10),
                                CreatedAt = Date(reader, 11)
                            };

                            double? distance = Dbl(reader, 5);
                            if (distance.HasValue)
                            {
                                item.DistanceMm = distance.Value * toMm;
                            }

                            double? x = Dbl(reader, 7);
                            double? y = Dbl(reader, 8);
                            double? z = Dbl(reader, 9);
                            if (x.HasValue && y.HasValue && z.HasValue)
                            {
                                item.HasPoint = true;
                                item.PointX = x.Value * toFeet;
                                item.PointY = y.Value * toFeet;
                                item.PointZ = z.Value * toFeet;
                            }

                            test.Items.Add(item);
                            // Keyed by the database result id so LoadObjects can attach
                            // participants; reading through Convert makes the id column's integer
                            // width irrelevant.
                            byResultId[Convert.ToInt64(reader.GetValue(0))] = item;
                        }
                    }
                }

                // Участники коллизий читаются из clash_objects.
                LoadObjects(conn, byResultId);
            }

            // Tests whose results all fell beyond the limit are dropped, whereas the XML reader
            // keeps emptied tests.
            report.Tests.RemoveAll(t => t.Items.Count == 0);
            return report;
        }

        /// <summary>
        /// Fills participants from clash_objects for the loaded results, querying in chunks of 2000
        /// ids. Example: 4500 results give three queries of 2000, 2000 and 500 ids.
        /// </summary>
        static void LoadObjects(MySqlConnection conn, Dictionary<long, ClashItem> byResultId)
        {
            // No results means no query, which also avoids an empty IN list.
            if (byResultId.Count == 0)
            {
                return;
            }

            List<long> ids = new List<long>(byResultId.Keys);
            const int batchSize = 2000;
            for (int offset = 0; offset < ids.Count; offset += batchSize)
            {
                int count = Math.Min(batchSize, ids.Count - offset);
                string[] parts = new string[count];
                for (int i = 0; i < count; i++)
                {
                    parts[i] = ids[offset + i].ToString(CultureInfo.InvariantCulture);
                }
                string inList = string.Join(",", parts);

                using (MySqlCommand cmd = new MySqlCommand(@"
                    SELECT result_id, object_role, revit_element_id, layer, source_file
                    FROM clash_objects
                    WHERE result_id IN (" + inList + ")", conn))
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ClashItem item;
                        if (!byResultId.TryGetValue(Convert.ToInt64(reader.GetValue(0)), out item))
                        {
                            continue;
                        }
                        // Role 2 fills the second participant and any other role value the first;
                        // a later row with the same role overwrites the earlier values.
                        ClashParticipant target = Convert.ToInt32(reader.GetValue(1)) == 2 ? item.SecondParticipant : item.FirstParticipant;
                        // These three assignments store null when their columns are null.
                        target.ElementId = Lng(reader, 2);
                        target.Layer = Str(reader, 3);
                        target.SourceFile = Str(reader, 4);
                        // When no name is set yet, a placeholder built from the element id is
                        // used, e.g. "Элемент 12345", or just "Элемент" without an id.
                        if (string.IsNullOrEmpty(target.Name))
                        {
                            target.Name = target.ElementId.HasValue
                                ? "Элемент " + target.ElementId.Value
                                : "Элемент";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// These helpers map SQL NULL to null, or to 0 for Int, and otherwise convert the column
        /// value; Convert accepts whichever numeric type the driver returns.
        /// </summary>
        static string Str(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? null : r.GetString(i);
        }

        static int Int(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
        }

        static long? Lng(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? (long?)null : Convert.ToInt64(r.GetValue(i));
        }

        static double? Dbl(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? (double?)null : Convert.ToDouble(r.GetValue(i));
        }

        /// <summary>
        /// GetDateTime returns the driver's DateTime as is; no time zone conversion happens here.
        /// </summary>
        static DateTime? Date(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? (DateTime?)null : r.GetDateTime(i);
        }
    }
}
