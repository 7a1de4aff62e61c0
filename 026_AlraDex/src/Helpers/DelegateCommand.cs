/*
 * Forwards the execute and optional can-execute delegates to RevitCommand and adds no behaviour of
 * its own.
 */
using System;

namespace Helpers
{
    /// <summary>
    /// Delegate-based command.
    /// </summary>
    public class DelegateCommand : AlraDex.Core.Views.RevitCommand
    {
        public DelegateCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute)
        {
        }
    }
}
