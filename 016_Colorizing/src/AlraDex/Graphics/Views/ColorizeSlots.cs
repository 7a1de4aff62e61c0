using System.Collections.Generic;
using System.Linq;
using AlraDex.Graphics.Services;

namespace AlraDex.Graphics.Views
{
    /// <summary>
    /// Распределение тонов формы между группами пропорционально числу их элементов.
    /// </summary>
    public static class ColorizeSlots
    {
        /// <summary>Сколько всего тонов у формы.</summary>
        public const int Figures = 6;

        /// <summary>Сколько групп получают свои тона.</summary>
        public const int Shown = 4;

        /// <summary>
        /// Номер группы для каждого тона. Берутся первые <see cref="Shown"/> групп, каждой хотя бы один
        /// тон, остальное делится по числу элементов. Если групп нет, все места равны -1.
        /// </summary>
        public static int[] Assign(IList<int> counts)
        {
            // Every slot starts at -1, so slots are unassigned when there are no groups and never
            // when there are some.
            int[] slots = Enumerable.Repeat(-1, Figures).ToArray();
            // Only the first Shown groups take part, so callers must pass counts in display order.
            int n = counts == null ? 0 : System.Math.Min(Shown, counts.Count);
            if (n == 0)
                return slots;

            double[] weight = new double[n];
            double total = 0;
            for (int i = 0; i < n; i++)
                total += weight[i] = System.Math.Max(0, counts[i]);
            // If every count is zero or negative, the groups share the tones equally.
            if (total <= 0)
            {
                total = n;
                for (int i = 0; i < n; i++)
                    weight[i] = 1;
            }

            int[] share = new int[n];
            double[] rest = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Example: counts 10, 5, 3 give raw 3.33, 1.67 and 1.0. The floors are 3, 1 and 1,
                // with remainders 0.33, 0.67 and 0.
                double raw = Figures * weight[i] / total;
                // A group is never given less than one tone, even with a tiny count. This can push
                // the sum above Figures.
                share[i] = System.Math.Max(1, (int)System.Math.Floor(raw));
                rest[i] = raw - share[i];
            }

            // Example: counts 100, 1, 1, 1 give floors 5, 1, 1, 1, which sum to 8. The first group
            // gives up two tones and ends with 3, 1, 1, 1.
            while (share.Sum() > Figures)
            {
                // Лишний тон отдаёт самая большая доля; меньше одного тона ни у кого не остаётся.
                int from = Enumerable.Range(0, n)
                    .Where(i => share[i] > 1)
                    .OrderByDescending(i => share[i]).ThenBy(i => rest[i])
                    .First();
                share[from]--;
                rest[from]++;
            }
            // In the 10, 5, 3 example the sum is 5, so group 1 gets the sixth tone because its
            // remainder of 0.67 is the largest. The result is 3, 2, 1.
            while (share.Sum() < Figures)
            {
                // Недостающий тон получает группа с наибольшим дробным остатком.
                int into = Enumerable.Range(0, n)
                    .OrderByDescending(i => rest[i]).ThenBy(i => i)
                    .First();
                share[into]++;
                rest[into]--;
            }

            // Each group's tones are laid out next to each other in group order, so 3, 2, 1
            // becomes [0,0,0,1,1,2].
            int at = 0;
            for (int i = 0; i < n; i++)
                for (int k = 0; k < share[i]; k++)
                    slots[at++] = i;
            return slots;
        }
    }
}
