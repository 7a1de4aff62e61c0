/*
 * Code-behind for a remarks panel that can be folded, that passes list selection to the view
 * model, and that pops up a menu of extra fixes for each remark. Folding only hides Body and swaps
 * the button caption. The Collapsed setter does not raise CollapseRequested, so the host decides
 * when to fold after it handles the event.
 */
using AlraDex.Apartments.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using App.Localization;

namespace AlraDex.Apartments.Views.Shell
{
    public partial class RemarksDock : UserControl
    {
        public RemarksDock() { InitializeComponent(); }

        public event EventHandler CollapseRequested;

        public bool Collapsed
        {
            // Any state other than Visible, whether Hidden or Collapsed, counts as collapsed.
            get { return Body.Visibility != Visibility.Visible; }
            set
            {
                Body.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                CollapseButton.Content = value ? StringTable.GetString85() : StringTable.GetString84();
            }
        }

        private void Collapse_Click(object sender, RoutedEventArgs e)
        {
            var handler = CollapseRequested;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void RemarkList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var vm = DataContext as ApartmentsViewModel;
            // Passes the whole current selection on every change, not just the added or removed
            // items.
            if (vm != null) vm.SetRemarkSelection(RemarkList.SelectedItems);
        }

        private void More_Click(object sender, RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;
            var remark = element == null ? null : element.DataContext as RemarkRow;
            if (remark == null) return;

            // A new menu is built on each click and opens under the clicked element. Each entry
            // brings its own command and parameter.
            var menu = new ContextMenu { PlacementTarget = element, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (RemarkFix entry in remark.More)
                menu.Items.Add(new MenuItem { Header = entry.Text, ToolTip = entry.Tip, Command = entry.Command, CommandParameter = entry.Parameter });
            menu.IsOpen = true;
        }
    }
}
