// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>Elements that hold an entity of the schema.</summary>
    public class ExtensibleStorageFilter : ElementFilter
    {
        private readonly System.Guid _schemaGuid;

        public ExtensibleStorageFilter(System.Guid schemaGuid)
        {
            _schemaGuid = schemaGuid;
        }

        public override bool PassesFilter(Element element)
        {
            Schema schema = Schema.Lookup(_schemaGuid);
            return schema != null && element.GetEntity(schema).IsValid();
        }
    }
}
