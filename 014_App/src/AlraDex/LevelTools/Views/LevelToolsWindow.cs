/*
 * Builds the tool window for one region action: it themes resources before the XAML loads, creates
 * a view model that knows its owner window, binds and loads it, then themes the title bar once the
 * native handle exists.
 */
using System;
using System.Windows;
using Autodesk.Revit.UI;
using AlraDex.LevelTools.ViewModels;
using App.Cells;
using RegionAction = App.Cells.CellFillMode;

namespace AlraDex.LevelTools.Views
{
	public partial class LevelToolsWindow : Window
	{
		private readonly LevelToolsViewModel _vm;

		public LevelToolsWindow(UIDocument uidoc, RegionAction tool)
		{
			AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
			InitializeComponent();
			_vm = new LevelToolsViewModel(uidoc, tool)
			{
				OwnerWindow = this
			};
			base.DataContext = _vm;
			_vm.Load();
			// A failed icon draw is ignored, so the window still opens with the default icon.
			try
			{
				base.Icon = IconDrawer.CreateIcon(tool, 32);
			}
			catch
			{
			}
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			AlraDex.Core.Themes.ThemeManager.TitleBar(this);
		}
	}
}
