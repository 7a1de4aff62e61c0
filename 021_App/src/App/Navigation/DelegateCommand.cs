/*
 * Exposes AlraDex's RevitCommand in this namespace, passing the execute action and optional
 * predicate straight to its constructor.
 */
namespace App.Navigation
{
    using System;

    public class DelegateCommand : AlraDex.Core.Views.RevitCommand
    {
        public DelegateCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute)
        {
        }
    }
}
