/*
 * Holds two readings of a parameter table, Direct and Swapped, each a list of category and
 * parameter rows, and picks between them by how many known category names each one contains. The
 * static helpers sort cell text into labels and filler: hash markers, runs of dashes or dots, zero
 * values and stock placeholder words all count as filler. They also measure what share of a list
 * of values is non-numeric. ShareCount is a comparison value that favours a higher share and then
 * a higher count. KnownNameSet only carries the lookup set into the scoring helper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Strings;

#nullable disable
namespace App
{
  public class ParameterTableReader
  {
    private const int CornerRows = 60 /*0x3C*/;
    private const int CornerCols = 40 /*0x28*/;

    public List<ParameterTableReader.ParameterRow> Direct { get; private set; }

    public List<ParameterTableReader.ParameterRow> Swapped { get; private set; }

    public string Note { get; private set; }

    public string Error { get; private set; }

    /// <summary>
    /// Ok requires a non-null Direct list with at least one row; Swapped plays no part in it.
    /// </summary>
    public bool Ok => this.Direct != null && this.Direct.Count > 0;

    public int HeaderRow { get; private set; }

    public string LabelColumn { get; private set; }

    public Dictionary<(int Row, string Column), string> Cells { get; private set; }

    /// <summary>
    /// A null knownCategories becomes an empty set, so both lists score 0, or -1 if null, and
    /// Direct wins. Swapped is returned only when it scores strictly higher, so ties keep Direct.
    /// The note is a table prefix followed by the winning score.
    /// </summary>
    public List<ParameterTableReader.ParameterRow> ChooseOrientation(ICollection<string> knownCategories, out string note)
    {
      ParameterTableReader.KnownNameSet names;
      names.known = new HashSet<string>((IEnumerable<string>) knownCategories ?? (IEnumerable<string>) new List<string>(), (IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase);
      int directScore = ParameterTableReader.CountKnownCategories(this.Direct, ref names);
      int swappedScore = ParameterTableReader.CountKnownCategories(this.Swapped, ref names);
      if (swappedScore > directScore)
      {
        note = StringTable.GetString629() + swappedScore.ToString();
        return this.Swapped;
      }
      note = StringTable.GetString630() + directScore.ToString();
      return this.Direct;
    }

    /// <summary>
    /// A null list scores -1, so it loses even to an empty list, which scores 0. Categories are
    /// trimmed and made distinct case-insensitively before matching. For example, "Walls", "walls "
    /// and "Doors" against the known set {"WALLS"} give 1.
    /// </summary>
    private static int CountKnownCategories(List<ParameterTableReader.ParameterRow> rows, ref ParameterTableReader.KnownNameSet names)
    {
      if (rows == null)
        return -1;
      return Enumerable.Count<string>(Enumerable.Distinct<string>(Enumerable.Select<ParameterTableReader.ParameterRow, string>((IEnumerable<ParameterTableReader.ParameterRow>) rows, (Func<ParameterTableReader.ParameterRow, string>) (p => (p.Category ?? string.Empty).Trim())), (IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase), new Func<string, bool>(names.known.Contains));
    }

    /// <summary>
    /// Returns true only for text that reads as a real label.
    /// </summary>
    public static bool IsLabelText(string text)
    {
      string trimmed = (text ?? string.Empty).Trim();
      if (trimmed.Length == 0)
        return false;
      if (ParameterTableReader.IsHashMarker(trimmed))
        return false;
      // Text made up only of hyphens, en or em dashes, underscores or dots counts as a
      // placeholder.
      if (Enumerable.All<char>((IEnumerable<char>) trimmed, (Func<char, bool>) (ch => ch == '-' || ch == '–' || ch == '—' || ch == '_' || ch == '.')))
        return false;
      double number;
      // Commas become dots before parsing, so "1,5" reads as 1.5 and counts as a label. "0" and
      // "0,0" are zero within 1e-12, so they do not.
      if (double.TryParse(trimmed.Replace(',', '.'), NumberStyles.Float, (IFormatProvider) CultureInfo.InvariantCulture, out number))
        return Math.Abs(number) > 1E-12;
      // After lowering, the text is compared for exact equality with "n", the Cyrillic "н" and
      // five table words; a match means it is not a label.
      string lower = trimmed.ToLowerInvariant();
      return !(lower == "n"
        || lower == "н"
        || lower == StringTable.GetString631()
        || lower == StringTable.GetString632()
        || lower == StringTable.GetString633()
        || lower == StringTable.GetString634()
        || lower == StringTable.GetString635());
    }

    public static bool IsHashMarker(string text)
    {
      string upper = (text ?? string.Empty).Trim().ToUpperInvariant();
      // At least two characters with a leading '#' are required before the marker list is
      // consulted.
      if (upper.Length < 2 || upper[0] != '#')
        return false;
      string[] markers = new string[]
      {
        StringTable.GetString636(),
        StringTable.GetString637(),
        StringTable.GetString638(),
        StringTable.GetString639(),
        StringTable.GetString640(),
        StringTable.GetString641(),
        StringTable.GetString642(),
        StringTable.GetString643(),
        StringTable.GetString644(),
        StringTable.GetString645(),
        StringTable.GetString646(),
        StringTable.GetString647(),
        StringTable.GetString648(),
        StringTable.GetString649(),
        StringTable.GetString650(),
        StringTable.GetString651(),
        StringTable.GetString652(),
        StringTable.GetString653(),
        StringTable.GetString654(),
        StringTable.GetString655(),
        StringTable.GetString656(),
        StringTable.GetString657(),
        StringTable.GetString658(),
        StringTable.GetString659(),
        StringTable.GetString660()
      };
      // The uppercased, trimmed text must equal one of the 25 entries exactly; partial matches do
      // not count.
      return Enumerable.Contains<string>((IEnumerable<string>) markers, upper);
    }

    public static bool IsBlankOrShort(string text)
    {
      string trimmed = (text ?? string.Empty).Trim();
      // Any text of two characters or fewer counts, so "ab" or "7" is treated as blank or short.
      if (trimmed.Length == 0 || trimmed.Length <= 2)
        return true;
      double number;
      // NumberStyles.Any with the invariant culture accepts thousands separators, so "1,234"
      // counts as numeric here.
      return double.TryParse(trimmed, NumberStyles.Any, (IFormatProvider) CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// An empty list divides 0 by 0 and yields NaN. For example, {"12", "Length", "", "abc"} gives
    /// 2/4 = 0.5.
    /// </summary>
    internal static double FractionNonNumeric(List<string> values)
    {
      return (double) Enumerable.Count<string>((IEnumerable<string>) values, (Func<string, bool>) (x => !ParameterTableReader.IsBlankOrShort(x))) / (double) values.Count;
    }

    public class ParameterRow
    {
      public string Category;
      public string Parameter;
    }

    private struct ShareCount
    {
      public double Share;
      public int Count;

      public bool IsBetterThan(ParameterTableReader.ShareCount other)
      {
        // Shares within 1e-9 of each other count as equal, and Count then breaks the tie. For
        // example, (0.5, 3) beats (0.5000000001, 2).
        return this.Share > other.Share + 1E-09 || Math.Abs(this.Share - other.Share) <= 1E-09 && this.Count > other.Count;
      }
    }

    /// <summary>
    /// Passed by ref so the helper reads the set without copying a wider struct.
    /// </summary>
    private struct KnownNameSet
    {
      public HashSet<string> known;
    }
  }
}
