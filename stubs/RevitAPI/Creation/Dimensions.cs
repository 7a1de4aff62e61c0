// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Dimensions and spot elevations, added to the document and owned by the view (see DB/Dimension.cs).
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        public Dimension NewDimension(View view, Line line, ReferenceArray references) => NewDimension(view, line, references, null);

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            _document.CheckModifiable();
            if (references == null || references.Size < 2)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs two references or more.");
            }

            var dimension = new Dimension
            {
                Category = new Category(BuiltInCategory.OST_Dimensions, "Размеры", CategoryType.Annotation),
                OwnerViewId = view.Id,
                Location = new LocationCurve(line),
                TypeId = dimensionType?.Id ?? ElementId.InvalidElementId,
            };
            foreach (Reference reference in references)
            {
                dimension.References.Append(reference);
            }

            return _document.Add(dimension);
        }

        public SpotDimension NewSpotElevation(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
        {
            _document.CheckModifiable();
            var spot = new SpotDimension
            {
                Category = new Category(BuiltInCategory.OST_SpotElevations, "Высотные отметки", CategoryType.Annotation),
                OwnerViewId = view.Id,
                Point = origin,
            };
            spot.References.Append(reference);
            return _document.Add(spot);
        }
    }
}
