using System;
using System.Windows;
using Autodesk.Revit.UI;
using AlraDex.Core.Themes;
using AlraDex.Worksets.Services;
using AlraDex.Worksets.ViewModels;

namespace AlraDex.Worksets.Views
{
    /// <summary>Окно «Рабочие наборы»: список наборов модели, создание, правка, удаление и перенос элементов.</summary>
    public partial class WorksetsWindow : Window
    {
        private readonly WorksetsViewModel _vm;

        public WorksetsWindow(UIDocument uidoc)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            _vm = new WorksetsViewModel(uidoc) { OwnerWindow = this };
            _vm.Presets.OwnerWindow = this;
            DataContext = _vm;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }

        /// <summary>While the pointer is over a row's delete button, the caption tells where its elements would go.</summary>
        private void Delete_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _vm.Focus.Hover((sender as FrameworkElement)?.DataContext as IWorksetRow);
        }

        private void Delete_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _vm.Focus.Hover(null);
        }
    }
}
