using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lookup;

namespace App.WallCutting;

/// <summary>Parsing/processing helpers: pure logic, testable.</summary>
public static class NumberParser
{
    /// <summary>
    /// Parses a decimal number (comma is also accepted as the decimal separator). Invariant culture.
    /// Empty/not a number → false.
    /// </summary>
    public static bool TryParseNumber(string text, out double value)
    {
        value = 0;
        if (text is null) return false;
        // Commas become dots, so "1,5" reads as 1.5. A text with both separators, such as
        // "1,000.5", then fails.
        string t = text.Trim().Replace(',', '.');
        if (t.Length == 0) return false;
        // An overflowing input like "1e400" parses to infinity, and this check rejects it along
        // with the literal NaN and Infinity words.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>Decimal from text; empty/invalid → <paramref name="fallback"/>.</summary>
    public static double ParseNumberOr(string text, double fallback)
    {
        return TryParseNumber(text, out double value) ? value : fallback;
    }

    /// <summary>
    /// Checks a numeric field: empty is allowed (value = <paramref name="fallback"/>), invalid → false + message.
    /// Single rule for all numeric fields of the form.
    /// </summary>
    public static bool TryParseField(string text, string fieldName, double fallback, out double value, out string error)
    {
        error = null;
        // Blank means not entered rather than invalid, so it never produces an error.
        if (string.IsNullOrWhiteSpace(text))
        {
            value = fallback;
            return true;
        }

        if (TryParseNumber(text, out value)) return true;
        error = $"{StringTable.GetString460()}{fieldName}{StringTable.GetString461()}{text.Trim()}{StringTable.GetString462()}";
        return false;
    }

    /// <summary>
    /// The edited field value: empty → "", valid → formatted with the invariant culture, invalid → null.
    /// </summary>
    public static string FormatNumber(string text)
    {
        // There are three results: "" for blank and null for invalid, so callers must tell them
        // apart.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        if (!TryParseNumber(text, out double value)) return null;
        return value.ToString(StringTable.GetNumberFormat(), CultureInfo.InvariantCulture);
    }
}

/// <summary>Rectangle on a wall face: an interval along the base and a height band.</summary>
public struct PanelBox
{
    public PanelBox(double from, double to, double bottom, double top)
    {
        From = from;
        To = to;
        Bottom = bottom;
        Top = top;
    }

    /// <summary>Start along the base (feet).</summary>
    public double From { get; }

    /// <summary>End along the base (feet).</summary>
    public double To { get; }

    /// <summary>Bottom of the band (feet).</summary>
    public double Bottom { get; }

    /// <summary>Top of the band (feet).</summary>
    public double Top { get; }

    public override string ToString() => $"{StringTable.GetString463()}{From.ToString(StringTable.GetNumberFormat())}{StringTable.GetString464()}{To.ToString(StringTable.GetNumberFormat())}{StringTable.GetString465()}{Bottom.ToString(StringTable.GetNumberFormat())}{StringTable.GetString464()}{Top.ToString(StringTable.GetNumberFormat())}{StringTable.GetString466()}";
}

/// <summary>
/// A finishing panel: an interval [From; To] along the base and a band [Bottom; Top].
/// Holes that lie inside the panel are listed in <see cref="Holes"/>.
/// </summary>
public sealed class Panel
{
    /// <summary>Start along the base (feet).</summary>
    public double From { get; set; }

    /// <summary>End along the base (feet).</summary>
    public double To { get; set; }

    /// <summary>Bottom of the panel (feet).</summary>
    public double Bottom { get; set; }

    /// <summary>Top of the panel (feet).</summary>
    public double Top { get; set; }

    public override string ToString() => $"{StringTable.GetString463()}{From.ToString(StringTable.GetNumberFormat())}{StringTable.GetString464()}{To.ToString(StringTable.GetNumberFormat())}{StringTable.GetString465()}{Bottom.ToString(StringTable.GetNumberFormat())}{StringTable.GetString464()}{Top.ToString(StringTable.GetNumberFormat())}{StringTable.GetString466()}{(Holes.Count > 0 ? $"{StringTable.GetString467()}{Holes.Count}" : StringTable.GetEmptySuffix())}";

