// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: a curve (`new Pipe()`, `new Duct()`, `new CableTray()`) gets `Location = new LocationCurve(line)`;
// its two end connectors follow the line's ends. A fitting or other family instance gets
// `MEPModel = new MEPModel(new Connector(instance, origin, direction), ...)`; `connector.ConnectTo(other)` joins two.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    [System.Flags]
    public enum ConnectorType
    {
        End = 1,
        Physical = 3,
    }

    /// <summary>A pipe, duct, tray or conduit: a straight run with a connector at each end.</summary>
    public class MEPCurve : Element
    {
        public MEPCurve()
        {
            ConnectorManager = new ConnectorManager(new[] { new Connector(this, 0), new Connector(this, 1) });
        }

        public ConnectorManager ConnectorManager { get; }

        /// <summary>Host-side set-up: a round curve's outside diameter, feet (0 for a rectangular one).</summary>
        public double Diameter { get; set; }

        /// <summary>Host-side set-up: a rectangular curve's width and height, feet.</summary>
        public double Width { get; set; }

        public double Height { get; set; }

        internal Line Line => (Location as LocationCurve)?.Curve as Line;

        /// <summary>
        /// Breaks the curve at the point: this element keeps the part from its start, a new one of the same
        /// kind takes the rest and what was joined at the far end. Returns the new element's id.
        /// </summary>
        internal static ElementId Break(Document document, ElementId id, XYZ point)
        {
            document.CheckModifiable();

            var curve = document.GetElement(id) as MEPCurve;
            Line line = curve?.Line ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a straight MEP curve.");
            XYZ start = line.GetEndPoint(0), end = line.GetEndPoint(1);
            double along = (point - start).DotProduct(line.Direction);
            if (along <= 1e-6 || along >= line.Length - 1e-6 || (start + line.Direction * along).DistanceTo(point) > 1e-6)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The point is not inside the curve.");
            }

            var piece = (MEPCurve)System.Activator.CreateInstance(curve.GetType());
            piece.Name = curve.Name;
            piece.Category = curve.Category;
            piece.TypeId = curve.TypeId;
            piece.Location = new LocationCurve(Line.CreateBound(point, end));
            document.Add(piece);
            curve.Location = new LocationCurve(Line.CreateBound(start, point));
            Connector farEnd = curve.ConnectorManager.Connectors.Items[1], pieceEnd = piece.ConnectorManager.Connectors.Items[1];
            foreach (Connector joined in farEnd.Refs.ToList())
            {
                farEnd.DisconnectFrom(joined);
                pieceEnd.ConnectTo(joined);
            }

            return piece.Id;
        }
    }

    /// <summary>A point where an element joins others.</summary>
    public class Connector
    {
        private readonly int _end = -1;
        private XYZ _origin;
        private XYZ _direction;

        /// <summary>Host-side set-up: a family instance's end connector at the point, facing along the direction.</summary>
        public Connector(Element owner, XYZ origin, XYZ direction, ConnectorType type = ConnectorType.End)
        {
            Owner = owner;
            _origin = origin;
            _direction = direction.Normalize();
            ConnectorType = type;
        }

        internal Connector(MEPCurve owner, int end)
        {
            Owner = owner;
            _end = end;
            ConnectorType = ConnectorType.End;
        }

        internal List<Connector> Refs { get; } = new List<Connector>();

        public Element Owner { get; }

        public ConnectorType ConnectorType { get; }

        public XYZ Origin => _end < 0 ? _origin : ((MEPCurve)Owner).Line?.GetEndPoint(_end);

        /// <summary>Its axes: BasisZ points out of the element.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                Transform system = Transform.Identity;
                system.Origin = Origin;
                system.BasisZ = _end < 0 ? _direction : (Origin - ((MEPCurve)Owner).Line.GetEndPoint(1 - _end)).Normalize();
                return system;
            }
        }

        public bool IsConnected => Refs.Count > 0;

        public ConnectorSet AllRefs => new ConnectorSet(Refs);

        public bool IsConnectedTo(Connector other) => Refs.Contains(other);

        public void ConnectTo(Connector other)
        {
            if (!Refs.Contains(other))
            {
                Refs.Add(other);
                other.Refs.Add(this);
            }
        }

        public void DisconnectFrom(Connector other)
        {
            Refs.Remove(other);
            other.Refs.Remove(this);
        }

        /// <summary>A family instance's connector moves with it.</summary>
        internal void Place(Transform move)
        {
            if (_end < 0)
            {
                _origin = move.OfPoint(_origin);
                _direction = move.OfVector(_direction);
            }
        }
    }

    public class ConnectorSet : IEnumerable<Connector>
    {
        public ConnectorSet(IEnumerable<Connector> connectors)
        {
            Items = connectors.ToList();
        }

        internal List<Connector> Items { get; }

        public IEnumerator<Connector> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ConnectorManager
    {
        public ConnectorManager(IEnumerable<Connector> connectors)
        {
            Connectors = new ConnectorSet(connectors);
        }

        public ConnectorSet Connectors { get; }
    }

    /// <summary>The MEP side of a family instance: its connectors.</summary>
    public class MEPModel
    {
        public MEPModel(params Connector[] connectors)
        {
            ConnectorManager = new ConnectorManager(connectors);
        }

        public ConnectorManager ConnectorManager { get; }
    }

    /// <summary>A piping or duct system: holds connector references, but is no neighbour.</summary>
    public class MEPSystem : Element
    {
    }
}
