using System;
using System.Windows;
using App.GridDimensioning;
using Autodesk.Revit.UI;
using AlraDex.Core.Themes;

namespace AlraDex.Dimensions.Views
{
    /// <summary>The plan window: a tab per kind of element; the view model picks and builds, the window only shows it.</summary>
    public partial class PlanDimsWindow : Window
    {
        public PlanDimsWindow(UIDocument uidoc)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            var vm = new PlanDimsViewModel(uidoc) { OwnerWindow = this };
            DataContext = vm;
            // The tabs' settings are kept for the next opening.
            Closed += (s, e) => vm.Persist();
            try { Icon = ToolIcons.Render(ToolKind.Plan, 32); } catch { }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }
    }
}
