using System;

namespace AlraDex.Core.Watch
{
    /// <summary>
    /// Задвижка на время доставки: окно обновляет список после изменения модели, а модель в это
    /// время только читается. Пока задвижка стоит (Active), правка и выбор в модели начинаться
    /// не должны; для отказа есть тексты Refusal и PickRefusal. Вложенные входы поддерживаются,
    /// состояние своё у каждого потока.
    /// </summary>
    public static class DeliveryGuard
    {
        /// <summary>
        /// ThreadStatic: each thread has its own depth and window; Active is false on any thread
        /// that did not Enter.
        /// </summary>
        [ThreadStatic] private static int _depth;
        [ThreadStatic] private static string _window;

        public const string Refusal =
            "Правка модели не началась: окно обновляло список после изменения модели, а в это время"
          + " модель только читается. Модель не изменена. Это ошибка инструмента, сообщите о ней в поддержку.";

        public const string PickRefusal =
            "Выбор в модели не начался: окно обновляло список после изменения модели."
          + " Это ошибка инструмента, сообщите о ней в поддержку.";

        public static bool Active { get { return _depth > 0; } }
        public static string Window { get { return _depth > 0 ? (_window ?? String.Empty) : String.Empty; } }

        public static IDisposable Enter(string window)
        {
            // The previous window is restored on exit, so nested scopes report the innermost name
            // while open.
            var previous = _window;
            _depth++;
            _window = window;
            return new Scope(previous);
        }

        private sealed class Scope : IDisposable
        {
            private readonly string _previous;
            private bool _done;

            public Scope(string previous) { _previous = previous; }

            public void Dispose()
            {
                // Repeated Dispose is ignored, so a double dispose cannot underflow the depth of
                // an outer scope.
                if (_done) return; _done = true;
                // Scopes are assumed to close in reverse order; out-of-order disposal restores the
                // wrong window name.
                if (_depth > 0) _depth--;
                _window = _previous;
            }
        }
    }
}
