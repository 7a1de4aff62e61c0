/*
 * ICommand that sends its action through RevitQueue.Post rather than running it directly. A
 * per-command WorkGate disables the command while its queued work is busy. CanExecuteChanged rides
 * on CommandManager.RequerySuggested, and each gate change forces a requery so bound buttons
 * refresh.
 */
using System;
using System.Windows.Input;
using AlraDex.Core.Queue;
using Autodesk.Revit.UI;

namespace AlraDex.Core.Views
{
    public class RevitCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;
        private readonly string _what;

        public RevitCommand(Action<object> execute, Predicate<object> canExecute = null)
            : this(execute, canExecute, null)
        {
        }

        /// <summary>
        /// Each command instance has its own gate.
        /// </summary>
        private readonly WorkGate _gate = new WorkGate();

        public RevitCommand(Action<object> execute, Predicate<object> canExecute, string what)
        {
            // The action is required; null throws ArgumentNullException.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
            _what = what;
            _gate.Changed += Requery;
        }

        // Пока команда в работе, кнопка недоступна.
        public bool CanExecute(object parameter) => !_gate.Busy && (_canExecute == null || _canExecute(parameter));

        public void Execute(object parameter)
        {
            var host = TelretiaWindow.Current;
            // Without an explicit description, the text names the type of the current
            // TelretiaWindow, or is left blank when there is none.
            string what = string.IsNullOrEmpty(_what) ? "кнопка окна " + NameOf(host) : _what;

            // The queued callback receives the UIApplication but passes only the command parameter
            // to the action.
            RevitQueue.Post(host, _gate, (UIApplication app) =>
                _execute(parameter), what);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        private static void Requery()
        {
            // Any exception raised by the requery is ignored.
            try { CommandManager.InvalidateRequerySuggested(); } catch { }
        }

        private static string NameOf(System.Windows.Window window)
        {
            try { return window == null ? string.Empty : window.GetType().Name; }
            catch { return string.Empty; }
        }
    }
}
