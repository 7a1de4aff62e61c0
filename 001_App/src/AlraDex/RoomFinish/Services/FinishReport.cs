/*
 * Builds the room finish schedule and writes it to an xlsx table. Build reads each placed room's
 * area, boundary loops and height, and converts feet to metres. Fill then adds the finish type
 * names found on elements that FinishMark tagged for that room. The rows are sorted by level and
 * room number. Save turns the rows into text cells for TableWriter.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Core.Export;
using AlraDex.RoomFinish.Models;
using FinishKind = Planning.FinishKind;
using FinishReportRow = Planning.RoomFinishInfo;

namespace AlraDex.RoomFinish.Services
{
    /// <summary>
    /// Ведомость отделки: одна строка на помещение — площади, длина плинтуса и типы
    /// отделки, найденные по меткам.
    /// </summary>
    public static class FinishReport
    {
        /// <summary>
        /// Revit areas and lengths come in square feet and feet. Every metric value in a row is
        /// converted with these two factors.
        /// </summary>
        private const double SqFeetToSqM = 0.092903040;   // 1 фут² = 0.09290304 м²
        private const double FeetToM = 0.3048;            // 1 фут = 0.3048 м

        public static List<FinishReportRow> Build(
            Document doc, IList<Room> rooms, string keyParameter)
        {
            var rows = new List<FinishReportRow>();
            if (doc is null || rooms is null) return rows;

            var finish = FinishMark.ByRoom(doc);

            foreach (var room in rooms)
            {
                if (room is null) continue;

                double floorArea = 0;
                try { floorArea = room.Area; } catch { }
                // Rooms with zero or negative area, or whose Area throws, get no row.
                if (floorArea <= 0) continue;

                var level = doc.GetElement(room.LevelId) as Level;
                var number = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
                var name = room.get_Parameter(BuiltInParameter.ROOM_NAME);

                var loops = RoomBoundary.Loops(room);
                // The perimeter sums every boundary loop, so inner loops add to it as well as the
                // outer one.
                var perimeter = loops.Sum(RoomBoundary.Perimeter);
                var height = FinishBuilder.RoomHeight(room);

                // Wall area is perimeter times room height: a 40 ft perimeter at 9 ft gives 360
                // ft², about 33.45 m². Ceiling area is the absolute sum of the loops' signed
                // areas, so a loop of opposite orientation subtracts: +100 and −4 ft² give 96 ft²,
                // about 8.92 m².
                var row = new FinishReportRow
                {
                    Level = level?.Name ?? string.Empty,
                    Number = number is not null ? number.AsString() : string.Empty,
                    Name = name is not null ? name.AsString() : string.Empty,
                    AreaM2 = floorArea * SqFeetToSqM,
                    WallAreaM2 = perimeter * height * SqFeetToSqM,
                    CeilingAreaM2 = System.Math.Abs(loops.Sum(RoomBoundary.SignedArea)) * SqFeetToSqM,
                    BaseLengthM = perimeter * FeetToM
                };

                // Fill runs before the key fallback below, because the fallback applies only when
                // the marks gave no wall finish.
                Fill(doc, room, finish, row);

                // Ключ помещения пишется в столбец «Отделка стен», только если метки не
                // заполнили его.
                if (string.IsNullOrEmpty(row.WallFinish) && !string.IsNullOrWhiteSpace(keyParameter))
                    row.WallFinish = FinishBuilder.RoomKey(room, keyParameter);

                rows.Add(row);
            }

            // Sorting happens after all rows are built, so the order of the input rooms does not
            // matter.
            return rows
                .OrderBy(r => r.Level, System.StringComparer.CurrentCulture)
                .ThenBy(r => r.Number, NumberComparer.Instance)
                .ToList();
        }

        /// <summary>
        /// Fills the four finish columns from the room's marked elements, collecting each type name
        /// once per kind. A room with no marks returns early and leaves the columns untouched.
        /// </summary>
        private static void Fill(
            Document doc,
            Room room,
            IDictionary<string, List<ElementId>> finish,
            FinishReportRow row)
        {
            if (finish is null || room.UniqueId is null) return;
            if (!finish.TryGetValue(room.UniqueId, out var ids)) return;

            var walls = new HashSet<string>(System.StringComparer.CurrentCulture);
            var floors = new HashSet<string>(System.StringComparer.CurrentCulture);
            var ceilings = new HashSet<string>(System.StringComparer.CurrentCulture);
            var bases = new HashSet<string>(System.StringComparer.CurrentCulture);

            foreach (var id in ids)
            {
                var element = doc.GetElement(id);
                if (element is null) continue;

                var kind = FinishMark.KindOf(element);
                if (kind is null) continue;

                string type;
                // The type name comes from the element's type element. An element whose type is
                // missing, unnamed or throws is skipped.
                try { type = doc.GetElement(element.GetTypeId())?.Name; }
                catch { continue; }
                if (string.IsNullOrEmpty(type)) continue;

                switch (kind.Value)
                {
                    case FinishKind.Walls: walls.Add(type); break;
                    case FinishKind.Floor: floors.Add(type); break;
                    case FinishKind.Ceiling: ceilings.Add(type); break;
                    case FinishKind.Base: bases.Add(type); break;
                }
            }

            // Несколько типов одного вида в ячейке — через запятую.
            row.WallFinish = string.Join(", ", walls);
            row.FloorFinish = string.Join(", ", floors);
            row.CeilingFinish = string.Join(", ", ceilings);
            row.BaseFinish = string.Join(", ", bases);
        }

        /// <summary>
        /// A null row list writes a sheet with headers only. Text fields go in as they are, and
        /// numbers are formatted by Num.
        /// </summary>
        public static void Save(IList<FinishReportRow> rows, string path)
        {
            var headers = new List<string>
            {
                "Уровень", "Номер", "Наименование",
                "Площадь пола, м²", "Площадь стен, м²", "Площадь потолка, м²",
                "Длина плинтуса, м", "Отделка стен", "Отделка пола",
                "Отделка потолка", "Плинтус"
            };

            var data = new List<IList<string>>();
            foreach (var row in rows ?? new List<FinishReportRow>())
            {
                data.Add(new List<string>
                {
                    row.Level, row.Number, row.Name,
                    Num(row.AreaM2), Num(row.WallAreaM2), Num(row.CeilingAreaM2),
                    Num(row.BaseLengthM),
                    row.WallFinish, row.FloorFinish, row.CeilingFinish, row.BaseFinish
                });
            }

            TableWriter.WriteXlsx("Ведомость отделки", headers, data, path);
        }

        /// <summary>
        /// Uses two decimals in the current culture, so 33.4451 becomes 33.45 or 33,45 depending on
        /// the system decimal separator.
        /// </summary>
        private static string Num(double value)
        {
            return value.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>Числовое сравнение номеров: «2» перед «10», не после него.</summary>
        private class NumberComparer : IComparer<string>
        {
            public static readonly NumberComparer Instance = new NumberComparer();

            /// <summary>
            /// Compares the number at the start of the text first, then the whole text on a tie, so
            /// 2 comes before 10 and 12A before 12B.
            /// </summary>
            public int Compare(string a, string b)
            {
                var na = Lead(a);
                var nb = Lead(b);
                if (na != nb) return na.CompareTo(nb);
                return string.Compare(a ?? string.Empty, b ?? string.Empty,
                    System.StringComparison.CurrentCulture);
            }

            /// <summary>
            /// Returns the value of the leading digits. Empty text, text without leading digits, or
            /// digits that do not parse as a long give long.MaxValue, which sorts those after all
            /// numeric ones.
            /// </summary>
            private static long Lead(string text)
            {
                if (string.IsNullOrEmpty(text)) return long.MaxValue;
                int i = 0;
                while (i < text.Length && char.IsDigit(text[i])) i++;
                return i > 0 && long.TryParse(text.Substring(0, i), out var n) ? n : long.MaxValue;
            }
        }
    }
}
