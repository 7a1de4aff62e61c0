/*
 * A thin subclass of RevitCommand that forwards both delegates; canExecute may be left null.
 */
using System;

namespace CadLinkManager
{
    /// <summary>
    /// Button command shortcut.
    /// </summary>
    public class RelayCommand : AlraDex.Core.Views.RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute)
        {
        }
    }
}
