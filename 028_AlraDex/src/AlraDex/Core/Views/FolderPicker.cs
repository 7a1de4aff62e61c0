using System.IO;
using Microsoft.Win32;

namespace AlraDex.Core.Views
{
    /// <summary>The system's folder dialog.</summary>
    public static class FolderPicker
    {
        /// <summary>The folder the user chose, or null when the dialog was cancelled.
        /// <paramref name="initial"/> is where it opens when that folder exists.</summary>
        public static string Pick(string title, string initial)
        {
            var dialog = new OpenFolderDialog { Title = title ?? string.Empty, Multiselect = false };
            if (!string.IsNullOrEmpty(initial) && Directory.Exists(initial))
                dialog.InitialDirectory = initial;
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        }
    }
}
