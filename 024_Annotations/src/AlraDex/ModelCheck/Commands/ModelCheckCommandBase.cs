/*
 * Revit external commands that each open the model-check window preset to one check kind. The base
 * Execute passes Revit's main window handle as owner, plus a factory for the window, to
 * WindowHelper.ShowExclusive. It returns Succeeded when that call returns true; otherwise it fills
 * message and returns Cancelled. The four subclasses only supply Kind.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
using AlraDex.ModelCheck.Models;
using AlraDex.ModelCheck.Views;

namespace AlraDex.ModelCheck.Commands
{
	public abstract class ModelCheckCommandBase : IExternalCommand
	{
		protected abstract CheckKind Kind { get; }

		public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
		{
			// ActiveUIDocument is null when no project is open; the owner handle then becomes null
			// and the factory builds the window with a null document.
			UIDocument uidoc = commandData.Application.ActiveUIDocument;
			if (WindowHelper.ShowExclusive<ModelCheckWindow>(uidoc == null ? null : uidoc.Application.MainWindowHandle,
				() => new ModelCheckWindow(uidoc, Kind)))
			{
				return Result.Succeeded;
			}

			message = "Окно проверки уже открыто.";
			return Result.Cancelled;
		}
	}

	/// <summary>
	/// Revit reads these attributes from each concrete command class; Manual transaction mode means
	/// Revit opens no transaction around Execute.
	/// </summary>
	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class WarningsCommand : ModelCheckCommandBase
	{
		protected override CheckKind Kind
		{
			get
			{
				return CheckKind.Warnings;
			}
		}
	}

	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class DuplicatesCommand : ModelCheckCommandBase
	{
		protected override CheckKind Kind
		{
			get
			{
				return CheckKind.Duplicates;
			}
		}
	}

	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class MirroredCommand : ModelCheckCommandBase
	{
		protected override CheckKind Kind
		{
			get
			{
				return CheckKind.Mirrored;
			}
		}
	}

	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class NoMarkCommand : ModelCheckCommandBase
	{
		protected override CheckKind Kind
		{
			get
			{
				return CheckKind.NoMark;
			}
		}
	}
}
