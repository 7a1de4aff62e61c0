using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;

namespace AlraDex.Core.Db
{
    /// <summary>
    /// Brings a database up to the tables the code describes: creates the database, missing
    /// tables, columns and indexes; never drops or changes what is there. Names come from the
    /// code's table definitions and are quoted; values go in as parameters.
    /// </summary>
    public static class DbSchema
    {
        public static string ConnectionString(DbSettings settings, bool withDatabase)
        {
            var builder = new MySqlConnectionStringBuilder
            {
                Server = settings.Host,
                Port = (uint)settings.Port,
                UserID = settings.User,
                Password = settings.Password ?? string.Empty,
                ConnectionTimeout = 8,
                SslMode = MySqlSslMode.Preferred
            };
            if (withDatabase) builder.Database = settings.Database;
            return builder.ConnectionString;
        }

        public static SchemaReport Ensure(DbSettings settings, IEnumerable<DbTable> tables)
        {
            var report = new SchemaReport();
            try
            {
                using (var server = new MySqlConnection(ConnectionString(settings, false)))
                {
                    server.Open();
                    if (Count(server, "SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @db", settings.Database, null) == 0)
                    {
                        Execute(server, "CREATE DATABASE " + Quote(settings.Database) + " CHARACTER SET utf8mb4");
                        report.DatabaseCreated = true;
                    }
                }
                using (var connection = new MySqlConnection(ConnectionString(settings, true)))
                {
                    connection.Open();
                    foreach (DbTable table in tables ?? Enumerable.Empty<DbTable>())
                        EnsureTable(connection, settings.Database, table, report);
                }
            }
            catch (Exception ex)
            {
                report.Error = ex.Message;
            }
            return report;
        }

        private static void EnsureTable(MySqlConnection connection, string database, DbTable table, SchemaReport report)
        {
            if (Count(connection, "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @t", database, table.Name) == 0)
            {
                var parts = table.Columns.Select(c => Quote(c.Name) + " " + c.Definition).ToList();
                if (!string.IsNullOrWhiteSpace(table.PrimaryKey)) parts.Add("PRIMARY KEY (" + QuoteList(table.PrimaryKey.Split(',')) + ")");
                parts.AddRange(table.Indexes.Select(i => "INDEX " + Quote(i.Key) + " (" + QuoteList(i.Value) + ")"));
                Execute(connection, "CREATE TABLE " + Quote(table.Name) + " (" + string.Join(", ", parts) + ") CHARACTER SET utf8mb4");
                report.TablesCreated.Add(table.Name);
                return;
            }
            var columns = Names(connection, "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @t", database, table.Name);
            foreach (DbColumn column in table.Columns.Where(c => !columns.Contains(c.Name)))
            {
                Execute(connection, "ALTER TABLE " + Quote(table.Name) + " ADD COLUMN " + Quote(column.Name) + " " + column.Definition);
                report.ColumnsAdded.Add(table.Name + "." + column.Name);
            }
            var indexes = Names(connection, "SELECT INDEX_NAME FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @t", database, table.Name);
            foreach (var index in table.Indexes.Where(i => !indexes.Contains(i.Key)))
            {
                Execute(connection, "ALTER TABLE " + Quote(table.Name) + " ADD INDEX " + Quote(index.Key) + " (" + QuoteList(index.Value) + ")");
                report.IndexesAdded.Add(table.Name + "." + index.Key);
            }
        }

        private static long Count(MySqlConnection connection, string sql, string database, string table)
        {
            using (var command = Command(connection, sql, database, table))
                return Convert.ToInt64(command.ExecuteScalar());
        }

        private static HashSet<string> Names(MySqlConnection connection, string sql, string database, string table)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = Command(connection, sql, database, table))
            using (var reader = command.ExecuteReader())
                while (reader.Read()) names.Add(reader.GetString(0));
            return names;
        }

        private static MySqlCommand Command(MySqlConnection connection, string sql, string database, string table)
        {
            var command = new MySqlCommand(sql, connection);
            command.Parameters.AddWithValue("@db", database);
            if (table != null) command.Parameters.AddWithValue("@t", table);
            return command;
        }

        private static void Execute(MySqlConnection connection, string sql)
        {
            using (var command = new MySqlCommand(sql, connection)) command.ExecuteNonQuery();
        }

        private static string Quote(string name)
        {
            return "`" + (name ?? string.Empty).Trim().Replace("`", "``") + "`";
        }

        private static string QuoteList(IEnumerable<string> names)
        {
            return string.Join(", ", names.Select(Quote));
        }
    }
}
