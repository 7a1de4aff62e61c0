using System.Linq;
using Lookup;

namespace Planning {
    // Texts shown for the room selection and for the result of a run.
    public static class Feedback {
        // How a run ended.
        public enum Outcome { Failed, Cancelled, Reload }

        // Texts for the selection button and for an empty room list.
        public const string ButtonText = "Выбрать помещения";
        public const string NoneChosen = "Помещения не выбраны";
        public const string NoneFound = "Помещений не нашлось";
        public const string NoneOnView = "На открытом виде помещений нет. Откройте план и нажмите «Обновить»";
        public const string SearchEmpty = "Ничего не нашлось. Измените поиск.";

        // Whether the rooms come from the active view and it shows none.
        public static bool IsViewRoot(SourceScope source, int inView) => source == SourceScope.View && inView == 0;

        // The label for where the rooms come from; one general label once some were left out.
        public static string GetSourceLabel(SourceScope source, int lost) {
            // A count of zero or less means no room was left out, and the label then follows the
            // source.
            if (lost <= 0)
                return source == SourceScope.View ? StringTable.GetString548()
                     : source == SourceScope.Selection ? StringTable.GetString549() : StringTable.GetString547();
            return StringTable.GetString550();
        }
        /// <summary>
        /// No hint is given once rooms were left out.
        /// </summary>
        public static string GetSourceHint(SourceScope source, int lost) =>
            lost <= 0
                ? (source == SourceScope.View ? StringTable.GetString552() : source == SourceScope.Selection ? StringTable.GetString553() : StringTable.GetString551())
                : null;
        public static Outcome ClassifyResult(bool cancelled, string error) {
            // Any error text makes the run Failed, even when it was also cancelled; a run without
            // error that was not cancelled asks for a reload.
            if (string.IsNullOrEmpty(error)) return cancelled ? Outcome.Cancelled : Outcome.Reload;
            return Outcome.Failed;
        }

        // The status line after a run: the given message when the run completed, otherwise a note
        // with the number of held rooms, or nothing when there are none.
        public static string BuildMessage(bool completed, string patched, int held) {
            // A completed run shows the given message as it is, even when it is null.
            if (completed) return patched;
            // The count follows the text directly, with no separator added here.
            return held > 0 ? StringTable.GetString554() + held : null;
        }
    }
}