    /// <summary>Holes that lie inside this panel.</summary>
    public List<PanelBox> Holes { get; } = new();
}

/// <summary>Splits a wall face [0; length]x[bottom; top] into panels around holes.</summary>
public static class PanelCutter
{
    private const double MmToFeet = 0.0032808398950131233;

    /// <summary>Tolerance: holes thinner than this are ignored, coordinates closer than this are merged.</summary>
    public const double Tolerance = 0.016404199475065617;

    /// <summary>A panel shorter than this along the base is discarded.</summary>
    public const double MinPiece = 0.03280839895013123;

    /// <summary>A panel or band lower than this is discarded.</summary>
    public const double MinHeight = 0.10170603674540682;

    /// <summary>Float tolerance for height comparisons against <see cref="MinHeight"/>.</summary>
    private const double HeightEpsilon = 1e-9;

    /// <summary>Default offset of a face polygon behind its plane (feet).</summary>
    public const double FloorOverlap = 0.006561679790026247;

    /// <summary>Panels of the face; holes inside a single panel are attached to it.</summary>
    public static List<Panel> CutPanels(double length, double bottom, double top, IEnumerable<PanelBox> holes, out int overlap)
        => CutPanelsDetailed(length, bottom, top, holes, out overlap, out _);

    /// <summary>As <see cref="CutPanels"/>, plus <paramref name="seamPads"/> — bands between holes too low to form a panel.</summary>
    public static List<Panel> CutPanelsDetailed(double length, double bottom, double top, IEnumerable<PanelBox> holes, out int overlap, out int seamPads, bool cutAll = false)
    {
        overlap = 0;
        seamPads = 0;
        var result = new List<Panel>();
        // A face too short or too low yields no panels, and its holes are not counted in overlap.
        if (length < MinPiece || top - bottom < MinHeight - HeightEpsilon) return result;

        var holeList = new List<PanelBox>();
        foreach (var r in holes ?? Enumerable.Empty<PanelBox>())
        {
            // Ends are put in order and clipped to the face. A hole fully outside, e.g. From -2,
            // To -1, clips to width -1 and is counted in overlap.
            var h = new PanelBox(Math.Max(0, Math.Min(r.From, r.To)), Math.Min(length, Math.Max(r.From, r.To)),
                Math.Max(bottom, Math.Min(r.Bottom, r.Top)), Math.Min(top, Math.Max(r.Bottom, r.Top)));
            if (h.To - h.From < Tolerance || h.Top - h.Bottom < Tolerance) overlap++;
            else holeList.Add(h);
        }

        // A hole splits the face into columns when cutAll is set or it comes within Tolerance of a
        // face edge. Other holes stay inside panels.
        var cut = holeList.Select(h => cutAll || !Inside(h, 0, length, bottom, top)).ToList();

        // Propagation: a hole overlapping a cut hole is cut too
        bool changed;
        // cut only changes from false to true, so the loop always ends. Two uncut holes
        // overlapping in both axes are both cut: the first directly, the second through its
        // x-overlap with the first.
        do
        {
            changed = false;
            for (int i = 0; i < holeList.Count; i++)
            {
                if (cut[i]) continue;
                for (int j = 0; j < holeList.Count; j++)
                {
                    if (i == j) continue;
                    // Next to a cut hole, x-overlap alone is enough, whatever the heights.
                    bool link = cut[j]
                        ? Overlap(holeList[i].From, holeList[i].To, holeList[j].From, holeList[j].To)
                        : Overlap(holeList[i].From, holeList[i].To, holeList[j].From, holeList[j].To) && Overlap(holeList[i].Bottom, holeList[i].Top, holeList[j].Bottom, holeList[j].Top);
                    if (!link) continue;
                    cut[i] = true;
                    changed = true;
                    break;
                }
            }
        } while (changed);

        // Column boundaries from the x-edges of the cut holes
        var xs = new List<double> { 0, length };
        for (int i = 0; i < holeList.Count; i++)
        {
            if (!cut[i]) continue;
            xs.Add(holeList[i].From);
            xs.Add(holeList[i].To);
        }

        xs.Sort();
        var cols = new List<double>();
        foreach (double x in xs)
        {
            // Edges within Tolerance collapse into the larger one, e.g. 0 and 0.01 become one
            // boundary at 0.01.
            if (cols.Count == 0 || x - cols[cols.Count - 1] > Tolerance) cols.Add(x);
            else cols[cols.Count - 1] = Math.Max(cols[cols.Count - 1], x);
        }

        cols[cols.Count - 1] = length; // the last column ends exactly at the face length

        var open = new List<Panel>();
        for (int c = 0; c + 1 < cols.Count; c++)
        {
            // Holes are picked by the column midpoint. Boundaries come from cut-hole edges, so a
            // cut hole spans a column or misses it.
            double a = cols[c], b = cols[c + 1], mid = (a + b) / 2;
            var active = holeList.Where((_, i) => cut[i] && holeList[i].From <= mid && holeList[i].To >= mid).ToList();
            var bands = Bands(bottom, top, active, ref seamPads);

            var row = new List<Panel>();
            foreach (var band in bands)
            {
                // A band matching a panel that ends at a stretches that panel, so equal bands
                // across neighbouring columns form one panel. Only the previous column's row can
                // be continued.
                var prev = open.FirstOrDefault(p => Math.Abs(p.To - a) < Tolerance && Math.Abs(p.Bottom - band.Item1) < Tolerance && Math.Abs(p.Top - band.Item2) < Tolerance);
                if (prev is not null) { prev.To = b; row.Add(prev); continue; }
                var piece = new Panel { From = a, To = b, Bottom = band.Item1, Top = band.Item2 };
                result.Add(piece);
                row.Add(piece);
            }

            open = row;
        }

        // Size filtering runs after merging, so narrow columns joined into a wider panel survive.
        // Holes inside a dropped panel fall into overlap below.
        result.RemoveAll(p => p.To - p.From < MinPiece || p.Top - p.Bottom < MinHeight - HeightEpsilon);

        for (int i = 0; i < holeList.Count; i++)
        {
            if (cut[i]) continue;
            var h = holeList[i];
            // Inside needs a Tolerance margin on every side, and the first matching panel takes
            // the hole.
            var anchor = result.FirstOrDefault(p => Inside(h, p.From, p.To, p.Bottom, p.Top));
            if (anchor is not null) anchor.Holes.Add(h);
            else overlap++; // the hole lies inside no panel
        }

        return result.OrderBy(p => p.From).ThenBy(p => p.Bottom).ToList();
    }

