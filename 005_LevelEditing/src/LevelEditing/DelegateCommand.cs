/*
 * Command that passes its execute action and optional can-execute predicate straight to
 * RevitCommand.
 */
namespace LevelEditing
{
    using global::AlraDex.Core.Views;

    public class DelegateCommand : RevitCommand
    {
        public DelegateCommand(System.Action<object> execute, System.Predicate<object> canExecute = null) : base(execute, canExecute) { }
    }

}
