using System.Windows;

namespace AlraDex.SheetExport.ViewModels
{
    /// <summary>A value with its display text; ToString gives the text.</summary>
    public class Option<T>
    {
        /// <summary>
        /// Display is what ToString returns, so a list bound to Option items shows the text while
        /// Value carries the choice.
        /// </summary>
        public T Value { get; set; }
        public string Display { get; set; }
        public Option(T value, string display) { Value = value; Display = display; }
        public override string ToString() { return Display; }
    }

    /// <summary>
    /// ICommand built on the shared RevitCommand of AlraDex.Core.
    /// </summary>
    public class RelayCommand : AlraDex.Core.Views.RevitCommand
    {
        /// <summary>
        /// canExecute may be left null; what that means is settled by the base RevitCommand.
        /// </summary>
        public RelayCommand(System.Action<object> execute,
                            System.Predicate<object> canExecute = null) : base(execute, canExecute) { }
    }
}
