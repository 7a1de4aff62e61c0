/*
 * Builds the user-facing Russian messages about rooms, levels, sheets and title blocks that
 * vanished from the model or came back after an undo. Each method is a pure string builder or a
 * factory for a GoneNotice, and many return null when there is nothing to report. The Deleted and
 * Unplaced constants double as kind tags that PlacesGone branches on, and Rooms combines those
 * messages into one summary.
 */
using System.Collections.Generic;
using AlraDex.Core.Watch;

namespace AlraDex.RoomFinish.ViewModels
{
    /// <summary>
    /// Сообщения об удалённых, неразмещённых и вернувшихся после отмены элементах.
    /// </summary>
    public static class ReturnNotes
    {
        /// <summary>
        /// These are labels for the kind of element a message is about. Only Deleted and Unplaced
        /// are compared anywhere in this class, in PlacesGone.
        /// </summary>
        public const string LevelList = "уровень";
        public const string Deleted = "удалено";
        public const string Unplaced = "не размещено";
        public const string SheetList = "лист";
        public const string TitleBlockList = "основная надпись";

        public static string Line(params string[] parts) => Glue.Spaced(parts);

        /// <summary>
        /// FinishNotice and ChoiceNotice build GoneNotice objects with identical arguments.
        /// ElevationsNotice differs only by passing PlacesGone as its first argument.
        /// </summary>
        public static GoneNotice<long> FinishNotice() =>
            new GoneNotice<long>(null, Glue.Spaced, null);

        public static string RoomsGone(IList<string> names)
        {
            // Returns null for a null or empty list, so a caller can tell that there is nothing to
            // show.
            if (names == null || names.Count == 0) return null;
            if (names.Count == 1) return "Помещение «" + names[0] + "» удалено в модели, строка убрана.";
            // With five names, the message states the count 5 and lists names through Glue.Names
            // with a limit of 3 and a tail of " и другие".
            return "Помещений удалено в модели: " + names.Count +
                ", строки убраны: " + Glue.Names(names, 3, rest => " и другие") + ".";
        }

        public static string RoomsBack(int count)
        {
            // Zero or a negative count returns null.
            if (count <= 0) return null;
            return "Помещений вернулось в список после отмены: " + count + ".";
        }

        /// <summary>
        /// When now is null, the message just ends; otherwise it names the level that is now
        /// selected.
        /// </summary>
        public static string LevelLost(string name, string now) =>
            "Уровня «" + name + "» больше нет в модели" +
            (now != null ? ", выбран «" + now + "»." : ".");

        public static string LevelBack(string name) =>
            "Уровень «" + name + "» снова в модели и снова выбран.";

        public static GoneNotice<long> ElevationsNotice() =>
            new GoneNotice<long>(PlacesGone, Glue.Spaced, null);

        public static GoneNotice<long> ChoiceNotice() =>
            new GoneNotice<long>(null, Glue.Spaced, null);

        public static string PlacesGone(string kind, int count)
        {
            // Any kind other than Unplaced, Deleted included, gets the deletion wording.
            return kind == Unplaced
                ? "Помещений больше не размещено, убраны из выбора: " + count + "."
                : "Помещений удалено в модели и убрано из выбора: " + count + ".";
        }

        public static string Rooms(int deleted, int restored, int unplaced, int left)
        {
            // Nothing is left, something was removed and nothing was restored: one message asks
            // the user to choose again. For example, deleted=2, unplaced=0, restored=0 and left=0
            // gives that message.
            if (left == 0 && (deleted > 0 || unplaced > 0) && restored == 0)
                return "Выбранных помещений больше нет в модели или они не размещены. Выберите их заново.";

            // Otherwise each nonzero count adds a sentence. For example, deleted=1 and restored=2
            // give two sentences, and all zeros give an empty string, not null.
            var parts = new List<string>();
            if (deleted > 0) parts.Add(PlacesGone(Deleted, deleted));
            if (unplaced > 0) parts.Add(PlacesGone(Unplaced, unplaced));
            if (restored > 0) parts.Add("Помещений вернулось в выбор после отмены: " + restored + ".");
            return string.Join(" ", parts.ToArray());
        }

        public static string SheetLost(string name, string now) =>
            "Лист «" + name + "» удалён в модели" +
            (now != null ? ", выбран «" + now + "»." : ", других листов нет.");

        public static string SheetBack(string name) =>
            "Лист «" + name + "» снова в модели и снова выбран.";

        public static string TitleBlockLost(string name, string now) =>
            "Основная надпись «" + name + "» удалена в модели" +
            (now != null ? ", выбрана «" + now + "»." : ".");

        public static string TitleBlockBack(string name) =>
            "Основная надпись «" + name + "» снова в модели и снова выбрана.";
    }
}
