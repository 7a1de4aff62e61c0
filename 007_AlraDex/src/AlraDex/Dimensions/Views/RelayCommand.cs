using AlraDex.Core.Views;

namespace AlraDex.Dimensions.Views
{
    /// <summary>
    ///     Команда для кнопок окон плагина.
    /// </summary>
    public class RelayCommand : RevitCommand
    {
        /// <summary>
        /// Thin wrapper so plugin windows bind buttons to a command type of their own; all
        /// behaviour sits in the base.
        /// </summary>
        public RelayCommand(System.Action<object> execute, System.Predicate<object> canExecute = null)
            : base(execute, canExecute)
        {
        }
    }
}
