/*
 * Decides whether two paths name the same file. It first compares the whole paths ignoring case,
 * then falls back to comparing only the last path segment.
 */
using System;

namespace App.Model
{
    public static class FileNameMatcher
    {
        public static bool IsSameFile(string filePath, string linkFilePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(linkFilePath))
                return false;

            if (string.Equals(filePath.Trim(), linkFilePath.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;

            string fileName = GetFileName(filePath);
            string linkName = GetFileName(linkFilePath);
            // Example: "C:\a\M.rvt" and "//srv/b/m.rvt" match by name. A path ending in a slash
            // yields an empty name and never matches.
            return fileName.Length > 0 &&
                   string.Equals(fileName, linkName, StringComparison.OrdinalIgnoreCase);
        }

        private static string GetFileName(string path)
        {
            string normalized = path.Trim().Replace('\\', '/');
            int slash = normalized.LastIndexOf('/');
            return slash >= 0 ? normalized.Substring(slash + 1) : normalized;
        }
    }
}
