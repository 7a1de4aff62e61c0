/*
 * Holds a schedule's name and rows of TableCell; rows may differ in length, so ColumnCount is the
 * longest row, or 0 with no rows.
 */
using System.Collections.Generic;

namespace ScheduleExport
{
    public class ScheduleTable
    {
        public string Name = string.Empty;
        public List<List<TableCell>> Rows = new List<List<TableCell>>();

        public int ColumnCount
        {
            get
            {
                if (Rows.Count != 0)
                {
                    return System.Linq.Enumerable.Max(Rows, (List<TableCell> row) => row.Count);
                }

                return 0;
            }
        }
    }
}
