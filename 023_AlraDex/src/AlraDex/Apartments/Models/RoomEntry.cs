/*
 * Holds the data model for apartment area work. RoomEntry carries one room's areas, its factor and
 * the flags that explain how the area was obtained. ApartmentEntry groups rooms with their summed
 * areas, level names, per-level sums (LevelSums) and the problems that block calculation. Both
 * classes build one-line Display and Detail texts from these values. RoomKinds converts between
 * RoomKind and free text, OperationResult counts what an operation did and formats a summary, and
 * NaturalOrder sorts strings with embedded numbers by their numeric value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using AlraDex.Apartments.Services;

namespace AlraDex.Apartments.Models
{
    /// <summary>
    /// Одно помещение квартиры: площадь по Revit и расчётная площадь.
    /// </summary>
    public class RoomEntry
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public string LevelName { get; set; }
        /// <summary>
        /// Elevation of the room's level, kept in millimetres, not Revit feet.
        /// </summary>
        public double LevelElevation { get; set; }      // в мм
        public string Purpose { get; set; }
        public RoomKind Kind { get; set; }
        public double FinishMm { get; set; }            // толщина отделки стен, 0 — не учитывать
        /// <summary>
        /// The area values form a chain. RawArea is Revit's value, ExactArea comes from geometry,
        /// Area is the value used before the factor, and FactoredArea is the value after it.
        /// </summary>
        public double RawArea { get; set; }             // м², по Revit
        public double ExactArea { get; set; }           // точная геометрия; коэффициент считается отдельно
        public double Area { get; set; }                // до коэффициента
        /// <summary>
        /// Defaults to 1.0, so a room with no factor set keeps its area unchanged.
        /// </summary>
        public double Factor { get; set; } = 1.0;
        public double FactoredArea { get; set; }        // после коэффициента
        /// <summary>
        /// Defaults to 100 when not set.
        /// </summary>
        public int Priority { get; set; } = 100;
        public bool Mezzanine { get; set; }
        public bool ApproxArea { get; set; }            // площадь непригодна, взята расчётная
        public bool Guessed { get; set; }               // коэффициент взят не из матрицы
        public bool ManualFactor { get; set; }          // коэффициент проставлен вручную
        public string IndexNumber { get; set; }
        public int NameIndex { get; set; }
        public string MatrixError { get; set; }

        public bool NoKind { get; set; }   // пустое «Вид помещения»
        public XYZ Point { get; set; }

        public string Display
        {
            // Blank numbers are omitted and the two spaces appear only after a real number. For
            // example, number "12" with name "Kitchen" gives "12  Kitchen", and a null name
            // becomes empty.
            get { return (string.IsNullOrWhiteSpace(Number) ? string.Empty : Number + "  ") + (Name ?? string.Empty); }
        }

        public string Detail
        {
            get
            {
                // Always starts with the kind title and the area before the factor. Each flag then
                // appends its own segment joined by "  ·  ".
                string text = RoomKinds.Title(Kind) + "  ·  " + Fmt(Area) + " м²";
                // The factor is shown only when it differs from 1 by more than 1e-9, so
                // floating-point noise around 1.0 does not add a segment.
                if (Math.Abs(Factor - 1.0d) > 1e-9) text += "  ·  коэффициент " + Fmt2(Factor);
                if (ManualFactor) text += "  ·  коэффициент вручную";
                if (FinishMm > 0) text += "  ·  отделка " + Fmt2(FinishMm) + " мм";
                if (Mezzanine) text += "  ·  антресоль";
                if (Guessed) text += "  ·  нет в матрице";
                if (!string.IsNullOrEmpty(MatrixError)) text += "  ·  строка матрицы с ошибкой";
                if (NoKind) text += "  ·  тип помещения не задан";
                if (ApproxArea) text += "  ·  площадь приближённо";
                return text;
            }
        }

        public override string ToString() { return Display; }

        /// <summary>
        /// Fmt always gives two decimals, for example 12.5 becomes "12.50". Fmt2 drops trailing
        /// zeros, so 1.5 becomes "1.5" and 2.0 becomes "2". Both use the current culture's decimal
        /// separator.
        /// </summary>
        internal static string Fmt(double value) { return value.ToString("0.00", CultureInfo.CurrentCulture); }
        internal static string Fmt2(double value) { return value.ToString("0.##", CultureInfo.CurrentCulture); }
    }

    /// <summary>
    /// Суммы по одному уровню многоуровневой квартиры.
    /// </summary>
    public class LevelSums
    {
        public string Level { get; set; } = string.Empty;
        public double Elevation { get; set; }
        public double Living { get; set; }
        public double Inner { get; set; }
        public double Total { get; set; }
        public double TotalNoFactor { get; set; }
        public double Unheated { get; set; }
        public double UnheatedNoFactor { get; set; }
        public int LivingRooms { get; set; }

        /// <summary>
        /// Returns a new LevelSums with the given level name and elevation and all sums copied. A
        /// null name becomes empty.
        /// </summary>
        public LevelSums Copy(string level, double elevation)
        {
            return new LevelSums
            {
                Level = level ?? string.Empty, Elevation = elevation,
                Living = Living, Inner = Inner, Total = Total,
                TotalNoFactor = TotalNoFactor, Unheated = Unheated,
                UnheatedNoFactor = UnheatedNoFactor, LivingRooms = LivingRooms
            };
        }

        public override string ToString() { return Level; }
    }

    /// <summary>
    /// Квартира: набор помещений и получившиеся суммы в квадратных метрах.
    /// </summary>
    public class ApartmentEntry
    {
        public string Key { get; set; }                 // ключ квартиры
        public bool Locked { get; set; }
        public string Number { get; set; }
        public string Building { get; set; }
        public string Section { get; set; }
        public string TypeName { get; set; }
        public List<RoomEntry> Rooms { get; } = new List<RoomEntry>();
        public double Living { get; set; }
        public double Inner { get; set; }
        public double Total { get; set; }
        public double TotalNoFactor { get; set; }
        public double Unheated { get; set; }
        public double UnheatedNoFactor { get; set; }      // сумма без коэффициентов
        public int LivingRooms { get; set; }
        public List<string> Levels { get; } = new List<string>();
        public List<LevelSums> PerLevel { get; } = new List<LevelSums>();
        /// <summary>
        /// Counted from the Levels name list, not from PerLevel, so the two lists can differ in
        /// length.
        /// </summary>
        public int LevelCount { get { return Levels.Count; } }
        /// <summary>
        /// Scans all rooms on every read.
        /// </summary>
        public bool HasGuessed { get { return Rooms.Exists(r => r.Guessed); } }
        public List<string> Problems { get; } = new List<string>();
        public bool HasProblems { get { return Problems.Count > 0; } }

        public ElementId MarkRoom { get; set; }

        public string Display
        {
            get
            {
                // Falls back to the apartment key when the number is blank. The level count is
                // appended only for apartments with more than one level.
                string n = string.IsNullOrWhiteSpace(Number) ? Key : Number;
                string text = "Кв. " + n;
                if (!string.IsNullOrWhiteSpace(TypeName)) text += "  ·  " + TypeName;
                text += "  ·  " + RoomEntry.Fmt(Total) + " м²";
                if (LevelCount > 1) text += "  ·  уровней " + LevelCount;
                return text;
            }
        }

        public string Detail
        {
            get
            {
                string text = "помещений " + Rooms.Count + "  ·  жилых " + LivingRooms
                    + "  ·  жилая " + RoomEntry.Fmt(Living)
                    + "  ·  квартиры " + RoomEntry.Fmt(Inner);
                // The unheated area is shown only when it is positive.
                if (Unheated > 0) text += "  ·  неотапливаемые " + RoomEntry.Fmt(Unheated);
                if (Levels.Count > 0) text += "  ·  " + string.Join(", ", Levels);
                if (Locked) text += "  ·  заблокирована";
                // Only the first problem is spelled out, followed by how many more there are. For
                // example, three problems give the first text plus " и ещё 2".
                if (Problems.Count > 0) text += "  ·  не считается: " + Problems[0]
                    + (Problems.Count > 1 ? " и ещё " + (Problems.Count - 1) : string.Empty);
                return text;
            }
        }

        public override string ToString() { return Display; }
    }

    public static class RoomKinds
    {
        /// <summary>
        /// Outside and any kind without its own case share the default title.
        /// </summary>
        public static string Title(RoomKind kind)
        {
            switch (kind)
            {
                case RoomKind.Living: return "жилое";
                case RoomKind.Service: return "нежилое";
                case RoomKind.Unheated: return "неотапливаемое";
                default: return "вне квартиры";
            }
        }

        /// <summary>
        /// Blank text gives Service. Otherwise the text is trimmed, lowercased and matched by
        /// Russian word prefixes or a few exact English words. Unknown text also gives Service, as
        /// does "нежилое", because it starts with none of the listed prefixes.
        /// </summary>
        public static RoomKind Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return RoomKind.Service;
            string t = text.Trim().ToLowerInvariant();
            if (t.StartsWith("жил") || t == "living") return RoomKind.Living;
            if (t.StartsWith("неотап") || t.StartsWith("лет") || t.StartsWith("балкон")
                || t.StartsWith("лоджия") || t.StartsWith("терр") || t == "unheated" || t == "summer")
                return RoomKind.Unheated;
            if (t.StartsWith("вне") || t == "outside") return RoomKind.Outside;
            return RoomKind.Service;
        }

        /// <summary>
        /// Returns a new array on each read, always holding the four kinds in this order.
        /// </summary>
        public static IEnumerable<RoomKind> All
        {
            get { return new[] { RoomKind.Living, RoomKind.Service, RoomKind.Unheated, RoomKind.Outside }; }
        }
    }

    public class OperationResult
    {
        public int Apartments { get; set; }
        public int Rooms { get; set; }
        public int Skipped { get; set; }
        public int ApproxAreaRooms { get; set; }        // у помещений взята расчётная площадь
        public int ManualFactorRooms { get; set; }      // у помещений коэффициент проставлен вручную
        public int NotCalculated { get; set; }
        public int TypicalRooms { get; set; }
        public bool RolledBack { get; set; }
        public List<string> Failures { get; } = new List<string>();
        /// <summary>
        /// Names are compared ignoring case under the current culture, so names that differ only in
        /// case are stored once.
        /// </summary>
        public HashSet<string> MissingParameters { get; } = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Depends only on Failures. Skipped rooms or missing parameters do not make the result
        /// fail.
        /// </summary>
        public bool Ok { get { return Failures.Count == 0; } }

        /// <summary>
        /// Starts with the verb, apartment count and room count, then appends only the counters
        /// that are above zero. For example, verb "Расчёт" with 3 apartments and 10 rooms gives
        /// "Расчёт: квартир 3, помещений 10". At most four missing parameter names are listed, in
        /// the set's enumeration order.
        /// </summary>
        public string Summary(string verb)
        {
            string text = verb + ": квартир " + Apartments + ", помещений " + Rooms;
            if (Skipped > 0) text += ", пропущено " + Skipped;
            if (NotCalculated > 0) text += ", не посчитано " + NotCalculated;
            if (TypicalRooms > 0) text += ", с типовых этажей помещений " + TypicalRooms;
            if (ApproxAreaRooms > 0) text += ", площадь приближённо у " + ApproxAreaRooms;
            if (ManualFactorRooms > 0) text += ", коэффициент вручную у " + ManualFactorRooms;
            if (MissingParameters.Count > 0)
                text += ". Нет параметров: " + string.Join(", ", System.Linq.Enumerable.Take(MissingParameters, 4));
            return text;
        }
    }

    /// <summary>
    /// Сравнение с числами по порядку: «2» идёт до «11», регистр не важен.
    /// </summary>
    public class NaturalOrder : IComparer<string>
    {
        /// <summary>
        /// Null is treated as an empty string. Both strings are walked in parallel. A digit run is
        /// compared with the digit run at the same spot in the other string as a whole number, and
        /// any other characters are compared one by one ignoring case.
        /// </summary>
        public int Compare(string a, string b)
        {
            a = a ?? string.Empty;
            b = b ?? string.Empty;
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int startA = i, startB = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are stripped and the digits stay a string, so digit runs of
                    // any length are compared without parsing or overflow.
                    var na = a.Substring(startA, i - startA).TrimStart('0');
                    var nb = b.Substring(startB, j - startB).TrimStart('0');
                    // Without leading zeros, a longer digit run is the bigger number. For example,
                    // "a2" against "a11" compares "2" with "11", and length 1 < 2 returns a
                    // negative value.
                    if (na.Length != nb.Length) return na.Length - nb.Length;
                    int cmp = string.CompareOrdinal(na, nb);
                    if (cmp != 0) return cmp;
                    // Both indexes already sit past their digit runs, so the loop resumes from
                    // there without incrementing again.
                    continue;
                }
                int c = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                if (c != 0) return c;
                i++;
                j++;
            }
            // When one string runs out, the one with fewer characters left sorts first. "abc"
            // against "abcd" gives 0 - 1 = -1, and "a01" against "a1" gives 0, so these two count
            // as equal.
            return (a.Length - i) - (b.Length - j);
        }
    }
}
