/*
 * Finds and smooths "steps" in closed polygon outlines: pairs of parallel, same-direction edges
 * joined by a short, nearly perpendicular riser. TryCornerOffset detects a step at four
 * consecutive vertices and measures its riser; Analyze, MinimumSpanFeet and SkipCaseA all build on
 * it. Analyze first removes small steps one at a time through SkipCaseA, restarting the scan after
 * each change. It then flags every remaining step on the smoothed outline. Vert and Idx make every
 * neighbour lookup wrap around the closed outline.
 */
using System;
using System.Collections.Generic;

namespace App.WallCutting;

/// <summary>Анализ контуров: поиск и сглаживание ступенек.</summary>
public static class PathAnalysis
{
    private const double MmToFeet = 0.0032808398950131233;

    /// <summary>Предел ступеньки, мм.</summary>
    public const int LimitMm = 150;
    /// <summary>
    /// Acts as a sine limit: edges count as parallel when |cross| ≤ Slope·l1·l2, and a riser counts
    /// as perpendicular when its along-edge part is at most Slope of its length.
    /// </summary>
    private const double Slope = 0.02;

    /// <summary>1 мм в футах — допуск совпадения двух точек.</summary>
    private const double Eps = 0.0032808398950131233;

    /// <summary>
    /// Сглаживает ступеньки контура (меньше <paramref name="smoothFeet"/>) и отмечает оставшиеся ступеньки.
    /// </summary>
    /// <param name="vertices">Точки многоугольника по порядку.</param>
    /// <param name="reversed">Обратное направление обхода.</param>
    /// <param name="skipFeet">Предел ступеньки для отметки пропуска, футы.</param>
    /// <param name="smoothFeet">Предел сглаживания, футы (0 = без сглаживания).</param>
    /// <param name="wallFlags">Флаги вершин: true — вершину нельзя сдвигать. null = нет флагов.</param>
    public static SmoothingResult Analyze(IList<Vector2D> vertices, bool reversed, double skipFeet, double smoothFeet, IList<bool> wallFlags = null)
    {
        var fix = new SmoothingResult();
        // Works on a copy, so the caller's list is never changed; a null list becomes empty.
        var v = new List<Vector2D>(vertices ?? new List<Vector2D>());
        var wf = new List<bool>(v.Count);
        // Pads the flags with false where wallFlags is null or shorter than the outline.
        for (int i = 0; i < v.Count; i++) wf.Add(wallFlags != null && i < wallFlags.Count && wallFlags[i]);
        if (smoothFeet > 0)
        {
            // Each success removes exactly one vertex, so the original count bounds the passes.
            // Smoothing stops below five vertices.
            for (int guard = 0; guard < vertices.Count && v.Count >= 5; guard++)
            {
                bool changed = false;
                for (int i = 0; i < v.Count; i++)
                {
                    if (SkipCaseA(v, wf, i, reversed, smoothFeet, out double jDist))
                    {
                        fix.Smoothed++;
                        // SmoothedFeet keeps the smallest step removed; 0 means none has been
                        // recorded yet.
                        if (fix.SmoothedFeet == 0 || jDist < fix.SmoothedFeet) fix.SmoothedFeet = jDist;
                        changed = true;
                        // Restarts the scan because the removal has shifted every index.
                        break;
                    }
                }

                if (!changed) break;
            }
        }

        fix.Vertices.AddRange(v);
        for (int k = 0; k < v.Count; k++)
        {
            double dist = 0;
            // Vertex k is marked when the riser k→k+1 forms a step no larger than skipFeet,
            // allowing 1 mm of slack.
            bool deviates = v.Count >= 5 && TryCornerOffset(Vert(v, k - 1), Vert(v, k), Vert(v, k + 1), Vert(v, k + 2), out dist) && dist <= skipFeet + Eps;
            fix.Skip.Add(deviates);
            double sl;
            // Jog uses the fixed 150 mm limit, the same value as LimitMm, regardless of skipFeet.
            fix.Jog.Add(v.Count >= 5 && TryCornerOffset(Vert(v, k - 1), Vert(v, k), Vert(v, k + 1), Vert(v, k + 2), out sl) && sl < 150 * MmToFeet);
            if (deviates)
            {
                fix.Skipped++;
                if (fix.SkippedFeet == 0 || dist < fix.SkippedFeet) fix.SkippedFeet = dist;
            }
        }

        return fix;
    }

