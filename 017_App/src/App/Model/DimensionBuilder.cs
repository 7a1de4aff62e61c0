using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Strings;

namespace App.Model;

/// <summary>
/// Text that places a point against the nearest named grid lines. Pure and free of the Revit API.
/// </summary>
public static class DimensionBuilder
{
    /// <summary>
    /// For unit directions, features within 5° of along count as parallel, and those within 5° of
    /// across count as crossing at right angles.
    /// </summary>
    const double SameDirectionSin = 0.0872;          // sin 5°
    /// <summary>
    /// Converts feet to millimetres. 0.5 ft is 152.4 mm.
    /// </summary>
    const double MmPerFoot = 304.8;

    /// <summary>
    /// <paramref name="point"/> and <paramref name="alongHint"/> in feet (Z ignored); <paramref name="near"/> the
    /// features, already in the same frame. Returns an empty string when no named feature is given.
    /// </summary>
    public static string BuildDimensionText(Vector3 point, Vector3? alongHint, IList<GridLine> near, double nameWindow)
    {
        var candidates = (near ?? new List<GridLine>()).Where(f => f != null && !string.IsNullOrWhiteSpace(f.Name)).ToList();
        if (candidates.Count == 0) return string.Empty;

        // Without a usable hint, the nearest feature gives the direction.
        Vector3 along;
        // A vertical or zero hint has no plan direction and counts as no hint.
        bool haveHint = alongHint.HasValue && alongHint.Value.Flat > 1e-9;
        if (haveHint)
        {
            var hint = alongHint.Value;
            // Normalised in plan with Z dropped, so the cross and dot tests below compare sines
            // and cosines.
            along = new Vector3(hint.X / hint.Flat, hint.Y / hint.Flat, 0);
        }
        else
        {
            var seed = candidates.OrderBy(f => DistanceTo(point, f)).First();
            along = new Vector3(seed.Direction.X, seed.Direction.Y, 0);
        }
        // This is along turned 90° counterclockwise.
        var across = new Vector3(-along.Y, along.X, 0);

        // A feature at, say, 45° lands in neither list and is never described.
        var alongCandidates = candidates.Where(f => Math.Abs(Cross(along, f.Direction)) <= SameDirectionSin).ToList();
        var acrossCandidates = candidates.Where(f => Math.Abs(Vector3.Dot(along, f.Direction)) <= SameDirectionSin).ToList();

        // A hint that no feature runs along or across: fall back to the nearest feature's direction.
        if (haveHint && alongCandidates.Count == 0 && acrossCandidates.Count == 0)
        {
            var real = candidates.OrderBy(f => DistanceTo(point, f)).First();
            along = new Vector3(real.Direction.X, real.Direction.Y, 0);
            across = new Vector3(-along.Y, along.X, 0);
            haveHint = false;
            alongCandidates = candidates.Where(f => Math.Abs(Cross(along, f.Direction)) <= SameDirectionSin).ToList();
            acrossCandidates = candidates.Where(f => Math.Abs(Vector3.Dot(along, f.Direction)) <= SameDirectionSin).ToList();
        }
        // With a hint, described features always show a distance. Only the pinned feature below
        // uses nameWindow.
        double? window = haveHint ? (double?)null : nameWindow;

        string acrossText = null, alongText = null, orthogonalText = null;
        // Looking across finds the parallel features. With a hint, the one within nameWindow is
        // pinned by name alone and placed first.
        if (TryNearest(point, across, alongCandidates, out var acrossFeature, out var acrossDistance))
            if (haveHint && Math.Abs(acrossDistance) <= nameWindow) acrossText = StringTable.GetString677() + acrossFeature.Name;
            else alongText = Describe(acrossFeature, acrossDistance, window);
        if (TryNearest(point, along, acrossCandidates, out var alongFeature, out var alongDistance))
            orthogonalText = Describe(alongFeature, alongDistance, window);

        // The pinned name first, then the described features, those whose name starts with a digit first.
        var parts = new List<string>();
        if (acrossText != null) parts.Add(acrossText);
        var orthogonal = new List<KeyValuePair<string, string>>();            // axis, text
        if (alongText != null) orthogonal.Add(new(acrossFeature.Name, alongText));
        if (orthogonalText != null) orthogonal.Add(new(alongFeature.Name, orthogonalText));
        // OrderBy is stable, so ties keep the order they were added in.
        foreach (var p in orthogonal.OrderBy(p => StartsWithDigit(p.Key) ? 0 : 1)) parts.Add(p.Value);

        // The pinned name takes its own separator, and the remaining parts are joined with the
        // usual one.
        if (acrossText != null && parts.Count > 1)
            return parts[0] + StringTable.GetString28() + string.Join(StringTable.GetString24(), parts.Skip(1));

        return string.Join(StringTable.GetString24(), parts);
    }

    /// <summary>
    /// What one feature says: within <paramref name="nameWindow"/> only its name, otherwise its name with the
    /// rounded distance in millimetres. A null window always gives the distance.
    /// </summary>
    static string Describe(GridLine feature, double distance, double? nameWindow)
    {
        if (nameWindow.HasValue && Math.Abs(distance) <= nameWindow.Value) return StringTable.GetString678() + feature.Name;
        // The sign is dropped and the value is rounded half away from zero. A distance of -0.5 ft
        // gives 152 mm.
        return StringTable.GetString679() + feature.Name + StringTable.GetString20()
            + Math.Round(Math.Abs(distance) * MmPerFoot, MidpointRounding.AwayFromZero)
                  .ToString(StringTable.GetString194(), CultureInfo.InvariantCulture) + StringTable.GetString44();
    }

    static bool StartsWithDigit(string axis) => !string.IsNullOrEmpty(axis) && char.IsDigit(axis.TrimStart()[0]);

    static double Cross(Vector3 a, Vector3 b) => a.X * b.Y - a.Y * b.X;

    /// <summary>Perpendicular distance from <paramref name="p"/> to <paramref name="feature"/>'s line.</summary>
    static double DistanceTo(Vector3 p, GridLine feature) =>
        Math.Abs((p.X - feature.Point.X) * feature.Direction.Y - (p.Y - feature.Point.Y) * feature.Direction.X);

    /// <summary>
    /// The feature crossing the line from <paramref name="point"/> along <paramref name="along"/> nearest to it,
    /// and the signed distance along that line. Returns false when no feature crosses it.
    /// </summary>
    static bool TryNearest(Vector3 point, Vector3 along, IList<GridLine> near, out GridLine feature, out double distance)
    {
        feature = null;
        distance = 0;
        foreach (var f in near)
        {
            double cross = Cross(along, f.Direction);
            // A near-zero cross would blow up the division below.
            if (Math.Abs(cross) < SameDirectionSin) continue;            // runs the same way — no crossing
            double dx = f.Point.X - point.X, dy = f.Point.Y - point.Y;
            // Solves point + t·along lying on the feature's line: t = cross(d, dir) / cross(along,
            // dir). A negative t lies behind the point, and the smallest |t| wins.
            double along2 = (dx * f.Direction.Y - dy * f.Direction.X) / cross;
            if (feature == null || Math.Abs(along2) < Math.Abs(distance)) { feature = f; distance = along2; }
        }
        return feature != null;
    }
}
