// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    /// <summary>A path to a model, on disk or on a server.</summary>
    public class ModelPath
    {
        internal ModelPath(string path)
        {
            Path = path;
        }

        internal string Path { get; }

        public bool Empty => string.IsNullOrEmpty(Path);
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new ModelPath(path);

        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
    }
}
