/*
 * Exposes RevitCommand in this namespace, passing the execute action and optional predicate
 * straight through.
 */
using AlraDex.Core.Views;
using System;

namespace App.Returns
{
	public class RelayCommand(Action<object> execute, Predicate<object> canExecute = null) : RevitCommand(execute, canExecute)
	{
	}
}
