using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App;
using App.Strings;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using AlraDex.ModelExport.Models;
using AlraDex.ModelExport.ViewModels;

namespace AlraDex.ModelExport.Views
{
    /// <summary>
    /// The dialog for the cleanup settings.
    /// </summary>
    public partial class CleanupSettingsWindow : Window
    {
        readonly CleanupSettings _orig;
        /// <summary>
        /// The dialog edits this clone through bindings; the caller's object is only written in
        /// Ok_Click, so Cancel or closing leaves it untouched.
        /// </summary>
        readonly CleanupSettings _s;     // works on a copy -- Cancel must not leak
        readonly ViewGroupTree _tree;

        /// <param name="geometryExport">
        /// True for the normal Export tab. Without geometry the link mask row is not shown.
        /// </param>
        public CleanupSettingsWindow(CleanupSettings s, bool geometryExport = true)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();

            _orig = s;
            _s = PropertyCloner.Clone(s);
            DataContext = _s;

            // The link masks only matter when geometry is exported.
            if (!geometryExport)
                MaskPanel.Visibility = Visibility.Collapsed;

            Picture.GeometryExport = geometryExport;

            _tree = new ViewGroupTree(_s.DeleteViewGroups);
            ViewsTree.DataContext = _tree;

            try
            {
                Icon = IconFactory.CreateIcon(32);
            }
            catch
            {
                // No icon is cosmetic only.
            }
        }

        /// <summary>
        /// Copies the edited settings back into the caller's settings and closes.
        /// </summary>
        void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The view tree keeps its own checked state, so it has to be written into the copy
            // before the copy is pushed back.
            _s.DeleteViewGroups = _tree.ToSetting();
            // Copy onto the caller's instance rather than replacing it, so anyone holding that
            // reference sees the new values.
            PropertyCloner.CopyProperties(_s, _orig);
            DialogResult = true;
        }

        /// <summary>
        /// A click anywhere on a row flips that row's setting.
        /// </summary>
        void Zone_Down(object sender, MouseButtonEventArgs e)
        {
            string tag = (sender as FrameworkElement)?.Tag as string;
            // Marked handled even when the Tag matches nothing, so the click never reaches the
            // scheme drawn underneath.
            e.Handled = true;

            // The Tag is either a view group key or a setting key.
            ViewGroupNode group = _tree.Groups.FirstOrDefault(g => g.Key == tag);
            // Group keys are tried first, so a group key equal to a setting key would hide that
            // setting.
            if (group != null)
            {
                group.IsChecked = !group.IsChecked;
                // Opened so the toggled group is visible after clicking its zone.
                _tree.IsExpanded = true;
                return;
            }

            CheckBox chk = CheckOf(tag);
            // A disabled box is left alone, so a click zone cannot change a setting the dialog has
            // turned off.
            if (chk == null || !chk.IsEnabled)
                return;

            // A row is never meant to rest indeterminate, so go straight between True and False.
            chk.IsChecked = chk.IsChecked != true;
        }

        /// <summary>The CheckBox a row's Tag names.</summary>
        CheckBox CheckOf(string setting)
        {
            if (setting == StringTable.StringAt20()) return PurgeCheck;
            if (setting == StringTable.StringAt21()) return DeleteLinksCheck;
            if (setting == StringTable.StringAt24()) return DwgCheck;
            if (setting == StringTable.StringAt25()) return RoomsCheck;
            if (setting == StringTable.StringAt27()) return DeleteAllSheetsCheck;
            if (setting == StringTable.StringAt28()) return EmptySheetsCheck;
            // An unknown or null Tag maps to no box and the click does nothing.
            return null;
        }

        /// <summary>Shows the help text for the link mask.</summary>
        void LinkMaskInfo_Click(object sender, RoutedEventArgs e)
        {
            TelretiaDialog.Message(this, StringTable.StringAt41(), StringTable.StringAt42());
        }

        // TitleBar has to start from WPF's own initialization.
        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Runs after the base call, once the window handle exists.
            ThemeManager.TitleBar(this);
        }
    }
}
