using Autodesk.Revit.DB;

namespace AlraDex.CadManager.Models
{
    /// <summary>
    /// One imported CAD instance.
    /// </summary>
    public class CadLinkInfo
    {
        /// <summary>
        /// Element id of the placed ImportInstance.
        /// </summary>
        public ElementId InstanceId { get; }

        /// <summary>Element id of the CADLinkType (shared by all placements of a linked file).</summary>
        public ElementId TypeId { get; }

        /// <summary>
        /// Type name, or a fallback label when the type is missing or its name is blank.
        /// </summary>
        public string Name { get; }

        /// <summary>True for a linked file (reloadable), false for an import.</summary>
        public bool IsLinked { get; }

        /// <summary>Owner view name, or a fallback label when there is no owning view.</summary>
        public string OwnerViewLabel { get; }

        /// <summary>Resolved file path, or null when the type has no external file path.</summary>
        public string ExternalPath { get; }

        /// <summary>Copyable form of the instance id.</summary>
        public string InstanceIdText { get; }

        /// <summary>Copyable owner-view id; empty for instances placed in the model.</summary>
        public string OwnerViewIdText { get; }

        public CadLinkInfo(ElementId instanceId, ElementId typeId, string name, bool isLinked, string ownerViewLabel, string externalPath, string instanceIdText, string ownerViewIdText)
        {
            this.InstanceId = instanceId;
            this.TypeId = typeId;
            this.Name = name;
            this.IsLinked = isLinked;
            this.OwnerViewLabel = ownerViewLabel;
            this.ExternalPath = externalPath;
            this.InstanceIdText = instanceIdText;
            this.OwnerViewIdText = ownerViewIdText;
        }

        /// <summary>
        /// Only linked files can be reloaded; imports have no file to reload from.
        /// </summary>
        public bool CanReload => this.IsLinked;

        /// <summary>
        /// True only when a non-empty path was resolved.
        /// </summary>
        public bool CanOpenFolder => !string.IsNullOrEmpty(this.ExternalPath);
    }
}
