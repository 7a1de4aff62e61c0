using AlraDex.Apartments.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views.Stages;

/// <summary>Scheme cards: clicking a card passes its tag to the view model.</summary>
public partial class NumberingSample : UserControl
{
    public NumberingSample()
    {
        ThemeManager.EnsureInitialized();
        InitializeComponent();
    }

    /// <summary>
    /// A missing or non-string tag reaches ToggleScheme as null; without an ApartmentsViewModel as
    /// DataContext the click does nothing.
    /// </summary>
    private void SchemeToggle_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement el && DataContext is ApartmentsViewModel vm)
            vm.ToggleScheme(el.Tag as string);
    }
}
