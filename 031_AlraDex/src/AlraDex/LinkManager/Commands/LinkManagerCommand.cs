using App.Caching;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using AlraDex.LinkManager.Views;

namespace AlraDex.LinkManager.Commands
{
	[TransactionAttribute(TransactionMode.Manual)]
	[RegenerationAttribute(RegenerationOption.Manual)]
	public partial class LinkManagerCommand : IExternalCommand
	{
		/// <summary>
		/// Holds the UI document so the window can be built later with a view model bound to it.
		/// </summary>
		private sealed class LinkWindowLauncher
		{
			public UIDocument uidoc;

			/// <summary>
			/// Every call builds a new window and a new view model.
			/// </summary>
			internal LinkManagerWindow CreateWindow()
			{
				return new LinkManagerWindow(new LinkManagerViewModel(uidoc));
			}
		}
	}
}
