/*
 * Derives the shared target state of the selected parameters. Instance, Group and Varies are set
 * only when every relevant parameter agrees and are left null when they differ. Categories map to
 * true when every parameter has the category and false when none has it, and are left out when the
 * selection is mixed. ChangePlan.Build reads a null field as keeping each parameter's own value,
 * and applies only the categories present in the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Markers
{
    /// <summary>
    /// Общее состояние выделения — то, каким хочешь сделать выбранные параметры.
    /// Вычисляется из выбранных параметров так же, как свой индикатор работает per-категория.
    /// </summary>
    public sealed class StateSummary
    {
        public bool? Instance { get; set; }
        public string Group { get; set; }   //общая группа; null — группы разные у разных
        public bool? Varies { get; set; }
        /// <summary>
        /// A category missing from the map means the selection is mixed on it.
        /// </summary>
        public Dictionary<long, bool> Categories { get; } = new Dictionary<long, bool>();

        public static StateSummary Compute(IList<ParameterRecord> parameters, IEnumerable<long> categoryIds)
        {
            StateSummary summary = new StateSummary();

            List<ParameterRecord> items = (parameters ?? new List<ParameterRecord>()).Where(p => p != null).ToList();
            if (items.Count == 0)
            {
                // An empty selection returns every field null and an empty map.
                return summary;                          //без выбранных параметров состояния нет, ждём выбор
            }

            summary.Instance = items.All(p => p.Instance) ? true : (items.All(p => !p.Instance) ? (bool?)false : null);
            // Null and empty groups count as the same, so groups of null and "" give Group = "".
            summary.Group = items.Select(p => p.Group ?? string.Empty).Distinct(StringComparer.Ordinal).Count() == 1 ? items[0].Group ?? string.Empty : null;

            List<ParameterRecord> instanceItems = items.Where(p => p.Instance).ToList();
            // Only instance parameters decide Varies; type parameters are ignored, and with no
            // instance parameters Varies stays null.
            summary.Varies = instanceItems.Count == 0 ? (bool?)null : (instanceItems.All(p => p.Varies == true) ? true : (instanceItems.All(p => p.Varies == false) ? (bool?)false : null));

            foreach (long id in categoryIds ?? Enumerable.Empty<long>())
            {
                int count = items.Count(p => p.Categories.Contains(id));
                // With three parameters and two holding the category, neither branch runs and the
                // category is left out.
                if (count == items.Count)
                {
                    summary.Categories[id] = true;
                }
                else if (count == 0)
                {
                    summary.Categories[id] = false;
                }
            }
            return summary;
        }
    }
}
