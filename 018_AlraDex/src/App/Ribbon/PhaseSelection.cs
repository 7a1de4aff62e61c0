using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace App.Ribbon;

/// <summary>
/// Selected target with its element ids and dependency preview.
/// </summary>
internal sealed class PhaseSelection
{
    public ElementTarget Target;

    /// <summary>
    /// Element ids gathered for Target.
    /// </summary>
    public List<ElementId> Ids;

    public DependencyNode Preview;
}
