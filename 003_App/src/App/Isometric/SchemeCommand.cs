/*
 * A RevitCommand type passing its execute and optional canExecute delegates straight to the base
 * constructor.
 */
using System;
using AlraDex.Core.Views;

namespace App.Isometric
{
    public class SchemeCommand : RevitCommand
    {
        public SchemeCommand(Action<object> execute, Predicate<object> canExecute = null) : base(execute, canExecute) { }
    }
}
