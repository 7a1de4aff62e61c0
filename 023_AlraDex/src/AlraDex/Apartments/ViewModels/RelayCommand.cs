/*
 * Exposes the shared RevitCommand in this namespace with the same execute and optional canExecute
 * delegates, adding no behavior.
 */
using System;
using Revit = AlraDex.Core.Views.RevitCommand;

namespace AlraDex.Apartments.ViewModels
{
    public class RelayCommand : AlraDex.Core.Views.RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute) { }
    }
}
