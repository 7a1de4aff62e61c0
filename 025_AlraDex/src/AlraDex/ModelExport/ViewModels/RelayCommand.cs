/*
 * Passes the execute action and the optional canExecute predicate straight to the RevitCommand
 * base.
 */
using System;
using AlraDex.Core.Views;

namespace AlraDex.ModelExport.ViewModels {
  public class RelayCommand : RevitCommand {
    public RelayCommand(Action<object> execute, Predicate<object> canExecute = null) : base(execute, canExecute) {
    }
  }
}
