/*
 * Builds the drawing primitives for a room cross-section on a fixed 240 by 160 canvas: hatches,
 * finish layers, labels and hover zones, plus a text caption. Create runs Build once and fills
 * Parts, Caption and HasLayers. Heights in millimetres map to canvas y through a scale of 122
 * units over the room height. Wall layers stack outward from the wall face at x=40, and floor
 * layers stack upward from the slab top at y=134. The ceiling, floor and plinth each start just
 * right of the outermost wall layer that covers their height band. Layer thicknesses are clamped
 * and rescaled so every stack fits its space.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Planning
{
public sealed class SectionBuilder
{
    public const double CanvasWidth = 240, CanvasHeight = 160;
    public const double RoomTop = 12, SlabTop = 134, WallFace = 40, RightEdge = 222;
    /// <summary>
    /// Maximum horizontal width that the stacked wall layers may take.
    /// </summary>
    const double WallRoom = 84;
    /// <summary>
    /// Maximum total height that the floor layers may take above the slab.
    /// </summary>
    const double FloorRoom = 40;
    /// <summary>
    /// Overlap tolerance in millimetres, so ranges that only touch are not counted as overlapping.
    /// </summary>
    const double Tolerance = 0.5;

    public List<RoomMarker> Parts { get; } = new List<RoomMarker>();
    public string Caption { get; private set; } = string.Empty;
    public bool HasLayers { get; private set; }

    public static SectionBuilder Create(RoomSurfaces surfaces)
    {
        var builder = new SectionBuilder();
        builder.Build(surfaces ?? new RoomSurfaces());
        return builder;
    }

    void Build(RoomSurfaces surfaces)
    {
        // A non-positive height falls back to 2700 mm, which gives a scale of about 0.045 canvas
        // units per mm.
        double roomHeight = surfaces.RoomHeightMm > 0 ? surfaces.RoomHeightMm : 2700;
        double scale = (SlabTop - RoomTop) / roomHeight;

        // Three hatches show the slab above, the wall body left of the wall face, and the slab
        // below the room.
        Add(AnnotationKind.Hatch, 8, 2, CanvasWidth - 16, 10);
        Add(AnnotationKind.Hatch, 8, RoomTop, WallFace - 8, SlabTop - RoomTop);
        Add(AnnotationKind.Hatch, 8, SlabTop, CanvasWidth - 16, CanvasHeight - SlabTop - 4);
        Add(AnnotationKind.Label, 112, 60, 0, 0, Lookup.StringTable.GetString602());

        // Layers with a blank type are dropped. The xs and ts arrays index this filtered list.
        var walls = surfaces.Walls.Where(x => !string.IsNullOrWhiteSpace(x.Type)).ToList();
        var xs = LayoutWalls(walls, roomHeight, out var ts);
        for (int i = 0; i < walls.Count; i++)
        {
            WallSpan(walls[i], roomHeight, out double fm, out double to);
            // y is the layer's top edge, and the height is at least 6 units. A 0–2700 mm wall in a
            // 2700 mm room gives y=12 and h=122.
            double y = SlabTop - to * scale, h = Math.Max(6, (to - fm) * scale);
            Add(AnnotationKind.Layer, xs[i], y, ts[i], h).Ghost = !walls[i].Known;
            // The number label is centred roughly, allowing 3 units per digit.
            Add(AnnotationKind.Label, xs[i] + ts[i] / 2 - 3 * DigitCount(walls[i].Number), y + 1, 0, 0, walls[i].Number.ToString(CultureInfo.InvariantCulture));
            AddZone(xs[i], y, ts[i], h, Lookup.StringTable.GetString603() + walls[i].Number + Lookup.StringTable.GetString604() + Describe(walls[i]));
        }

        var floors = surfaces.Floors.Where(x => !string.IsNullOrWhiteSpace(x.Type)).ToList();
        // Floors start right of the walls that reach the first millimetre above the floor.
        double inner = WallRight(walls, xs, ts, 0, 1, roomHeight);
        double floorTop = DrawFloors(floors, inner);

        var ceil = surfaces.Ceiling != null && !string.IsNullOrWhiteSpace(surfaces.Ceiling.Type) ? surfaces.Ceiling : null;
        if (ceil != null)
        {
            // The ceiling starts right of the walls that reach the top millimetre. Its thickness
            // is 0.3 units per mm, clamped to 4–10.
            double cx = WallRight(walls, xs, ts, roomHeight - 1, roomHeight, roomHeight), th = Clamp(ThicknessOrDefault(ceil.ThicknessMm) * 0.3, 4, 10);
            Add(AnnotationKind.Layer, cx, RoomTop, RightEdge - cx, th).Ghost = !ceil.Known;
            Add(AnnotationKind.Label, cx + 54, RoomTop + th + 1, 0, 0, Lookup.StringTable.GetString459());
            AddZone(cx, RoomTop, RightEdge - cx, th, Lookup.StringTable.Df() + Describe(ceil));
        }

        var plin = surfaces.Plinth != null && !string.IsNullOrWhiteSpace(surfaces.Plinth.Type) ? surfaces.Plinth : null;
        if (plin != null)
        {
            // The plinth height defaults to 80 mm. Its width is clamped to 6–14 units and its
            // drawn height to 8–24, and it rests on the top floor layer.
            double height = surfaces.PlinthHeightMm > 0 ? surfaces.PlinthHeightMm : 80;
            double px = WallRight(walls, xs, ts, 0, height, roomHeight), th = Clamp(ThicknessOrDefault(plin.ThicknessMm) * 0.4, 6, 14), ph = Clamp(height * scale, 8, 24);
            double py = floorTop - ph;
            Add(AnnotationKind.Layer, px, py, th, ph).Ghost = !plin.Known;
            Add(AnnotationKind.Label, px, py - 11, 0, 0, Lookup.StringTable.GetString381());
            AddZone(px, py, th, ph, Lookup.StringTable.DG() + Describe(plin));
        }

        HasLayers = walls.Count > 0 || floors.Count > 0 || ceil != null || plin != null;
        Caption = BuildCaption(walls, floors, ceil, plin);
    }

    /// <summary>
    /// Places wall layers in up to three passes. Each layer is offset by the widths of earlier
    /// layers that overlap it in height. If the widest stack exceeds 84, every width is scaled by
    /// 84/total and the layout is redone. For example, four overlapping 22-unit layers total 88 and
    /// shrink to about 21 each. Because no width goes below 6, a stack can stay wider than 84, so
    /// the number of passes is limited.
    /// </summary>
    static double[] LayoutWalls(List<LayerThickness> walls, double roomHeight, out double[] ts)
    {
        double scale = 1;
        var xs = new double[walls.Count];
        ts = new double[walls.Count];
        for (int pass = 0; pass < 3; pass++)
        {
            double total = 0;
            for (int i = 0; i < walls.Count; i++)
            {
                ts[i] = Math.Max(6, Clamp(ThicknessOrDefault(walls[i].ThicknessMm) * 0.5, 9, 22) * scale);
                double d = 0;
                WallSpan(walls[i], roomHeight, out double fi, out double ti);
                for (int j = 0; j < i; j++)
                {
                    WallSpan(walls[j], roomHeight, out double fj, out double tj);
                    // Two height ranges count as overlapping only when they share more than the
                    // tolerance.
                    if (fi < tj - Tolerance && fj < ti - Tolerance) d += ts[j];
                }
                xs[i] = WallFace + d;
                total = Math.Max(total, d + ts[i]);
            }
            if (total <= WallRoom) break;
            scale *= WallRoom / total;
        }
        return xs;
    }

    /// <summary>
    /// Returns the outer edge of the furthest wall layer that overlaps the span from fm to to, or
    /// the wall face when none does.
    /// </summary>
    static double WallRight(List<LayerThickness> walls, double[] xs, double[] ts, double fm, double to, double roomHeight)
    {
        double right = WallFace;
        for (int i = 0; i < walls.Count; i++)
        {
            WallSpan(walls[i], roomHeight, out double fi, out double ti);
            if (ti <= fm + Tolerance || to <= fi + Tolerance) continue;
            right = Math.Max(right, xs[i] + ts[i]);
        }
        return right;
    }

    /// <summary>
    /// Clamps a layer's span to the range 0 to room height. A ToMm of zero or less means full
    /// height. A span under 1 mm, such as from 3000 to 2700, is also treated as full height.
    /// </summary>
    static void WallSpan(LayerThickness x, double roomHeight, out double fm, out double to)
    {
        fm = Math.Max(0, x.FromMm);
        to = x.ToMm > 0 ? Math.Min(x.ToMm, roomHeight) : roomHeight;
        if (to - fm < 1) { fm = 0; to = roomHeight; }
    }

    /// <summary>
    /// Floor thickness is 0.3 units per mm, clamped to 5–13. When the total exceeds 40, layers
    /// shrink proportionally, with a minimum of 4. For example, five 13-unit layers become 8 each.
    /// The first layer sits on the slab. Returns the top y of the stack.
    /// </summary>
    double DrawFloors(List<LayerThickness> floors, double left)
    {
        var ts = floors.Select(x => Clamp(ThicknessOrDefault(x.ThicknessMm) * 0.3, 5, 13)).ToList();
        double total = ts.Sum();
        if (total > FloorRoom) ts = ts.Select(value => Math.Max(4, value * FloorRoom / total)).ToList();
        double y = SlabTop;
        for (int i = 0; i < floors.Count; i++)
        {
            y -= ts[i];
            Add(AnnotationKind.Layer, left, y, RightEdge - left, ts[i]).Ghost = !floors[i].Known;
            Add(AnnotationKind.Label, CanvasWidth - 15, y + ts[i] / 2 - 6, 0, 0, floors[i].Number.ToString(CultureInfo.InvariantCulture));
            // The zone is 14 units wider so that it also covers the number label at the right
            // margin.
            AddZone(left, y, RightEdge - left + 14, ts[i], Lookup.StringTable.GetString603() + floors[i].Number + Lookup.StringTable.GetString605() + Describe(floors[i]));
        }
        // The floor label goes above the top floor layer.
        if (floors.Count > 0) Add(AnnotationKind.Label, 112, y - RoomTop, 0, 0, Lookup.StringTable.GetString436());
        return y;
    }

    /// <summary>
    /// Returns the empty-state text when there are no layers. Otherwise it returns a header
    /// followed by one entry for each group that is present.
    /// </summary>
    static string BuildCaption(List<LayerThickness> walls, List<LayerThickness> floors, LayerThickness cl, LayerThickness pl)
    {
        if (walls.Count == 0 && floors.Count == 0 && cl == null && pl == null) return Lookup.StringTable.GetString606();
        var list = new List<string> { Lookup.StringTable.GetString607() };
        if (walls.Count > 0) list.Add(Lookup.StringTable.DE() + string.Join(Lookup.StringTable.DZ(), walls.Select(DescribeNumbered)) + Lookup.StringTable.an());
        if (floors.Count > 0) list.Add(Lookup.StringTable.DF() + string.Join(Lookup.StringTable.DZ(), floors.Select(DescribeNumbered)) + Lookup.StringTable.an());
        if (cl != null) list.Add(Lookup.StringTable.Df() + Describe(cl) + Lookup.StringTable.an());
        if (pl != null) list.Add(Lookup.StringTable.DG() + Describe(pl) + Lookup.StringTable.an());
        return string.Join(Lookup.StringTable.aJ(), list);
    }

    static string DescribeNumbered(LayerThickness x)
    {
        // A layer whose thickness is unknown shows fixed text instead of a number.
        return x.Number + Lookup.StringTable.GetString608() + (x.Known ? FormatMm(x.ThicknessMm) + Lookup.StringTable.bl() : Lookup.StringTable.GetString609());
    }

    static string Describe(LayerThickness x)
    {
        return x.Type.Trim() + Lookup.StringTable.DZ() + (x.Known ? FormatMm(x.ThicknessMm) + Lookup.StringTable.bl() : Lookup.StringTable.GetString609());
    }

    static string FormatMm(double x)
    {
        return x.ToString(Lookup.StringTable.GetString520(), CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Returns the marker so that callers can set Ghost on it.
    /// </summary>
    RoomMarker Add(AnnotationKind kind, double x, double y, double w, double h, string text = null)
    {
        var p = new RoomMarker { Kind = kind, X = x, Y = y, Width = w, Height = h, Text = text };
        Parts.Add(p);
        return p;
    }

    void AddZone(double x, double y, double w, double h, string text)
    {
        Add(AnnotationKind.Zone, x, y, w, h, text);
    }

    /// <summary>
    /// A negative thickness becomes 10 mm, while zero is kept.
    /// </summary>
    static double ThicknessOrDefault(double x) { return x >= 0 ? x : 10; }
    static double Clamp(double x, double min, double max) { return Math.Max(min, Math.Min(max, x)); }
    static int DigitCount(int x) { return x.ToString(CultureInfo.InvariantCulture).Length; }
}
}
