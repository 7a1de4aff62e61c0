namespace RoomGrouping
{
    /// <summary>
    /// Result preview strings with the lock hint appended when locked.
    /// </summary>
    public static class LockNotes
    {
        public const string LockedNote = "Квартира закрыта, правка меняет её вручную.";

        /// <summary>Combined result preview.</summary>
        public static string LockMessage(bool locked)
        {
            // The lock hint is joined with no separator, so the locked text runs straight on from
            // the preview.
            return "Результат — " +
                   "число ставит «#основной», а имя — таблица имён, если в ней нашлось имя" +
                   LockReason(locked);
        }

        /// <summary>Result preview chosen by whether the Column rule names a table.</summary>
        public static string LockMessage(bool columnNamesTable, bool locked)
        {
            // When the Column rule names a table, the rule value sets the result and an empty
            // value keeps the current name; otherwise the number and name-table text is used.
            string head = columnNamesTable
                ? "Результат — значение правила «Колонка», пустое оставляет текущее имя"
                : "Результат — " +
                  "число ставит «#основной», а имя — таблица имён, если в ней нашлось имя";
            return head + LockReason(locked);
        }

        /// <summary>Lock hint, empty when unlocked.</summary>
        private static string LockReason(bool locked)
        {
            // Unlocked adds nothing, so the preview stays as it is.
            return locked ? LockedNote : string.Empty;
        }
    }
}
