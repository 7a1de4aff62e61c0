/*
 * Wraps a view model in a WPF dialog. The constructor gives the view model this window as its
 * owner, a delegate that reads the list's current multi-selection, and a CloseRequested handler
 * that sets DialogResult and closes. Double-clicks on list rows run the view model's open command.
 * Callers read the chosen paths back through the two pass-through properties once the dialog has
 * closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AlraDex.Core.Themes;

namespace AlraDex.Core.RevitServer
{
    public partial class RevitServerBrowserWindow : Window
    {
        private readonly RevitServerBrowserViewModel _vm;

        public RevitServerBrowserWindow(RevitServerBrowserViewModel vm, ImageSource icon = null)
        {
            // Runs before InitializeComponent, so the theme is initialized before the XAML content
            // is built.
            ThemeManager.EnsureInitialized();
            InitializeComponent();

            _vm = vm;
            DataContext = vm;
            vm.OwnerWindow = this;
            // This is a delegate rather than a copy, so each call reads the list's selection as it
            // is at that moment.
            vm.SelectedEntriesProvider = () => EntriesList.SelectedItems.Cast<RsNode>().ToList();

            vm.CloseRequested += ok =>
            {
                try { DialogResult = ok; }
                catch { /* possible if raised before the dialog is shown */ }
                Close();
            };

            if (icon != null)
            {
                try { Icon = icon; } catch { }
            }
        }

        /// <summary>First selected model URI; null if nothing was selected.</summary>
        public string SelectedRsnPath => _vm.SelectedRsnPath;

        /// <summary>All URIs of the selected models.</summary>
        public IList<string> SelectedRsnPaths => _vm.SelectedRsnPaths;

        private void EntriesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only react to a double-click on a row, not on header / blank space.
            var row = ItemsControl.ContainerFromElement(EntriesList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (row == null) return;

            // The row's DataContext is the bound item, so anything that is not an RsNode is
            // ignored.
            var entry = row.DataContext as RsNode;
            if (entry != null && _vm.OpenCommand.CanExecute(entry))
                _vm.OpenCommand.Execute(entry);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Runs here because the native window handle first exists once OnSourceInitialized
            // fires.
            ThemeManager.TitleBar(this);
        }
    }
}
