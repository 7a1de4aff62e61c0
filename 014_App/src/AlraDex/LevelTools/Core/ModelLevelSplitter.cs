using System.Globalization;
using Autodesk.Revit.DB;

namespace AlraDex.LevelTools.Core
{
    /// <summary>What the level tools need of the Revit they run in.</summary>
    public static class ModelLevelSplitter
    {
        /// <summary>The first Revit with the modern Level API (64-bit element ids) these tools use.</summary>
        public const int FirstModernVersion = 2024;

        /// <summary>True when the document's Revit is 2024 or later; an unreadable version is not.</summary>
        public static bool IsModernLevelApi(Document document)
        {
            int version;
            return document != null && document.Application != null
                && int.TryParse(document.Application.VersionNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out version)
                && version >= FirstModernVersion;
        }
    }
}
