/*
 * A dialog that edits a copy of an NwcSettings object and writes the copy back to the caller's
 * instance only when OK is clicked. The constructor copies the settings and binds the copy as
 * DataContext. It also fills both combos with labelled values and shows the faceting factor as
 * invariant text. It disables the links zone, with a tooltip, when links are removed or closed.
 * Clicking a zone flips its matching checkbox or the coordinates choice. Ok_Click reads the combos
 * and text box, clamps the factor and copies everything back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Strings;
using ExportCore;
using App;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using AlraDex.ModelExport.Models;

namespace AlraDex.ModelExport.Views
{
    public partial class NwcSettingsWindow : Window
    {
        /// <summary>
        /// The caller's instance; it is only written by Ok_Click, so cancelling leaves it
        /// unchanged.
        /// </summary>
        private readonly NwcSettings _orig;
        private readonly NwcSettings _s;

        public NwcSettingsWindow(NwcSettings s, bool linksRemoved = false, bool linksClosed = false)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            _orig = s;
            // Bindings edit this copy, so nothing reaches the caller before OK.
            _s = PropertyCopier.CreateCopy<NwcSettings>(s);
            DataContext = _s;

            ParamsCombo.ItemsSource = new[]
            {
                new LabeledValue<string>(StringTable.TextEntry124(), StringTable.TextEntry125()),
                new LabeledValue<string>(StringTable.TextEntry126(), StringTable.TextEntry127()),
                new LabeledValue<string>(StringTable.TextEntry128(), StringTable.TextEntry90())
            };
            ParamsCombo.SelectedValuePath = StringTable.TextEntry89();
            // Blank or whitespace parameters select the first item's value.
            ParamsCombo.SelectedValue = string.IsNullOrWhiteSpace(s.Parameters)
                ? StringTable.TextEntry124() : s.Parameters;

            CoordsCombo.ItemsSource = new[]
            {
                new LabeledValue<bool>(true, StringTable.TextEntry129()),
                new LabeledValue<bool>(false, StringTable.TextEntry130())
            };
            CoordsCombo.SelectedValuePath = StringTable.TextEntry89();
            CoordsCombo.SelectedValue = s.CoordinatesShared;

            // Invariant formatting keeps '.' as the separator, matching the parse in Ok_Click.
            FacetBox.Text = s.FacetingFactor.ToString(CultureInfo.InvariantCulture);

            Picture.LinksRemoved = linksRemoved;
            // Removed wins: when both flags are true, only LinksRemoved is set.
            Picture.LinksClosed = !linksRemoved && linksClosed;
            var tip = linksRemoved ? StringTable.TextEntry132()
                : linksClosed ? StringTable.TextEntry131() : null;
            // With neither flag the tip is null, so the zone stays enabled.
            if (tip != null)
            {
                LinksCheck.ToolTip = tip;
                LinksZone.ToolTip = tip;
                LinksZone.IsEnabled = false;
                // WPF hides tooltips on disabled elements unless this is set.
                ToolTipService.SetShowOnDisabled(LinksZone, true);
            }

            // If icon creation throws, the window keeps its default icon.
            try { Icon = App.IconFactory.CreateIcon(32); } catch { }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            _s.Parameters = CoerceString(ParamsCombo.SelectedValue,
                StringTable.TextEntry124());
            // A null or non-bool selection gives false.
            _s.CoordinatesShared =
                CoordsCombo.SelectedValue is bool b && b;
            // A comma is swapped for '.', so "0,5" parses as 0.5. If parsing fails, the copy keeps
            // its earlier factor.
            if (double.TryParse((FacetBox.Text ?? StringTable.TextEntry112()).Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var fac))
            {
                // Clamps to 0.01..15, for example 20 becomes 15, 0 becomes 0.01, and 0.5 stays
                // 0.5.
                _s.FacetingFactor = Math.Max(0.01, Math.Min(15, fac));
            }
            PropertyCopier.CopyProperties(_s, _orig);
            DialogResult = true;
        }

        private void BrowseOwnFolder_Click(object sender, RoutedEventArgs e)
        {
            var p = FolderPicker.Pick(StringTable.TextEntry133(), _s.OwnFolder);
            if (p == null) return;
            _s.OwnFolder = p;
            // Setting DataContext to null and back makes the bindings re-read _s and show the new
            // OwnFolder. These three values are saved first and restored afterwards, so the user's
            // unsaved choices survive.
            var pv = ParamsCombo.SelectedValue;
            var cv = CoordsCombo.SelectedValue;
            var fv = FacetBox.Text;
            DataContext = null;
            DataContext = _s;
            ParamsCombo.SelectedValue = pv;
            CoordsCombo.SelectedValue = cv;
            FacetBox.Text = fv;
        }

        private void Zone_Down(object sender, MouseButtonEventArgs e)
        {
            var zone = (sender as FrameworkElement)?.Tag as string;
            e.Handled = true;

            if (zone == "Coordinates")
            {
                // A null selection counts as false, so the first click selects true.
                CoordsCombo.SelectedValue = !((CoordsCombo.SelectedValue as bool?)
                    ?? false);
                return;
            }
            var c = CheckOf(zone);
            // Disabled checkboxes are left unchanged.
            if (c != null && c.IsEnabled) c.IsChecked = !(c.IsChecked ?? false);
        }

        private CheckBox CheckOf(string zone)
        {
            switch (zone)
            {
                case "Subfolder": return SubfolderCheck;
                case "OwnFolder": return OwnFolderCheck;
                case "Cad": return CadCheck;
                case "ScopeView": return ScopeViewCheck;
                case "Whole": return WholeCheck;
                case "Rooms": return RoomsCheck;
                case "Parts": return PartsCheck;
                case "Points": return LevelsCheck;
                case "Links": return LinksCheck;
            }
            // An unknown or missing tag gives null, so the click only marks the event handled.
            return null;
        }

        private static string CoerceString(object value, string fallback)
        {
            // For example, "  " or a non-string value returns the fallback.
            return value is string s && !string.IsNullOrWhiteSpace(s) ? s : fallback;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }
    }
}
