/*
 * A modal dialog edits a copy of an RvtSettings object. The controls bind to the clone, and only
 * the OK handler writes it back onto the instance the caller passed in, so any other way of
 * closing leaves that instance unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using App;
using App.Strings;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using AlraDex.ModelExport.Models;

namespace AlraDex.ModelExport.Views
{
    public partial class RvtSettingsWindow : Window
    {
        private readonly RvtSettings _orig;
        private readonly RvtSettings _s;

        public RvtSettingsWindow( RvtSettings s )
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            _orig = s;
            // The bindings work on this copy; _orig changes only in Ok_Click.
            _s = PropertyCloner.Clone( s );
            DataContext = _s;
            // If the icon cannot be built, the error is swallowed and the window keeps its default
            // icon.
            try { Icon = IconFactory.CreateIcon( 32 ); } catch { }
        }

        private void Ok_Click( object sender , RoutedEventArgs e )
        {
            PropertyCloner.CopyProperties( _s , _orig );
            // Setting DialogResult on a shown dialog closes it and makes ShowDialog return true.
            DialogResult = true;
        }

        private void BrowseOwnFolder_Click( object sender , RoutedEventArgs e )
        {
            var now = FolderPicker.Pick( StringTable.StringAt263() , _s.OwnFolder );
            if ( now == null )
                return;
            _s.OwnFolder = now;
            DataContext = null;
            DataContext = _s;  //refresh the path field
        }

        private void Zone_Down( object sender , System.Windows.Input.MouseButtonEventArgs e )
        {
            e.Handled = true;
            // The zone's Tag must equal one of three property names, or nothing toggles, though
            // the click is still marked handled. An unset IsChecked counts as false, so it becomes
            // checked.
            var box = ( sender as FrameworkElement )?.Tag as string;
            if ( box == nameof( RvtSettings.CreateSubfolder ) )
                SubfolderCheck.IsChecked = !SubfolderCheck.IsChecked.GetValueOrDefault() ;
            else if ( box == nameof( RvtSettings.UseOwnFolder ) )
                OwnFolderCheck.IsChecked = !OwnFolderCheck.IsChecked.GetValueOrDefault() ;
            else if ( box == nameof( RvtSettings.RemoveBackupFolder ) )
                BackupCheck.IsChecked = !BackupCheck.IsChecked.GetValueOrDefault() ;
        }

        protected override void OnSourceInitialized( EventArgs e )
        {
            base.OnSourceInitialized( e );
            // The title bar is styled here because the window handle exists from this point on.
            ThemeManager.TitleBar( this );
        }
    } 
}
