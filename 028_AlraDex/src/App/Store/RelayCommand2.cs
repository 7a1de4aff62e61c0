/*
 * Routes ICommand calls to an execute delegate and an optional predicate, and treats a missing
 * predicate as always executable. CanExecuteChanged is forwarded to
 * CommandManager.RequerySuggested, so enabled state updates whenever the framework requeries
 * commands.
 */
using System;
using System.Windows.Input;

namespace App.Store
{
    internal class RelayCommand2 : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Predicate<object?>? _canExecute;

        public RelayCommand2(Action<object?> execute, Predicate<object?>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object? parameter)
        {
            _execute(parameter);
        }

        public event EventHandler? CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
