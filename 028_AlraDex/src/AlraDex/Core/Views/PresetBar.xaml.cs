/*
 * Code-behind for a user control that only initializes the theme and loads its XAML.
 */
using System.Windows.Controls;
using AlraDex.Core.Themes;

namespace AlraDex.Core.Views
{
    public partial class PresetBar : UserControl
    {
        public PresetBar()
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
        }
    }
}
