/*
 * Classifies how a row's found state changed and builds the messages for the rows that were lost
 * or came back. GetOutcome compares the state before and after a lookup. The list formatters
 * return null for no names and a single-name sentence for one name. For more names they give a
 * count, at most five names and, when needed, how many were left out.
 */
namespace App.Navigation
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Resources;

    public static class LookupMessages
    {
        public static NavigationState GetOutcome(bool wasFound, bool wasGone, bool isFound)
        {
            if (wasFound && !isFound)
            {
                return NavigationState.Lost;
            }
            // Back needs the row to have been gone, not merely unfound. A first successful find,
            // with wasFound, wasGone and isFound of false, false and true, gives None.
            if (!wasFound && wasGone && isFound)
            {
                return NavigationState.Back;
            }
            return NavigationState.None;
        }

        public static string FormatLostList(IList<string> names)
        {
            if (names == null || names.Count == 0)
            {
                // Null means there is nothing to report, so a caller can skip the message.
                return null;
            }
            if (names.Count != 1)
            {
                return StringTable.Text89() + FormatNames(names) + StringTable.Text90();
            }
            return StringTable.Text91() + names[0] + StringTable.Text92();
        }

        public static string FormatBackList(IList<string> names)
        {
            if (names == null || names.Count == 0)
            {
                return null;
            }
            if (names.Count != 1)
            {
                return StringTable.Text93() + FormatNames(names) + StringTable.Text49();
            }
            return StringTable.Text94() + names[0] + StringTable.Text95();
        }

        private static string FormatNames(IList<string> names)
        {
            // Example: for 7 names this gives "7", a table text, the first five names joined, a
            // table text with "2", and a closing text. For five names or fewer the remainder part
            // is left out.
            return names.Count.ToString(CultureInfo.CurrentCulture)
                + StringTable.Text96()
                + string.Join(StringTable.Text34(), names.Take(5))
                + (names.Count > 5 ? StringTable.Text97() + (names.Count - 5).ToString(CultureInfo.CurrentCulture) : string.Empty)
                + StringTable.Text22();
        }
    }
}
