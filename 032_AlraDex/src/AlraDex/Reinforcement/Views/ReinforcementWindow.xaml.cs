/*
 * Opens the reinforcement planning window for a Revit document and target mode. The constructor
 * sets up the theme, loads the XAML and binds a new RebarPlannerViewModel. It gives that view
 * model and its presets this window as owner. Title bar styling waits until the native window
 * exists.
 */
using System.Windows;
using System.Windows.Controls;
using App.Rebar;
using Autodesk.Revit.UI;
using AlraDex.Core.Themes;

namespace AlraDex.Reinforcement.Views
{
    /// <summary>
    /// Interaction logic for ReinforcementWindow.xaml
    /// </summary>
    public partial class ReinforcementWindow : Window
    {
        public ReinforcementWindow(UIDocument uidoc, InterpolationMode target)
        {
            ThemeManager.EnsureInitialized();

            InitializeComponent();
            var viewModel = new RebarPlannerViewModel(uidoc, target);
            DataContext = viewModel;
            viewModel.OwnerWindow = this;
            viewModel.Presets.OwnerWindow = this;

            // If the icon for this target cannot be built, the exception is swallowed and the
            // window keeps the default icon.
            try { Icon = AlraDex.Reinforcement.Assets.RebarIcons.Create(target, 32); }
            catch { /* keep the default icon */ }
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            // OnSourceInitialized is the first point where the window has a native handle, so
            // title bar styling happens here rather than in the constructor.
            base.OnSourceInitialized(e);

            ThemeManager.TitleBar(this);
        }
    }
}
