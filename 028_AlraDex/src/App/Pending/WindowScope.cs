/*
 * Marks, per thread, that code is running inside a named window scope, and supports nesting. Begin
 * raises a depth counter and replaces the current window name. It returns a guard whose Dispose
 * lowers the depth and restores the name that was current at Begin. Active and Window read this
 * state.
 */
namespace App.Pending
{
    using System;

    /// <summary>
    /// <c>App.Pending.WindowScope</c>
    /// </summary>
    public static class WindowScope
    {
        /// <summary>
        /// <c>App.Pending.WindowScope</c>
        /// </summary>
        public const string Refusal = "Правка модели не началась: окно обновляло список после изменения модели, а в это время модель только читается. Модель не изменена. Это ошибка инструмента, сообщите о ней в поддержку.";

        /// <summary>
        /// <c>App.Pending.WindowScope</c>
        /// </summary>
        public const string PickRefusal = "Выбор в модели не начался: окно обновляло список после изменения модели. Это ошибка инструмента, сообщите о ней в поддержку.";

        /// <summary>
        /// ThreadStatic gives every thread its own depth and name. A scope opened on one thread is
        /// not visible on another, where the depth starts at zero.
        /// </summary>
        [ThreadStatic]
        private static int _depth;

        [ThreadStatic]
        private static string _window;

        /// <summary>
        /// <c>App.Pending.WindowScope</c>
        /// </summary>
        public static bool Active
        {
            get
            {
                return _depth > 0;
            }
        }

        /// <summary>
        /// <c>App.Pending.WindowScope</c>
        /// </summary>
        public static string Window
        {
            get
            {
                if (_depth <= 0)
                {
                    // Outside any scope the name reads as empty. A null name inside a scope also
                    // reads as empty.
                    return string.Empty;
                }

                return _window ?? string.Empty;
            }
        }

        /// <summary>
        /// <c>App.Pending.WindowScope.Begin</c>
        /// </summary>
        public static IDisposable Begin(string window)
        {
            // The name in force before this call is saved so nested scopes unwind in turn.
            // Begin("A") then Begin("B") gives depth 2 and window B, and disposing the inner guard
            // restores A.
            string previous = _window;

            _depth++;

            _window = window;

            return new WindowScope.ScopeGuard(previous);
        }

        /// <summary>
        /// <c>App.Pending.WindowScope+ScopeGuard</c>
        /// </summary>
        private sealed class ScopeGuard : IDisposable
        {
            private readonly string _previous;

            private bool _done;

            /// <summary>
            /// <c>App.Pending.WindowScope+ScopeGuard</c>
            /// </summary>
            public ScopeGuard(string previous)
            {
                _previous = previous;
            }

            /// <summary>
            /// <c>App.Pending.WindowScope+ScopeGuard.Dispose</c>
            /// </summary>
            public void Dispose()
            {
                // A second Dispose does nothing, so each guard lowers the depth at most once.
                if (_done)
                {
                    return;
                }

                _done = true;

                // The depth never goes below zero.
                if (_depth > 0)
                {
                    _depth--;
                }

                _window = _previous;
            }
        }
    }
}
