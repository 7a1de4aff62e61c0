/*
 * Decides an element's shape from explicit flags and name fragments, compares two file paths
 * loosely, and condenses a SyncResult into one text for the user. The three static classes share
 * no state and do not call one another. The fragments, titles and separators all come from the
 * string table, and ReportFormatter reads only the Failures, Busy and Notes lists of the result.
 */
namespace ClearanceSizing
{
    using System;// string.Empty, StringComparison
    /// <summary>
    /// Without either flag, only a round-looking name keeps the element in. When the two explicit
    /// flags conflict or are both unset, the shape is Rectangular when either name looks
    /// rectangular, and Round otherwise.
    /// </summary>
    public static class ShapeClassifier
    {
        /// Shape an element settles; the explicit flags decide, else the names.
        public static ShapeClass Classify(System.Boolean primary, System.Boolean secondary, System.String name, System.String otherName, System.Boolean roundFlag, System.Boolean rectangularFlag) { if (!primary && !secondary && !LooksRound(name)) { return ShapeClass.None; } if (roundFlag && !rectangularFlag) { return ShapeClass.Round; } if (rectangularFlag && !roundFlag) { return ShapeClass.Rectangular; } if (LooksRectangular(name) || LooksRectangular(otherName)) return ShapeClass.Rectangular; return ShapeClass.Round; }
        /// <summary>
        /// Classify calls this only to decide whether an element with neither the primary nor the
        /// secondary flag counts at all, not to choose its shape.
        /// </summary>
        public static System.Boolean LooksRound(System.String text) { return ContainsText(text, Resources.StringTable.GetString225()) || ContainsText(text, Resources.StringTable.GetString226()); }
        public static System.Boolean LooksRectangular(System.String text) { return ContainsText(text, Resources.StringTable.GetString227()) || ContainsText(text, Resources.StringTable.GetString170()); }
        /// <summary>
        /// Null or empty text never matches, and the search ignores case, so a fragment found
        /// anywhere inside a longer word also counts.
        /// </summary>
        static private System.Boolean ContainsText(System.String text, System.String fragment) { return !System.String.IsNullOrEmpty(text) && text.IndexOf(fragment, System.StringComparison.OrdinalIgnoreCase) >= 0; }
    }
    public static class PathComparer
    {
        /// <summary>
        /// Example: C:\a\Model.rvt and /b/model.RVT differ as text, but their file names are equal
        /// up to case, so they count as the same path. A blank path never matches anything.
        /// </summary>
        public static System.Boolean SamePath(System.String first, System.String second)
        {
            if (System.String.IsNullOrWhiteSpace(first) || System.String.IsNullOrWhiteSpace(second))
            {
                return false;
            }
            if (System.String.Equals(first.Trim(), second.Trim(), System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            var firstName = FileNameOf(first);
            var secondName = FileNameOf(second);
            // A path ending in a slash yields an empty name, and the length check keeps two such
            // paths from matching on that.
            return firstName.Length > 0 && System.String.Equals(firstName, secondName, System.StringComparison.OrdinalIgnoreCase);
        }
        private static System.String FileNameOf(System.String path)
        {
            var normalized = path.Trim().Replace('\\', '/');
            var slash = normalized.LastIndexOf('/');
            return slash < 0 ? normalized : normalized.Substring(slash + 1);
        }
    }
    static public class ReportFormatter
    {
        public const System.Int32 Shown = 10;
        static public System.Boolean HasIssues(SyncResult result) { return result != null && (result.Failures.Count > 0 || result.Busy.Count > 0); }
        /// <summary>
        /// Failures come first, then busy rows, then notes, each only when non-empty. A null result
        /// or one with all three lists empty gives an empty string.
        /// </summary>
        static public System.String BuildSummary(SyncResult result) { if (result == null) return System.String.Empty;var sections = new System.Collections.Generic.List <System.String > (); if (result.Failures.Count > 0)
            {
                sections.Add(FormatSection(Resources.StringTable.GetString228(), result.Failures));
            }
            if (result.Busy.Count > 0)
            {
                sections.Add(FormatSection(Resources.StringTable.GetString229(), result.Busy));
            }
            if (result.Notes.Count > 0)
            {
                sections.Add(System.String.Join(Resources.StringTable.GetString230(), result.Notes));
            }
            return System.String.Join(Resources.StringTable.GetString154(), sections); }
        // Shown rows: up to Shown, then the count of the rest.
        static private System.String FormatSection(System.String title, System.Collections.Generic.List<System.String> rows)
        {
            var text = title + rows.Count + Resources.StringTable.GetString230() + System.String.Join(Resources.StringTable.GetString230(), System.Linq.Enumerable.Take(rows, Shown));
            // Example: 13 rows give the title, the count 13, the first 10 rows, then the table
            // suffix and the remaining 3.
            return rows.Count > Shown ? text + Resources.StringTable.GetString231() + (rows.Count - Shown) : text;
        }
    }
}
