// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: a project or shared parameter is `doc.Add(new ParameterElement(new Definition("Назначение")))`;
// elements carry it by the same name (`element.SetParameter("Назначение", value)`).
namespace Autodesk.Revit.DB
{
    /// <summary>A parameter of the project, which elements carry by its definition.</summary>
    public class ParameterElement : Element
    {
        private readonly InternalDefinition _definition;

        public ParameterElement(Definition definition)
        {
            // Revit hands back the parameter's own (internal) definition.
            _definition = definition as InternalDefinition ?? new InternalDefinition(definition.Name) { DataType = definition.DataType };
            Name = definition.Name;
        }

        public InternalDefinition GetDefinition() => _definition;
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>The definition a parameter of the document holds.</summary>
    public class InternalDefinition : Definition
    {
        public bool VariesAcrossGroups { get; private set; }

        public void SetAllowVaryBetweenGroups(Document document, bool allowVaryBetweenGroups)
        {
            VariesAcrossGroups = allowVaryBetweenGroups;
        }

        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;

        public ElementId Id { get; set; } = ElementId.InvalidElementId;

        public InternalDefinition(string name)
            : base(name)
        {
        }
    }

    /// <summary>A global parameter: a parameter element that no category is bound to.</summary>
    public class GlobalParameter : ParameterElement
    {
        public GlobalParameter(Definition definition)
            : base(definition)
        {
        }
    }
}
