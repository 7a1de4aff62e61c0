using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AlraDex.Core.Xlsx;

namespace AlraDex.Core.Export
{
    /// <summary>
    /// Writes plain tables (a header and rows of text) as CSV or as an xlsx workbook with one
    /// sheet per table, through <see cref="XlsxReport"/>.
    /// </summary>
    public static class TableWriter
    {
        /// <summary>Name becomes the sheet's tab; Header is the first row.</summary>
        public class Table
        {
            public string Name;
            public IList<string> Header = new List<string>();
            public IList<IList<string>> Rows = new List<IList<string>>();
        }

        /// <summary>
        /// Semicolon-separated, UTF-8 with a byte order mark so that Excel reads Cyrillic text;
        /// a field with a separator, quote or line break is quoted.
        /// </summary>
        public static void WriteCsv(IList<string> header, IList<IList<string>> rows, string path)
        {
            var text = new StringBuilder();
            text.Append(CsvLine(header)).Append("\r\n");
            foreach (IList<string> row in rows ?? new List<IList<string>>())
                text.Append(CsvLine(row)).Append("\r\n");
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
        }

        public static void WriteXlsx(string title, IList<string> header, IList<IList<string>> rows, string path)
        {
            WriteXlsx(new List<Table> { new Table { Name = title, Header = header, Rows = rows } }, path);
        }

        /// <summary>The header row stays in view (frozen) while the rows scroll.</summary>
        public static void WriteXlsx(IList<Table> tables, string path)
        {
            var sheets = new List<XlsxReport.Sheet>();
            foreach (Table table in tables)
            {
                IList<string> header = table.Header ?? new List<string>();
                IList<IList<string>> rows = table.Rows ?? new List<IList<string>>();
                var sheet = new XlsxReport.Sheet { Name = table.Name, FreezeRows = 1 };
                sheet.Rows.Add(Row(header, CellKind.Header));
                foreach (IList<string> row in rows) sheet.Rows.Add(Row(row, CellKind.Normal));
                sheets.Add(sheet);
            }
            XlsxReport.Write(sheets, path);
        }

        private static XlsxReport.Row Row(IList<string> values, CellKind kind)
        {
            var row = new XlsxReport.Row();
            foreach (string value in values ?? new List<string>())
                row.Cells.Add(new XlsxReport.Cell { Text = value, Kind = kind });
            return row;
        }

        private static string CsvLine(IList<string> values)
        {
            return string.Join(";", (values ?? new List<string>()).Select(v =>
            {
                v = v ?? string.Empty;
                return v.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
            }));
        }
    }
}
