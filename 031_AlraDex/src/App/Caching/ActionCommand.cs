/*
 * Passes the execute and optional can-execute delegates straight through to the RevitCommand base
 * constructor.
 */
using System;
using AlraDex.Core.Views;

namespace App.Caching
{
    public class ActionCommand : RevitCommand
    {
        public ActionCommand(Action<object> execute, Predicate<object> canExecute = null) : base(execute, canExecute)
        {
        }
    }
}