    /// <summary>
    /// Наименьшая ступенька на контурах (мм), не меньше 0,5 мм и меньше <paramref name="limitMm"/>; 0 — нет таких.
    /// </summary>
    /// <param name="outlines">Наборы контуров.</param>
    /// <param name="limitMm">Пользовательский максимум мм.</param>
    public static int MinimumSpanFeet(IEnumerable<IList<Vector2D>> outlines, double limitMm)
    {
        double best = 0;
        foreach (var outline in outlines ?? new List<IList<Vector2D>>())
        {
            if (outline == null || outline.Count < 5) continue;
            for (int i = 0; i < outline.Count; i++)
            {
                double bump;
                if (TryCornerOffset(Vert(outline, i - 1), Vert(outline, i), Vert(outline, i + 1), Vert(outline, i + 2), out bump))
                {
                    // Converts feet to millimetres; for example, 0.0328 ft / MmToFeet ≈ 10 mm.
                    double mm = bump / MmToFeet;
                    if (mm < 0.5) continue;
                    if (mm >= limitMm) continue;
                    if (best == 0 || mm < best) best = mm;
                }
            }
        }

        // Returns millimetres rounded to an int despite the name; 0 means no step fell in [0.5;
        // limitMm).
        return (int)Math.Round(best);
    }

    /// <summary>Ступенька: рёбра p0→p1 и p2→p3 сонаправлены, p1→p2 почти перпендикулярно им; <paramref name="dist"/> — величина сдвига.</summary>
    public static bool TryCornerOffset(Vector2D p0, Vector2D p1, Vector2D p2, Vector2D p3, out double dist)
    {
        dist = 0;
        double d1x = p1.X - p0.X, d1y = p1.Y - p0.Y;
        double d2x = p3.X - p2.X, d2y = p3.Y - p2.Y;
        double wx = p2.X - p1.X, wy = p2.Y - p1.Y;
        double l1 = Math.Sqrt(d1x * d1x + d1y * d1y), l2 = Math.Sqrt(d2x * d2x + d2y * d2y), lw = Math.Sqrt(wx * wx + wy * wy);
        if (l1 < Eps || l2 < Eps || lw < 0.0008202099737532808) return false;
        // Rejects the step unless d1 and d2 are within the Slope angle of each other and point the
        // same way (positive dot product).
        if (Math.Abs(d1x * d2y - d1y * d2x) > Slope * l1 * l2 || d1x * d2x + d1y * d2y <= 0)
            return false;
        // Rejects the step when the riser's component along d1 is too large, meaning the riser is
        // not close to perpendicular.
        if (Math.Abs(wx * d1x + wy * d1y) / l1 > Math.Max(Slope * lw, Eps)) return false;
        // Perpendicular offset of the riser. Example: p0=(0,0), p1=(1,0), p2=(1,0.1), p3=(2,0.1)
        // gives |1·0.1−0·0|/1 = 0.1.
        dist = Math.Abs(d1x * wy - d1y * wx) / l1;
        return true;
    }

