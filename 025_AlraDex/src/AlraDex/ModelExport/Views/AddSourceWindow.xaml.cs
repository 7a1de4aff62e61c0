/*
 * Modal WPF dialog that asks whether a new source is stored on the server or locally. Each choice
 * button stores its location in Result and sets DialogResult, which closes the dialog; Cancel sets
 * it false and leaves Result unchanged, so read Result only when ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Media;
using ExportCore;

namespace AlraDex.ModelExport.Views
{
    public partial class AddSourceWindow : Window
    {
        /// <summary>
        /// Represents the chosen storage location of the source
        /// </summary>
        public StorageLocation Result { get; private set; }

        public AddSourceWindow()
        {
            Core.Themes.ThemeManager.EnsureInitialized();
            InitializeComponent();
            // Any failure building the icon is swallowed, leaving the default window icon.
            try { Icon = (ImageSource)App.IconFactory.CreateIcon(32); } catch { }
        }

        #region Private Methods

        private void Server_Click(object sender, RoutedEventArgs e)
        {
            Result = StorageLocation.Server;
            DialogResult = true;
        }

        private void Local_Click(object sender, RoutedEventArgs e)
        {
            Result = StorageLocation.Local;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Runs here because the native window handle exists only from this point.
            Core.Themes.ThemeManager.TitleBar(this);
        }
        #endregion
    }
}
