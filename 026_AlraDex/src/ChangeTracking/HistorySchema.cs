/*
 * Builds the description of the single table that stores change history, as one TableDefinition
 * with eleven columns, a primary key and three indexes. All names and type texts come from
 * StringTable.
 */
using System; using System.Collections.Generic; using App.Localization; using DbSchema;

namespace ChangeTracking
{
    public static class HistorySchema
    {
        public const string EntriesTable = "alradex_history";

        /// <summary>
        /// Each call builds a new TableDefinition and returns it as a one-element sequence, so a
        /// caller that changes the result does not affect later calls.
        /// </summary>
        public static IEnumerable<TableDefinition> BuildTables()
        {
            var table = new TableDefinition();
            table.Name = StringTable.Text096();
            table.PrimaryKey = StringTable.Text185();
            // Each column pairs a name with a type text. Several columns share a type text, such
            // as Text188 and Text189.
            table.Columns.Add(new ColumnDefinition(StringTable.Text186(), StringTable.Text187()));
            table.Columns.Add(new ColumnDefinition(StringTable.Text144(), StringTable.Text188()));
            table.Columns.Add(new ColumnDefinition(StringTable.Text147(), StringTable.Text189()));
            table.Columns.Add(new ColumnDefinition(StringTable.Text190(), StringTable.Text191()));
            table.Columns.Add(new ColumnDefinition(StringTable.Text192(), StringTable.Text193()));
            table.Columns.Add(new ColumnDefinition(StringTable.Text145(), StringTable.Text188()));
            table.Columns.Add(new ColumnDefinition(StringTable.Text146(), StringTable.Text189()));
            table.Columns.Add(new ColumnDefinition(StringTable.Text194(), StringTable.Text189()));
            table.Columns.Add(new ColumnDefinition(StringTable.Text195(), StringTable.Text188()));
            table.Columns.Add(new ColumnDefinition(StringTable.Text196(), StringTable.Text188()));
            table.Columns.Add(new ColumnDefinition(StringTable.Text197(), StringTable.Text189()));
            // Both composite indexes lead with the Text147 column, so a lookup on that column
            // followed by Text186 or Text192 can use them. The third index covers Text144 alone.
            table.Indexes.Add(StringTable.Text198(), new[] { StringTable.Text147(), StringTable.Text186() });
            table.Indexes.Add(StringTable.Text199(), new[] { StringTable.Text147(), StringTable.Text192() });
            table.Indexes.Add(StringTable.Text200(), new[] { StringTable.Text144() });
            return new[] { table };
        }
    }
}
