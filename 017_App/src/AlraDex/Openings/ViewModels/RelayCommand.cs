using AlraDex.Core.Views;

namespace AlraDex.Openings.ViewModels
{
    // Команда окон модуля на основе команды ядра.
    public class RelayCommand : AlraDex.Core.Views.RevitCommand
    {
        /// <summary>
        /// Same contract as the core command; canExecute null means the command is always enabled.
        /// </summary>
        public RelayCommand(System.Action<object> execute, System.Predicate<object> canExecute = null)
            : base(execute, canExecute) { }
    }
}
