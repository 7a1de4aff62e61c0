namespace AlraDex.Core.Views
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Threading;
    using Cloud;
    using Common;

    /// <summary>
    /// The floor under every tool's interface: an exception the tool did not anticipate
    /// is logged, counted and shown to the user instead of bringing the host down.
    /// </summary>
    public static class UiGuard
    {
        private static bool _installed;

        /// <summary>
        /// Watches the interface thread for the package's own exceptions. Idempotent,
        /// and a refused subscription leaves it uninstalled.
        /// </summary>
        public static void Install()
        {
            // A second call would subscribe the handler twice and report each failure twice.
            if (_installed)
                return;

            // Set before subscribing so the guard never subscribes twice; cleared again if the
            // subscription throws.
            _installed = true;
            try
            {
                // This hooks the dispatcher of the calling thread, so Install must run on the
                // interface thread.
                Dispatcher.CurrentDispatcher.UnhandledException += OnUnhandled;
            }
            catch
            {
                _installed = false;
            }
        }

        private static void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (e?.Exception == null)
                return;
            // Only exceptions thrown by this package are handled; others are left to
            // their owners.
            if (!IsOurs(e.Exception))
                return;

            // Marked handled so the host does not go down with it.
            e.Handled = true;
            Report(e.Exception);
        }

        /// <summary>
        /// Reports an exception: writes it to the log, counts its type against the
        /// active window's module and tells the user.
        /// </summary>
        public static void Report(Exception exception)
        {
            // Without a place named, the failure is reported as from the window.
            Report(exception, "окно");
        }

        internal static void Report(Exception exception, string where)
        {
            if (exception == null)
                return;

            // Each of the three channels has its own try, so a failure in one never stops the
            // others.
            try
            {
                Log.Write("сбой (" + (where ?? "окно") + "): " + ExceptionFormatter.C(exception));
            }
            catch
            {
                // This is the last net; a log miss must not cancel the report below it.
            }

            try
            {
                Window w = Active();
                // With no active window the count goes under an empty module name.
                CrashReporter.B(w == null ? string.Empty : TelretiaWindow.ModuleOf(w), exception.GetType().Name);
            }
            catch
            {
                // As above: the count is another channel's failure.
            }

            try
            {
                // The message tells the user that the unfinished model edit was cancelled but
                // steps already applied may remain.
                TelretiaDialog.Message(Active(),
                    "Инструмент не смог выполнить действие." + Environment.NewLine + Environment.NewLine + ExceptionFormatter.a(exception) + Environment.NewLine + Environment.NewLine +
                    "Окно можно закрыть и открыть заново. Незавершённая правка модели отменена, а уже применённые шаги действия могли остаться: проверьте результат.",
                    "AlraDex");
            }
            catch
            {
                // The window vanished in the failure: the log above already says what happened.
            }
        }

        /// <summary>
        /// Whether the exception was thrown by this package: by the method that threw
        /// it or by the package's namespace in its stack trace, anywhere in its chain
        /// of causes.
        /// </summary>
        private static bool IsOurs(Exception exception)
        {
            System.Reflection.Assembly own = typeof(UiGuard).Assembly;
            // The whole chain of inner exceptions is searched, since the host may wrap the
            // package's own exception.
            for (Exception link = exception; link != null; link = link.InnerException)
            {
                try
                {
                    System.Reflection.MethodBase position = link.TargetSite;
                    // The throwing method's declaring type is checked against this assembly.
                    if (position != null && position.DeclaringType != null && position.DeclaringType.Assembly == own)
                        return true;
                }
                catch
                {
                }

                try
                {
                    // A trace that runs through the package's own namespace.
                    string trace = link.StackTrace;
                    // A plain ordinal search on the namespace; any frame from that namespace
                    // counts.
                    if (!string.IsNullOrEmpty(trace) && trace.IndexOf("AlraDex.", StringComparison.Ordinal) >= 0)
                        return true;
                }
                catch
                {
                    // A trace the runtime withheld: the chain's other links decide.
                }
            }
            return false;
        }

        private static Window Active()
        {
            try
            {
                if (Application.Current != null)
                {
                    // The package's own active window comes first; otherwise the current one
                    // TelretiaWindow reports.
                    Window open = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && TelretiaWindow.IsOurs(w));
                    if (open != null)
                        return open;
                }
                return TelretiaWindow.Current;
            }
            catch
            {
                // Any failure to find a window yields none, and the report goes on without one.
                return null;
            }
        }
    }
}
