/*
 * Exposes RevitCommand's action-and-predicate constructor under this namespace, with no added
 * behaviour.
 */
using AlraDex.Core.Views;
using System;

namespace App
{
    public class RelayCommand : RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute)
        {
        }
    }
}
