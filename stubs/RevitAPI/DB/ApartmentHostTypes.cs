// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Types and members the apartments part (023) reads: colour fill entries, room warnings, design
// options and worksharing state of the document, crop regions of plans, and host element kinds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum EntryAndSchemeConsistency
    {
        Consistent,
        Inconsistent
    }

    public enum ElementOnPhaseStatus
    {
        None,
        Existing,
        New
    }

    public enum ModelUpdatesStatus
    {
        CurrentWithCentral,
        NotYetInCentral,
        UpdatedInCentral,
        DeletedInCentral
    }

    public enum ElementTypeGroup
    {
        ViewTypeFloorPlan
    }

    public class ColorFillSchemeEntry
    {
        private string _value = string.Empty;

        public ColorFillSchemeEntry(StorageType storageType) { StorageType = storageType; }

        public StorageType StorageType { get; }

        public Color Color { get; set; }

        public ElementId FillPatternId { get; set; } = ElementId.InvalidElementId;

        public bool IsVisible { get; set; } = true;

        public void SetStringValue(string value) => _value = value ?? string.Empty;

        public string GetStringValue() => _value;
    }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }

        public Guid Guid { get; }

        public override bool Equals(object obj) => obj is FailureDefinitionId other && other.Guid == Guid;

        public override int GetHashCode() => Guid.GetHashCode();

        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    }

    public static class BuiltInFailures
    {
        public static class RoomFailures
        {
            public static readonly FailureDefinitionId RoomsInSameRegion = new FailureDefinitionId(new Guid("00000000-0000-0000-0000-0000000000a1"));
            public static readonly FailureDefinitionId RoomsInSameRegionRooms = new FailureDefinitionId(new Guid("00000000-0000-0000-0000-0000000000a2"));
        }
    }

    public partial class Document
    {

        /// <summary>Host-side set-up: the active design option (invalid: main model).</summary>
        public ElementId ActiveDesignOptionId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetDefaultElementTypeId(ElementTypeGroup group) =>
            Elements.OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan)?.Id ?? ElementId.InvalidElementId;

        /// <summary>The room whose boundary box holds the point, on the point's level or below.</summary>
        public Architecture.Room GetRoomAtPoint(XYZ point, Phase phase) =>
            Elements.OfType<Architecture.Room>().FirstOrDefault(r => r.BoundingBox != null
                && point.X >= r.BoundingBox.Min.X && point.X <= r.BoundingBox.Max.X
                && point.Y >= r.BoundingBox.Min.Y && point.Y <= r.BoundingBox.Max.Y
                && point.Z >= r.BoundingBox.Min.Z && point.Z <= r.BoundingBox.Max.Z);
    }

    public static partial class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId id) => GetCheckoutStatus(document, id, out _);

        public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId id) => ModelUpdatesStatus.CurrentWithCentral;
    }

    public partial class View
    {
        private readonly Dictionary<ElementId, ElementId> _colorSchemes = new Dictionary<ElementId, ElementId>();

        /// <summary>Host-side set-up: the categories a colour fill can apply to in the view.</summary>
        public List<ElementId> ColorFillCategoryIds { get; } = new List<ElementId>();

        public ICollection<ElementId> SupportedColorFillCategoryIds() => ColorFillCategoryIds.ToList();

        public bool CanApplyColorFillScheme(ElementId categoryId, ElementId schemeId) => ColorFillCategoryIds.Contains(categoryId);

        public void SetColorFillSchemeId(ElementId categoryId, ElementId schemeId) => _colorSchemes[categoryId] = schemeId;

        public ElementId GetColorFillSchemeId(ElementId categoryId) =>
            _colorSchemes.TryGetValue(categoryId, out ElementId id) ? id : ElementId.InvalidElementId;

        public bool IsValidViewTemplate(ElementId templateId) =>
            templateId == ElementId.InvalidElementId || Document?.GetElement(templateId) is View view && view.IsTemplate;

        private ViewCropRegionShapeManager _shape;

        public ViewCropRegionShapeManager GetCropRegionShapeManager() => _shape ?? (_shape = new ViewCropRegionShapeManager());
    }

    /// <summary>A plan's non-rectangular crop: the loop set last.</summary>
    public class ViewCropRegionShapeManager
    {
        public bool CanHaveShape => true;

        public bool ShapeSet => Shape != null;

        public CurveLoop Shape { get; private set; }

        public bool IsCropRegionShapeValid(CurveLoop boundary) => boundary != null && !boundary.IsOpen();

        public void SetCropShape(CurveLoop boundary) => Shape = boundary;

        public void RemoveCropRegionShape() => Shape = null;
    }

    public class RoofBase : HostObject
    {
    }

    public class CurtainSystem : HostObject
    {
    }

    public class Panel : FamilyInstance
    {
    }

    /// <summary>A shared parameter of the document: a parameter element (its definition) with its GUID.</summary>
    public class SharedParameterElement : ParameterElement
    {
        public SharedParameterElement(Definition definition, Guid guidValue)
            : base(definition)
        {
            GuidValue = guidValue;
        }

        public Guid GuidValue { get; }

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
    }

    /// <summary>Solids from profiles and their unions are Revit's geometry engine: the stand-in does not build them.</summary>
    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Solids are not built by the stand-in.");
    }

    public enum BooleanOperationsType
    {
        Union
    }

    public static class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType) =>
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Solids are not built by the stand-in.");
    }
}
