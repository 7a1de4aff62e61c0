// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: a grid or level shows in every view unless the view's id is in `HiddenIn`; each end's extent
// type is kept per view and starts as Model (3D).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum DatumEnds
    {
        End0,
        End1,
    }

    public class DatumPlane : Element
    {
        private readonly Dictionary<(ElementId, DatumEnds), DatumExtentType> _extents = new Dictionary<(ElementId, DatumEnds), DatumExtentType>();

        /// <summary>Host-side: views the datum cannot be shown in.</summary>
        public HashSet<ElementId> HiddenIn { get; } = new HashSet<ElementId>();

        public bool CanBeVisibleInView(View view) => view != null && !HiddenIn.Contains(view.Id);

        public DatumExtentType GetDatumExtentTypeInView(DatumEnds datumEnd, View view) =>
            _extents.TryGetValue((view.Id, datumEnd), out var extent) ? extent : DatumExtentType.Model;

        public void SetDatumExtentType(DatumEnds datumEnd, View view, DatumExtentType extentType)
        {
            Document?.CheckModifiable();

            _extents[(view.Id, datumEnd)] = extentType;
        }
    }
}
