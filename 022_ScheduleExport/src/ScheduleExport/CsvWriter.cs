/*
 * Builds CSV text from a table: separators are read once per call, each cell goes through
 * CsvFormatter.EscapeCell, and rows are joined with the list separator and ended with Bp.
 * WriteCsvFile saves that text using the current culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using AlraDex.ScheduleExport.Services;

namespace ScheduleExport
{
    public static class CsvWriter
    {
        public static void WriteCsvFile(ScheduleTable table, string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                // Missing folders are created first so WriteAllText does not fail on a new output
                // directory.
                Directory.CreateDirectory(directory);
            }

            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(path, ToCsvText(table, CultureInfo.CurrentCulture), new UTF8Encoding(true));
        }

        public static string ToCsvText(ScheduleTable table, CultureInfo culture)
        {
            string listSeparator = CsvFormatter.GetListSeparator(culture);
            string decimalSeparator = CsvFormatter.GetDecimalSeparator(culture);
            StringBuilder text = new StringBuilder();
            foreach (List<ScheduleCell> row in table.Rows)
            {
                List<string> values = new List<string>();
                foreach (ScheduleCell cell in row)
                {
                    // Skipped cells become empty fields so each row keeps one field per position.
                    values.Add(cell.Skip ? string.Empty : CsvFormatter.EscapeCell(cell.Text, listSeparator, decimalSeparator));
                }

                // Bp can end rows because EscapeCell already replaced it inside every cell.
                text.Append(string.Join(listSeparator, values)).Append(Resources.Strings.Bp());
            }

            return text.ToString();
        }
    }
}
