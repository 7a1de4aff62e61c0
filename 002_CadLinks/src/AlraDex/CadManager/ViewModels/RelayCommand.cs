using System;
using AlraDex.Core.Views;
namespace AlraDex.CadManager.ViewModels
{
    /// <summary>
    /// Команда окна на основе <see cref="RevitCommand"/>.
    /// </summary>
    public class RelayCommand : RevitCommand
    {
        /// <summary>
        /// canExecute may be null, for commands that are always available.
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute)
        {
        }
    }
}
