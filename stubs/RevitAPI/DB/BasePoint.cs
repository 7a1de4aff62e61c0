// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new BasePoint { Position = ... })` is the project base point.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class BasePoint : Element
    {
        public XYZ Position { get; set; } = XYZ.Zero;

        public bool IsShared { get; set; }

        /// <summary>The point in the shared coordinates.</summary>
        public XYZ SharedPosition { get; set; } = XYZ.Zero;

        public static BasePoint GetProjectBasePoint(Document document) => document.Elements.OfType<BasePoint>().FirstOrDefault(p => !p.IsShared);
    }
}
