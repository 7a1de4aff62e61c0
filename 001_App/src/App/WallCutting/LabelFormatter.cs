/*
 * Builds one-line labels for a finish kind and the rooms concerned. It takes the kind's label from
 * FinishPlan, capitalizes its first letter, and renders room names through
 * ListFormatter.CountAndJoin as a count with at most three distinct names.
 */
using System.Collections.Generic;
using Planning;

namespace App.WallCutting
{
    /// <summary>
    /// The lines that name a finish kind and the rooms concerned.
    /// </summary>
    public static class LabelFormatter
    {
        private static string Capitalize(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                // Only the first character is upper-cased, using the current culture; the rest is
                // kept, and null or empty text is returned unchanged.
                char first = char.ToUpper(text[0]);
                return new string(first, 1) + text.Substring(1);
            }
            return text;
        }

        public static string FormatHeading(FinishKind kind, IList<string> names)
        {
            return Capitalize(FinishPlan.FinishLabel(kind)) + Lookup.StringTable.GetString448() + ListFormatter.CountAndJoin(names, 3) + Lookup.StringTable.GetString449();
        }

        public static string FormatList(IList<string> names)
        {
            return Lookup.StringTable.GetString450() + ListFormatter.CountAndJoin(names, 3) + Lookup.StringTable.GetString451();
        }

        public static string FormatEntry(FinishKind kind, string label, string detail, IList<string> names)
        {
            // The label and detail are inserted verbatim between the capitalized kind and the room
            // list.
            return Capitalize(FinishPlan.FinishLabel(kind)) + Lookup.StringTable.GetString452() + label + Lookup.StringTable.GetString453() + detail + Lookup.StringTable.GetString454() + ListFormatter.CountAndJoin(names, 3) + Lookup.StringTable.GetString79();
        }

        public static string FormatCount(int count)
        {
            // Only a prefix and the number, with no room names.
            return Lookup.StringTable.GetString455() + count;
        }
    }
}
