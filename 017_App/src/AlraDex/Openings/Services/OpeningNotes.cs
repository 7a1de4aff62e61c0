using AlraDex.Core.Watch;

namespace AlraDex.Openings.Services
{
    /// <summary>
    /// Тексты примечаний отчёта об убранных и вернувшихся строках.
    /// </summary>
    public static class OpeningNotes
    {
        /// <summary>Примечание об удалении; при нуле и меньше — null.</summary>
        public static string Removed(int count)
        {
            // A null result means no note is written for zero or negative counts.
            if (count <= 0)
            {
                return null;
            }
            return count == 1
                ? "Строка удалённой трассы, конструкции или связи убрана: 1."
                : "Строки удалённых трасс, конструкций и связей убраны: " + count + ".";
        }

        /// <summary>
        /// Примечание о строках, вернувшихся вместе с элементами модели.
        /// </summary>
        public static string Restored(int count)
        {
            if (count <= 0)
            {
                return null;
            }
            return count == 1
                ? "Трасса, конструкция или связь снова в модели, строка вернулась: 1."
                : "Трассы, конструкции и связи снова в модели, строки вернулись: " + count + ".";
        }

        /// <summary>
        /// Примечание об отмеченных строках, чьи элементы удалены в модели.
        /// </summary>
        public static string DeadBeforePlace(int count)
        {
            if (count <= 0)
            {
                return null;
            }
            return count == 1
                ? "Трасса, конструкция или связь отмеченной строки удалена в модели: 1."
                : "Трассы, конструкции или связи отмеченных строк удалены в модели: " + count + ".";
        }

        /// <summary>Слежение за пропавшими строками.</summary>
        public static GoneNotice<long> Notice()
        {
            // Gone rows are reported through RowsGone, which gives the removal text for any kind.
            return new GoneNotice<long>(RowsGone, Glue.Spaced, null);
        }

        public static string RowsGone(string kind, int count)
        {
            // The kind is ignored; every kind of gone row gets the same removal wording.
            return Removed(count);
        }
    }
}
