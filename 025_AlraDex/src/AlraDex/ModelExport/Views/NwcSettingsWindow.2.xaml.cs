/*
 * Edits a copy of the NWC export settings in a dialog and passes the copy and the caller's object
 * to PropertyCloner.CopyProperties only when OK is pressed. The constructor binds the clone as
 * DataContext but fills the parameter combo, the coordinate combo and the faceting box by hand.
 * Ok_Click reads those controls back and clamps the faceting factor. Clicks on tagged zones toggle
 * the matching checkbox or the coordinate choice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using App;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using AlraDex.ModelExport.Models;

namespace AlraDex.ModelExport.Views
{
    public partial class NwcSettingsWindow : Window
    {
        private readonly NwcSettings _orig;
        /// <summary>
        /// All bindings and handlers edit _s; _orig is touched only in Ok_Click.
        /// </summary>
        private readonly NwcSettings _s;

        public NwcSettingsWindow(NwcSettings s, bool linksRemoved = false, bool linksClosed = false)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();

            _orig = s;
            _s = PropertyCloner.Clone(s);
            DataContext = _s;

            ParamsCombo.ItemsSource = new[]
            {
                new LabeledValue<string>(NwcSettings.ParamsClassified, "Classified"),
                new LabeledValue<string>(NwcSettings.ParamsNative, "Native"),
                new LabeledValue<string>(NwcSettings.ParamsBoth, "Both")
            };
            ParamsCombo.SelectedValuePath = "V";
            // A blank Parameters falls back to Classified, the same fallback CoerceString applies
            // on OK.
            ParamsCombo.SelectedValue = string.IsNullOrWhiteSpace(s.Parameters) ? NwcSettings.ParamsClassified : s.Parameters;

            CoordsCombo.ItemsSource = new[]
            {
                new LabeledValue<bool>(true, "Shared"),
                new LabeledValue<bool>(false, "Internal")
            };
            CoordsCombo.SelectedValuePath = "V";
            CoordsCombo.SelectedValue = s.CoordinatesShared;

            // Invariant culture shows 1.5 rather than 1,5, matching the parse in Ok_Click.
            FacetBox.Text = s.FacetingFactor.ToString(CultureInfo.InvariantCulture);

            Picture.LinksRemoved = linksRemoved;
            // Removed wins: if both flags are true, only LinksRemoved is set and the removed
            // tooltip is used.
            Picture.LinksClosed = linksClosed && !linksRemoved;
            string linkTip = linksRemoved
                ? "Links are removed in alradex conversion"
                : linksClosed ? "No files on this computer" : null;
            if (linkTip != null)
            {
                LinksCheck.ToolTip = linkTip;
                LinksZone.ToolTip = linkTip;
                LinksZone.IsEnabled = false;
                // Without this, the disabled zone would not show its tooltip.
                System.Windows.Controls.ToolTipService.SetShowOnDisabled(LinksZone, true);
            }

            // If icon creation fails, the window keeps its default icon.
            try { Icon = IconFactory.CreateIcon(32); }
            catch { }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            _s.Parameters = CoerceString(ParamsCombo.SelectedValue, NwcSettings.ParamsClassified);
            // A null or non-bool selection counts as Internal (false).
            _s.CoordinatesShared = CoordsCombo.SelectedValue is bool b && b;

            double f;
            // The comma is replaced so "2,5" parses as 2.5; unparsable text leaves the factor
            // unchanged, and the clamp turns 20 into 15 and 0 into 0.01.
            if (double.TryParse((FacetBox.Text ?? "").Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                _s.FacetingFactor = Math.Max(0.01, Math.Min(15, f));

            PropertyCloner.CopyProperties(_s, _orig);
            DialogResult = true;
        }

        private void BrowseOwnFolder_Click(object sender, RoutedEventArgs e)
        {
            string f = FolderPicker.Pick("alradex file destination", _s.OwnFolder);
            if (f == null) return;
            _s.OwnFolder = f;
            // The hand-set controls are saved so the user's unsaved choices survive the rebind
            // below.
            var p = ParamsCombo.SelectedValue;
            var c = CoordsCombo.SelectedValue;
            string facet = FacetBox.Text;
            // Setting null first forces bindings to re-read _s, including the new OwnFolder, even
            // though the same object is reassigned.
            DataContext = null;
            DataContext = _s;
            ParamsCombo.SelectedValue = p;
            CoordsCombo.SelectedValue = c;
            FacetBox.Text = facet;
        }

        private void Zone_Down(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            string zone = fe != null ? fe.Tag as string : null;
            // The click is consumed even when the tag matches no zone.
            e.Handled = true;

            if (zone == "Coords")
            {
                // A non-bool value counts as false, so it toggles to true.
                CoordsCombo.SelectedValue = !(CoordsCombo.SelectedValue is bool b && b);
                return;
            }
            var cb = CheckOf(zone);
            // Disabled checkboxes, such as Links when links are removed or closed, are not
            // toggled; an indeterminate state counts as unchecked.
            if (cb != null && cb.IsEnabled)
                cb.IsChecked = !(cb.IsChecked.GetValueOrDefault());
        }

        /// <summary>
        /// Maps a zone's Tag to its checkbox; an unknown or null tag gives null.
        /// </summary>
        private System.Windows.Controls.CheckBox CheckOf(string zone)
        {
            switch (zone)
            {
                case "Subfolder": return SubfolderCheck;
                case "OwnFolder": return OwnFolderCheck;
                case "Cad": return CadCheck;
                case "ScopeView": return ScopeViewCheck;
                case "WholeBuilding": return WholeCheck;
                case "Rooms": return RoomsCheck;
                case "Parts": return PartsCheck;
                case "Levels": return LevelsCheck;
                case "Links": return LinksCheck;
                default: return null;
            }
        }

        private static string CoerceString(object value, string fallback)
        {
            var str = value as string;
            return str == null || string.IsNullOrWhiteSpace(str) ? fallback : str;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The title bar is themed here because the native window exists only from this point.
            ThemeManager.TitleBar(this);
        }
    }
}
