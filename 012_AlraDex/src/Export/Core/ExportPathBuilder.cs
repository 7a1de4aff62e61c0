using System;
using System.IO;
using AlraDex.SheetExport.Models;
using StringResources;
using SheetFileNames = AlraDex.SheetExport.Services.FileNaming;

namespace Export.Core
{
    /// <summary>
    /// Assembly, validation and fallback of the output folder.
    /// </summary>
    public static class ExportPathBuilder
    {
        /// <summary>
        /// Output subfolders under <see cref="ExportSettings.OutputFolder"/> in fixed order: document name, export date, format label; each appears only if enabled and not empty.
        /// </summary>
        public static string BuildOutputFolder(ExportSettings s, string formatText, string documentName, DateTime now)
        {
            // A null output folder is treated as empty text.
            var dir = s.OutputFolder ?? string.Empty;
            if (s.SubfolderByDocument && !string.IsNullOrEmpty(documentName))
                dir = Path.Combine(dir, SheetFileNames.Safe(documentName));
            if (s.SubfolderByDate)
                dir = Path.Combine(dir, now.ToString(StringPool.GetString72()));
            if (s.SubfolderByFormat && !string.IsNullOrEmpty(formatText))
                dir = Path.Combine(dir, formatText);
            return dir;
        }

        /// <summary>
        /// Folder name is an absolute path: a network path or a drive letter with a separator.
        /// Empty/whitespace only is invalid.
        /// </summary>
        public static bool IsAbsolutePath(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var folder = value.Trim();

            // Paths with invalid characters are rejected before their shape is checked.
            if (folder.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return false;

            // A path with the network prefix needs more than two characters in total.
            if (folder.StartsWith(StringPool.GetString305(), StringComparison.Ordinal))
                return folder.Length > 2;

            // Only drive-rooted paths pass this check: "D:/out" passes, while "D:" and "D:out" do
            // not.
            return folder.Length >= 3
                && char.IsLetter(folder[0])
                && folder[1] == ':'
                && (folder[2] == '\\' || folder[2] == '/');
        }

        /// <summary>
        /// Null for a valid folder name; otherwise error text for a message box.
        /// </summary>
        public static string ValidateOutputFolder(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return StringPool.GetString306();

            // The trimmed input is echoed back in the error message.
            if (!IsAbsolutePath(value))
                return StringPool.GetString307() + value.Trim() + StringPool.GetString308();

            return null;
        }

        /// <summary>
        /// Existing folder of the given path, otherwise the fallback.
        /// </summary>
        public static string GetDirectoryOrFallback(string current, string fallback)
        {
            try
            {
                if (!string.IsNullOrEmpty(current) && IsAbsolutePath(current))
                {
                    // Current is treated as a file path and its parent folder is returned, so
                    // "D:\Out\a.pdf" gives "D:\Out".
                    var dir = Path.GetDirectoryName(current);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) return dir;
                }
            }
            catch { /* use the fallback */ }
            return fallback;
        }
    }
}
