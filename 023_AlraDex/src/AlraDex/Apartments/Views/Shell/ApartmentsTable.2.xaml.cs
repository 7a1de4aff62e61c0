/*
 * Code-behind that lets callers move typing into the search box with its current text already
 * selected.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace AlraDex.Apartments.Views.Shell
{
    public partial class ApartmentsTable : UserControl
    {
        public ApartmentsTable() { InitializeComponent(); }

        public void FocusSearch()
        {
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
            // Selecting all means the first keystroke replaces the previous query.
            SearchBox.SelectAll();
        }
    }
}
