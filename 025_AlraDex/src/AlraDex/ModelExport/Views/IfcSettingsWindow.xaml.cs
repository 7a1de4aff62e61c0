/*
 * Edits a working copy of the caller's IFC settings and writes it back to the caller's object when
 * OK is clicked. The copy is the DataContext for bindings. Four combo boxes are filled with
 * value/label pairs, and their selections are copied into the copy in Ok_Click. Before that, each
 * combo is set to an offered value: version and site are defaulted, space boundaries are clamped
 * and detail is snapped. The browse handlers store chosen paths on the copy and rebind. The rooms
 * note is recalculated on load, on bounds and rooms changes, and after each rebind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core.Themes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Strings;
using ExportCore;
using AlraDex.Core.Views;
using AlraDex.ModelExport.Models;
using Window = System.Windows.Window;

namespace AlraDex.ModelExport.Views
{
    /// <summary>
    /// The IFC parameter dialog. Confirming copies the working values back into the
    /// caller's object; cancelling discards them.
    /// </summary>
    public partial class IfcSettingsWindow
    {
        /// <summary>
        /// The caller's object, which is written only in Ok_Click.
        /// </summary>
        private readonly IfcSettings _orig;
        /// <summary>
        /// The working copy that the bindings edit.
        /// </summary>
        private readonly IfcSettings _s;

        public IfcSettingsWindow(IfcSettings s)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            _orig = s;
            _s = PropertyCopier.CreateCopy(s);
            // Binding to the copy keeps edits off the caller's object until OK.
            DataContext = _s;

            VersionCombo.ItemsSource = new[]
            {
                new { V = StringTable.TextEntry65(), L = StringTable.TextEntry66() },
                new { V = StringTable.TextEntry67(), L = StringTable.TextEntry68() },
                new { V = StringTable.TextEntry69(), L = StringTable.TextEntry70() },
                new { V = StringTable.TextEntry71(), L = StringTable.TextEntry72() },
                new { V = StringTable.TextEntry73(), L = StringTable.TextEntry74() },
                new { V = StringTable.TextEntry75(), L = StringTable.TextEntry76() },
                new { V = StringTable.TextEntry77(), L = StringTable.TextEntry78() },
                new { V = StringTable.TextEntry79(), L = StringTable.TextEntry80() },
                new { V = StringTable.TextEntry81(), L = StringTable.TextEntry82() },
                new { V = StringTable.TextEntry83(), L = StringTable.TextEntry84() },
                new { V = StringTable.TextEntry85(), L = StringTable.TextEntry86() },
                new { V = StringTable.TextEntry87(), L = StringTable.TextEntry88() }
            };
            // SelectedValue reads and writes each item's V member, so the combo exchanges plain
            // strings with the settings.
            VersionCombo.SelectedValuePath = "V";
            // A blank or whitespace version starts on the first entry.
            VersionCombo.SelectedValue = string.IsNullOrWhiteSpace(s.Version) ? StringTable.TextEntry65() : s.Version;

            BoundsCombo.ItemsSource = new[]
            {
                new { V = 0, L = StringTable.TextEntry90() },
                new { V = 1, L = StringTable.TextEntry91() },
                new { V = 2, L = StringTable.TextEntry92() }
            };
            BoundsCombo.SelectedValuePath = "V";
            // Clamps into 0..2, so 5 shows as 2 and -1 shows as 0.
            BoundsCombo.SelectedValue = Math.Max(0, Math.Min(2, s.SpaceBoundaries));

            SiteCombo.ItemsSource = new[]
            {
                new { V = StringTable.TextEntry55(), L = StringTable.TextEntry93() },
                new { V = StringTable.TextEntry56(), L = StringTable.TextEntry94() },
                new { V = StringTable.TextEntry57(), L = StringTable.TextEntry95() },
                new { V = StringTable.TextEntry58(), L = StringTable.TextEntry96() }
            };
            SiteCombo.SelectedValuePath = "V";
            SiteCombo.SelectedValue = string.IsNullOrWhiteSpace(s.SitePlacement) ? StringTable.TextEntry55() : s.SitePlacement;

            DetailCombo.ItemsSource = new[]
            {
                new { V = 0.25, L = StringTable.TextEntry97() },
                new { V = 0.5, L = StringTable.TextEntry98() },
                new { V = 0.75, L = StringTable.TextEntry99() },
                new { V = 1.0, L = StringTable.TextEntry100() }
            };
            DetailCombo.SelectedValuePath = "V";
            // For example, 0.6 is shown as 0.5.
            DetailCombo.SelectedValue = SnapDetail(s.TessellationLevelOfDetail);
            // Sets the note once the window has loaded, so it matches the initial bounds and rooms
            // state.
            Loaded += (sender, args) => ShowRoomsNote();

            // If creating the icon fails, the window still opens, just without the custom icon.
            try { Icon = App.IconFactory.CreateIcon(32); } catch { }
        }

        /// <summary>
        /// TessellationLevelOfDetail can only be one of the four values the combo
        /// offers; anything else snaps to the nearest of them.
        /// </summary>
        private static double SnapDetail(double v)
        {
            // Each threshold is the midpoint between two options, and a tie goes to the lower one:
            // 0.375 gives 0.25, and 0.4 gives 0.5.
            if (v <= 0.375) return 0.25;
            if (v <= 0.625) return 0.5;
            if (v <= 0.875) return 0.75;
            return 1.0;
        }

        /// <summary>
        /// Reads and writes the site combo directly; _s.SitePlacement changes only on OK.
        /// </summary>
        public string Basis
        {
            get { return SiteCombo.SelectedValue as string; }
            set { SiteCombo.SelectedValue = value; }
        }

        public bool BoundsNext
        {
            get { return false; }
            // The getter always returns false, so assigning true acts as a step. It cycles
            // 0→1→2→0, and a non-int selection counts as 0, so it moves to 1.
            set { if (value) BoundsCombo.SelectedValue = ((BoundsCombo.SelectedValue is int v ? v : 0) + 1) % 3; }
        }

        public bool DetailNext
        {
            get { return false; }
            set
            {
                if (!value) return;
                double v = DetailCombo.SelectedValue is double d ? d : .25;
                // 1.0 wraps to .25; otherwise the value moves up one step, so 0.5 becomes 0.75. A
                // missing selection counts as .25 and moves to 0.5.
                DetailCombo.SelectedValue = v >= 1.0 ? .25 : SnapDetail(v + .25);
            }
        }

        /// <summary>
        /// The rooms note shows only while space boundaries are exported and the
        /// rooms option is off.
        /// </summary>
        private void Bounds_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowRoomsNote();
        private void Rooms_Click(object sender, System.Windows.RoutedEventArgs e) => ShowRoomsNote();

        private void ShowRoomsNote()
        {
            // Selection handlers can run before these elements are assigned.
            if (RoomsNote == null || RoomsCheck == null) return;
            int b = BoundsCombo.SelectedValue is int v ? v : 0;
            // IsChecked != true treats an indeterminate (null) check state as unchecked, so the
            // note shows when bounds is 1 or 2.
            RoomsNote.Visibility = (b > 0 && RoomsCheck.IsChecked != true) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The type checks skip null selections, leaving the copy's earlier values in place.
            if (VersionCombo.SelectedValue is string v) _s.Version = v;
            if (BoundsCombo.SelectedValue is int b) _s.SpaceBoundaries = b;
            if (SiteCombo.SelectedValue is string sp) _s.SitePlacement = sp;
            if (DetailCombo.SelectedValue is double d) _s.TessellationLevelOfDetail = d;

            // Runs after the combo values are stored in _s, so the caller also receives them.
            PropertyCopier.CopyProperties(_s, _orig);
            DialogResult = true;
        }

        private void BrowseOwnFolder_Click(object sender, RoutedEventArgs e)
        {
            // A null result means no folder was chosen, and the setting is left unchanged.
            var chosen = FolderPicker.Pick(StringTable.TextEntry101(), _s.OwnFolder);
            if (chosen == null) return;
            _s.OwnFolder = chosen;
            RefreshBindings();
        }

        private void RefreshBindings()
        {
            // The selections are held by the controls and not in _s until OK, so they are saved
            // here and restored after the rebind.
            var v = VersionCombo.SelectedValue;
            var b = BoundsCombo.SelectedValue;
            var sp = SiteCombo.SelectedValue;
            var d = DetailCombo.SelectedValue;
            // Clearing and reassigning the DataContext makes the bindings read values that were
            // assigned directly to _s.
            DataContext = null;
            DataContext = _s;
            VersionCombo.SelectedValue = v;
            BoundsCombo.SelectedValue = b;
            SiteCombo.SelectedValue = sp;
            DetailCombo.SelectedValue = d;
            ShowRoomsNote();
        }

        private void BrowsePsets_Click(object sender, RoutedEventArgs e)
        {
            string f = PickFile(StringTable.TextEntry102());
            if (f == null) return;
            _s.ExportUserDefinedPsetsFileName = f;
            RefreshBindings();
        }

        private void BrowseMapping_Click(object sender, RoutedEventArgs e)
        {
            string f = PickFile(StringTable.TextEntry103());
            if (f == null) return;
            _s.ExportUserDefinedParameterMappingFileName = f;
            RefreshBindings();
        }

        private static string PickFile(string filter)
        {
            // Returns null for any result other than OK; the dialog is disposed when the using
            // block ends.
            using (var d = new System.Windows.Forms.OpenFileDialog { Filter = filter })
                return d.ShowDialog() == System.Windows.Forms.DialogResult.OK ? d.FileName : null;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Called after the base method, when the window handle exists for the title-bar
            // theming.
            ThemeManager.TitleBar(this);
        }
    }
}
