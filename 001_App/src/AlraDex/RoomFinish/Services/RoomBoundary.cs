/*
 * Turns a room's finish-face boundary into closed CurveLoops and offers geometry helpers on them.
 * Loops builds one loop per boundary segment group and drops groups that fail or do not close.
 * FlatLoops moves those loops to an elevation, Inset offsets a loop, and Curves, Perimeter and
 * SignedArea measure one. All lengths are in feet.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace AlraDex.RoomFinish.Services
{
    /// <summary>
    /// Контуры помещения по чистовой границе (Finish) и операции над ними:
    /// перенос на отметку, смещение внутрь, длина и площадь.
    /// </summary>
    public static class RoomBoundary
    {
        /// <summary>
        /// Curves shorter than this count as degenerate, and tessellation points closer than this
        /// are merged.
        /// </summary>
        private const double Tolerance = 0.0001;   // допуск длины, футы

        private static SpatialElementBoundaryOptions Options()
        {
            return new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            };
        }

        /// <summary>
        /// Замкнутые контуры помещения по его границам; пустой список — границы недоступны.
        /// </summary>
        public static List<CurveLoop> Loops(Room room)
        {
            var loops = new List<CurveLoop>();
            if (room is null) return loops;

            IList<IList<BoundarySegment>> segments;
            try { segments = room.GetBoundarySegments(Options()); }
            catch { return loops; }
            if (segments is null) return loops;

            foreach (var group in segments)
            {
                // A failure in one segment group drops only that group's loop, not the others.
                if (group is null || group.Count == 0) continue;

                var loop = new CurveLoop();
                bool ok = true;

                foreach (var segment in group)
                {
                    Curve curve;
                    try { curve = segment.GetCurve(); }
                    catch { ok = false; break; }

                    // Very short curves are left out. If that leaves a gap, Append throws or the
                    // loop stays open, and the group is dropped.
                    if (curve is null || curve.Length < Tolerance) continue;

                    try { loop.Append(curve); }
                    catch { ok = false; break; }
                }

                if (ok && loop.NumberOfCurves() > 0 && !loop.IsOpen())
                    loops.Add(loop);
            }

            return loops;
        }

        /// <summary>
        /// Контуры помещения на заданной отметке: каждая кривая сдвигается по Z так,
        /// чтобы её начало легло на отметку.
        /// </summary>
        public static List<CurveLoop> FlatLoops(Room room, double elevation)
        {
            var loops = Loops(room);
            var result = new List<CurveLoop>(loops.Count);

            foreach (var loop in loops)
            {
                var flat = new CurveLoop();
                bool ok = true;

                foreach (var curve in loop)
                {
                    Curve moved;
                    try
                    {
                        var point = curve.GetEndPoint(0);
                        // Each curve is moved on its own by the gap between its start point's Z
                        // and the elevation. A line at Z 3 with elevation 0 moves down by 3, and a
                        // sloped curve keeps its slope.
                        moved = curve.CreateTransformed(
                            Transform.CreateTranslation(new XYZ(0, 0, elevation - point.Z)));
                    }
                    catch { ok = false; break; }

                    try { flat.Append(moved); }
                    catch { ok = false; break; }
                }

                // A loop whose moved curves no longer join is dropped rather than returned open.
                if (ok && flat.NumberOfCurves() > 0 && !flat.IsOpen())
                    result.Add(flat);
            }

            return result;
        }

        /// <summary>
        /// Смещение контура на заданное расстояние; направление зависит от ориентации
        /// контура и того, является ли он отверстием. При ошибке возвращается исходный контур.
        /// </summary>
        public static CurveLoop Inset(CurveLoop loop, double distance, bool isHole)
        {
            // A null loop, a distance within tolerance, or a failed offset returns the same loop
            // object unchanged.
            if (loop is null || Math.Abs(distance) < Tolerance) return loop;

            try
            {
                // A counterclockwise loop is offset by −distance and a clockwise one by +distance.
                // A hole takes the opposite sign of an outer loop with the same turning.
                double sign = loop.IsCounterclockwise(XYZ.BasisZ) ? -1 : 1;
                if (isHole) sign = -sign;
                return CurveLoop.CreateViaOffset(loop, sign * distance, XYZ.BasisZ);
            }
            catch { return loop; }
        }

        /// <summary>Кривые контура без вырожденных.</summary>
        public static List<Curve> Curves(CurveLoop loop)
        {
            var curves = new List<Curve>();
            if (loop is null) return curves;

            foreach (var curve in loop)
            {
                if (curve is not null && curve.Length >= Tolerance)
                    curves.Add(curve);
            }

            return curves;
        }

        /// <summary>Длина контура в футах.</summary>
        public static double Perimeter(CurveLoop loop)
        {
            // Adds the length of every curve, degenerate ones included, because no tolerance is
            // applied here.
            if (loop is null) return 0;

            double length = 0;
            foreach (var curve in loop)
            {
                if (curve is not null)
                    length += curve.Length;
            }

            return length;
        }

        /// <summary>Ориентированная площадь контура в плане (футы²) по точкам аппроксимации.</summary>
        public static double SignedArea(CurveLoop loop)
        {
            if (loop is null) return 0;

            // Applies the shoelace formula to the XY of the tessellated points, ignoring Z. A 10
            // ft square traced counterclockwise gives (0+100+100+0)/2 = 100 ft², and traced
            // clockwise gives −100.
            var points = new List<XYZ>();
            foreach (var curve in loop)
            {
                if (curve is null) continue;

                IList<XYZ> tessellated;
                try { tessellated = curve.Tessellate(); }
                catch { continue; }
                if (tessellated is null) continue;

                foreach (var point in tessellated)
                {
                    // Consecutive points within tolerance, such as one curve's end and the next
                    // curve's start, are kept once.
                    if (points.Count > 0 && points[points.Count - 1].DistanceTo(point) < Tolerance)
                        continue;
                    points.Add(point);
                }
            }

            if (points.Count < 3) return 0;

            double area = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var current = points[i];
                // The modulo wraps the last point back to the first to close the polygon. If the
                // two coincide, that term adds zero.
                var next = points[(i + 1) % points.Count];
                area += current.X * next.Y - next.X * current.Y;
            }

            return area / 2;
        }
    }
}
