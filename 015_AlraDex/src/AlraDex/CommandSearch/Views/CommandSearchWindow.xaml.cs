/*
 * A WPF dialog that filters command entries by a search query and returns the one the user picks.
 * It passes the entries and the starting query to a SearchViewModel bound as DataContext. Enter,
 * the Run button and a left double-click all end in Run, which commits the search text, stores the
 * selected row's entry in Chosen and closes. Escape and the Close button close without setting
 * Chosen.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Icons;
using AlraDex.Core.Ribbon;

namespace AlraDex.CommandSearch.Views
{
    public partial class CommandSearchWindow : Window
    {
        private readonly SearchViewModel _vm;

        /// <summary>
        /// Set when the user picks an item; null when dismissed
        /// </summary>
        public CommandEntry Chosen { get; private set; }

        /// <summary>Opens on the entries, filtered by the query when one is given.</summary>
        public CommandSearchWindow(IEnumerable<CommandEntry> entries, string query = null)
        {
            Core.Themes.ThemeManager.EnsureInitialized();
            InitializeComponent();
            _vm = new SearchViewModel(entries) { Query = query ?? string.Empty };
            DataContext = _vm;
            // Focus waits for Loaded, when the search box is in the visual tree and can take
            // keyboard focus.
            Loaded += (s, e) => SearchBox.Focus();
            // An icon failure is swallowed, so the window still opens.
            try { Icon = SearchIconFactory.CreateIcon(32); } catch { }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
            else if (e.Key == Key.Return && !(e.OriginalSource is System.Windows.Controls.Button))
            {
                Run();
                e.Handled = true;
            }
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                // Arrow keys move the list selection while focus stays in the search box, and
                // ScrollIntoView keeps the new selection visible.
                _vm.MoveSelection(1);
                List.ScrollIntoView(_vm.Selected);
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                _vm.MoveSelection(-1);
                List.ScrollIntoView(_vm.Selected);
                e.Handled = true;
            }
        }

        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            var row = WpfHelpers.FindItem(List, e.OriginalSource as DependencyObject) as CommandRow;
            if (row == null) return;
            WpfHelpers.CommitText(SearchBox);
            // Membership is checked only after the text commit, so a row missing from Rows after
            // that commit is never run.
            if (!_vm.Rows.Contains(row)) return;
            _vm.Selected = row;
            Run();
            e.Handled = true;
        }

        private void Run_Click(object sender, RoutedEventArgs e) { Run(); }
        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        private void Run()
        {
            WpfHelpers.CommitText(SearchBox);
            var row = _vm.Selected;
            // A set Chosen makes later calls return early, so a pick happens at most once.
            if (row == null || Chosen != null) return;
            Chosen = row.Entry;
            Close();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The title bar is themed here because the window handle exists only from this point
            // on.
            Core.Themes.ThemeManager.TitleBar(this);
        }
    }
}
