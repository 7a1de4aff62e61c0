/*
 * Wraps an execute delegate and an optional predicate as an ICommand; without a predicate the
 * command is always executable. CanExecuteChanged forwards subscriptions to
 * CommandManager.RequerySuggested, so bound controls re-ask CanExecute whenever WPF requeries
 * commands.
 */
using System;
using System.Windows.Input;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// A command that relays its execution to delegates, its CanExecuteChanged
    /// tied to the CommandManager's requery.
    /// </summary>
    public class UiCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public UiCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            // A null action fails here at construction rather than at the first Execute.
            _execute = execute ?? throw new ArgumentNullException("execute");
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers go onto a static event, not a field of this command.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
