using System;
using System.Linq;
using Lookup;

namespace App.WallCutting
{
    public static class CommentLines
    {
        // True when any line of the text, trimmed, starts with a comment marker.
        public static bool ContainsCommentLine(string text)
        {
            // Null or blank text has no comment lines.
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Trim also strips a trailing '\r', so text with CRLF line endings matches as well.
            return text.Split('\n', StringSplitOptions.None)
                .Select(line => line.Trim())
                .Any(line => line.StartsWith(StringTable.GetString273(), StringComparison.Ordinal)
                          || line.StartsWith(StringTable.GetString255(), StringComparison.Ordinal));
        }
    }
}
