using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using AlraDex.Core.Themes;
using AlraDex.ModelTools.ViewModels;
using ModelTool = App.Ribbon.WorkStage;

namespace AlraDex.ModelTools.Views
{
    /// <summary>The one window of the three model tools; it opens on the tool its command names.</summary>
    public partial class ModelToolsWindow : Window
    {
        private readonly ModelToolsViewModel _vm;

        public ModelToolsWindow(UIDocument uidoc, ModelTool tool)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            _vm = new ModelToolsViewModel(uidoc, tool) { OwnerWindow = this };
            DataContext = _vm;
            // The cleanup picture follows the rows: each scan and each tick raises CleanupText.
            _vm.PropertyChanged += (s, e) => { if (e.PropertyName == "CleanupText") ShowScheme(); };
            Closed += (s, e) => _vm.OnWindowClosed();
            // The command runs in Revit's API context, so the first load is made here.
            _vm.Load();
        }

        private void ShowScheme()
        {
            Scheme.Show(_vm.Cleanup.Select(r => new CleanupTile { Kind = r.Kind, Count = r.HasAny ? r.Target.Count : 0, Checked = r.IsChecked }));
        }

        private void Row_MouseEnter(object sender, MouseEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is CleanupRow row) Scheme.Hovered = row.Kind;
        }

        private void Row_MouseLeave(object sender, MouseEventArgs e)
        {
            Scheme.Hovered = null;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }
    }
}
