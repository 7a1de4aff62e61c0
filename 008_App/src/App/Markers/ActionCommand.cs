/*
 * Gives a RevitCommand built from an execute delegate and an optional can-execute predicate.
 */
using System;
using AlraDex.Core.Views;
namespace App.Markers
{
	public class ActionCommand : RevitCommand
	{
		public ActionCommand(Action<object> execute, Predicate<object> canExecute = null)
			: base(execute, canExecute)
		{
		}
	}
}
