/*
 * Passes the execute action and the optional can-execute predicate unchanged to the base
 * RevitCommand.
 */
using System;

namespace AlraDex.LinkManager.ViewModels
{
    public class RelayCommand : AlraDex.Core.Views.RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute)
        {
        }
    }
}
