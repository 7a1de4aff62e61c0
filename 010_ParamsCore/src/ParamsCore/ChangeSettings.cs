/*
 * Stores the inputs of one tool run and turns them into text and back. Serialize emits only the
 * fields that are set, one tag-value part each, and joins the parts with a fixed separator.
 * Free-text values go through Escape. Parse splits on line feeds, unescapes each value and fills
 * the fields whose tags it knows, dropping enum or number values it cannot accept. After reading,
 * Parse takes Param from a pattern line and Mode from UseRegex when they are missing, so files
 * without those parts still load.
 */
namespace ParamsCore;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using Strings;

// The settings a tool is run with, written as one tag=value line per part and
// read back by Parse.
public sealed class ChangeSettings
{
  public const string DisplaySeparator = "  ·  ";

  /// <summary>
  /// Every field is nullable so Parse can tell a part that was never saved from one saved with a
  /// default value.
  /// </summary>
  public SelectionSource? Source;

  public long? Category;

  // The name of the parameter the values are written into.
  public string Param;

  public string Find;
  public string Replace;

  public bool? CaseSensitive;
  public bool? UseRegex;

  // How Find is compared. null in an old file, where UseRegex stands instead.
  public MatchMode? Mode;

  /// <summary>
  /// Serialize writes a count part and then one part per entry. Parse creates the list on either
  /// tag and drops empty entries.
  /// </summary>
  public List<string> Checks;

  public string Factor;

  /// <summary>
  /// Parse accepts only -1 to 5 here; any other number leaves the field null.
  /// </summary>
  public int? Decimals;

  public string Prefix;
  public string Suffix;

  public string Start;
  public string Step;

  public string Digits;

  public ArrangeOrder? Order;

  public string Serialize()
  {
    var parts = new List<string>();
    if (Source.HasValue) parts.Add(StringPool.GetString213() + Source.Value.ToString());
    if (Category.HasValue) parts.Add(StringPool.GetString214() + Category.Value.ToString(CultureInfo.InvariantCulture));
    Add(parts, StringPool.GetString215(), Param);
    Add(parts, StringPool.GetString216(), Find);
    Add(parts, StringPool.GetString217(), Replace);
    if (CaseSensitive.HasValue) parts.Add(StringPool.GetString218() + (CaseSensitive.Value ? StringPool.GetString13() : StringPool.GetString219()));
    // When Mode is set, the regex flag is written from Mode rather than from UseRegex. For
    // example, Mode Regex with UseRegex false still writes the flag as true.
    var regex = Mode.HasValue ? (Mode.Value == MatchMode.Regex) : UseRegex;
    if (regex.HasValue) parts.Add(StringPool.GetString220() + (regex.Value ? StringPool.GetString13() : StringPool.GetString219()));
    if (Mode.HasValue) parts.Add(StringPool.GetString221() + Mode.Value.ToString());
    if (Checks != null)
    {
      parts.Add(StringPool.GetString222() + Checks.Count.ToString(CultureInfo.InvariantCulture));
      foreach (var check in Checks) Add(parts, StringPool.GetString223(), check);
    }
    Add(parts, StringPool.GetString224(), Factor);
    if (Decimals.HasValue)
      parts.Add(StringPool.GetString225() + Decimals.Value.ToString(CultureInfo.InvariantCulture));
    Add(parts, StringPool.GetString226(), Prefix);
    Add(parts, StringPool.GetString227(), Suffix);
    Add(parts, StringPool.GetString228(), Start);
    Add(parts, StringPool.GetString229(), Step);
    Add(parts, StringPool.GetString230(), Digits);
    if (Order.HasValue) parts.Add(StringPool.GetString231() + Order.Value.ToString());
    return string.Join(StringPool.GetString113(), parts);
  }

