/*
 * Keeps the selected apartment scrolled into view and makes an area text box select all of its
 * text when it gains focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views.Sections
{
    public partial class EditorSection : UserControl
    {
        public EditorSection()
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            ApartmentList.SelectionChanged += (s, e) =>
            {
                if (ApartmentList.SelectedItem != null)
                    ApartmentList.ScrollIntoView(ApartmentList.SelectedItem);
            };
        }

        private void AreaBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is TextBox tb) || tb.IsKeyboardFocusWithin) return;

            // The first click on an unfocused box is swallowed and replaced by Focus. The click
            // therefore does not place the caret and undo the SelectAll done on focus. Clicks on a
            // box that already has focus pass through normally.
            e.Handled = true;
            tb.Focus();
        }

        private void AreaBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }
    }
}
