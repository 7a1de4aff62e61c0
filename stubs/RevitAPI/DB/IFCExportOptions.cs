// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum IFCVersion
    {
        Default,
        IFC2x2,
        IFC2x3,
        IFCCOBIE,
        IFC2x3CV2,
        IFC4,
        IFC2x3FM,
        IFC4RV,
        IFC4DTV,
        IFC2x3BIM,
    }

    public class IFCExportOptions
    {
        public IDictionary<string, string> Options { get; } = new Dictionary<string, string>();

        public IFCVersion FileVersion { get; set; }
        public int SpaceBoundaryLevel { get; set; }
        public bool ExportBaseQuantities { get; set; }
        public bool WallAndColumnSplitting { get; set; }
        public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;

        public void AddOption(string name, string value) => Options[name] = value;
    }
}
