using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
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

		private sealed class DocumentContext
		{
			public UIDocument uidoc;

			/// <summary>
			/// Set uidoc before calling; the window receives it as given, null included.
			/// </summary>
			internal FindByIdWindow CreateWindow()
			{
				return new FindByIdWindow(uidoc);
			}
		}
	}
}
