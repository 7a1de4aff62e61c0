using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using App.Store;
using Batching;

namespace AlraDex.Core.Views
{
    /// <summary>Перехват неожиданных сбоев интерфейса.</summary>
    public static class UiGuard
    {
        /// <summary>
        /// Set once per process, so only the dispatcher of the first thread where Install succeeds
        /// gets the handler.
        /// </summary>
        private static bool _installed;

        /// <summary>Подключить обработку. Безопасно вызывать сколько угодно раз.</summary>
        public static void Install()
        {
            if (_installed)
                return;
            // The flag is set before subscribing and cleared on failure, so a later call can try
            // again.
            _installed = true;
            try
            {
                // CurrentDispatcher belongs to the calling thread, so Install must run on the UI
                // thread.
                Dispatcher.CurrentDispatcher.UnhandledException += OnUnhandled;
            }
            catch
            {
                _installed = false;
            }
        }

        private static void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (e == null || e.Exception == null)
                return;
            // Чужой сбой не наша забота: его обработает тот, кому он принадлежит.
            if (!IsOurs(e.Exception))
                return;
            // Marking the exception handled stops it from travelling further up. Exceptions from
            // other code pass through untouched.
            e.Handled = true;
            Report(e.Exception);
        }

        /// <summary>Сообщить о сбое.</summary>
        public static void Report(Exception exception)
        {
            Report(exception, "окно");
        }

        internal static void Report(Exception exception, string where)
        {
            if (exception == null)
                return;
            // Each step has its own guard, so a failing log still lets the message reach the user.
            try { Diagnostics.Line("сбой (" + (where ?? "окно") + "): " + RevitErrors.Detail(exception)); } catch { }
            try
            {
                Window owner = Active();
                UsageLog.LogError(owner == null ? string.Empty : TelretiaWindow.ModuleOf(owner), exception.GetType().Name);
            }
            catch { }
            try
            {
                TelretiaDialog.Message(Active(),
                    "Инструмент не смог выполнить действие." + Environment.NewLine + Environment.NewLine +
                    RevitErrors.Explain(exception) + Environment.NewLine + Environment.NewLine +
                    "Окно можно закрыть и открыть заново. Незавершённая правка модели отменена," +
                    " а уже применённые шаги действия могли остаться: проверьте результат.",
                    "AlraDex");
            }
            catch { }
        }

        /// <summary>Сбоем считается только тот, что вышел из нашего кода: по цепочке внутренних причин ищем нашу
        /// сборку в месте броска или наше пространство имён в стеке вызовов.</summary>
        private static bool IsOurs(Exception exception)
        {
            Assembly ours = typeof(UiGuard).Assembly;
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                try
                {
                    MethodBase origin = current.TargetSite;
                    if (origin != null && origin.DeclaringType != null && origin.DeclaringType.Assembly == ours)
                        return true;
                }
                catch { }
                try
                {
                    string trace = current.StackTrace;
                    // This text test also matches frames from any other assembly whose namespace
                    // starts with "AlraDex.".
                    if (!string.IsNullOrEmpty(trace) && trace.IndexOf("AlraDex.", StringComparison.Ordinal) >= 0)
                        return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>Окно для диалога: активное наше окно, иначе TelretiaWindow.Current.</summary>
        private static Window Active()
        {
            try
            {
                // With no WPF Application there is no window list to search, so TelretiaWindow.Current
                // is used directly.
                if (Application.Current != null)
                {
                    Window focused = Application.Current.Windows.OfType<Window>()
                        .FirstOrDefault(w => w.IsActive && TelretiaWindow.IsOurs(w));
                    if (focused != null)
                        return focused;
                }
                return TelretiaWindow.Current;
            }
            catch
            {
                // A null owner is allowed, because the dialog then falls back on its own default
                // owners.
                return null;
            }
        }
    }
}
