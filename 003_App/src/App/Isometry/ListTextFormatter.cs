using System.Collections.Generic;
using App.Strings;

namespace App.Isometry
{
    /// <summary>Text builders over lists of names.</summary>
    public static class ListTextFormatter
    {
        /// <summary>Line over the given names; null when empty.</summary>
        public static string FormatNames(IList<string> n)
        {
            // Null and an empty list both give null rather than text, so callers must handle null.
            if (n == null || n.Count == 0)
            {
                return null;
            }
            else if (n.Count == 1)
            {
                // A single name uses its own wording, without joining.
                return StringTable.GetString29() + n[0] + StringTable.GetString30();
            }
            else
            {
                // Two or more names are joined with 3 as the join argument.
                return StringTable.GetString27() + StringJoiner.Join(n, 3) + StringTable.GetString28();
            }
        }

        /// <summary>Comma-joined line over the given names; null when empty.</summary>
        public static string FormatCommaList(IList<string> n)
        {
            if (n == null || n.Count == 0)
            {
                return null;
            }
            else
            {
                // Even one name goes through the joiner here.
                return StringTable.GetString31() + StringJoiner.Join(n, 3) + StringTable.GetString28();
            }
        }
    }
}
