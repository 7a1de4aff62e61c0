using System.Globalization;
using System.IO;
using AlraDex.Core;

namespace AlraDex.ViewTools.Models
{
    // Where the favourites are kept: the user's profile folder.
    public partial class FavoriteViews
    {
        public static string SettingsPath => ProfileFolder.PathOf("favorite-views.xml");
    }
}

namespace App.FieldEditor
{
    // The title-block editor's flags and the section-box margin, in the user's profile folder.
    public sealed partial class UserSettings
    {
        public static string SettingsPath => ProfileFolder.PathOf("title-block-fields.txt");
    }

    public static partial class MillimetreInput
    {
        public static string FilePath => ProfileFolder.PathOf("section-box-margin.txt");

        // The margin as LoadSavedMillimetres reads it back; false when the file can't be written.
        public static bool SaveMillimetres(double value)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, value.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            catch { return false; }
        }
    }
}
