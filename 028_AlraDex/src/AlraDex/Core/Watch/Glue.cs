using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlraDex.Core.Watch
{
  /// <summary>
  /// How warnings are joined from their parts; empty parts are skipped, and nothing at all gives null.
  /// </summary>
  public static class Glue
  {
    /// <summary>Parts joined with spaces.</summary>
    public static string Spaced(params string[] parts)
    {
      var shown = Parts(parts).ToList();
      return shown.Count != 0 ? string.Join(" ", shown) : null;
    }

    /// <summary>Sentences, each but the last ended with a period, joined with spaces.</summary>
    public static string Sentences(params string[] parts)
    {
      var shown = Parts(parts).Select(part => part.Trim()).ToList();
      if (shown.Count == 0) return null;
      // A part already ending in a period gets no second one; the last part is left as it is.
      for (int i = 0; i < shown.Count - 1; i++) if (!shown[i].EndsWith(".")) shown[i] += ".";
      return string.Join(" ", shown);
    }

    /// <summary>Parts joined with «. ».</summary>
    public static string Dotted(params string[] parts)
    {
      var shown = Parts(parts).ToList();
      return shown.Count != 0 ? string.Join(". ", shown) : null;
    }

    /// <summary>Parts stripped of their own final periods, joined with «. ».</summary>
    public static string Toast(params string[] parts)
    {
      var shown = Parts(parts).Select(part => part.Trim().TrimEnd('.')).ToList();
      return shown.Count != 0 ? string.Join(". ", shown) : null;
    }

    /// <summary>The first <paramref name="shown"/> distinct names in quotes with their counts, then how many are left.</summary>
    public static string Names(IEnumerable<string> names, int shown, Func<int, string> more = null)
    {
      var all = names ?? new string[0];
      var order = new List<string>();
      var counts = new Dictionary<string, int>(StringComparer.Ordinal);
      int total = 0;
      foreach (var item in all)
      {
        var name = item ?? string.Empty;
        int count;
        if (!counts.TryGetValue(name, out count)) order.Add(name);
        counts[name] = count + 1;
        total++;
      }
      if (total == 0) return null;
      // At least one name is always shown, even when shown is zero or negative.
      var head = order.Take(Math.Max(1, shown)).ToList();
      var heard = string.Join(", ", head.Select(name =>
        "«" + name + "»" + (counts[name] > 1 ? " (" + counts[name].ToString(CultureInfo.CurrentCulture) + ")" : string.Empty)));
      // Left counts occurrences, not distinct names. For example, names a, a, b, c with shown 1
      // give «a» (2) and 2 more.
      int left = total - head.Sum(name => counts[name]);
      if (left <= 0) return heard;
      return heard + (more != null ? more(left) : " и ещё " + left.ToString(CultureInfo.CurrentCulture));
    }

    private static IEnumerable<string> Parts(string[] parts)
    {
      return (parts ?? new string[0]).Where(part => !string.IsNullOrWhiteSpace(part));
    }
  }
}
