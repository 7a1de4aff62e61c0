using System.Collections.Generic;
using System.Linq;

namespace AlraDex.TypeManager.ViewModels
{
    /// <summary>Что попало в отчёт и в строку сводки — одна склейка обоих списков.</summary>
    public static class ReturnNotes
    {
        /// <summary>
        /// Null lists count as empty; lost entries come before back ones, and blank or
        /// whitespace-only entries are dropped. Duplicates are kept.
        /// </summary>
        public static List<string> Said(IEnumerable<string> lost, IEnumerable<string> back)
        {
            return (lost ?? Enumerable.Empty<string>())
                .Concat(back ?? Enumerable.Empty<string>())
                .Where(z => !string.IsNullOrWhiteSpace(z))
                .ToList();
        }
    }
}
