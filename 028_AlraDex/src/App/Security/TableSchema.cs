/*
 * Describes a table by name, primary key, column list and named indexes mapped to column-name
 * arrays.
 */
using System.Collections.Generic;

namespace App.Security
{
    public class TableSchema
    {
        public string Name;
        public string PrimaryKey;
        public List<ColumnSchema> Columns = new List<ColumnSchema>();
        public Dictionary<string, string[]> Indexes = new Dictionary<string, string[]>();
    }
}