    private static bool Inside(PanelBox h, double x1, double x2, double y1, double y2)
        => h.From > x1 + Tolerance && h.To < x2 - Tolerance && h.Bottom > y1 + Tolerance && h.Top < y2 - Tolerance;

    /// <summary>
    /// Edges that touch or lie within Tolerance of each other count as overlapping.
    /// </summary>
    private static bool Overlap(double a1, double a2, double b1, double b2) => a1 < b2 + Tolerance && b1 < a2 + Tolerance;

    /// <summary>Height bands left after cutting out the holes.</summary>
    private static List<Tuple<double, double>> Bands(double bottom, double top, List<PanelBox> holes, ref int bad)
    {
        var res = new List<Tuple<double, double>>();
        double cur = bottom;
        // Sorting by bottom plus the running maximum stops overlapping holes from producing
        // negative bands. For example, bottom 0 and top 3 with holes 1–2 and 1.5–2.5 give bands
        // 0–1 and 2.5–3.
        foreach (var hop in holes.OrderBy(hh => hh.Bottom))
        {
            Keep(res, cur, hop.Bottom, ref bad);
            cur = Math.Max(cur, hop.Top);
        }

        Keep(res, cur, top, ref bad);
        return res;
    }

    private static void Keep(List<Tuple<double, double>> bands, double t1, double t2, ref int bad)
    {
        double m = t2 - t1;
        // Gaps from Tolerance up to MinHeight are counted as seam pads; smaller or negative gaps
        // are dropped without counting.
        if (m >= MinHeight - HeightEpsilon) bands.Add(Tuple.Create(t1, t2));
        else if (m >= Tolerance) bad++;
    }

