// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new PlanarFace(normal, outline)`: a flat face bounded by the closed outline; its
// edges are the outline's sides, its area the outline's (Newell's formula).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class Face : GeometryObject
    {
        protected Face(IList<XYZ> outline)
        {
            Outline = outline.ToList();
            var edges = new EdgeArray();
            for (int i = 0; i < Outline.Count; i++)
            {
                edges.Append(new Edge(Line.CreateBound(Outline[i], Outline[(i + 1) % Outline.Count])));
            }

            EdgeLoops = new EdgeArrayArray { edges };
        }

        internal List<XYZ> Outline { get; }

        public EdgeArrayArray EdgeLoops { get; }

        /// <summary>Host-side set-up: the face's material.</summary>
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;

        public double Area
        {
            get
            {
                XYZ sum = XYZ.Zero;
                for (int i = 0; i < Outline.Count; i++) sum += Outline[i].CrossProduct(Outline[(i + 1) % Outline.Count]);
                return sum.GetLength() / 2;
            }
        }

        internal abstract Face Transformed(Transform transform);
    }

    public class PlanarFace : Face
    {
        public IList<CurveLoop> GetEdgesAsCurveLoops() => EdgeLoops.Select(loop => CurveLoop.Create(loop.Select(e => e.AsCurve()).ToList())).ToList();

        public PlanarFace(XYZ normal, IList<XYZ> outline)
            : base(outline)
        {
            FaceNormal = normal.Normalize();
        }

        public XYZ FaceNormal { get; }

        internal override Face Transformed(Transform transform) => new PlanarFace(transform.OfVector(FaceNormal), Outline.Select(transform.OfPoint).ToList());
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _faces;

        internal FaceArray(IEnumerable<Face> faces)
        {
            _faces = faces.ToList();
        }

        public int Size => _faces.Count;

        public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Edge : GeometryObject
    {
        private readonly Curve _curve;

        internal Edge(Curve curve)
        {
            _curve = curve;
        }

        public Curve AsCurve() => _curve;

        public IList<XYZ> Tessellate() => new List<XYZ> { _curve.GetEndPoint(0), _curve.GetEndPoint(1) };
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> _edges = new List<Edge>();

        public int Size => _edges.Count;

        public void Append(Edge edge) => _edges.Add(edge);

        public IEnumerator<Edge> GetEnumerator() => _edges.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        private readonly List<EdgeArray> _loops = new List<EdgeArray>();

        public int Size => _loops.Count;

        public void Add(EdgeArray loop) => _loops.Add(loop);

        public IEnumerator<EdgeArray> GetEnumerator() => _loops.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
