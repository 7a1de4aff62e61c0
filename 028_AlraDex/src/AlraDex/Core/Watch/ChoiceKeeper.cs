using System;
using System.Collections.Generic;

namespace AlraDex.Core.Watch
{
    /// <summary>Что сделала перекладка выбора.</summary>
    public enum ChoiceStep
    {
        /// <summary>Ничего не выбрано — выбор не тронут.</summary>
        None,
        /// <summary>Выбранное на месте.</summary>
        Kept,
        /// <summary>Выбранного нет в списке: оно запомнено.</summary>
        Replaced,
        /// <summary>Вернулся запомненный: его можно снова взять.</summary>
        Returned,
    }

    /// <summary>
    /// Перекладка выбора, чтобы он пережил исчезновение позиции из списка — алгоритм без
    /// элементов интерфейса, чтобы его можно было испытывать.
    /// </summary>
    public sealed class ChoiceKeeper<TKey>
    {
        private readonly System.Collections.Generic.IEqualityComparer<TKey> _comparer;

        public ChoiceKeeper() : this(null) { }

        public ChoiceKeeper(System.Collections.Generic.IEqualityComparer<TKey> comparer)
        {
            _comparer = comparer ?? System.Collections.Generic.EqualityComparer<TKey>.Default;
        }

        /// <summary>
        /// Есть ли выбор, пропавший из списка и запомненный для возврата.
        /// </summary>
        public bool HasLost { get; private set; }
        public TKey Lost { get; private set; }

        public void Forget()
        {
            HasLost = false;
            Lost = default(TKey);
        }

        /// <summary>
        /// Шаг перекладки: по новому списку ключей решает, что стало с выбором и какой ключ выбрать.
        /// </summary>
        public ChoiceStep Next(bool hasSelected, TKey selected, IEnumerable<TKey> fresh, out TKey chosen)
        {
            // Keys are compared with the same comparer used for the remembered choice.
            var keys = new HashSet<TKey>(_comparer);
            if (fresh != null) foreach (var key in fresh) keys.Add(key);

            // A returning lost key wins over the current selection, so the user's original choice
            // is restored.
            if (HasLost && keys.Contains(Lost))
            {
                chosen = Lost;
                Forget();
                return ChoiceStep.Returned;
            }
            chosen = default(TKey);
            if (!hasSelected) return ChoiceStep.None;
            if (keys.Contains(selected))
            {
                chosen = selected;
                return ChoiceStep.Kept;
            }
            // Only the first lost key is remembered; later disappearances while one is held do not
            // overwrite it.
            if (!HasLost)
            {
                HasLost = true;
                Lost = selected;
            }
            // chosen stays default; the caller picks a replacement.
            return ChoiceStep.Replaced;
        }
    }
}
