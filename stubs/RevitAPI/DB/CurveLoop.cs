// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A chain of curves, kept in the order given.</summary>
    public class CurveLoop : IEnumerable<Curve>
    {
        /// <summary>Open when the end of one curve is not the start of the next (or the last does not close).</summary>
        public bool IsOpen()
        {
            for (int i = 0; i < _curves.Count; i++)
                if (!_curves[i].GetEndPoint(1).IsAlmostEqualTo(_curves[(i + 1) % _curves.Count].GetEndPoint(0))) return true;
            return _curves.Count == 0;
        }

        /// <summary>Offsetting is Revit's geometry engine: the stand-in does not do it.</summary>
        public static CurveLoop CreateViaOffset(CurveLoop original, IList<double> offsetDists, XYZ normal) =>
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Offset is not available in the stand-in.");

        private readonly List<Curve> _curves = new List<Curve>();

        public void Append(Curve curve) => _curves.Add(curve);

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
