// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new ViewFamilyType(ViewFamily.Drafting))`, legends as
// `doc.Add(new View { ViewType = ViewType.Legend, Name = ... })`. A duplicated view is a copy without its content.
namespace Autodesk.Revit.DB
{
    public enum ViewDuplicateOption
    {
        Duplicate,
    }

    public partial class View
    {
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            var copy = (View)CopyForDocument();
            Document.Add(copy);
            copy.Name = Name + " " + copy.Id;
            return copy.Id;
        }
    }

    public class ViewDrafting : View
    {
        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            document.CheckModifiable();
            var view = document.Add(new ViewDrafting { TypeId = viewFamilyTypeId, ViewType = ViewType.DraftingView });
            view.Name = "Чертёжный вид " + view.Id;
            return view;
        }
    }

    /// <summary>A line drawn on one view.</summary>
    public class DetailCurve : Element
    {
        public Curve GeometryCurve { get; internal set; }

        public GraphicsStyle LineStyle { get; set; }
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        public Autodesk.Revit.DB.DetailCurve NewDetailCurve(Autodesk.Revit.DB.View view, Autodesk.Revit.DB.Curve geometryCurve)
        {
            _document.CheckModifiable();
            return _document.Add(new Autodesk.Revit.DB.DetailCurve { OwnerViewId = view.Id, GeometryCurve = geometryCurve });
        }
    }
}
