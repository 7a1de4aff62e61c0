// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new CADLinkType { Name = ..., ExternalFile = new ExternalFileReference(path) }` (an
// import's type has no ExternalFile) and `new ImportInstance { TypeId = type.Id, IsLinked = ..., OwnerViewId = ... }`,
// both added to the document.
namespace Autodesk.Revit.DB
{
    /// <summary>A placed CAD file, linked or imported.</summary>
    public class ImportInstance : Element
    {
        public bool IsLinked { get; set; }
    }

    /// <summary>The type of a CAD insert.</summary>
    public class CADLinkType : ElementType
    {
        /// <summary>Reads the linked file again: loaded when the file is on disk, not found otherwise.</summary>
        public LinkLoadResult Reload()
        {
            string path = ExternalFile?.GetAbsolutePath()?.Path;
            return new LinkLoadResult(!string.IsNullOrEmpty(path) && System.IO.File.Exists(path)
                ? LinkLoadResultType.LinkLoaded : LinkLoadResultType.LinkNotFound);
        }
    }

    public enum LinkLoadResultType
    {
        LinkLoaded,
        LinkNotFound,
    }

    /// <summary>The outcome of loading a link.</summary>
    public partial class LinkLoadResult
    {
        internal LinkLoadResult(LinkLoadResultType result)
        {
            LoadResult = result;
        }

        public LinkLoadResultType LoadResult { get; }

        public static bool IsCodeSuccess(LinkLoadResultType result) => result == LinkLoadResultType.LinkLoaded;
    }

    /// <summary>The file an element is read from.</summary>
    public class ExternalFileReference
    {
        private readonly ModelPath _path;

        /// <summary>Host-side set-up: a reference to the file at this path.</summary>
        public ExternalFileReference(string path)
        {
            _path = new ModelPath(path);
        }

        public ModelPath GetAbsolutePath() => _path;
    }
}
