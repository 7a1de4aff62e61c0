// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: elements are built with `new Element()` (or a subclass) and given to
// `Document.Add`, which assigns the id; `SetParameter(name, value)` adds or sets a named parameter.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>An object of a document.</summary>
    public partial class Element
    {
        public Parameter get_Parameter(System.Guid guid) => _parameters.FirstOrDefault(p => p.GUID == guid);

        /// <summary>Host-side set-up: the element's phase status.</summary>
        public ElementOnPhaseStatus PhaseStatus { get; set; } = ElementOnPhaseStatus.Existing;

        public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId) => PhaseStatus;

        public static ChangeType GetChangeTypeElementAddition() => new ChangeType("Addition");

        public static ChangeType GetChangeTypeElementDeletion() => new ChangeType("Deletion");

        public static ChangeType GetChangeTypeGeometry() => new ChangeType("Geometry");

        public static ChangeType GetChangeTypeParameter(ElementId parameterId) => new ChangeType("Parameter " + parameterId);

        private List<Parameter> _parameters = new List<Parameter>();
        private bool _deleted;

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

        public virtual string Name { get; set; } = string.Empty;

        public Category Category { get; set; }

        public Document Document { get; internal set; }

        /// <summary>False once the element is deleted from its document.</summary>
        public bool IsValidObject => !_deleted;

        /// <summary>The id of the element's type; host-side set-up sets it.</summary>
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        /// <summary>The element's workset; host-side set-up sets it.</summary>
        public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;

        /// <summary>The element's level; host-side set-up sets it.</summary>
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Host-side set-up: the model-space box get_BoundingBox returns.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }

        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;

        public ParameterSet Parameters => new ParameterSet(_parameters);

        public ElementId GetTypeId() => TypeId;

        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

        /// <summary>The element's parameters in the order they were added.</summary>
        public IList<Parameter> GetOrderedParameters() => _parameters.ToList();

        public IList<Parameter> GetParameters(string name) => _parameters.Where(p => p.Definition.Name == name).ToList();

        public Parameter get_Parameter(BuiltInParameter parameter) => _parameters.FirstOrDefault(p => p.BuiltIn == parameter);

        /// <summary>The parameter of that definition: a project parameter is matched by its name.</summary>
        public Parameter get_Parameter(Definition definition) => _parameters.FirstOrDefault(p => p.Definition.Name == definition.Name);

        public bool IsHidden(View view) => view.Hides(Id);

        /// <summary>Views and types are not shown in a view, so they cannot be hidden in it.</summary>
        public bool CanBeHidden(View view) => !(this is View) && !(this is ElementType);

        /// <summary>Host-side set-up: adds the named parameter (or sets it) and returns it.</summary>
        public Parameter SetParameter(string name, object value)
        {
            Parameter parameter = LookupParameter(name);
            if (parameter == null)
            {
                parameter = new Parameter(this, new Definition(name), value);
                _parameters.Add(parameter);
            }
            else
            {
                parameter.Store(value);
            }

            return parameter;
        }

        /// <summary>Host-side set-up: adds or sets a built-in parameter.</summary>
        public Parameter SetParameter(BuiltInParameter builtIn, object value)
        {
            Parameter parameter = get_Parameter(builtIn);
            if (parameter == null)
            {
                parameter = new Parameter(this, new Definition(builtIn.ToString()), value) { BuiltIn = builtIn };
                _parameters.Add(parameter);
            }
            else
            {
                parameter.Store(value);
            }

            return parameter;
        }

        /// <summary>Host-side set-up: false makes Document.Delete refuse the element, as Revit refuses some.</summary>
        public bool CanBeDeleted { get; set; } = true;

        internal void MarkDeleted()
        {
            _deleted = true;
        }

        /// <summary>Back in its document: a rolled-back deletion.</summary>
        internal void Restore()
        {
            _deleted = false;
        }

        /// <summary>The group the element is a member of; host-side set-up sets it.</summary>
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Host-side set-up: the element this one goes with (a tag, a dimension, an insert, a sketch):
        /// deleting that one deletes this one too.
        /// </summary>
        public ElementId DependsOn { get; set; } = ElementId.InvalidElementId;

        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Document == null ? new List<ElementId>()
                : Document.Elements.Where(e => e.DependsOn == Id && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList();

        public string UniqueId => Document == null ? string.Empty : Document.Title + "-" + Id.Value;

        public Location Location { get; set; }

        /// <summary>Host-side set-up: the geometry get_Geometry returns.</summary>
        public GeometryElement Geometry { get; set; }

        public GeometryElement get_Geometry(Options options) => Owned(Geometry);

        private System.Collections.Generic.Dictionary<System.Guid, ExtensibleStorage.Entity> _entities = new System.Collections.Generic.Dictionary<System.Guid, ExtensibleStorage.Entity>();

        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) => _entities.TryGetValue(schema.GUID, out ExtensibleStorage.Entity entity) ? entity : new ExtensibleStorage.Entity();

        public void SetEntity(ExtensibleStorage.Entity entity) => _entities[entity.Schema.GUID] = entity;

        public void DeleteEntity(ExtensibleStorage.Schema schema) => _entities.Remove(schema.GUID);

        /// <summary>Gives the element another type of its category; the element keeps its id.</summary>
        public ElementId ChangeTypeId(ElementId typeId)
        {
            if (!(Document?.GetElement(typeId) is ElementType type) || type.Category?.Id != Category?.Id)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not valid for this operation.");
            }

            TypeId = typeId;
            return Id;
        }

        /// <summary>The view that owns a view-specific element; host-side set-up sets it.</summary>
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Host-side set-up: the external file this element comes from, null when none.</summary>
        public ExternalFileReference ExternalFile { get; set; }

        public bool IsExternalFileReference() => ExternalFile != null;

        /// <summary>The design option the element belongs to, null in the main model; host-side set-up sets it.</summary>
        public DesignOption DesignOption { get; set; }

        public ExternalFileReference GetExternalFileReference() => ExternalFile;

        /// <summary>A copy with the same values and its own parameters, not yet in any document (ElementTransformUtils).</summary>
        internal Element CopyForDocument()
        {
            var copy = (Element)MemberwiseClone();
            copy._parameters = _parameters.Select(p => p.CopyFor(copy)).ToList();
            copy._entities = new System.Collections.Generic.Dictionary<System.Guid, ExtensibleStorage.Entity>(_entities);
            copy.Id = ElementId.InvalidElementId;
            copy.Document = null;
            return copy;
        }

        /// <summary>Host-side set-up: the materials painted on the element's faces.</summary>
        public List<ElementId> PaintedMaterialIds { get; } = new List<ElementId>();

        /// <summary>
        /// The painted materials; otherwise the materials its parameters name, its layers, and those of its type.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            if (returnPaintMaterials)
            {
                return PaintedMaterialIds.Distinct().ToList();
            }

            var ids = new HashSet<ElementId>(_parameters.Select(p => p.AsElementId()).Where(id => Document?.GetElement(id) is Material));
            if (this is HostObjAttributes host && host.GetCompoundStructure() != null)
            {
                ids.UnionWith(host.GetCompoundStructure().GetLayers().Select(l => l.MaterialId).Where(id => id != ElementId.InvalidElementId));
            }

            if (Document?.GetElement(TypeId) is ElementType type && type != this)
            {
                ids.UnionWith(type.GetMaterialIds(false));
            }

            return ids.ToList();
        }
    }

    /// <summary>An element that is a type (family type, view family type ...).</summary>
    public class ElementType : Element
    {
        public string FamilyName { get; set; } = string.Empty;

        /// <summary>A copy of the type under a new name, added to its document.</summary>
        public ElementType Duplicate(string name)
        {
            if (string.IsNullOrEmpty(name) || Document.Elements.OfType<ElementType>().Any(t => t.Category?.Id == Category?.Id && t.FamilyName == FamilyName && t.Name == name))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use or empty.");
            }

            var copy = (ElementType)CopyForDocument();
            copy.Name = name;
            return Document.Add(copy);
        }
    }
}
