using System;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
using AlraDex.Graphics.ViewModels;

namespace AlraDex.Graphics.Views
{
    /// <summary>Окно «Графика»: раскраска по параметру или выбор по фильтру, легенда и схема.</summary>
    public partial class GraphicsWindow : Window
    {
        private readonly GraphicsViewModel _vm;

        public GraphicsWindow(UIDocument uidoc, GraphicsTool tool)
        {
            InitializeComponent();
            _vm = new GraphicsViewModel(uidoc, tool) { OwnerWindow = this };
            DataContext = _vm;
            Closed += (s, e) => _vm.OnWindowClosed();
            // The command opens the window in Revit's turn, so the categories are read here at once.
            _vm.Load();
        }

        /// <summary>
        /// Opens the window the factory makes, modeless over Revit, on the model watch; one window of a
        /// kind at a time, a second call brings it forward.
        /// </summary>
        public static void RunModeless<T>(UIDocument uidoc, Func<T> create) where T : Window
        {
            TelretiaWindow.Show(typeof(T), uidoc.Application, create, null);
        }

        private void OnLegendEnter(object sender, MouseEventArgs e)
        {
            _vm.HoverLegend(((FrameworkElement)sender).DataContext as LegendRow);
        }

        private void OnLegendLeave(object sender, MouseEventArgs e)
        {
            _vm.HoverLegend(null);
        }

        private void OnResetEnter(object sender, MouseEventArgs e)
        {
            _vm.SchemeReset = ResetPreview.Category;
        }

        private void OnResetAllEnter(object sender, MouseEventArgs e)
        {
            _vm.SchemeReset = ResetPreview.View;
        }

        private void OnResetLeave(object sender, MouseEventArgs e)
        {
            _vm.SchemeReset = ResetPreview.None;
        }
    }
}
