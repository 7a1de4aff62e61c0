/*
 * Exposes the shared RevitCommand under this name, passing execute and the optional canExecute
 * through unchanged.
 */
using System;
using AlraDex.Core.Views;

namespace AlraDex.RoomFinish.ViewModels
{
    public class RelayCommand : RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute)
        {
        }
    }
}
