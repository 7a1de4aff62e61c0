/*
 * Three option classes, one per export kind, each a plain property bag with no logic. Property
 * initialisers set every default, so a newly constructed instance already holds a full
 * configuration. All three share the same output-folder trio: UseOwnFolder (off), OwnFolder
 * (empty) and CreateSubfolder (on). Text defaults such as the parameter list, view name, IFC
 * version and site placement are read from StringTable each time an instance is built.
 */
using App.Strings;

namespace AlraDex.ModelExport.Models
{
    public class RvtSettings
    {
        /// <summary>
        /// Defaults to false, so a new instance ignores OwnFolder until this is switched on.
        /// </summary>
        public bool UseOwnFolder { get; set; }

        public bool CreateSubfolder { get; set; } = true;

        /// <summary>
        /// Starts empty; nothing in these classes checks it against UseOwnFolder.
        /// </summary>
        public string OwnFolder { get; set; } = string.Empty;

        public bool RemoveBackupFolder { get; set; } = true;
    }

    public class NwcSettings
    {
        public bool UseOwnFolder { get; set; }

        public bool ConvertLights { get; set; }

        public bool ConvertLinkedCad { get; set; }

        public bool ExportLinks { get; set; }

        public bool ExportRoomGeometry { get; set; }

        public bool CreateSubfolder { get; set; } = true;

        public string OwnFolder { get; set; } = string.Empty;

        public bool ConvertElementIds { get; set; } = true;

        /// <summary>
        /// Filled from StringTable at construction, so every new instance reads the table again.
        /// </summary>
        public string Parameters { get; set; } = StringTable.TextEntry124();

        public bool CoordinatesShared { get; set; } = true;

        /// <summary>
        /// A plain multiplier with a default of 1.0; no range is enforced here.
        /// </summary>
        public double FacetingFactor { get; set; } = 1.0;

        public bool ConvertUrls { get; set; } = true;

        public bool RoomAsAttribute { get; set; } = true;

        public bool ConvertElementProperties { get; set; } = true;

        public bool ExportParts { get; set; } = true;

        public bool FindMissingMaterials { get; set; } = true;

        public bool DivideIntoLevels { get; set; } = true;

        public bool ScopeView { get; set; } = true;

        /// <summary>
        /// Same StringTable entry as IfcSettings.ViewName, so both formats start with the same view
        /// name.
        /// </summary>
        public string ViewName { get; set; } = StringTable.GetString796();

        /// <summary>
        /// Defaults to true alongside ScopeView, so a new instance both scopes to the named view
        /// and falls back to the whole model.
        /// </summary>
        public bool ExportWholeIfViewMissing { get; set; } = true;
    }

    public class IfcSettings
    {
        public bool UseOwnFolder { get; set; }

        public bool CreateSubfolder { get; set; } = true;

        public string OwnFolder { get; set; } = string.Empty;

        public string ViewName { get; set; } = StringTable.GetString796();

        public bool ExportWholeIfViewMissing { get; set; } = true;

        public string Version { get; set; } = StringTable.TextEntry65();

        /// <summary>
        /// An int with a default of 0; the class gives no meaning or range to its values.
        /// </summary>
        public int SpaceBoundaries { get; set; }

        public string SitePlacement { get; set; } = StringTable.TextEntry55();

        public bool WallAndColumnSplitting { get; set; }

        public bool Export2DElements { get; set; }

        public bool ExportRoomsInView { get; set; }

        public bool ExportPartsAsBuildingElements { get; set; }

        /// <summary>
        /// Fractional default of 0.25; no bounds are checked here.
        /// </summary>
        public double TessellationLevelOfDetail { get; set; } = 0.25;

        public bool ExportSolidModelRep { get; set; }

        public bool UseActiveViewGeometry { get; set; }

        public bool UseFamilyAndTypeNameForReference { get; set; }

        public bool Use2DRoomBoundaryForVolume { get; set; }

        public bool IncludeSiteElevation { get; set; }

        public bool IncludeSteelElements { get; set; } = true;

        public bool StoreIFCGUID { get; set; }

        public bool ExportBoundingBox { get; set; }

        public bool UseOnlyTriangulation { get; set; }

        public bool UseTypeNameOnlyForIfcType { get; set; }

        public bool UseVisibleRevitNameAsEntityName { get; set; }

        public bool ExportInternalRevitPropertySets { get; set; }

        public bool ExportBaseQuantities { get; set; }

        public bool ExportMaterialPsets { get; set; }

        public bool ExportIFCCommonPropertySets { get; set; } = true;

        public bool ExportSchedulesAsPsets { get; set; }

        public bool ExportSpecificSchedules { get; set; }

        public bool ExportUserDefinedPsets { get; set; }

        /// <summary>
        /// Empty by default, while the ExportUserDefinedPsets flag above it stays false.
        /// </summary>
        public string ExportUserDefinedPsetsFileName { get; set; } = string.Empty;

        public bool ExportUserDefinedParameterMapping { get; set; }

        /// <summary>
        /// Empty by default and paired with the ExportUserDefinedParameterMapping flag, which also
        /// starts false.
        /// </summary>
        public string ExportUserDefinedParameterMappingFileName { get; set; } = string.Empty;
    }
}
