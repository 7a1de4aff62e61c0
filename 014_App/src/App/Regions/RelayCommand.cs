/*
 * Exposes RevitCommand under this namespace, passing execute and the optional predicate straight
 * through.
 */
using System;
using AlraDex.Core.Views;

namespace App.Regions
{
	public class RelayCommand : RevitCommand
	{
		public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
			: base(execute, canExecute)
		{
		}
	}
}
