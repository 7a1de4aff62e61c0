// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    /// <summary>A material's appearance asset.</summary>
    public class AppearanceAssetElement : Element
    {
    }

    /// <summary>A material's physical or thermal property set.</summary>
    public class PropertySetElement : Element
    {
    }
}
