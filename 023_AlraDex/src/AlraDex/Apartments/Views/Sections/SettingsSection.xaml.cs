/*
 * Runs ThemeManager.EnsureInitialized first, then InitializeComponent loads the settings section's
 * markup.
 */
using System.Windows.Controls;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views.Sections
{
    public partial class SettingsSection : UserControl
    {
        public SettingsSection()
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
        }
    }
}
