/*
 * Stores and queries change-history rows in one MySQL table. Write sends a whole batch as a single
 * multi-row INSERT inside a transaction. Read builds a WHERE clause from whichever filter fields
 * are set, binds each value as a parameter, and returns the newest rows first. Distinct supplies
 * the choices for the filter lists, and LastKnown finds the newest categorized row for each
 * element. Each method opens and disposes its own connection, so nothing is shared between calls;
 * Distinct and LastKnown swallow failures and return empty results, while Write and Read let
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;
using ChangeTracking;
using HistoryAction = ChangeTracking.ChangeKind;
using AlraDex.Core.Db;
using AlraDex.ModelHistory.Models;

namespace AlraDex.ModelHistory.Services
{
    /// <summary>
    /// Database access for the History tables. Text values are bound parameters.
    /// </summary>
    public static class HistoryDatabase
    {
        public const string SettingsFile = "model-history.xml";

        /// <summary>Creates the History tables when missing.</summary>
        public static SchemaReport EnsureSchema(DbSettings settings)
        {
            // The report from DbSchema is returned unchanged.
            return DbSchema.Ensure(settings, HistorySchema.Tables());
        }

        /// <summary>Writes a batch of History rows in one connection and one transaction.</summary>
        public static void Write(DbSettings settings, IList<HistoryEntry> entries)
        {
            // Incomplete settings or an empty batch return before any connection is opened, so
            // callers may pass an empty list.
            if (settings == null || !settings.IsFilled || entries == null || entries.Count == 0) return;

            using (var connection = new MySqlConnection(DbSchema.ConnectionString(settings, true)))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    // Every row goes into one statement; for two entries the VALUES part becomes
                    // (@m0,…,@o0),(@m1,…,@o1), and the row-index suffix keeps parameter names from
                    // colliding.
                    var sql = new System.Text.StringBuilder("INSERT INTO `alradex_history` " +
                        "(moment_utc, user_name, model_name, action, element_id, category, type_name, element_name, level_name, workset_name, operation) VALUES ");
                    var command = new MySqlCommand { Connection = connection, Transaction = transaction };
                    for (var i = 0; i < entries.Count; i++)
                    {
                        if (i > 0) sql.Append(',');
                        sql.Append("(@m").Append(i).Append(",@u").Append(i).Append(",@d").Append(i).Append(",@a").Append(i)
                           .Append(",@e").Append(i).Append(",@c").Append(i).Append(",@t").Append(i).Append(",@n").Append(i)
                           .Append(",@l").Append(i).Append(",@w").Append(i).Append(",@o").Append(i).Append(')');
                        var entry = entries[i];
                        command.Parameters.AddWithValue("@m" + i, entry.MomentUtc);
                        // Text is truncated before binding to the per-column limit, so a
                        // 300-character value keeps its first 255 or 190 characters; Cut also
                        // turns null into an empty string, so no text column receives null.
                        command.Parameters.AddWithValue("@u" + i, Cut(entry.UserName, 190));
                        command.Parameters.AddWithValue("@d" + i, Cut(entry.ModelName, 255));
                        // The action is stored as its integer value, which Read casts back.
                        command.Parameters.AddWithValue("@a" + i, (int)entry.Action);
                        command.Parameters.AddWithValue("@e" + i, entry.ElementId);
                        command.Parameters.AddWithValue("@c" + i, Cut(entry.Category, 190));
                        command.Parameters.AddWithValue("@t" + i, Cut(entry.TypeName, 255));
                        command.Parameters.AddWithValue("@n" + i, Cut(entry.ElementName, 255));
                        command.Parameters.AddWithValue("@l" + i, Cut(entry.LevelName, 190));
                        command.Parameters.AddWithValue("@w" + i, Cut(entry.WorksetName, 190));
                        command.Parameters.AddWithValue("@o" + i, Cut(entry.Operation, 255));
                    }
                    // The text is assigned only after the loop because placeholders and parameters
                    // are built together.
                    command.CommandText = sql.ToString();
                    command.ExecuteNonQuery();
                    // Commit makes the batch all-or-nothing; if ExecuteNonQuery throws, the
                    // transaction is disposed uncommitted and the exception propagates.
                    transaction.Commit();
                }
            }
        }

        /// <summary>Reads History rows, newest first, capped by the filter.</summary>
        public static List<HistoryEntry> Read(DbSettings settings, HistoryFilter filter)
        {
            var result = new List<HistoryEntry>();
            if (settings == null || !settings.IsFilled) return result;
            // A null filter behaves like a default filter, adding no conditions.
            filter = filter ?? new HistoryFilter();

            // Filter adds each clause together with its parameter, so the two stay in step; for
            // model "A" and user "bob" the result is WHERE model_name = @model AND user_name =
            // @user, and blank strings add nothing.
            var where = new List<string>();
            var cmd = new MySqlCommand();
            if (!string.IsNullOrWhiteSpace(filter.ModelName)) Filter(where, cmd, "model_name = @model", "@model", filter.ModelName);
            if (filter.FromUtc.HasValue) Filter(where, cmd, "moment_utc >= @from", "@from", filter.FromUtc.Value);
            if (filter.ToUtc.HasValue) Filter(where, cmd, "moment_utc <= @to", "@to", filter.ToUtc.Value);
            if (!string.IsNullOrWhiteSpace(filter.UserName)) Filter(where, cmd, "user_name = @user", "@user", filter.UserName);
            if (!string.IsNullOrWhiteSpace(filter.Category)) Filter(where, cmd, "category = @cat", "@cat", filter.Category);
            if (!string.IsNullOrWhiteSpace(filter.TypeName)) Filter(where, cmd, "type_name = @type", "@type", filter.TypeName);
            // The action is compared as an integer, matching how Write stores it.
            if (filter.Action.HasValue) Filter(where, cmd, "action = @act", "@act", (int)filter.Action.Value);
            if (filter.ElementId.HasValue) Filter(where, cmd, "element_id = @eid", "@eid", filter.ElementId.Value);

            var sql = "SELECT id, moment_utc, user_name, model_name, action, element_id, category, type_name, " +
                      "element_name, level_name, workset_name, operation FROM `alradex_history`";
            if (where.Count > 0) sql += " WHERE " + string.Join(" AND ", where);
            // id DESC orders rows that share a moment, and Math.Max turns a Limit of 0 or less
            // into LIMIT 1.
            sql += " ORDER BY moment_utc DESC, id DESC LIMIT " + Math.Max(1, filter.Limit);

            using (var connection = new MySqlConnection(DbSchema.ConnectionString(settings, true)))
            {
                connection.Open();
                // The command was filled with parameters before any connection existed and is
                // attached to it only here.
                cmd.Connection = connection;
                cmd.CommandText = sql;
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        result.Add(new HistoryEntry
                        {
                            Id = reader.GetInt64(0),
                            MomentUtc = DateTime.SpecifyKind(reader.GetDateTime(1), DateTimeKind.Utc),
                            UserName = reader.GetString(2),
                            ModelName = reader.GetString(3),
                            Action = (HistoryAction)reader.GetInt32(4),
                            ElementId = reader.GetInt64(5),
                            Category = reader.GetString(6),
                            TypeName = reader.GetString(7),
                            ElementName = reader.GetString(8),
                            LevelName = reader.GetString(9),
                            WorksetName = reader.GetString(10),
                            Operation = reader.GetString(11)
                        });
            }
            return result;
        }

        /// <summary>The distinct values behind the filter combos. Best effort; an unreachable table gives no values.</summary>
        public static List<string> Distinct(DbSettings settings, string column, string modelName)
        {
            var values = new List<string>();
            if (settings == null || !settings.IsFilled) return values;
            // A column name cannot be bound as a parameter, so it reaches the SQL only after
            // matching one of these four names; any other name returns an empty list.
            var allowed = new[] { "user_name", "category", "type_name", "model_name" };
            if (!allowed.Contains(column)) return values;

            var sql = "SELECT DISTINCT `" + column + "` FROM `alradex_history`";
            // The model restriction is left out when listing the model names themselves.
            if (!string.IsNullOrWhiteSpace(modelName) && column != "model_name")
                sql += " WHERE model_name = @model";
            // ORDER BY 1 sorts on the single selected column, and at most 500 values are returned.
            sql += " ORDER BY 1 LIMIT 500";

            try
            {
                using (var connection = new MySqlConnection(DbSchema.ConnectionString(settings, true)))
                {
                    connection.Open();
                    using (var command = new MySqlCommand(sql, connection))
                    {
                        // The parameter is bound only when the WHERE clause was appended.
                        if (sql.Contains("@model")) command.Parameters.AddWithValue("@model", modelName);
                        using (var reader = command.ExecuteReader())
                            while (reader.Read())
                            {
                                // NULL and blank values are left out of the list.
                                var value = reader.IsDBNull(0) ? null : reader.GetString(0);
                                if (!string.IsNullOrWhiteSpace(value)) values.Add(value);
                            }
                    }
                }
            }
            catch
            {
                // a values list is a convenience
            }
            return values;
        }

        /// <summary>
        /// The most recent known class fields per element, taken from the newest History row with a category
        /// for that element in this model. Elements never recorded are absent.
        /// </summary>
        public static Dictionary<long, HistoryEntry> LastKnown(DbSettings settings, string modelName, ICollection<long> elementIds)
        {
            var result = new Dictionary<long, HistoryEntry>();
            if (settings == null || !settings.IsFilled || elementIds == null || elementIds.Count == 0) return result;

            // a SQL IN list is bounded to keep the statement small
            var ids = elementIds.Where(id => id > 0).Distinct().Take(500).ToList();
            if (ids.Count == 0) return result;

            // The inner query picks, for each element, the highest id among this model's rows with
            // a non-empty category, and the join fetches that row. For element 42 with row 7
            // (category Walls) and row 9 (empty category), row 7 is used.
            var sql = "SELECT h.element_id, h.category, h.type_name, h.element_name, h.level_name, h.workset_name " +
                      "FROM `alradex_history` h JOIN (SELECT element_id, MAX(id) AS last_id FROM `alradex_history` " +
                      "      WHERE model_name = @model AND category <> '' AND element_id IN (" +
                      string.Join(",", ids) + ") GROUP BY element_id) last ON h.id = last.last_id";
            try
            {
                using (var connection = new MySqlConnection(DbSchema.ConnectionString(settings, true)))
                {
                    connection.Open();
                    using (var command = new MySqlCommand(sql, connection))
                    {
                        // A null model name becomes an empty string, so only rows with an empty
                        // model name can match.
                        command.Parameters.AddWithValue("@model", modelName ?? string.Empty);
                        using (var reader = command.ExecuteReader())
                            while (reader.Read())
                                result[reader.GetInt64(0)] = new HistoryEntry
                                {
                                    Category = reader.GetString(1),
                                    TypeName = reader.GetString(2),
                                    ElementName = reader.GetString(3),
                                    LevelName = reader.GetString(4),
                                    WorksetName = reader.GetString(5)
                                };
                    }
                }
            }
            catch
            {
                // an unreachable database gives no values
            }
            return result;
        }

        /// <summary>
        /// Null or empty input gives an empty string, and longer text is cut to max characters, so
        /// "abcdef" with a max of 3 gives "abc".
        /// </summary>
        private static string Cut(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return s.Length <= max ? s : s.Substring(0, max);
        }

        private static void Filter(List<string> where, MySqlCommand command, string clause, string name, object value)
        {
            where.Add(clause);
            // The clause and its parameter are added together, so every placeholder in the WHERE
            // text has a bound value.
            command.Parameters.AddWithValue(name, value);
        }
    }
}
