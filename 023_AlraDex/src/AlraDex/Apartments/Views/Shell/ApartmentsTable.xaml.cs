using System.Windows.Controls;
using System.Windows.Input;
using AlraDex.Apartments.ViewModels;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views.Shell;

public partial class ApartmentsTable : UserControl
{
    public ApartmentsTable()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Moves keyboard focus into the search box and selects its text.
    /// </summary>
    public void FocusSearch()
    {
        // Sets keyboard focus as well as logical focus, then selects the text so typing replaces
        // the old query.
        SearchBox.Focus();
        Keyboard.Focus(SearchBox);
        SearchBox.SelectAll();
    }
}
