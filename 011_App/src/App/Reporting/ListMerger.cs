/*
 * Joins two string sequences, treating a null one as empty, and hands the combined array to
 * Glue.Sentences for the final text.
 */
using System.Linq;

namespace App.Reporting {
  public static class ListMerger {
    public static string MergeSequences(System.Collections.Generic.IEnumerable<string> first, System.Collections.Generic.IEnumerable<string> second) {
      return AlraDex.Core.Watch.Glue.Sentences((first ?? System.Linq.Enumerable.Empty<string>()).Concat(second ?? System.Linq.Enumerable.Empty<string>()).ToArray());
    }
  }
}
