using System;
using System.Windows.Controls;
using AlraDex.Core.Views;

namespace App.Rebar
{
    /// <summary>Command that delegates to the given actions.</summary>
    public class RelayCommand : RevitCommand
    {
        /// <summary>
        /// A null canExecute is passed on unchanged to the base command.
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null) : base(execute, canExecute) { }
    }
}
