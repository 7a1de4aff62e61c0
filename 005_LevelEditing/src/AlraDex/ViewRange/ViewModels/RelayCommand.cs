/*
 * Exposes RevitCommand in this namespace, passing both delegates through unchanged.
 */
using System;
using AlraDex.Core.Views;

namespace AlraDex.ViewRange.ViewModels;

public class RelayCommand : RevitCommand
{
    public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        : base(execute, canExecute) { }
}
