/*
 * Forwards an execute action and optional predicate unchanged to the RevitCommand base
 * constructor.
 */
using System;
using AlraDex.Core.Views;

namespace App.FieldEditor
{
    public class DelegateRevitCommand : RevitCommand
    {
        public DelegateRevitCommand(Action<object> execute, Predicate<object> canExecute = null) : base(execute, canExecute)
        {
        }
    }
}
