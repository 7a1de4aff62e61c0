/*
 * Holds a saved selection (a file path, a binding kind, parameter keys or names, and categories)
 * that is read from and written as key=value lines. Parse builds one from text; Serialize writes
 * the path, the kind, caller-given pairs and the stored categories; FindMatches and
 * CountMissingCategories check the selection against what is available and count what no longer
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Project.Naming
{
  public sealed class FileFilter
  {
    private const char Nl = '\n';

    public string File { get; set; }

    public bool? Instance { get; set; }

    public List<string> Keys { get; } = new List<string>();

    public List<string> Names { get; } = new List<string>();

    public List<string> Categories { get; } = new List<string>();

    public static FileFilter Parse(string text)
    {
      FileFilter filter = new FileFilter();
      // Null text parses as empty; a trailing '\r' is trimmed so CRLF text works too.
      foreach (string rawLine in (text ?? string.Empty).Split(Nl))
      {
        string line = rawLine.TrimEnd('\r');
        int separator = line.IndexOf('=');
        // Lines without '=' or with an empty key are ignored, as are unknown keys; the value is
        // all text after the first '='. A repeated path or kind line overwrites the earlier one,
        // empty list values are skipped, and the kind is true only for the exact text of
        // bool.TrueString.
        if (separator > 0)
        {
          string value = line.Substring(separator + 1);
          string key = line.Substring(0, separator);
          if (key == Localization.StringTable.GetString85()) { filter.File = value; }
          else if (key == Localization.StringTable.GetString86()) { filter.Instance = value == bool.TrueString; }
          else if (key == Localization.StringTable.GetString87()) { if (value.Length > 0) { filter.Keys.Add(value); } }
          else if (key == Localization.StringTable.GetString88()) { if (value.Length > 0) { filter.Names.Add(value); } }
          else if (key == Localization.StringTable.GetString89()) { if (value.Length > 0) { filter.Categories.Add(value); } }
        }
      }
      return filter;
    }

    public string Serialize(IEnumerable<KeyValuePair<string, string>> pairs)
    {
      List<string> lines = new List<string>
      {
        Localization.StringTable.GetString90() + (File ?? string.Empty),
        Localization.StringTable.GetString91() + Instance.GetValueOrDefault(true).ToString()
      };
      // Each pair gives a key line then a value line, leaving out an empty side; categories come
      // last and the lines are joined with '\n' with no trailing one.
      foreach (KeyValuePair<string, string> pair in pairs ?? Enumerable.Empty<KeyValuePair<string, string>>())
      {
        if (!string.IsNullOrEmpty(pair.Key))
        {
          lines.Add(Localization.StringTable.GetString92() + pair.Key);
        }
        if (!string.IsNullOrEmpty(pair.Value))
        {
          lines.Add(Localization.StringTable.GetString93() + pair.Value);
        }
      }
      lines.AddRange(Categories.Select((string category) => Localization.StringTable.GetString134() + category));
      return string.Join(Nl.ToString(), lines);
    }

    public HashSet<string> FindMatches(IEnumerable<KeyValuePair<string, string>> pairs, out int missing)
    {
      List<KeyValuePair<string, string>> rows = (pairs ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();
      HashSet<string> matches = new HashSet<string>(StringComparer.Ordinal);
      // Stored Keys take precedence over Names. Keys compare ignoring case but results keep the
      // row spelling: Keys ["abc"] with row ("ABC", v) gives {"ABC"} and missing 0.
      if (Keys.Count > 0)
      {
        HashSet<string> wanted = new HashSet<string>(Keys, StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> row in rows)
        {
          if (row.Key != null && wanted.Contains(row.Key))
          {
            matches.Add(row.Key);
          }
        }
        HashSet<string> found = new HashSet<string>(
          from pair in rows
          where pair.Key != null
          select pair.Key,
          StringComparer.OrdinalIgnoreCase);
        missing = wanted.Count((string key) => !found.Contains(key));
        return matches;
      }
      // Names match row values exactly and return the row keys: Names ["W", "D"] with row ("k1",
      // "W") gives {"k1"} and missing 1. With neither list set, both results are empty and zero.
      HashSet<string> names = new HashSet<string>(Names, StringComparer.Ordinal);
      foreach (KeyValuePair<string, string> row in rows)
      {
        if (row.Key != null && row.Value != null && names.Contains(row.Value))
        {
          matches.Add(row.Key);
        }
      }
      HashSet<string> present = new HashSet<string>(
        from pair in rows
        where pair.Value != null
        select pair.Value,
        StringComparer.Ordinal);
      missing = names.Count((string name) => !present.Contains(name));
      return matches;
    }

    /*
     * Number of wanted category names missing from the given ones.
     */
    public int CountMissingCategories(IEnumerable<string> names)
    {
      HashSet<string> present = new HashSet<string>(names ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
      return new HashSet<string>(Categories, StringComparer.Ordinal).Count((string category) => !present.Contains(category));
    }

    public static string FormatLimits(int first, int second)
    {
      List<string> parts = new List<string>();
      // Only positive limits are listed; if neither is positive, null is returned.
      if (first > 0)
      {
        parts.Add(Localization.StringTable.GetString94() + first.ToString());
      }
      if (second > 0)
      {
        parts.Add(Localization.StringTable.GetString95() + second.ToString());
      }
      return parts.Count == 0 ? null : Localization.StringTable.GetString96() + string.Join(Localization.StringTable.GetString66(), parts) + Localization.StringTable.GetString68();
    }
  }
}
