using AlraDex.Apartments.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views.Stages;

/// <summary>
/// The numbering diagram. Clicking a corner passes its tag to the view model.
/// </summary>
public partial class NumberingScheme : UserControl
{
    public NumberingScheme()
    {
        ThemeManager.EnsureInitialized();
        InitializeComponent();
    }

    /// <summary>
    /// A missing or non-string tag reaches PickCorner as null; without an ApartmentsViewModel as
    /// DataContext the click does nothing.
    /// </summary>
    private void CornerClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement el && DataContext is ApartmentsViewModel vm)
            vm.PickCorner(el.Tag as string);
    }
}
