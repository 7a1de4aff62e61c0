using System;
using System.Windows;
using App.GridDimensioning;
using Autodesk.Revit.UI;
using AlraDex.Core.Themes;

namespace AlraDex.Dimensions.Views
{
    /// <summary>The wall chain window: the view model picks the walls and builds; the window only shows it.</summary>
    public partial class WallDimensionsWindow : Window
    {
        public WallDimensionsWindow(UIDocument uidoc)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            DataContext = new WallDimensionsViewModel(uidoc) { OwnerWindow = this };
            // The window works without an icon, so a rendering failure is swallowed.
            try { Icon = ToolIcons.Render(ToolKind.Wall, 32); } catch { }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }
    }
}
