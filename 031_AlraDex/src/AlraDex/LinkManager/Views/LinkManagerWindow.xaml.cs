/*
 * Two themed WPF dialogs for the Link Manager. LinkManagerWindow binds its view model, registers
 * itself as the view model's owner window and reports its closing back to it. RepathSourceWindow
 * asks whether to repath from the server link or a downloaded copy, optionally with a placement
 * dropdown. Each dropdown entry pairs a Revit ImportPlacement with a CacheSource, and changing the
 * selection writes that CacheSource to PlacementPlan.Way. Both windows set their icon on a
 * best-effort basis and apply the ThemeManager title bar once their native handle exists.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AlraDex.Core.Themes;
using App.Caching;
using AlraDex.LinkManager.Assets;
using AlraDex.LinkManager.ViewModels;
using ImportPlacement = Autodesk.Revit.DB.ImportPlacement;

namespace AlraDex.LinkManager.Views
{
    /// <summary>The reskinned Link Manager window (new look and feel).</summary>
    public partial class LinkManagerWindow : Window
    {
        public LinkManagerWindow(LinkManagerViewModel vm)
        {
            // Runs before InitializeComponent, so theme setup is done before the XAML is built.
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            DataContext = vm;
            vm.OwnerWindow = this;
            // Runs on every close, whatever the button or path, so the view model stops checking
            // link files once the window is gone.
            Closed += (s, e) => vm.WindowClosed();
            // If icon creation throws, the exception is swallowed and the window keeps its default
            // icon.
            try { Icon = LinkManagerIcon.Create(32); } catch { }
        }

        #region Dark chrome / dark title bar (shared ThemeManager pipeline)

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Applied here rather than in the constructor because a WPF window's native handle
            // only exists from OnSourceInitialized on.
            ThemeManager.TitleBar(this);
        }

        #endregion
    }

    /// <summary>The themed "Repath into the Link Manager" source chooser
    /// (server link vs downloaded copy) — Server / Local / Cancel.</summary>
    public partial class RepathSourceWindow : Window
    {
        /// <summary>The user's choice: <c>Server</c> or <c>Local</c>.</summary>
        public RepathSource Result { get; private set; }

        /// <param name="showPlacement">Show the "New links are placed"
        /// choice.</param>
        public RepathSourceWindow(string message, bool showPlacement)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            MessageText.Text = message;
            if (showPlacement)
            {
                PlacementPanel.Visibility = Visibility.Visible;
                // Shared is listed first, so index 0 makes it the default choice.
                PlacementCombo.ItemsSource = new[]
                {
                    new PlacementOption(StringTable.GetString8(), ImportPlacement.Shared,
                            CacheSource.Shared),
                    new PlacementOption(StringTable.GetString9(), ImportPlacement.Origin,
                            CacheSource.Origin),
                };
                PlacementCombo.SelectedIndex = 0;
            }
            try { Icon = LinkManagerIcon.Create(32); } catch { }
        }

        /// <summary>The shared/origin placement the user chose.</summary>
        public ImportPlacement Placement
        {
            get
            {
                // When the placement panel is hidden, the combo has no items or selection, so this
                // falls back to Origin.
                return PlacementCombo.SelectedItem is PlacementOption item
                    ? item.Value : ImportPlacement.Origin;
            }
        }

        /// <summary>The placement scheme's way; setting it selects the matching
        /// dropdown entry.</summary>
        public CacheSource Way
        {
            // Reads PlacementPlan.Way rather than the combo, so it reflects that value even when
            // the dropdown was never shown.
            get { return PlacementPlan.Way; }
            set
            {
                // ItemsSource is null when showPlacement was false, so the null-conditional makes
                // the setter a no-op. A value with no matching entry also leaves the selection
                // unchanged.
                var item = (PlacementCombo.ItemsSource as PlacementOption[])
                        ?.FirstOrDefault(i => i.Way == value);
                if (item != null)
                    PlacementCombo.SelectedItem = item;
            }
        }

        /// <summary>Flips the fallback sentence in lock-step with the dropdown.</summary>
        private void PlacementCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!(PlacementCombo.SelectedItem is PlacementOption item))
                return;
            PlacementPlan.Way = item.Way;
            // The fallback sentence is hidden for Origin and shown for Shared.
            FallbackText.Visibility = item.Way == CacheSource.Origin
                    ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// ToString returns Label, so the combo can show each entry's text without an item
        /// template.
        /// </summary>
        private sealed class PlacementOption
        {
            public string Label { get; }
            public ImportPlacement Value { get; }
            public CacheSource Way { get; }
            public PlacementOption(string label, ImportPlacement value, CacheSource way)
            {
                Label = label;
                Value = value;
                Way = way;
            }
            public override string ToString() => Label;
        }

        private void Server_Click(object sender, RoutedEventArgs e)
        {
            Result = RepathSource.Server;
            // Setting DialogResult closes the dialog and makes ShowDialog return true. Cancel
            // leaves Result at its default, so Result should only be read after a true return.
            DialogResult = true;
        }

        private void Local_Click(object sender, RoutedEventArgs e)
        {
            Result = RepathSource.Local;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        #region Dark chrome / dark title bar (shared ThemeManager pipeline)

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }

        #endregion
    }
}
