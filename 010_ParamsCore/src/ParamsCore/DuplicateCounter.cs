/*
 * Counts how many new non-empty values clash, either with each other or with the existing values
 * under the same key. Key and value are joined into one string, so equal values under different
 * keys never clash, and null inputs count as empty sequences.
 */
namespace ParamsCore;

using System;
using System.Collections.Generic;
using Strings;

// How many of the new non-empty values repeat, among themselves or against the
// values already there, per key.
public static class DuplicateCounter
{
  public static int CountDuplicates(IEnumerable<KeyValuePair<string, string>> values, IEnumerable<KeyValuePair<string, string>> existing)
  {
    var taken = new HashSet<string>(StringComparer.Ordinal);
    foreach (var pair in existing ?? new KeyValuePair<string, string>[0])
    {
      if (!string.IsNullOrEmpty(pair.Value)) taken.Add(KeyOf(pair));
    }
    var keys = new List<string>();
    var counts = new Dictionary<string, int>(StringComparer.Ordinal);
    foreach (var pair in values ?? new KeyValuePair<string, string>[0])
    {
      if (string.IsNullOrEmpty(pair.Value)) continue;
      var key = KeyOf(pair);
      keys.Add(key);
      counts[key] = counts.TryGetValue(key, out var count) ? count + 1 : 1;
    }
    var duplicates = 0;
    foreach (var key in keys)
    {
      // Every occurrence counts. Take existing (A,"1") and new (A,"1"), (A,"2"), (A,"2"), (B,"1"):
      // the first clashes with existing and both "2" entries clash with each other, which gives 3.
      // B's "1" does not count.
      if (taken.Contains(key) || counts[key] > 1) duplicates++;
    }
    return duplicates;
  }

  private static string KeyOf(KeyValuePair<string, string> pair)
  {
    return (pair.Key ?? string.Empty) + StringPool.GetString246() + pair.Value;
  }
}
