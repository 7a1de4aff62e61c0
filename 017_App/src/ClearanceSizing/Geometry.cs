/*
 * Groups axis-aligned millimeter boxes that touch one another into clusters, separately for each
 * host. ElementBounds carries the coordinates plus the Host, Approved and Index that
 * OverlapGrouper filters and reports by. Overlaps widens the comparison by the tolerance and
 * counts touching as overlap, so with tolerance 5 a box ending at X 100 and one starting at X 102
 * overlap on X. Union keeps only the coordinates and leaves Host, Approved and Index at their
 * defaults.
 */
namespace ClearanceSizing
{
    using System;// string.Empty, StringComparison
    using System.Collections.Generic;// List<>
    using System.Linq;// Where, GroupBy, ToList
    /// Minimal axis-aligned box in millimeters for collision checks.
    public sealed class ElementBounds { public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ; public string Host; public bool Approved; public int Index; static internal ElementBounds Union(ElementBounds first, ElementBounds second) { return new ElementBounds { MinX = System.Math.Min(first.MinX, second.MinX), MinY = System.Math.Min(first.MinY, second.MinY), MinZ = System.Math.Min(first.MinZ, second.MinZ), MaxX = System.Math.Max(first.MaxX, second.MaxX), MaxY = System.Math.Max(first.MaxY, second.MaxY), MaxZ = System.Math.Max(first.MaxZ, second.MaxZ) }; } static internal bool Overlaps(ElementBounds first, ElementBounds second, double tolerance) { return first.MinX - tolerance <= second.MaxX && second.MinX - tolerance <= first.MaxX && first.MinY - tolerance <= second.MaxY && second.MinY - tolerance <= first.MaxY && first.MinZ - tolerance <= second.MaxZ && second.MinZ - tolerance <= first.MaxZ; } }
    /// <summary>
    /// Each cluster grows from the first unused box by merging every box that overlaps the union so
    /// far, rescanning until nothing joins. Chains of touching boxes therefore end up together, and
    /// so does a box touching only the grown union. Null, approved and hostless boxes are ignored,
    /// and the result holds Index values, not input positions.
    /// </summary>
    public static class OverlapGrouper
    {
        /// Indices of non-approved boxes (grouped by Host) touching each other
        /// within the tolerance; only groups of two or more boxes are returned.
        public static System.Collections.Generic.List<System.Collections.Generic.List<int>> ClusterOverlaps(System.Collections.Generic.IEnumerable<ElementBounds> boxes, double tolerance) { var groups = new System.Collections.Generic.List<System.Collections.Generic.List<int>>(); if (boxes == null) { return groups; } foreach (var hostGroup in System.Linq.Enumerable.GroupBy(System.Linq.Enumerable.Where(boxes, box => box != null && !box.Approved && box.Host != null), box => box.Host, System.StringComparer.Ordinal)) { var members = System.Linq.Enumerable.ToList(hostGroup); if (members.Count < 2) continue; var used = new bool[members.Count]; for (var start = 0; start < members.Count; start++) { if (used[start]) continue; var cluster = new System.Collections.Generic.List<int> { members[start].Index }; used[start] = true; var bounds = members[start]; var grown = true; while (grown) { grown = false; for (var other = 0; other < members.Count; other++) { if (!used[other] && ElementBounds.Overlaps(bounds, members[other], tolerance)) { bounds = ElementBounds.Union(bounds, members[other]); cluster.Add(members[other].Index); used[other] = true; grown = true; } } } if (cluster.Count > 1) groups.Add(cluster); } } return groups; }
    }
}
