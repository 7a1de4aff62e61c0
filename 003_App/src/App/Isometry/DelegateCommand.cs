/*
 * Forwards an object action and optional object predicate unchanged to the RevitCommand base
 * constructor.
 */
using AlraDex.Core.Views;
using System;

namespace App.Isometry
{
    public class DelegateCommand : RevitCommand
    {
        public DelegateCommand(Action<object> n, Predicate<object> o = null)
            : base(n, o)
        {
        }
    }
}
