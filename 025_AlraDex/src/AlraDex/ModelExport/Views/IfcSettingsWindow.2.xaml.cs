/*
 * Lets the user edit a copy of an IfcSettings object in a themed dialog, and writes that copy back
 * onto the caller's object only when OK is pressed. The constructor clones the settings and binds
 * the clone as DataContext. It also fills four combo boxes with value and label pairs whose
 * selections are held outside the binding. Ok_Click moves those selections into the clone before
 * copying the clone onto the original, while the browse handlers write picked paths straight into
 * the clone and then rebind. ShowRoomsNote ties a note's visibility to the boundaries choice and
 * the rooms check box, and it runs on load, on boundary changes and on rooms clicks.
 */
using App;
using App.Strings;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using AlraDex.ModelExport.Models;
using System;
using System.Windows;
using System.Windows.Controls;

namespace AlraDex.ModelExport.Views
{
    public partial class IfcSettingsWindow : Window
    {
//================================================== CONSTRUCTOR
        public IfcSettingsWindow(IfcSettings s)
        {
            // Theme setup runs before InitializeComponent, so it is already in place when the XAML
            // is loaded.
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            _orig = s;
            // All editing goes to this clone, and _orig stays untouched unless Ok_Click copies the
            // clone back, so leaving the dialog without OK discards the edits.
            _s = PropertyCloner.Clone(s);
            DataContext = _s;

            VersionCombo.ItemsSource = new[]
                {
                    new LabeledValue<string>(StringTable.StringAt65(), StringTable.StringAt66()),
                    new LabeledValue<string>(StringTable.StringAt67(), StringTable.StringAt68()),
                    new LabeledValue<string>(StringTable.StringAt69(), StringTable.StringAt70()),
                    new LabeledValue<string>(StringTable.StringAt71(), StringTable.StringAt72()),
                    new LabeledValue<string>(StringTable.StringAt73(), StringTable.StringAt74()),
                    new LabeledValue<string>(StringTable.StringAt75(), StringTable.StringAt76()),
                    new LabeledValue<string>(StringTable.StringAt77(), StringTable.StringAt78()),
                    new LabeledValue<string>(StringTable.StringAt79(), StringTable.StringAt80()),
                    new LabeledValue<string>(StringTable.StringAt81(), StringTable.StringAt82()),
                    new LabeledValue<string>(StringTable.StringAt83(), StringTable.StringAt84()),
                    new LabeledValue<string>(StringTable.StringAt85(), StringTable.StringAt86()),
                    new LabeledValue<string>(StringTable.StringAt87(), StringTable.StringAt88()),
                };
            VersionCombo.SelectedValuePath = StringTable.StringAt89();
            // A blank Version falls back to the value of the first entry in the list above.
            VersionCombo.SelectedValue     = string.IsNullOrWhiteSpace(s.Version) ? StringTable.StringAt65() : s.Version;

            BoundsCombo.ItemsSource = new[]
            {
                new LabeledValue<int>(0, StringTable.StringAt90()),
                new LabeledValue<int>(1, StringTable.StringAt91()),
                new LabeledValue<int>(2, StringTable.StringAt92()),
            };
            BoundsCombo.SelectedValuePath = StringTable.StringAt89();
            // Clamped into 0..2 so the selection matches one of the three entries: 5 becomes 2 and
            // -1 becomes 0.
            BoundsCombo.SelectedValue = Math.Max(0, Math.Min(2, s.SpaceBoundaries));

            SiteCombo.ItemsSource = new[]
            {
                new LabeledValue<string>(StringTable.StringAt55(), StringTable.StringAt93()),
                new LabeledValue<string>(StringTable.StringAt56(), StringTable.StringAt94()),
                new LabeledValue<string>(StringTable.StringAt57(), StringTable.StringAt95()),
                new LabeledValue<string>(StringTable.StringAt58(), StringTable.StringAt96()),
            };
            SiteCombo.SelectedValuePath = StringTable.StringAt89();
            // A blank placement falls back to the value of the first entry in the list above.
            SiteCombo.SelectedValue = string.IsNullOrWhiteSpace(s.SitePlacement) ? StringTable.StringAt55() : s.SitePlacement;

            DetailCombo.ItemsSource = new[]
            {
                new LabeledValue<double>(0.25, StringTable.StringAt97()),
                new LabeledValue<double>(0.50, StringTable.StringAt98()),
                new LabeledValue<double>(0.75, StringTable.StringAt99()),
                new LabeledValue<double>(1.00, StringTable.StringAt100()),
            };
            DetailCombo.SelectedValuePath = StringTable.StringAt89();
            // snap a value off the menu to the nearest step on it
            DetailCombo.SelectedValue = SnapDetail(s.TessellationLevelOfDetail);

            // Sets the note's starting visibility once the window has loaded, after the combos
            // hold their initial selections.
            Loaded += (sender, args) => ShowRoomsNote();

            try
            {
                // Any exception from the icon factory is swallowed, so the dialog still opens.
                Icon = IconFactory.CreateIcon(32);
            }
            catch
            {
                // keep the default application icon
            }
        }

//======================================================================
        private static double SnapDetail(double v)
        {
            // Cut points lie halfway between neighbouring steps: 0.4 gives 0.50, 0.375 gives 0.25
            // and 0.9 gives 1.00, while zero or negative input gives 0.25.
            if (v <= 0.375) return 0.25;
            if (v <= 0.625) return 0.50;
            if (v <= 0.875) return 0.75;
            return 1.00;
        }

//======================================================================
        public string Basis
        {
            // Reads and writes the site combo's selection directly; _s only receives it when
            // Ok_Click runs.
            get { return SiteCombo.SelectedValue as string; }
            set { SiteCombo.SelectedValue = value; }
        }

//======================================================================
        public bool BoundsNext
        {
            get { return false; }
            // Setting true advances the boundaries choice cyclically: 0 to 1, 1 to 2 and 2 back to
            // 0, and no selection counts as 0, so it goes to 1. Reading always returns false, and
            // setting false does nothing.
            set { if (value) BoundsCombo.SelectedValue = ((BoundsCombo.SelectedValue as int? ?? 0) + 1) % 3; }
        }

//======================================================================
        public bool DetailNext
        {
            // Setting true steps the detail level by 0.25 and wraps: 0.25 to 0.50, 0.75 to 1.00
            // and 1.00 back to 0.25, while no selection starts from 0.25 and goes to 0.50. The sum
            // is snapped so it equals a menu entry exactly.
            set { if (value) DetailCombo.SelectedValue = ((DetailCombo.SelectedValue as double? ?? 0.25) >= 1.00 ? 0.25 : SnapDetail((DetailCombo.SelectedValue as double? ?? 0.25) + 0.25)); }
            get { return false; }
        }

//======================================================================
        private void Bounds_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowRoomsNote();
        }

//======================================================================
        private void Rooms_Click(object sender, RoutedEventArgs e)
        {
            ShowRoomsNote();
        }

//======================================================================
        private void ShowRoomsNote()
        {
            // Returns without change while either named element is still unassigned.
            if (RoomsNote == null || RoomsCheck == null) return;
            var boundsCol = (BoundsCombo.SelectedValue as int? ?? 0 | 0);
            // The note shows only when a boundaries option other than value 0 is chosen and the
            // rooms box is not checked; an indeterminate box counts as unchecked.
            RoomsNote.Visibility = boundsCol > 0 && RoomsCheck.IsChecked != true
                ? Visibility.Visible : Visibility.Collapsed;
        }

//======================================================================
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Each combo value is copied only when it holds the expected type, so an empty
            // selection keeps the clone's existing value.
            if (VersionCombo.SelectedValue is string v) _s.Version = v;
            if (BoundsCombo.SelectedValue is int col) _s.SpaceBoundaries = col;
            if (SiteCombo.SelectedValue is string site) _s.SitePlacement = site;
            if (DetailCombo.SelectedValue is double lod) _s.TessellationLevelOfDetail = lod;
            // Copies the clone onto the caller's object; setting DialogResult afterwards closes
            // the dialog with a true result.
            PropertyCloner.CopyProperties(_s, _orig);
            DialogResult = true;
        }