    /// <summary>
    /// Tries to remove the step whose riser starts at v[i]. On success it rewrites v and wf in
    /// place with one vertex fewer, rotated so that they start at the old index i.
    /// </summary>
    private static bool SkipCaseA(List<Vector2D> v, List<bool> wf, int i, bool reversed, double smoothFeet, out double dist)
    {
        dist = 0;
        int n = v.Count;
        var p = new List<Vector2D>(n);
        var f = new List<bool>(n);
        for (int k = 0; k < n; k++)
        {
            // Rotates the vertices and their flags together, so p[0] is v[i] and p[n-1] is its
            // predecessor.
            p.Add(v[(i + k) % n]);
            f.Add(wf[(i + k) % n]);
        }

        // A flagged vertex may not be moved or removed.
        if (f[0]) return false;
        var p1 = p[0];
        var p2 = p[1];
        var p3 = p[2];
        var p4 = p[n - 1];
        if (!TryCornerOffset(p4, p1, p2, p3, out dist) || dist >= smoothFeet) return false;
        double d1x = p1.X - p4.X, d1y = p1.Y - p4.Y, l1 = Math.Sqrt(d1x * d1x + d1y * d1y);
        // Signed side of the riser relative to the left normal of p4→p1. Together with reversed,
        // it picks which neighbouring run is moved.
        double cross = (-d1y * (p2.X - p1.X) + d1x * (p2.Y - p1.Y)) / l1;
        bool tightAtFront = reversed ? cross > 0 : cross < 0;
        if (tightAtFront)
        {
            // Walks backward over edges parallel to p4→p1 and stops at the first edge that is not.
            int e = n - 1;
            while (e - 1 > 3 && Bumpish(p[e - 1], p[e], p4, p1)) e--;
            if (e - 1 < 3) return false;
            for (int k = e; k < n; k++) if (f[k]) return false;
            if (!WallCornerTrigger(p[e - 1], p[e], p2, p3, out double ugap, out var q) || ugap < 0.05) return false;
            double dx = q.X - p[e].X, dy = q.Y - p[e].Y;
            // Slides the run p[e..n-1] along edge p[e-1]→p[e] until p[e] lands on line p2→p3. Then
            // p1 is dropped.
            for (int k = e; k < n; k++) p[k] = new(p[k].X + dx, p[k].Y + dy);
            p.RemoveAt(0);
            f.RemoveAt(0);
        }
        else
        {
            // Walks forward over edges parallel to p2→p3 until a non-parallel edge p[e]→p[e+1] is
            // found.
            int e = 2;
            while (e + 1 < n - 1 && Bumpish(p[e], p[e + 1], p2, p3)) e++;
            if (e + 1 > n - 1) return false;
            for (int k = 1; k < e; k++) if (f[k]) return false;
            // u is measured from p[e] along p[e]→p[e+1], so u > 0.95 means the corner would land
            // almost at or past p[e+1].
            if (!WallCornerTrigger(p[e], p[e + 1], p4, p1, out double ugap, out var q) || ugap > 0.95) return false;
            double dx = q.X - p[e].X, dy = q.Y - p[e].Y;
            // Moves p[1..e] so that p[e] sits on line p4→p1. Then p2 is dropped.
            for (int k = 1; k <= e; k++) p[k] = new(p[k].X + dx, p[k].Y + dy);
            p.RemoveAt(1);
            f.RemoveAt(1);
        }

        v.Clear();
        v.AddRange(p);
        wf.Clear();
        wf.AddRange(f);
        return true;
    }

    /// <summary>Рёбра q0→q1 и q2→q3 сонаправлены (параллельны с допуском <see cref="Slope"/>).</summary>
    private static bool Bumpish(Vector2D q0, Vector2D q1, Vector2D q2, Vector2D q3)
    {
        double e1x = q1.X - q0.X, e1y = q1.Y - q0.Y, e2x = q3.X - q2.X, e2y = q3.Y - q2.Y;
        double l1 = Math.Sqrt(e1x * e1x + e1y * e1y), l2 = Math.Sqrt(e2x * e2x + e2y * e2y);
        if (l1 < 0.0008202099737532808 || l2 < 0.0008202099737532808) return false;
        return Math.Abs(e1x * e2y - e1y * e2x) <= Slope * l1 * l2 && (e1x * e2x + e1y * e2y) > 0;
    }

    /// <summary>
    /// Intersects line a→b with line c→d. u is the position along a→b (0 at a, 1 at b), and corner
    /// is the intersection point.
    /// </summary>
    private static bool WallCornerTrigger(Vector2D a, Vector2D b, Vector2D c, Vector2D d, out double u, out Vector2D corner)
    {
        u = 0;
        corner = a;
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double ex = d.X - c.X, ey = d.Y - c.Y;
        double ln = Math.Sqrt(dx * dx + dy * dy);
        double lm = Math.Sqrt(ex * ex + ey * ey);
        if (ln < Eps || lm < Eps) return false;
        double det = dx * ey - dy * ex;
        // Refuses near-parallel lines: the sine of the angle between them must be at least 0.3.
        if (Math.Abs(det) < 0.3 * ln * lm) return false;
        // Solves a+u·D = c+s·E by crossing both sides with E, giving u = ((c−a)×E)/(D×E).
        u = ((c.X - a.X) * ey - (c.Y - a.Y) * ex) / det;
        corner = new(a.X + u * dx, a.Y + u * dy);
        return true;
    }

    /// <summary>
    /// Modulo that never goes negative; for 5 items, Idx(-1) = ((-1%5)+5)%5 = 4.
    /// </summary>
    private static int Idx<T>(IList<T> list, int i) => ((i % list.Count) + list.Count) % list.Count;
    private static Vector2D Vert(IList<Vector2D> v, int k) => v[Idx(v, k)];
}

/// <summary>Отрезок вдоль стены и его ширина.</summary>
public struct SpanRange
{
    /// <summary>
    /// Stores the values as given; From is not required to be less than To.
    /// </summary>
    public SpanRange(double from, double to, double w)
    {
        From = from;
        To = to;
        Width = w;
    }

    public double From { get; }
    public double To { get; }
    public double Width { get; }
}
