/*
 * Assigns each label position a representative index by union-find. Positions with the same
 * non-null label are joined first, then the given links join sets unless that would combine two
 * different labels. The result holds, for each position, what DisjointSet.Find reports, so equal
 * entries mark one group. A null label list yields an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ApartmentCalc
{
  public static class Deduplicator
  {
    public static int[] ComputeRepresentatives(IList<string> labels, IEnumerable<KeyValuePair<int, int>> links)
    {
      int count = labels != null ? labels.Count : 0;
      DisjointSet sets = new DisjointSet(count);
      // Holds the label of each set, read at the indices Find returns; the index Union returns
      // receives the joined label.
      string[] rootLabels = new string[count];
      System.Collections.Generic.Dictionary<string, int> firstIndex = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
      for (int index = 0; index < count; index++)
      {
        string label = labels[index];
        rootLabels[index] = label;
        if (label != null)
        {
          if (firstIndex.TryGetValue(label, out int first))
          {
            rootLabels[sets.Union(first, index)] = label;
          }
          else
          {
            firstIndex[label] = index;
          }
        }
      }

      if (links != null)
      {
        foreach (System.Collections.Generic.KeyValuePair<int, int> link in links)
        {
          // Links that point outside 0..count-1 are ignored.
          if (link.Key < 0 || link.Key >= count || link.Value < 0 || link.Value >= count)
          {
            continue;
          }

          int left = sets.Find(link.Key);
          int right = sets.Find(link.Value);
          if (left != right)
          {
            string leftLabel = rootLabels[left], rightLabel = rootLabels[right];
            // A null-labelled side adopts the other side's label; e.g. labels a, null, b with
            // links (0,1) and (1,2) join 0 and 1, but 2 stays apart because a and b differ.
            if (leftLabel == null || rightLabel == null || string.Equals(leftLabel, rightLabel, System.StringComparison.Ordinal))
            {
              rootLabels[sets.Union(left, right)] = leftLabel ?? rightLabel;
            }
          }
        }
      }

      int[] representatives = new int[count];
      for (int index = 0; index < count; index++)
      {
        representatives[index] = sets.Find(index);
      }

      return representatives;
    }
  }
}
