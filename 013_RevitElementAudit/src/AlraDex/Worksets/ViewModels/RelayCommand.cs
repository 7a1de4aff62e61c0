/*
 * Passes execute and the optional canExecute straight through to the base command.
 */
using System;
using AlraDex.Core.Views;

namespace AlraDex.Worksets.ViewModels
{
    /// <summary>Команда для привязок.</summary>
    public class RelayCommand : RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null) : base(execute, canExecute) { }
    }
}
