/*
 * Sets up the parameter tool window. The constructor themes the window and binds a new view model
 * for the given document and tool. It gives that model and its presets this window as owner, loads
 * the data, and tells the model when the window closes.
 */
using System.Windows;
using ParamsCore;
using AlraDex.Params.ViewModels;
using Autodesk.Revit.UI;
using AlraDex.Core.Themes;

namespace AlraDex.Params.Views
{
    public partial class ParamsWindow : Window
    {
        private readonly ParamsViewModel _vm;

        public ParamsWindow(UIDocument uidoc, FillMode tool)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            _vm = new ParamsViewModel(uidoc, tool);
            DataContext = _vm;
            _vm.OwnerWindow = this;
            _vm.Presets.OwnerWindow = this;
            _vm.Reload();
            Closed += (s, e) => _vm.OnWindowClosed();
            // Icon failures are swallowed, so the window still opens without one.
            try {Icon = ToolIconFactory.CreateIcon(tool, 32);} catch {}
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The title bar is themed here because the window handle only exists from this point
            // on.
            ThemeManager.TitleBar(this);
        }
    }
}
