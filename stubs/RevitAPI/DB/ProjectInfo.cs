// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new ProjectInfo { Name = ..., Number = ... })`.
namespace Autodesk.Revit.DB
{
    public class ProjectInfo : Element
    {
        public string Number { get; set; } = string.Empty;
    }
}
