/*
 * Wraps a window action and an optional enable check as a command, passing both unchanged to
 * RevitCommand.
 */
using System;
using AlraDex.Core.Views;

namespace AlraDex.TypeManager.ViewModels
{
    /// <summary>Команда для кнопок окна.</summary>
    public class RelayCommand : RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null) : base(execute, canExecute) { }
    }
}
