/*
 * Wraps an execute delegate and an optional predicate as an ICommand. With no predicate, the
 * command can always execute.
 */
namespace AlraDex.Core.Views
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// A simple delegate command for the interface's own buttons.
    /// </summary>
    public class UiCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public UiCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            // A null execute action fails here at construction, so Execute never calls a null
            // delegate.
            _execute = execute ?? throw new ArgumentNullException("execute");
            _canExecute = canExecute;
        }

        /// <inheritdoc />
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        /// <inheritdoc />
        public void Execute(object parameter) => _execute(parameter);

        /// <inheritdoc />
        public event EventHandler CanExecuteChanged
        {
            // Handlers join CommandManager's global RequerySuggested event, so bound controls
            // re-check CanExecute whenever WPF suggests a requery; this class raises nothing
            // itself.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
