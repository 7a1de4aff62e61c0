// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    /// <summary>The definition of a project or shared parameter bound in the document.</summary>
    public class InternalDefinition : Definition
    {
        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;

        public ElementId Id { get; set; } = ElementId.InvalidElementId;

        public InternalDefinition(string name)
            : base(name)
        {
        }

        public bool VariesAcrossGroups { get; private set; }

        public void SetAllowVaryBetweenGroups(Document document, bool allowVaryBetweenGroups)
        {
            VariesAcrossGroups = allowVaryBetweenGroups;
        }
    }
}
