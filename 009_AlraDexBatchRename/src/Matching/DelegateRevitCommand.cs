/*
 * Builds a RevitCommand by passing an execute action and an optional can-execute predicate
 * straight to the base constructor.
 */
using System;
using AlraDex.Core.Views;

namespace AlraDex.BatchRename.Matching
{
    public class DelegateRevitCommand : RevitCommand
    {
        public DelegateRevitCommand(Action<object> execute, Predicate<object> canExecute = null) : base(execute, canExecute)
        {
        }
    }
}
