/*
 * Command type that hands its execute and optional can-execute delegates straight to RevitCommand.
 */
using System;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace ViewFilters;

public class ViewFilterCommand : AlraDex.Core.Views.RevitCommand
{
	public ViewFilterCommand(Action<object> execute, Predicate<object> canExecute = null)
		: base(execute, canExecute)
	{
	}
}
