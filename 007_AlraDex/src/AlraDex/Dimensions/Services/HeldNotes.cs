using System.Collections.Generic;
using AlraDex.Core.Watch;

namespace AlraDex.Dimensions.Services
{
    /// <summary>
    /// Тексты об элементах, удалённых из выбора или вернувшихся в него.
    /// </summary>
    public static class HeldNotes
    {
        public const string TypeList = "тип размера";

        public static string Text(
            string what,
            int deleted,
            int restored,
            int left,
            string emptyHint)
        {
            // When everything was removed and nothing came back, the caller's hint replaces the
            // counts.
            if (deleted > 0 && left == 0 && restored == 0)
            {
                return emptyHint;
            }

            List<string> parts = new List<string>();
            if (deleted > 0)
            {
                parts.Add(Gone(what, deleted));
            }

            if (restored > 0)
            {
                parts.Add(what + " вернулось в выбор после отмены: "
                    + restored + ".");
            }

            // With both counts zero the result is an empty string.
            return string.Join(" ", parts);
        }

        public static string Gone(string what, int count)
        {
            return what + " удалено в модели и убрано из выбора: " + count + ".";
        }

        /// <summary>
        /// Уведомление об удалённых элементах: одно сообщение
        /// на всю группу, а не на каждый элемент.
        /// </summary>
        public static GoneNotice<long> Notice(string what)
        {
            // The kind argument is ignored; every group is worded with the same what text.
            return new GoneNotice<long>(
                (kind, count) => Gone(what, count),
                Glue.Spaced);
        }

        /// <summary>
        /// То же, что и Glue.Spaced.
        /// </summary>
        public static string Line(params string[] parts)
        {
            return Glue.Spaced(parts);
        }
    }
}
