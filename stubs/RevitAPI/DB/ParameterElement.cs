// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: a project or shared parameter is `doc.Add(new ParameterElement(new Definition("Назначение")))`;
// elements carry it by the same name (`element.SetParameter("Назначение", value)`).
namespace Autodesk.Revit.DB
{
    /// <summary>A parameter of the project, which elements carry by its definition.</summary>
    public class ParameterElement : Element
    {
        private readonly Definition _definition;

        public ParameterElement(Definition definition)
        {
            _definition = definition;
            Name = definition.Name;
        }

        public Definition GetDefinition() => _definition;
    }
}
