using System;
using AlraDex.Core.Views;

namespace AlraDex.CopyBetween.ViewModels
{
    /// <summary>
    /// Keeps the command type in this namespace while all its behaviour comes from RevitCommand.
    /// </summary>
    public class RelayCommand : RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null) : base(execute, canExecute)
        {
        }
    }
}
