/*
 * Builds count phrases by wrapping a number between two string-table pieces, returning null for
 * counts of zero or below so callers can drop the phrase. It also creates the GoneNotice<long>
 * change log that the pipe tool view model uses, with sentences joined by Glue.Sentences.
 */
using App.Strings;
using AlraDex.Core.Watch;

namespace App.Layout
{
    public static class ChangeMessages
    {
        public static string ElevationCountMessage(int count)
        {
            if (count > 0)
            {
                return StringTable.GetString101() + count + StringTable.GetString102();
            }

            return null;
        }

        public static string PieceCountMessage(int count)
        {
            if (count > 0)
            {
                return StringTable.GetString103() + count + StringTable.GetString102();
            }

            return null;
        }

        public static string BuildCountMessage(string label, int count)
        {
            return ElevationCountMessage(count);
        }

        public static GoneNotice<long> CreateChangeLog()
        {
            return new GoneNotice<long>(
                BuildCountMessage,
                Glue.Sentences,
                null);
        }
    }
}
