/*
 * User control that initializes the theme before loading its layout and scrolls each newly
 * selected CalcList item into view.
 */
using System.Windows.Controls;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views.Sections;

public partial class CalcSection : UserControl
{
    public CalcSection()
    {
        ThemeManager.EnsureInitialized();
        InitializeComponent();
        CalcList.SelectionChanged += (s, e) =>
        {
            var o = CalcList.SelectedItem;
            // A cleared selection leaves SelectedItem null, so there is nothing to scroll to.
            if (o != null) CalcList.ScrollIntoView(o);
        };
    }
}
