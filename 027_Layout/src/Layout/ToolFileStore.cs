/*
 * Keeps one number per layout tool in a small text file under the add-in's profile folder, written
 * and read with the invariant culture so it round-trips across locales. Loading returns null and
 * saving does nothing when the file is missing, unreadable or holds no finite number; I/O errors
 * are swallowed in both.
 */
using System;
using System.Globalization;
using System.IO;
using App.Strings;

namespace Layout {

    public static partial class ToolFileStore {
        public const string AlignFile = "mep-align.txt";
        public const string SplitFile = "mep-split.txt";
        public const string RotateFile = "mep-rotate.txt";

        public static string FileForTool(string tool) {
            // The tool name is matched against two string-table entries; any other name maps to
            // the third file.
            if (tool == StringTable.GetString104())
                return StringTable.GetString106();
            if (tool == StringTable.GetString105())
                return StringTable.GetString107();
            return StringTable.GetString108();
        }

        /// <summary>The tool's file, in the add-in's profile folder.</summary>
        private static string FilePathForTool(string tool) {
            return AlraDex.Core.ProfileFolder.PathOf(FileForTool(tool));
        }

        public static double? LoadValue(string tool) {
            try {
                var path = FilePathForTool(tool);
                if (!File.Exists(path))
                    return null;
                return ParseValue(File.ReadAllText(path));
            }
            catch {
                return null;
            }
        }

        public static void SaveValue(string tool, double value) {
            // Non-finite values are never written, so ParseValue can read back whatever is stored.
            if (double.IsNaN(value) || double.IsInfinity(value))
                return;
            try {
                var path = FilePathForTool(tool);
                var folder = Path.GetDirectoryName(path);
                // Creates the profile folder on first save.
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                File.WriteAllText(path, FormatValue(value));
            }
            catch {
            }
        }

        public static string FormatValue(double value) {
            return value.ToString(StringTable.GetString109(), CultureInfo.InvariantCulture);
        }

        public static double? ParseValue(string text) {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            double value;
            // Surrounding whitespace and newlines are trimmed; NaN or Infinity text is refused
            // below.
            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return null;
            if (double.IsNaN(value) || double.IsInfinity(value))
                return null;
            return value;
        }
    }
}
