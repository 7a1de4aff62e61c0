using System;
using System.Windows;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Themes;
using AlraDex.Core.Watch;
using AlraDex.ViewTools.Models;
using AlraDex.ViewTools.ViewModels;

namespace AlraDex.ViewTools.Views
{
    /// <summary>
    /// The view-tools window: sheet numbering and favourite views over ViewToolsViewModel; the grid/level tool shows
    /// its panel over AxisPanelViewModel instead.
    /// </summary>
    public partial class ViewToolsWindow : Window
    {
        private readonly ViewToolsViewModel _vm;

        public ViewToolsWindow(UIDocument uidoc, ViewTool tool)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            try { Icon = ViewOrganizer.ViewToolIconRenderer.CreateIcon(tool, 32); }
            catch { }
            if (tool == ViewTool.Datum)
            {
                // The panel's view model watches the model and Revit itself, as the window's DataContext.
                DataContext = new App.FieldEditor.AxisPanelViewModel(uidoc) { Owner = this };
                Content = new DatumPanel();
                Title = ViewToolInfo.Get(tool).Title;
            }
            else
            {
                _vm = new ViewToolsViewModel(uidoc, tool) { OwnerWindow = this };
                DataContext = _vm;
                // The list is read in Revit's turn, once the window is there to show it.
                Loaded += (s, e) => RevitQueue.Post(this, app => _vm.Load(), "виды: список");
            }
            if (uidoc != null) ModelWatch.Attach(this, uidoc.Document);
            Closed += (s, e) =>
            {
                if (_vm != null) _vm.OnWindowClosed();
                ModelWatch.Detach(this);
            };
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }
    }
}
