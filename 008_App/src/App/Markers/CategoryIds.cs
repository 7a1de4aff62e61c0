using System.Collections.Generic;
using System.Linq;

namespace App.Markers
{
    public static class CategoryIds
    {
        /// <summary>The ids of the second sequence that are not in the first, in their order,
        /// without repeats.</summary>
        public static List<long> DistinctNew(IEnumerable<long> existing, IEnumerable<long> candidates)
        {
            HashSet<long> seen = new HashSet<long>(existing ?? Enumerable.Empty<long>());
            List<long> result = new List<long>();
            foreach (long id in candidates ?? Enumerable.Empty<long>())
            {
                // The seen set also takes each yielded id, so repeats among the candidates drop
                // too. Existing {1} with 2, 1, 2, 3 gives 2, 3.
                if (seen.Add(id))
                {
                    result.Add(id);
                }
            }

            return result;
        }
    }
}