    /// <summary>
    /// Width taken by a wall part (feet): half the thickness for a middle part, the full thickness for a whole wall,
    /// the leaf width (bounded by the thickness) for a door leaf, or half the thickness if no leaf width is given.
    /// </summary>
    public static double ResolveWallWidth(WallPart kind, double discountedThicknessFeet, double? leafWidthFeet)
    {
        // A non-positive thickness gives 0 for every kind. None and unlisted kinds also give 0.
        if (discountedThicknessFeet <= 0) return 0;
        switch (kind)
        {
            case WallPart.WallMiddle: return discountedThicknessFeet / 2;
            case WallPart.FullWall: return discountedThicknessFeet;
            case WallPart.DoorLeaf:
                // Leaf width is clamped to 0..thickness: thickness 0.5 with leaf 0.8 gives 0.5.
                return !leafWidthFeet.HasValue
                    ? discountedThicknessFeet / 2
                    : Math.Max(0, Math.Min(discountedThicknessFeet, leafWidthFeet.Value));
        }

        return 0;
    }

    /// <summary>
    /// Counter-clockwise corners of a rectangle on a wall segment start..end: <paramref name="width"/> centred at
    /// <paramref name="center"/> along the segment, from <paramref name="eps"/> behind to <paramref name="depth"/> along <paramref name="outward"/>.
    /// </summary>
    public static Vector2D[] BuildFacePolygon(Vector2D start, Vector2D end, Vector2D outward, double center, double width, double depth, double eps = FloorOverlap)
    {
        double dx = end.X - start.X, dy = end.Y - start.Y, len = Math.Sqrt(dx * dx + dy * dy);
        if (len < MinPiece || depth < Tolerance || width < Tolerance) return new Vector2D[0];
        double ux = dx / len, uy = dy / len;
        // The width is clipped at the segment ends; if less than MinPiece remains, the result is
        // an empty array.
        double f1 = Math.Max(0, center - width / 2), f2 = Math.Min(len, center + width / 2);
        if (f2 - f1 < MinPiece) return new Vector2D[0];
        // Offsets are multiplied by outward as given, so depth and eps are in feet only for a unit
        // vector.
        Vector2D P(double t, double n) => new(start.X + ux * t + outward.X * n, start.Y + uy * t + outward.Y * n);
        var c = new[] { P(f1, -eps), P(f2, -eps), P(f2, depth), P(f1, depth) };
        // Example: start (0,0), end (4,0), outward (0,1), center 1, width 1, depth 0.5 and eps 0.1
        // give (0.5,-0.1), (1.5,-0.1), (1.5,0.5), (0.5,0.5), already counter-clockwise. With
        // outward (0,-1) the order is flipped.
        return PolygonGeometry.IsCounterClockwise(c) ? c : Enumerable.Reverse(c).ToArray();
    }

    /// <summary>
    /// Unlisted values fall back to the enum name.
    /// </summary>
    public static string GetKindName(WallPart kind) => kind switch
    {
        WallPart.None => StringTable.GetString468(),
        WallPart.WallMiddle => StringTable.GetString469(),
        WallPart.DoorLeaf => StringTable.GetString470(),
        WallPart.FullWall => StringTable.GetString471(),
        _ => kind.ToString()
    };
}
