/*
 * Hosts the CopyBetween view model as the window's DataContext and gives both the view model and
 * its Presets this window as OwnerWindow. Theme setup runs before the XAML loads, and a failed
 * icon load is ignored.
 */
using System;
using System.Windows;
using CopyBetween.Core;
using AlraDex.Core.Themes;
using AlraDex.CopyBetween.ViewModels;
using Autodesk.Revit.UI;

namespace AlraDex.CopyBetween.Views
{
    /// <summary>
    /// Code-behind for the CopyBetween window. All logic lives in CopyBetweenViewModel.
    /// </summary>
    public partial class CopyBetweenWindow : Window
    {
        private readonly CopyBetweenViewModel _vm;

        public CopyBetweenWindow(UIApplication uiapp)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            _vm = new CopyBetweenViewModel(uiapp);
            DataContext = _vm;
            _vm.OwnerWindow = this;
            _vm.Presets.OwnerWindow = this;
            try
            {
                Icon = PagesIconFactory.CreateIcon(32);
            }
            catch
            {
                // Icon load failure is non-fatal
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Styling the title bar here works because WPF creates the native window handle only
            // by this point.
            ThemeManager.TitleBar(this);
        }
    }
}
