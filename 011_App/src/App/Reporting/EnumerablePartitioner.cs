/*
 * Splits a sequence by a predicate in one pass, keeping accepted items in their original order and
 * counting the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Reporting
{
    public static class EnumerablePartitioner
    {
        // The items that pass the predicate; `rejected` is how many did not.
        public static List<T> Partition<T>(IEnumerable<T> items, Func<T, bool> predicate, out int rejected)
        {
            List<T> accepted = new List<T>();
            rejected = 0;
            // A null sequence counts as empty, which gives an empty list and a rejected count of
            // zero.
            foreach (T item in items ?? Enumerable.Empty<T>())
            {
                if (predicate(item))
                {
                    accepted.Add(item);
                }
                else
                {
                    rejected = rejected + 1;
                }
            }
            return accepted;
        }
    }
}
