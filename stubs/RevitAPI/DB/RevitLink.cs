// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new RevitLinkInstance(linkDocument, transform)` added to the host document;
// its type (`new RevitLinkType()`, added too) is named by TypeId. A null link document, or a type whose
// `FileStatus` is not Loaded, is an unloaded link.
namespace Autodesk.Revit.DB
{
    public partial class RevitLinkInstance : Element
    {
        private readonly Document _linkDocument;
        private readonly Transform _transform;

        public RevitLinkInstance(Document linkDocument, Transform transform = null)
        {
            _linkDocument = linkDocument;
            _transform = transform ?? Transform.Identity;
        }

        public Document GetLinkDocument() =>
            Document?.GetElement(TypeId) is RevitLinkType type && type.FileStatus != LinkedFileStatus.Loaded ? null : _linkDocument;

        public Transform GetTotalTransform() => new Transform(_transform);

        public Transform GetTransform() => new Transform(_transform);
    }

    public partial class RevitLinkType : ElementType
    {
        public bool IsNestedLink { get; set; }

        /// <summary>Host-side set-up: the type of the link that holds this nested one.</summary>
        public ElementId ParentId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetParentId() => ParentId;
    }
}