//======================================================================
        private void BrowseOwnFolder_Click(object sender, RoutedEventArgs e)
        {
            var folder = FolderPicker.Pick(StringTable.StringAt101(), _s.OwnFolder);
            // A null result ends the handler without touching the settings.
            if (folder == null) return;
            _s.OwnFolder = folder;
            RefreshBindings();
        }

//======================================================================
        private void RefreshBindings()
        {
            // The four combo selections are saved before the rebind and restored after it, so the
            // user's pending choices survive whatever the rebind does to them.
            var v = VersionCombo.SelectedValue;
            var col = BoundsCombo.SelectedValue;
            var site = SiteCombo.SelectedValue;
            var lod = DetailCombo.SelectedValue;
            // Clearing and resetting DataContext makes every binding re-read _s, so a path written
            // straight into _s shows up in the form.
            DataContext = null;
            DataContext = _s;
            VersionCombo.SelectedValue = v;
            BoundsCombo.SelectedValue = col;
            SiteCombo.SelectedValue = site;
            DetailCombo.SelectedValue = lod;
            ShowRoomsNote();
        }

//======================================================================
        private void BrowsePsets_Click(object sender, RoutedEventArgs e)
        {
            var file = PickFile(StringTable.StringAt102());
            if (file == null) return;
            _s.ExportUserDefinedPsetsFileName = file;
            RefreshBindings();
        }

//======================================================================
        private void BrowseMapping_Click(object sender, RoutedEventArgs e)
        {
            var file = PickFile(StringTable.StringAt103());
            if (file == null) return;
            _s.ExportUserDefinedParameterMappingFileName = file;
            RefreshBindings();
        }

//======================================================================
        private static string PickFile(string filter)
        {
            // The Windows Forms dialog is disposed by the using block; the method returns the
            // chosen path on OK and null on any other result.
            using (var dlg = new System.Windows.Forms.OpenFileDialog())
            {
                dlg.Filter = filter;
                return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK
                    ? dlg.FileName : null;
            }
        }

//==================================================
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Title bar theming is applied here, once the window has its native handle, rather
            // than in the constructor.
            ThemeManager.TitleBar(this);
        }

//================================================== Private fields
        private readonly IfcSettings _orig;
        /// <summary>
        /// _s is the working copy bound as DataContext and filled by the browse handlers and
        /// Ok_Click, while _orig is written only in Ok_Click.
        /// </summary>
        private readonly IfcSettings _s;
    }
}
