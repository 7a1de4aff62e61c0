using System;
using System.Collections.Generic;
using System.Linq;
using Strings;

namespace App.Relations;

/// <summary>
/// Groups boxes that share a host and an addressee: a group grows from one box for as long as another box
/// lies within <c>tolerance</c> of the union of the boxes taken so far.
///
/// Pure logic, free of the Revit API: the Revit side reads the boxes and the outcome, this clusters boxes.
/// </summary>
public static class BoxClustering
{
    /// <summary>Index sets (into <paramref name="items"/>) of boxes that form one covering. Single-box groups omitted.</summary>
    public static List<List<int>> ClusterByDistance(IEnumerable<BoundingBox> items, double tolerance, bool includeApproved = false)
    {
        var groups = new List<List<int>>();
        if (items == null) return groups;

        // Cut, rejected and, unless asked for, approved boxes are never grouped, and neither are
        // boxes with no host. Addressees compare trimmed and case-insensitively, so a null
        // addressee matches an empty one.
        foreach (var g in items
            .Where(i => i != null && !i.Cut && !i.Rejected && (includeApproved || !i.Approved) && i.Host != null)
            .GroupBy(i => i.Host + StringTable.GetString592() + (i.Addressee ?? string.Empty).Trim().ToLowerInvariant(), StringComparer.Ordinal))
        {
            var list = g.ToList();
            // One box alone can never form a covering.
            if (list.Count < 2) continue;

            var used = new bool[list.Count];
            for (int s = 0; s < list.Count; s++)
            {
                if (used[s]) continue;
                // Results carry the caller's Index values, not positions in this list.
                var indices = new List<int> { list[s].Index };
                used[s] = true;
                var box = list[s];

                bool grew = true;
                // The grown box may now reach boxes the pass already skipped, so passes repeat
                // until one adds nothing. There are at most list.Count passes.
                while (grew)                      // grow the box until nothing more lies near it
                {
                    grew = false;
                    for (int j = 0; j < list.Count; j++)
                        if (!used[j] && BoundingBox.IsNear(box, list[j], tolerance))
                        {
                            box = BoundingBox.Union(box, list[j]);
                            indices.Add(list[j].Index);
                            used[j] = true;
                            grew = true;
                        }
                }
                // A seed that reached nothing is dropped, as the summary promises.
                if (indices.Count > 1) groups.Add(indices);
            }
        }
        return groups;
    }
}
