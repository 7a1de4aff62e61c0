/*
 * Static helpers for profile names, compared case-insensitively: they pick the name to select
 * after one is removed, and find a free name for a new profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraDex.ModelExport.ViewModels {
  public static class ProfileList {
    public const string DefaultName = "По умолчанию";

    /// <summary>
    /// Uses the name after the removed one, or else the one before it. For names [A, B, C],
    /// removing "b" gives C, removing C gives B, and removing the only name gives null.
    /// </summary>
    public static string NextAfterRemoval(IReadOnlyList<string> names, string removed) {
      if (names == null) {
        return null;
      } else {
        int index = -1;
        for (int i = 0; i < names.Count; i++) {
          if (string.Equals(names[i], removed, StringComparison.OrdinalIgnoreCase)) {
            index = i;
            break;
          }
        }
        // A name that is not in the list falls back to the first name, or to null when the list is
        // empty.
        if (index < 0) {
          return names.FirstOrDefault();
        } else if (index + 1 < names.Count) {
          return names[index + 1];
        } else {
          return (index > 0) ? names[index - 1] : null;
        }
      }
    }

    /// <summary>
    /// Appends 2, 3 and so on until the name is free. With "X" and "X 2" taken, it returns "X 3".
    /// </summary>
    public static string UniqueName(IEnumerable<string> existing, string baseName = "По умолчанию") {
      HashSet<string> taken = new HashSet<string>(existing ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
      if (!taken.Contains(baseName)) {
        return baseName;
      } else {
        int i = 2;
        while (true) {
          string candidate = baseName + " " + i.ToString();
          if (!taken.Contains(candidate)) {
            return candidate;
          } else {
            i++;
          }
        }
      }
    }
  }
}
