/*
 * Calls ThemeManager.EnsureInitialized before the markup loads, then scrolls the plan list to its
 * selected item whenever the selection is non-null.
 */
using System.Windows.Controls;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views.Sections
{
    public partial class NumberingSection : UserControl
    {
        public NumberingSection()
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            PlanList.SelectionChanged += (s, e) =>
            {
                if (PlanList.SelectedItem != null)
                    PlanList.ScrollIntoView(PlanList.SelectedItem);
            };
        }
    }
}
