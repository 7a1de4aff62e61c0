/*
 * Describes an element's cross-section in a local frame. The element axis is either local Z or
 * local X, and two section coordinates (u, v) place a point across it. MakeLocalPoint maps (u, v,
 * axis) into that frame, and ToWorld turns the axis into a world direction. GetAxisExtent measures
 * how far LocalSolid reaches along the axis through one section point, falling back to the nominal
 * span AxisStart..AxisStart+Length. GetCombinedExtent narrows those spans to the part that every
 * given point shares.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace App.Rebar
{
    /// <summary>Сечение элемента в локальных координатах: размеры, ось и тело для поиска длины стержней.</summary>
    public class BarSection
    {
        public Transform ToWorld { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Length { get; set; }
        public double AxisStart { get; set; }
        public double CenterU { get; set; }
        public double CenterV { get; set; }
        public bool AxisIsZ { get; set; }
        public bool IsRound { get; set; }

        /// <summary>
        /// The smaller side decides, e.g. Width 0.8 and Height 0.6 give 0.3.
        /// </summary>
        public double Radius { get { return Math.Min(Width, Height) / 2; } }

        public XYZ MakeLocalPoint(double u, double v, double axis)
        {
            // When the axis is not Z, the axis value goes to X and u, v go to Y and Z.
            return AxisIsZ ? new XYZ(u, v, axis) : new XYZ(axis, u, v);
        }

        public XYZ AxisDirection
        {
            get { return ToWorld.OfVector(AxisIsZ ? XYZ.BasisZ : XYZ.BasisX).Normalize(); }
        }

        public Solid LocalSolid { get; set; }

        /// <summary>Начало и конец тела вдоль оси в точке сечения; без тела — по длине элемента.</summary>
        public void GetAxisExtent(double u, double v, out double start, out double end)
        {
            start = AxisStart;
            end = AxisStart + Length;
            if (LocalSolid == null) return;
            try
            {
                // The probe line starts one unit before and ends one unit after the nominal span,
                // so a solid flush with the element ends is still cut through. It is built in
                // local coordinates, so LocalSolid has to be in the same frame.
                var line = Line.CreateBound(MakeLocalPoint(u, v, AxisStart - 1), MakeLocalPoint(u, v, AxisStart + Length + 1));
                var hits = LocalSolid.IntersectWithCurve(line, new SolidCurveIntersectionOptions());
                if (hits == null || hits.SegmentCount == 0) return;
                // Min and max are taken over every segment end, so a gap between segments, such as
                // an opening, is bridged rather than splitting the span.
                double min = double.MaxValue;
                double max = double.MinValue;
                for (int i = 0; i < hits.SegmentCount; i++)
                {
                    var segment = hits.GetCurveSegment(i);
                    foreach (var point in new[] { segment.GetEndPoint(0), segment.GetEndPoint(1) })
                    {
                        double value = AxisIsZ ? point.Z : point.X;
                        if (value < min) min = value;
                        if (value > max) max = value;
                    }
                }
                // A span of 1e-6 or less keeps the nominal defaults, and so does any exception
                // caught below.
                if (max - min > 1e-6)
                {
                    start = min;
                    end = max;
                }
            }
            catch { }
        }

        /// <summary>Общий для всех точек участок вдоль оси.</summary>
        public void GetCombinedExtent(IEnumerable<KeyValuePair<double, double>> points, out double start, out double end)
        {
            start = AxisStart;
            end = AxisStart + Length;
            // Each later point can only narrow the span, e.g. [0, 3] then [0.5, 2.8] gives [0.5,
            // 2.8]. With no points the nominal span is kept.
            bool first = true;
            foreach (var point in points)
            {
                double pointStart, pointEnd;
                GetAxisExtent(point.Key, point.Value, out pointStart, out pointEnd);
                if (first)
                {
                    start = pointStart;
                    end = pointEnd;
                    first = false;
                }
                else
                {
                    if (pointStart > start) start = pointStart;
                    if (pointEnd < end) end = pointEnd;
                }
            }
        }
    }
}
