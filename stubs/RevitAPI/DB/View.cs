// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: views are added to a document like any element (`doc.Add(new View3D())`,
// `doc.Add(new ViewFamilyType(ViewFamily.ThreeDimensional))`). A view keeps what it is told
// (isolated ids, section box, styles); nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel
    {
        Undefined,
        Medium,
        Fine,
    }

    public enum DisplayStyle
    {
        Undefined,
        ShadingWithEdges,
    }

    public enum TemporaryViewMode
    {
        RevealHiddenElements,
        TemporaryHideIsolate,
        WorksharingDisplay,
        RevealConstraints,
    }

    public enum ViewFamily
    {
        Invalid,
        ThreeDimensional,
        FloorPlan,
        Section,
        Elevation,
        Drafting,
    }

    public partial class View : Element
    {
        private string _name = string.Empty;

        public override string Name
        {
            get => _name;
            set
            {
                if (Document != null && Document.Elements.OfType<View>().Any(v => v != this && v.Name == value))
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name " + value + " is already in use.");
                }

                _name = value;
            }
        }

        public bool IsTemplate { get; set; }

        public ViewType ViewType { get; set; }

        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;

        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;

        public DisplayStyle DisplayStyle { get; set; }

        /// <summary>Host-side: the ids isolated by IsolateElementsTemporary, empty when none.</summary>
        public IList<ElementId> TemporaryIsolated { get; private set; } = new List<ElementId>();

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds)
        {
            TemporaryIsolated = elementIds.ToList();
        }

        /// <summary>False for views that cannot be printed; host-side set-up may set it.</summary>
        public bool CanBePrinted { get; set; } = true;

        /// <summary>Host-side set-up: the primary view of a dependent view.</summary>
        public ElementId PrimaryViewId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetPrimaryViewId() => PrimaryViewId;

        public ICollection<ElementId> GetDependentViewIds() =>
            Document == null ? new List<ElementId>() : Document.Elements.OfType<View>().Where(v => v.PrimaryViewId == Id).Select(v => v.Id).ToList();

        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            if (mode == TemporaryViewMode.TemporaryHideIsolate)
            {
                TemporaryIsolated = new List<ElementId>();
            }
        }
    }

    public class View3D : View
    {
        private BoundingBoxXYZ _sectionBox;

        public bool IsSectionBoxActive { get; set; }

        /// <summary>A new isometric view of the type; needs an open transaction.</summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            document.CheckModifiable();

            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.ThreeDimensional)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a 3D view type.");
            }

            var view = new View3D { TypeId = viewFamilyTypeId };
            document.Add(view);
            view.Name = "{3D} " + view.Id;
            return view;
        }

        public void SetSectionBox(BoundingBoxXYZ box) => _sectionBox = box;

        public BoundingBoxXYZ GetSectionBox() => _sectionBox;
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType(ViewFamily viewFamily)
        {
            ViewFamily = viewFamily;
        }

        public ViewFamily ViewFamily { get; }
    }
}
