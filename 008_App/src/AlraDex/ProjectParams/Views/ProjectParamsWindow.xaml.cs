using System;
using System.Windows;
using Autodesk.Revit.UI;
using AlraDex.Core.Themes;
using AlraDex.ProjectParams.ViewModels;

namespace AlraDex.ProjectParams.Views
{
    /// <summary>The window of «Параметры в проект»: the view model does the work, the window only shows it.</summary>
    public partial class ProjectParamsWindow : Window
    {
        private readonly ProjectParamsViewModel _vm;

        public ProjectParamsWindow(UIApplication uiapp)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            _vm = new ProjectParamsViewModel(uiapp);
            _vm.OwnerWindow = this;
            _vm.Presets.OwnerWindow = this;
            DataContext = _vm;
            try { Icon = Assets.ProjectParamsIcon.Create(32); }
            catch { }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }
    }
}
