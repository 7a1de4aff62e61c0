// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    public enum NavisworksCoordinates
    {
        Internal,
        Shared,
    }

    public enum NavisworksParameters
    {
        None,
        Elements,
        All,
    }

    public enum NavisworksExportScope
    {
        Model,
        View,
    }

    public class NavisworksExportOptions
    {
        public bool ExportElementIds { get; set; }
        public bool ConvertElementProperties { get; set; }
        public NavisworksCoordinates Coordinates { get; set; }
        public double FacetingFactor { get; set; } = 1.0;
        public bool ExportUrls { get; set; }
        public bool ConvertLights { get; set; }
        public bool ExportRoomAsAttribute { get; set; }
        public bool ExportRoomGeometry { get; set; }
        public bool ConvertLinkedCADFormats { get; set; }
        public bool ExportLinks { get; set; }
        public bool ExportParts { get; set; }
        public bool FindMissingMaterials { get; set; }
        public bool DivideFileIntoLevels { get; set; }
        public NavisworksParameters Parameters { get; set; }
        public NavisworksExportScope ExportScope { get; set; }
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
    }

    public static class OptionalFunctionalityUtils
    {
        /// <summary>Host-side: whether this Revit has the Navisworks exporter installed.</summary>
        public static bool NavisworksExporterInstalled { get; set; } = true;

        public static bool IsNavisworksExporterAvailable() => NavisworksExporterInstalled;
    }
}
