/*
 * Holds counters and failure texts from one run of writing the floor and section, and turns the
 * counters into a one-line summary. Failures stay out of the summary and are listed separately by
 * the caller.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using AlraDex.Core.Elements;

namespace AlraDex.LevelTools.Services
{
    /// <summary>Итог записи этажа и секции в параметр.</summary>
    public class ParamFillResult
    {
        public int Written { get; set; }
        public int NoLevel { get; set; }
        public int NoParameter { get; set; }
        public int AlreadySet { get; set; }
        public List<string> Failures { get; } = new List<string>();

        public string Summary
        {
            get
            {
                // Example: Written 5, NoLevel 2, NoParameter 0, AlreadySet 1 gives "Заполнено
                // элементов: 5, уже стояло верное значение: 1. Пропущено: без этажа 2"; zero
                // counters add nothing.
                string message = "Заполнено элементов: " + Written;
                List<string> notes = new List<string>();
                if (NoLevel > 0)
                {
                    notes.Add("без этажа " + NoLevel);
                }
                if (NoParameter > 0)
                {
                    notes.Add("без такого параметра " + NoParameter);
                }
                if (AlreadySet > 0)
                {
                    // AlreadySet goes directly into the message rather than into notes, so it
                    // appears before the "Пропущено" part and is not counted as skipped.
                    message += ", уже стояло верное значение: " + AlreadySet;
                }
                if (notes.Count > 0)
                {
                    message += ". Пропущено: " + string.Join(", ", notes);
                }
                return message;
            }
        }
    }
}