  // The inverse of Serialize: every line of tag=value with the value unescaped.
  // A legacy pattern line gives the parameter name when none is set. Missing
  // lines leave the field null.
  public static ChangeSettings Parse(string line)
  {
    var settings = new ChangeSettings();
    string legacyPattern = null;
    // Null input reads as empty and gives settings with every field null. TrimEnd drops the
    // carriage return of a CRLF line ending.
    foreach (var row in (line ?? string.Empty).Split(new[] { '\n' }))
    {
      var trimmed = row.TrimEnd('\r');
      var separator = trimmed.IndexOf('=');
      // Rows without '=' are skipped, and so are rows whose tag would be empty.
      if (separator <= 0) continue;
      var tag = trimmed.Substring(0, separator);
      // Only the first '=' splits the row, so a value may itself contain '='.
      var value = Unescape(trimmed.Substring(separator + 1));
      if (tag == StringPool.GetString232())
      {
        // Enum.TryParse also accepts numeric text such as "99"; the IsDefined check rejects
        // numbers that name no member.
        if (Enum.TryParse(value, out SelectionSource source) && Enum.IsDefined(typeof(SelectionSource), source))
          settings.Source = source;
      }
      else if (tag == StringPool.GetString234())
      {
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var category))
          settings.Category = category;
      }
      else if (tag == StringPool.GetString215())
        settings.Param = value;
      else if (tag == StringPool.GetString238())
        legacyPattern = value;
      else if (tag == StringPool.GetString216())
        settings.Find = value;
      else if (tag == StringPool.GetString217())
        settings.Replace = value;
      else if (tag == StringPool.GetString236())
        settings.CaseSensitive = value == StringPool.GetString13();
      else if (tag == StringPool.GetString239())
        settings.UseRegex = value == StringPool.GetString13();
      else if (tag == StringPool.GetString237())
      {
        if (Enum.TryParse(value, out MatchMode mode) && Enum.IsDefined(typeof(MatchMode), mode))
          settings.Mode = mode;
      }
      else if (tag == StringPool.GetString233())
      {
        if (settings.Checks == null) settings.Checks = new List<string>();
      }
      else if (tag == StringPool.GetString223())
      {
        if (settings.Checks == null) settings.Checks = new List<string>();
        if (value.Length > 0) settings.Checks.Add(value);
      }
      else if (tag == StringPool.GetString224())
        settings.Factor = value;
      else if (tag == StringPool.GetString235())
      {
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var decimals) && decimals >= -1 && decimals <= 5)
          settings.Decimals = decimals;
      }
      else if (tag == StringPool.GetString226())
        settings.Prefix = value;
      else if (tag == StringPool.GetString227())
        settings.Suffix = value;
      else if (tag == StringPool.GetString228())
        settings.Start = value;
      else if (tag == StringPool.GetString229())
        settings.Step = value;
      else if (tag == StringPool.GetString230())
        settings.Digits = value;
      else if (tag == StringPool.GetString240())
      {
        if (Enum.TryParse(value, out ArrangeOrder order) && Enum.IsDefined(typeof(ArrangeOrder), order))
          settings.Order = order;
      }
    }
    // An explicit Param wins. Otherwise Param becomes the pattern's text before the first wildcard
    // marker, or the whole pattern when it has no marker.
    if (settings.Param == null && !string.IsNullOrEmpty(legacyPattern))
    {
      var wildcard = legacyPattern.IndexOf(StringPool.GetString241(), StringComparison.Ordinal);
      settings.Param = wildcard >= 0 ? legacyPattern.Substring(0, wildcard) : legacyPattern;
    }
    // An empty Param becomes null, so callers have only one "no parameter" case to check.
    if (settings.Param != null && settings.Param.Length == 0) settings.Param = null;
    // An explicit Mode wins. Otherwise UseRegex true maps to Regex and false maps to Text.
    if (!settings.Mode.HasValue && settings.UseRegex.HasValue)
      settings.Mode = settings.UseRegex.Value ? MatchMode.Regex : MatchMode.Text;
    return settings;
  }

  private static void Add(List<string> parts, string tag, string value)
  {
    // A null value writes no part at all, while an empty string writes a part with an empty value.
    // The two read back differently.
    if (value != null) parts.Add(tag + StringPool.GetString242() + Escape(value));
  }

  // Escape and Unescape: keep the line-per-part shape of the file. An entry can
  // hold a line feed, and the file has to read back the same.
  private static string Escape(string value)
  {
    // Each character is handled on its own: a backslash, line feed or carriage return is replaced
    // by its escape text, so no raw line break reaches the joined output.
    var result = new StringBuilder(value.Length);
    foreach (var symbol in value)
    {
      if (symbol == '\\') result.Append(StringPool.GetString243());
      else if (symbol == '\n') result.Append(StringPool.GetString244());
      else if (symbol == '\r') result.Append(StringPool.GetString245());
      else result.Append(symbol);
    }
    return result.ToString();
  }

  private static string Unescape(string value)
  {
    // A value with no backslash cannot hold an escape and is returned unchanged.
    if (value.IndexOf('\\') < 0) return value;
    var result = new StringBuilder(value.Length);
    for (var index = 0; index < value.Length; index++)
    {
      var symbol = value[index];
      // A backslash consumes the next character. 'n' gives a line feed, 'r' a carriage return and
      // anything else gives itself, so a doubled backslash gives one. For example, the text a,
      // backslash, n, b reads back as a, line feed, b. A lone backslash at the very end is kept.
      if (symbol == '\\' && index + 1 < value.Length)
      {
        var next = value[++index];
        result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
      }
      else result.Append(symbol);
    }
    return result.ToString();
  }
}
