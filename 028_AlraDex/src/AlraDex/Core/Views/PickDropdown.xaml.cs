/*
 * Code-behind for the list shown in PickBox's popup. Its DataContext is a PickList. It scrolls the
 * selected row into view on request and reports a clicked row through RowClicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlraDex.Core.Ribbon;
using AlraDex.Core.Themes;

namespace AlraDex.Core.Views
{
    public partial class PickDropdown : UserControl
    {
        public PickDropdown()
        {
            // The theme is initialized before the XAML is loaded.
            ThemeManager.EnsureInitialized();
            InitializeComponent();
        }

        /// <summary>Список не уже поля, под которым стоит.</summary>
        public void MatchWidth(double fieldWidth) { Frame.MinWidth = fieldWidth; }

        public event Action<string> RowClicked;

        /// <summary>Прокручивает выбранную строку в видимую часть списка.</summary>
        public void ShowSelected()
        {
            // Does nothing when there is no PickList DataContext or no selection.
            string row = (DataContext as PickList)?.Selected;
            if (row != null) List.ScrollIntoView(row);
        }

        // Щелчок по строке выбирает её.
        private void List_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // SearchDropdown.RowAt maps the click source to a row. Anything that is not a string,
            // such as a click between rows, is ignored.
            if (!(SearchDropdown.RowAt(List, e.OriginalSource as DependencyObject) is string name)) return;

            // The click is marked handled before RowClicked is raised.
            e.Handled = true;
            RowClicked?.Invoke(name);
        }
    }
}
