/*
 * Carries five counters, one created element id, and two get-only lists, of affected ids and
 * failure messages, that start empty for callers to fill.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlraDex.Materials.Services {
  public class MaterialOpResult {
    public int Done { get; set; }
    public int Skipped { get; set; }
    public int NotChanged { get; set; }
    public int ViaType { get; set; }
    public int Busy { get; set; }

    public ElementId Created { get; set; }

    public List<ElementId> Affected { get; } = new List<ElementId>();
    public List<string> Failures { get; } = new List<string>();
  }
}
