/*
 * Turns a list of apartment entries into two tables for TableWriter: one row per apartment, then
 * one row per room under its apartment, with numbers formatted in the current culture. CsvPaths
 * then gives each table a file path derived from the single path the user chose. The two methods
 * are tied by table order: the first table goes to the chosen path, each later one to a file
 * beside it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AlraDex.Apartments.Models;
using AlraDex.Core.Export;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// CSV export of rooms and apartments: two tables, apartments and rooms.
    /// </summary>
    public static class ReportService
    {
        /// <summary>
        /// The report's tables: one row per apartment, and the rooms listed under their apartment.
        /// </summary>
        public static List<TableWriter.Table> Build(IList<ApartmentEntry> apartments)
        {
            // Order matters: CsvPaths writes the table at index 0 to the chosen path itself.
            return new List<TableWriter.Table>
            {
                new TableWriter.Table
                {
                    // The table name also ends up in the file name CsvPaths gives every table
                    // after the first.
                    Name = "Квартиры",
                    Header = new List<string>
                    {
                        "Номер", "Идентификатор", "Корпус", "Секция", "Тип",
                        "Жилых комнат", "Уровни", "Жилая, м²", "Площадь квартиры, м²",
                        "Неотапливаемые с коэфф., м²", "Общая, м²", "Общая без коэфф., м²"
                    },
                    Rows = apartments.Select(Row).ToList()
                },
                new TableWriter.Table
                {
                    Name = "Помещения",
                    Header = new List<string>
                    {
                        "Квартира", "Номер помещения", "Имя", "Уровень", "Тип помещения",
                        "Коэффициент", "Отделка, мм", "Площадь по модели, м²", "Площадь округлённая, м²",
                        "Площадь с коэффициентом, м²", "Антресоль", "Площадь приближённо"
                    },
                    Rows = apartments.SelectMany(RoomRows).ToList()
                }
            };
        }

        /// <summary>
        /// Twelve cells in the same order as the apartment header; null text becomes empty, and
        /// levels are joined with a comma and space, so levels 1 and 2 read "1, 2".
        /// </summary>
        private static IList<string> Row(ApartmentEntry apartment)
        {
            return new List<string>
            {
                apartment.Number ?? string.Empty,
                apartment.Key ?? string.Empty,
                apartment.Building ?? string.Empty,
                apartment.Section ?? string.Empty,
                apartment.TypeName ?? string.Empty,
                apartment.LivingRooms.ToString(CultureInfo.CurrentCulture),
                string.Join(", ", apartment.Levels),
                Num(apartment.Living),
                Num(apartment.Inner),
                Num(apartment.Unheated),
                Num(apartment.Total),
                Num(apartment.TotalNoFactor)
            };
        }

        private static IEnumerable<IList<string>> RoomRows(ApartmentEntry apartment)
        {
            // The apartment column shows the number, falling back to the key when the number is
            // blank.
            string name = string.IsNullOrWhiteSpace(apartment.Number) ? apartment.Key : apartment.Number;

            return apartment.Rooms.Select(room => (IList<string>)new List<string>
            {
                // IndexNumber is preferred over Number when both are present.
                name,
                room.IndexNumber ?? room.Number ?? string.Empty,
                room.Name ?? string.Empty,
                room.LevelName ?? string.Empty,
                RoomKinds.Title(room.Kind),
                room.Factor.ToString("0.##", CultureInfo.CurrentCulture),
                room.FinishMm > 0 ? room.FinishMm.ToString("0.##", CultureInfo.CurrentCulture) : string.Empty,
                Num(room.RawArea),
                Num(room.Area),
                Num(room.FactoredArea),
                room.Mezzanine ? "да" : string.Empty,
                room.ApproxArea ? "да" : string.Empty
            });
        }

        /// <summary>
        /// Always two decimals with the culture's separator, so 12.5 becomes "12.50" or "12,50"
        /// depending on the current culture.
        /// </summary>
        private static string Num(double value) { return value.ToString("0.00", CultureInfo.CurrentCulture); }

        /// <summary>
        /// Path every table is written to: the dialog's path for the first one, and the same name with the table's name after a
        /// dash for each of the rest, beside it.
        /// </summary>
        public static List<string> CsvPaths(string path, IList<TableWriter.Table> tables)
        {
            List<string> paths = new List<string>();
            // Directory is empty when the path has none, and Path.Combine then yields the bare
            // file name.
            string dir = Path.GetDirectoryName(path) ?? string.Empty;
            string stem = Path.GetFileNameWithoutExtension(path);

            // For a chosen path "report.csv" with the two tables, the paths are "report.csv" and
            // "report - Помещения.csv"; the first keeps whatever extension was chosen, the rest
            // always get .csv.
            for (int i = 0; i < tables.Count; i++)
                paths.Add(i == 0 ? path : Path.Combine(dir, stem + " - " + tables[i].Name + ".csv"));

            return paths;
        }
    }
}
