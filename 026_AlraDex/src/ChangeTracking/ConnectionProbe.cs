using System;
using System.Collections.Generic;
using System.Threading;
using AlraDex.Core.Db;
using AlraDex.ModelHistory.Services;
using MySqlConnector;

namespace ChangeTracking
{
    /// <summary>The recorder's and the settings window's calls to the history database.</summary>
    public static class ConnectionProbe
    {
        /// <summary>Creates what the history table lacks; the report says what was done or the error.</summary>
        public static SchemaReport Probe(DbSettings settings)
        {
            return HistoryDatabase.EnsureSchema(settings);
        }

        /// <summary>
        /// The last known description of each element recorded under any of the model's names; the
        /// first name that knows an element wins.
        /// </summary>
        public static Dictionary<long, HistoryEntry> KnownElements(DbSettings settings, IList<string> modelNames, ICollection<long> elementIds)
        {
            var known = new Dictionary<long, HistoryEntry>();
            foreach (string name in modelNames)
                foreach (KeyValuePair<long, HistoryEntry> pair in HistoryDatabase.LastKnown(settings, name, elementIds))
                    if (!known.ContainsKey(pair.Key)) known[pair.Key] = pair.Value;
            return known;
        }

        /// <summary>Deletes the rows older than the retention in batches; retention 0 deletes nothing.</summary>
        public static Retention.PurgeResult Purge(DbSettings settings, int retentionDays)
        {
            DateTime cutoff = Retention.CutoffFor(DateTime.UtcNow, retentionDays);
            if (settings == null || !settings.IsFilled || cutoff == DateTime.MinValue) return new Retention.PurgeResult { Finished = true };
            try
            {
                using (var connection = new MySqlConnection(DbSchema.ConnectionString(settings, true)))
                {
                    connection.Open();
                    return Retention.PurgeInBatches(new MySqlStore(connection), cutoff, () => DateTime.UtcNow, Thread.Sleep, Denied);
                }
            }
            catch (Exception ex)
            {
                // A connection that cannot be opened is reported like a failed batch.
                return Denied(ex) ? new Retention.PurgeResult { Denied = true } : new Retention.PurgeResult { Error = ex.GetType().Name + ": " + ex.Message };
            }
        }

        private static bool Denied(Exception ex)
        {
            return ex is MySqlException mySql && Retention.IsAccessDenied(mySql.Number);
        }

        /// <summary>The history table as the purge sees it, over one open connection.</summary>
        private sealed class MySqlStore : Retention.IRetentionStore
        {
            private readonly MySqlConnection _connection;

            public MySqlStore(MySqlConnection connection)
            {
                _connection = connection;
            }

            public long? FindUpperBound(DateTime cutoffUtc)
            {
                using (var command = new MySqlCommand("SELECT MAX(id) FROM `" + HistorySchema.EntriesTable + "` WHERE moment_utc < @cutoff", _connection))
                {
                    command.Parameters.AddWithValue("@cutoff", cutoffUtc);
                    object value = command.ExecuteScalar();
                    return value == null || value is DBNull ? (long?)null : Convert.ToInt64(value);
                }
            }

            public List<long> ReadIdBatch(long afterId, long upToId, DateTime cutoffUtc, int limit)
            {
                var ids = new List<long>();
                using (var command = new MySqlCommand("SELECT id FROM `" + HistorySchema.EntriesTable + "` WHERE id > @after AND id <= @upto AND moment_utc < @cutoff ORDER BY id LIMIT @limit", _connection))
                {
                    command.Parameters.AddWithValue("@after", afterId);
                    command.Parameters.AddWithValue("@upto", upToId);
                    command.Parameters.AddWithValue("@cutoff", cutoffUtc);
                    command.Parameters.AddWithValue("@limit", limit);
                    using (var reader = command.ExecuteReader())
                        while (reader.Read()) ids.Add(reader.GetInt64(0));
                }
                return ids;
            }

            public int DeleteIds(IList<long> ids)
            {
                using (var command = new MySqlCommand { Connection = _connection })
                {
                    var names = new List<string>();
                    for (int i = 0; i < ids.Count; i++)
                    {
                        names.Add("@i" + i);
                        command.Parameters.AddWithValue("@i" + i, ids[i]);
                    }
                    command.CommandText = "DELETE FROM `" + HistorySchema.EntriesTable + "` WHERE id IN (" + string.Join(",", names) + ")";
                    return command.ExecuteNonQuery();
                }
            }
        }
    }
}
