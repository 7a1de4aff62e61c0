/*
 * Runs as a Revit external command that opens the link manager window for the active document and
 * turns any thrown exception into Revit's failure message.
 */
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.LinkManager.ViewModels;
using AlraDex.LinkManager.Views;

namespace AlraDex.LinkManager.Commands
{
	[TransactionAttribute(TransactionMode.Manual)]
	[RegenerationAttribute(RegenerationOption.Manual)]
	public partial class LinkManagerCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			try
			{
				// Show refuses without an open model ("Откройте модель."), before the window is made.
				var launcher = new LinkWindowLauncher { uidoc = commandData.Application.ActiveUIDocument };
				// CreateWindow is handed over as a delegate, so the view model and window are
				// built only when that delegate is invoked, not here.
				TelretiaWindow.Show(GetType(), commandData.Application, launcher.CreateWindow, null);
				return Result.Succeeded;
			}
			catch (Exception ex)
			{
				// The explained text goes back through the ref message parameter, and Failed marks
				// the command as not completed.
				message = RevitErrors.Explain(ex);
				return Result.Failed;
			}
		}

		/// <summary>
		/// Carries the UIDocument from Execute to CreateWindow so the window can be built later.
		/// </summary>
		private sealed class LinkWindowLauncher
		{
			public UIDocument uidoc;

			internal LinkManagerWindow CreateWindow()
			{
				return new LinkManagerWindow(new LinkManagerViewModel(uidoc));
			}
		}
	}
}
