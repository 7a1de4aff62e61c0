/*
 * Formats and reads the numbers that the numbering tool writes, all as decimal. BuildNumbers gets
 * the visiting order from RowOrdering.OrderIndices and gives each writable element the current
 * value, adding step after each one. FormatNumber and FormatWithPadding turn a value into text.
 * TryParseDecimal, ParseClamped and DetectDecimalSeparator read the entries that supply start,
 * step and separator.
 */
namespace ParamsCore;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Strings;

// Where an element stands: its coordinates, its floor and its name.
public struct LocatedPoint
{
  public LocatedPoint(double x, double y, double z, double floor, string name)
  {
    X = x;
    Y = y;
    Z = z;
    Floor = floor;
    Name = name;
  }

  public double X { get; }
  public double Y { get; }
  public double Z { get; }
  public double Floor { get; }
  public string Name { get; }
}


// Number entries and the numbers written from them, computed in decimal so no
// floating-point error shows in the written digits.
public static class DecimalFormat
{
  public static string FormatNumber(decimal value, bool integer, string prefix, string suffix, int digits, char separator = ',', bool real = false)
  {
    // Integer and real targets get plain digits: no prefix, no suffix and no padding, since the
    // minimum width is 1.
    if (integer || real) return FormatWithPadding(value, 1, separator);
    return (prefix ?? string.Empty) + FormatWithPadding(value, digits, separator) + (suffix ?? string.Empty);
  }

  // The whole part padded to this many digits, the fraction set apart with the
  // separator and kept in full.
  public static string FormatWithPadding(decimal value, int digits, char separator)
  {
    var negative = value < decimal.Zero;
    var total = Math.Abs(value);
    var whole = decimal.Truncate(total);
    var fraction = total - whole;
    // The whole part is padded with a zero format string. With 3 digits, 7.5 gives "007", then the
    // separator and "5", for "007,5" with a comma.
    var result = whole.ToString(new string('0', Math.Max(1, digits)), CultureInfo.InvariantCulture);
    if (fraction != decimal.Zero)
    {
      var raw = fraction.ToString(StringPool.GetString173(), CultureInfo.InvariantCulture);
      var dot = raw.IndexOf('.');
      if (dot >= 0) result += separator + raw.Substring(dot + 1);
    }
    return (negative && (whole != decimal.Zero || fraction != decimal.Zero) ? StringPool.GetString174() : string.Empty) + result;
  }

  public static bool IsWhole(decimal value)
  {
    return value == decimal.Truncate(value);
  }

  // An entry as a number; a comma reads as the decimal point. An empty or wrong
  // entry is no value.
  public static bool TryParseDecimal(string text, out decimal value)
  {
    value = decimal.Zero;
    // "1,5" reads as 1.5. Neither group separators nor exponents are allowed, so "1 000" fails.
    var clean = (text ?? string.Empty).Trim().Replace(',', '.');
    if (clean.Length == 0) return false;
    return decimal.TryParse(clean, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
  }

  // An entry clamped into its bounds, or the fallback when it cannot be read.
  public static decimal ParseClamped(string text, decimal fallback, decimal min, decimal max)
  {
    if (!TryParseDecimal(text, out var value)) return fallback;
    // For example, ParseClamped("12", 0, 1, 10) gives 10, and unreadable text gives the fallback
    // 0.
    return Math.Min(max, Math.Max(min, value));
  }

  // The decimal separator of the first entry that has one, else a comma.
  public static char DetectDecimalSeparator(string first, string second)
  {
    // The first entry wins when it has either character. For example, "1.5" with "2,0" gives '.'.
    // An entry with neither character falls through to the second.
    foreach (var text in new[] { first, second })
      if (!string.IsNullOrEmpty(text))
      {
        if (text.IndexOf('.') >= 0) return '.';
        if (text.IndexOf(',') >= 0) return ',';
      }
    return ',';
  }

  // The numbers for the writable elements in the order of their position,
  // counting from start by step.
  public static IList<KeyValuePair<int, string>> BuildNumbers(IList<ChangeTarget> elements, ArrangeOrder order, double tolerance, string prefix, string suffix, decimal start, decimal step, int digits, char separator = ',')
  {
    var pairs = new List<KeyValuePair<int, string>>();
    if (elements == null || elements.Count == 0) return pairs;
    var points = new List<LocatedPoint>(elements.Count);
    // Points keep the elements' indices, so the indices that OrderIndices returns refer straight
    // back to elements.
    foreach (var e in elements) points.Add(e.Point);
    var value = start;
    foreach (var index in RowOrdering.OrderIndices(points, order, tolerance))
    {
      var element = elements[index];
      // Elements that cannot be written use up no number. With start 1 and step 1, over an
      // unwritable A, then B and C, B gets 1 and C gets 2.
      if (!element.Writable) continue;
      pairs.Add(new KeyValuePair<int, string>(index, FormatNumber(value, element.Integer, prefix, suffix, digits, separator, element.Real)));
      value += step;
    }
    return pairs;
  }

  // A warning when an integer parameter would get a fractional number.
  public static string RangeWarning(bool integer, decimal start, decimal step)
  {
    // Returns null when the target is not an integer, or when start and step are both whole. An
    // integer target with start 1 and step 0.5 gets the warning.
    if (!integer || IsWhole(start) && IsWhole(step)) return null;
    return StringPool.GetString175();
  }
}
