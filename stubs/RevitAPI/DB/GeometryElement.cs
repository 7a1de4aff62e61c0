// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new GeometryElement(objects)` holds solids and instances; an element returns it
// from `get_Geometry` once the host has set `Element.Geometry`.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject
    {
    }

    /// <summary>The geometry of an element: the objects it was given.</summary>
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;

        public GeometryElement(IEnumerable<GeometryObject> objects)
        {
            _objects = new List<GeometryObject>(objects);
        }

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A family's geometry placed in the model; holds the placed geometry it was given.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _placed;

        public GeometryInstance(GeometryElement placed)
        {
            _placed = placed;
        }

        public GeometryElement GetInstanceGeometry() => _placed;

        public GeometryElement GetSymbolGeometry() => _placed;
    }

    public partial class Options
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;

        public bool ComputeReferences { get; set; }

        public bool IncludeNonVisibleObjects { get; set; }
    }
}
