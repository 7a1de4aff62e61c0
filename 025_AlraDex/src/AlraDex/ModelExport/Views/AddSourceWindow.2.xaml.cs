using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using App;
using AlraDex.Core.Themes;

namespace AlraDex.ModelExport.Views
{
    /// <summary>
    /// Compact dialog asking which source to load: a server or local files.
    /// </summary>
    public partial class AddSourceWindow : Window
    {
        /// <summary>
        /// The user's choice (not cancelled). Check DialogResult before reading.
        /// Returns the Server or Local enum value.
        /// </summary>
        public StorageLocation Result { get; private set; }

        public AddSourceWindow()
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            // Icon creation failure is swallowed so the dialog still opens; the window then keeps
            // the default icon.
            try { Icon = (ImageSource)IconFactory.CreateIcon(32); } catch { /* never block the dialog */ }
        }

        private void Server_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and makes ShowDialog return true, so Result
            // must be assigned first.
            Result = StorageLocation.Server; DialogResult = true;
        }
        private void Local_Click(object sender, RoutedEventArgs e)
        {
            Result = StorageLocation.Local; DialogResult = true;
        }
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Result is left unchanged on cancel; callers see false and must ignore Result.
            DialogResult = false;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Runs after base so the window handle exists for the title bar styling.
            ThemeManager.TitleBar(this);
        }
    }
}
