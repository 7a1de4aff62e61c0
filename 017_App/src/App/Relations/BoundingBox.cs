using System;

namespace App.Relations;

/// <summary>Axis-aligned bounding box of an element, with the host and addressee it is grouped by.</summary>
public sealed class BoundingBox
{
    public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

    public string Host;
    public string Addressee;
    public bool Approved, Cut, Rejected;
    public int Index;                         // index in the input list — lets callers join results back

    /// <summary>
    /// Only the extents are set. Host, Addressee, the flags and Index stay at their defaults.
    /// </summary>
    internal static BoundingBox Union(BoundingBox a, BoundingBox b) => new()
    {
        MinX = Math.Min(a.MinX, b.MinX), MinY = Math.Min(a.MinY, b.MinY), MinZ = Math.Min(a.MinZ, b.MinZ),
        MaxX = Math.Max(a.MaxX, b.MaxX), MaxY = Math.Max(a.MaxY, b.MaxY), MaxZ = Math.Max(a.MaxZ, b.MaxZ),
    };

    /// <summary>
    /// Boxes count as near when they overlap or the gap on every axis is at most gap. With a MaxX
    /// of 1, b MinX of 1.5 and gap 0.5, they are near.
    /// </summary>
    internal static bool IsNear(BoundingBox a, BoundingBox b, double gap) =>
        a.MinX - gap <= b.MaxX && b.MinX - gap <= a.MaxX
        && a.MinY - gap <= b.MaxY && b.MinY - gap <= a.MaxY
        && a.MinZ - gap <= b.MaxZ && b.MinZ - gap <= a.MaxZ;
}
