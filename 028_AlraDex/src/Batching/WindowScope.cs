/*
 * Marks, per thread, that code is running inside a window's list refresh. Enter increases the
 * depth, sets the window name and returns a guard. Disposing the guard decreases the depth and
 * restores the name that was set before. The fields are ThreadStatic, so each thread has its own
 * depth and name. Refusal and PickRefusal are fixed messages for a model edit, and a model pick,
 * that did not start during such a refresh.
 */
using System;

namespace Batching
{
    public static class WindowScope
    {
        [ThreadStatic]
        private static int _depth;
        [ThreadStatic]
        private static string _window;

        public const string Refusal = "Правка модели не началась: окно обновляло список после изменения модели, а в это время модель только читается. Модель не изменена. Это ошибка инструмента, сообщите о ней в поддержку.";
        public const string PickRefusal = "Выбор в модели не начался: окно обновляло список после изменения модели. Это ошибка инструмента, сообщите о ней в поддержку.";

        public static bool Active { get { return _depth > 0; } }

        /// <summary>
        /// Outside any scope this is empty, even if a stale name remains in _window.
        /// </summary>
        public static string Window { get { return _depth > 0 ? (_window ?? string.Empty) : string.Empty; } }

        public static IDisposable Enter(string window)
        {
            string previous = _window;
            // Nested scopes stack: the inner name wins until its guard restores the outer one.
            _depth++;
            _window = window;
            return new ScopeGuard(previous);
        }

        private sealed class ScopeGuard : IDisposable
        {
            private readonly string _previous;
            private bool _done;

            public ScopeGuard(string previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                if (_done) return;
                _done = true;
                // Dispose works only once per guard, and the depth never goes below zero.
                // Disposing out of order restores that guard's own saved name.
                if (_depth > 0) _depth--;
                _window = _previous;
            }
        }
    }
}
