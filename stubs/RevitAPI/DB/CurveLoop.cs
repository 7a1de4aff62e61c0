// Stand-in for Revit's API: a plain in-memory model, not Revit.
// A chain of curves, each starting where the one before ends; offsetting is done for straight lines.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class CurveLoop : IEnumerable<Curve>
    {
        /// <summary>Offset by one distance per curve: done when they are all the same.</summary>
        public static CurveLoop CreateViaOffset(CurveLoop original, IList<double> offsetDists, XYZ normal)
        {
            if (offsetDists.Distinct().Count() != 1)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only one offset for the whole loop is done here.");
            }

            return CreateViaOffset(original, offsetDists[0], normal);
        }

        private const double Gap = 1e-6;
        private readonly List<Curve> _curves = new List<Curve>();

        public void Append(Curve curve)
        {
            if (_curves.Count > 0 && !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), Gap))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve does not start where the loop ends.");
            }

            _curves.Add(curve);
        }

        /// <summary>A loop of the curves in order; each must start where the one before ends.</summary>
        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (Curve curve in curves) loop.Append(curve);
            return loop;
        }

        public int NumberOfCurves() => _curves.Count;

        public bool IsOpen() => _curves.Count == 0 || !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), Gap);

        /// <summary>By the sign of the loop's area seen along the normal.</summary>
        public bool IsCounterclockwise(XYZ normal)
        {
            List<XYZ> points = _curves.Select(c => c.GetEndPoint(0)).ToList();
            XYZ sum = XYZ.Zero;
            for (int i = 0; i < points.Count; i++)
            {
                sum += points[i].CrossProduct(points[(i + 1) % points.Count]);
            }

            return sum.DotProduct(normal) > 0;
        }

        /// <summary>
        /// Each line moved by the distance to its right (seen along the normal), the corners where the moved
        /// lines meet.
        /// </summary>
        public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
        {
            if (original._curves.Any(c => !(c is Line)) || original.IsOpen())
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only closed loops of lines are offset here.");
            }

            var moved = original._curves.Select(c =>
            {
                XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1), side = (b - a).CrossProduct(normal).Normalize() * offsetDist;
                return (a + side, b + side);
            }).ToList();
            var corners = new List<XYZ>();
            for (int i = 0; i < moved.Count; i++)
            {
                var (p, q) = moved[(i + moved.Count - 1) % moved.Count];
                var (r, s) = moved[i];
                XYZ d1 = q - p, d2 = s - r;
                double cross = d1.X * d2.Y - d1.Y * d2.X;
                // Lines in a row keep the point where they meet.
                corners.Add(System.Math.Abs(cross) < 1e-12 ? r
                    : p + d1 * (((r.X - p.X) * d2.Y - (r.Y - p.Y) * d2.X) / cross));
            }

            var loop = new CurveLoop();
            for (int i = 0; i < corners.Count; i++)
            {
                loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % corners.Count]));
            }

            return loop;
        }

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
