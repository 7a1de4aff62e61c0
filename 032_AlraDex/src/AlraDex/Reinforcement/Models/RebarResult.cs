/*
 * Holds the counters gathered during one reinforcement run and turns them into a one-line Russian
 * summary for the user.
 */
using System.Collections.Generic;

namespace AlraDex.Reinforcement.Models
{
    public class RebarResult
    {
        public int Hosts { get; set; }
        public int MainBars { get; set; }
        public int Stirrups { get; set; }
        public int Meshes { get; set; }
        public int Removed { get; set; }
        public int Skipped { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// The list is get-only, but callers add entries to it. Summary does not read it.
        /// </summary>
        public List<string> Failures { get; } = new List<string>();

        /// <summary>
        /// Only positive counts appear. With MainBars 8, Stirrups 20 and Hosts 2 the result is
        /// "Элементов: 2. Создано: продольных 8, хомутов 20".
        /// </summary>
        public string Summary
        {
            get
            {
                var parts = new List<string>();
                if (MainBars > 0)
                {
                    parts.Add("продольных " + MainBars);
                }

                if (Stirrups > 0)
                {
                    parts.Add("хомутов " + Stirrups);
                }

                if (Meshes > 0)
                {
                    parts.Add("сеток " + Meshes);
                }

                string skippedPart = Skipped > 0 ? ". Пропущено уже армированных: " + Skipped : string.Empty;
                string notePart = string.IsNullOrEmpty(Note) ? string.Empty : ". " + Note;

                // When nothing was created, the host and removed counts are dropped, but the
                // skipped count and the note are still reported.
                if (parts.Count == 0)
                {
                    return "Ничего не создано" + skippedPart + notePart;
                }

                return "Элементов: " + Hosts + ". Создано: " + string.Join(", ", parts)
                    + (Removed > 0 ? ". Удалено прежней арматуры: " + Removed : string.Empty)
                    + skippedPart + notePart;
            }
        }
    }
}
