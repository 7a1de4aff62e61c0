/*
 * Turns counts of items lost or regained into status phrases (a prefix, the count and a shared
 * suffix from the string table), with null for zero or negative counts so callers can drop them.
 * CreatePendingChanges gives the deletion builder and a line joiner to a new ChangeTracker<long>.
 */
using System;
using App.Strings;

namespace Layout {

    public static class ChangeMessages {
        public static string DeletedMessage(int count) {
            if (count > 0)
                return StringTable.GetString101() + count + StringTable.GetString102();
            return null;
        }

        public static string RestoredMessage(int count) {
            if (count > 0)
                return StringTable.GetString103() + count + StringTable.GetString102();
            return null;
        }

        /// <summary>
        /// The key is ignored; only the count shapes the text.
        /// </summary>
        public static string DeletedMessageWithKey(string key, int count) {
            return DeletedMessage(count);
        }

        public static ChangeTracker<long> CreatePendingChanges() {
            return new ChangeTracker<long>(
                new Func<string, int, string>(DeletedMessageWithKey),
                new Func<string[], string>(LineJoiner.Join),
                null);
        }
    }
}
