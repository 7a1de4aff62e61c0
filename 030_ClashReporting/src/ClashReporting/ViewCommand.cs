/*
 * Passes the execute delegate and the optional canExecute delegate straight to the base
 * RevitCommand and adds nothing else.
 */
using System;

namespace ClashReporting
{
    public class ViewCommand : AlraDex.Core.Views.RevitCommand
    {
        public ViewCommand(Action<object> execute, Predicate<object>? canExecute = null) : base(execute, canExecute)
        {
        }
    }
}
