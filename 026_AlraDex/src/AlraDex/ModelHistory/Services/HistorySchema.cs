using System.Collections.Generic;
using AlraDex.Core.Db;

namespace AlraDex.ModelHistory.Services
{
    /// <summary>
    /// The history table, with the columns and widths that HistoryDatabase writes and reads, and
    /// indexes for its queries: by model and time, by model and element, and by time for the purge.
    /// </summary>
    public static class HistorySchema
    {
        public const string EntriesTable = "alradex_history";

        public static IEnumerable<DbTable> Tables()
        {
            var table = new DbTable { Name = EntriesTable, PrimaryKey = "id" };
            table.Columns.Add(new DbColumn("id", "BIGINT NOT NULL AUTO_INCREMENT"));
            table.Columns.Add(new DbColumn("moment_utc", "DATETIME NOT NULL"));
            table.Columns.Add(new DbColumn("user_name", "VARCHAR(190) NOT NULL DEFAULT ''"));
            table.Columns.Add(new DbColumn("model_name", "VARCHAR(255) NOT NULL DEFAULT ''"));
            table.Columns.Add(new DbColumn("action", "TINYINT NOT NULL"));
            table.Columns.Add(new DbColumn("element_id", "BIGINT NOT NULL"));
            table.Columns.Add(new DbColumn("category", "VARCHAR(190) NOT NULL DEFAULT ''"));
            table.Columns.Add(new DbColumn("type_name", "VARCHAR(255) NOT NULL DEFAULT ''"));
            table.Columns.Add(new DbColumn("element_name", "VARCHAR(255) NOT NULL DEFAULT ''"));
            table.Columns.Add(new DbColumn("level_name", "VARCHAR(190) NOT NULL DEFAULT ''"));
            table.Columns.Add(new DbColumn("workset_name", "VARCHAR(190) NOT NULL DEFAULT ''"));
            table.Columns.Add(new DbColumn("operation", "VARCHAR(255) NOT NULL DEFAULT ''"));
            table.Indexes.Add("ix_model_moment", new[] { "model_name", "moment_utc" });
            table.Indexes.Add("ix_model_element", new[] { "model_name", "element_id" });
            table.Indexes.Add(ChangeTracking.Retention.MomentIndex, new[] { "moment_utc" });
            return new[] { table };
        }
    }
}
