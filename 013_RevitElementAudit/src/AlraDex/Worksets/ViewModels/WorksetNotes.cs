using System.Collections.Generic;
using AlraDex.Core.Watch;

namespace AlraDex.Worksets.ViewModels
{
    /// <summary>Русский текст уведомлений: наборы пропали из модели или вернулись, и что стало с целью переноса.</summary>
    public static class WorksetNotes
    {
        /// <summary>Null when nothing is gone, so the caller shows no note.</summary>
        public static string Gone(IList<string> names)
        {
            if (names == null || names.Count == 0) return null;
            return (names.Count == 1 ? "Набор удалён в модели: " : "Наборы удалены в модели: ") + Glue.Names(names, 3);
        }

        public static string Back(IList<string> names)
        {
            if (names == null || names.Count == 0) return null;
            return (names.Count == 1 ? "Набор снова в модели: " : "Наборы снова в модели: ") + Glue.Names(names, 3);
        }

        /// <summary>The target is gone; the move now goes to <paramref name="now"/>, or nowhere when no set is left.</summary>
        public static string TargetGone(string name, string now)
        {
            return "Набора для переноса «" + name + "» больше нет"
                + (now == null ? ": переносить некуда" : ", перенос пойдёт в «" + now + "»");
        }

        public static string TargetBack(string name)
        {
            return "Набор для переноса «" + name + "» вернулся и снова выбран";
        }
    }
}
