// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: types are added to the document like any element (`doc.Add(new RebarBarType { Name = "d16",
// BarModelDiameter = 16 / 304.8 })`).
namespace Autodesk.Revit.DB.Structure
{
    public enum RebarStyle
    {
        Standard,
        StirrupTie,
    }

    public class RebarBarType : ElementType
    {
        /// <summary>The bar's diameter in the model, in feet.</summary>
        public double BarModelDiameter { get; set; }
    }

    public class RebarHookType : ElementType
    {
        public RebarStyle Style { get; set; }
    }

    public class RebarShape : ElementType
    {
    }

    public class AreaReinforcementType : ElementType
    {
    }

    public class RebarCoverType : ElementType
    {
        /// <summary>The cover in feet.</summary>
        public double CoverDistance { get; set; }

        public static RebarCoverType Create(Document doc, string name, double coverDistance)
        {
            doc.CheckModifiable();
            return doc.Add(new RebarCoverType { Name = name, CoverDistance = coverDistance });
        }
    }
}
