/*
 * Revit command that opens a FindByIdWindow for the active document through TelretiaWindow.Show.
 * It passes the context's CreateWindow as a parameterless factory. Any exception is turned into a
 * Failed result carrying an explained message.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.FindById.Views;

namespace AlraDex.FindById.Commands
{
	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public partial class FindByIdCommand : IExternalCommand
	{
		public FindByIdCommand()
		{
		}

		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			try
			{
				var context = new DocumentContext { uidoc = commandData.Application.ActiveUIDocument };
				TelretiaWindow.Show(GetType(), commandData.Application, context.CreateWindow, null);
				return Result.Succeeded;
			}
			catch (Exception ex)
			{
				// On a Failed result, Revit shows this ref message to the user.
				message = RevitErrors.Explain(ex);
				return Result.Failed;
			}
		}

		/// <summary>
		/// Captures the UIDocument so that CreateWindow can be handed over as a parameterless
		/// delegate.
		/// </summary>
		private sealed class DocumentContext
		{
			public UIDocument uidoc;

			internal FindByIdWindow CreateWindow()
			{
				return new FindByIdWindow(uidoc);
			}
		}
	}
}
