/*
 * WPF drop-down for search results that handles left clicks itself. On preview mouse-down it walks
 * up from the clicked element to its ListBoxItem, maps that back to the data row and raises
 * RowClicked. It marks the event handled, so the list's own mouse-down handling does not run.
 * ShowSelected scrolls the selected row of the bound SearchList into view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using AlraDex.Core.Themes;

namespace AlraDex.Core.Ribbon
{
    public partial class SearchDropdown : UserControl
    {
        public event Action<SearchRow> RowClicked;

        public SearchDropdown()
        {
            // Theme initialization runs before the XAML is loaded and its resources are resolved.
            ThemeManager.EnsureInitialized();
            InitializeComponent();
        }

        public void ShowSelected()
        {
            var rows = DataContext as SearchList;
            var selected = rows == null ? null : rows.Selected;
            if (selected != null)
                List.ScrollIntoView(selected);
        }

        void List_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Строку под указателем ищем сами и отдаём клик наружу.
            var row = RowAt(List, e.OriginalSource as DependencyObject) as SearchRow;
            // Clicks that are not inside a row stay unhandled and reach the list as usual.
            if (row == null)
                return;

            e.Handled = true;
            RowClicked?.Invoke(row);
        }

        /// <summary>
        /// Строка списка под элементом: вверх по дереву до контейнера строки.
        /// </summary>
        public static object RowAt(ItemsControl list, DependencyObject source)
        {
            if (list == null)
                return null;

            // The walk stops at the list itself, so an element outside any row yields null.
            for (var node = source; node != null && node != (DependencyObject)list; node = ParentOf(node))
            {
                var container = node as ListBoxItem;
                if (container == null)
                    continue;

                var item = list.ItemContainerGenerator.ItemFromContainer(container);
                // A container not generated for an item gives UnsetValue, which is reported as
                // null.
                return item == DependencyProperty.UnsetValue ? null : item;
            }

            return null;
        }

        static DependencyObject ParentOf(DependencyObject node)
        {
            // The visual parent is preferred. The logical parent is used when there is no visual
            // parent, and for non-visual nodes such as text elements, which VisualTreeHelper does
            // not accept.
            if (node is Visual || node is Visual3D)
                return VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node);
            return LogicalTreeHelper.GetParent(node);
        }
    }
}
