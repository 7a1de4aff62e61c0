using AlraDex.Apartments.ViewModels;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Localization;
using Apartments.Core;
using Autodesk.Revit.UI;
using AlraDex.Apartments.Services;

namespace AlraDex.Apartments.Views
{
    /// <summary>
    /// AlraDex Apartments workspace with two modes: preparation, where the settings and parameters
    /// are configured, and work, where the table, stage panel, card and dock work on the apartment data.
    /// </summary>
    public partial class ApartmentsWindow : Window
    {
        /// <summary>Opens the advanced section the selected stage works with.</summary>
        public static readonly RoutedUICommand OpenSectionCommand = new RoutedUICommand(
            StringTable.GetString392(),
            StringTable.GetString40(),
            typeof(ApartmentsWindow));

        /// <summary>Opens a preparation tab; the parameter is the tab index.</summary>
        public static readonly RoutedUICommand OpenPrepCommand = new RoutedUICommand(
            StringTable.GetString412(),
            StringTable.GetString42(),
            typeof(ApartmentsWindow));

        /// <summary>
        /// Tab indices double as the TabItem Tag strings in the XAML; 0 to 2 are preparation pages,
        /// 3 and up belong to data work.
        /// </summary>
        private const int SettingsTab = 0;
        private const int ParamsTab = 1;
        private const int SourcesTab = 2;
        private const int CheckTab = 3;
        /// <summary>
        /// Tab 6 is the editor, which has no stage of its own; StageOf and TabOf skip it.
        /// </summary>
        private const int EditorTab = 6;
        private const int ClassifyTab = 8;

        private readonly ApartmentsViewModel _vm;
        private bool _opened;
        private bool _prep = false;
        private bool _section;
        /// <summary>
        /// Set while the window itself changes SelectedTab or SelectedStage, so the resulting
        /// PropertyChanged and SelectionChanged events are not taken as user intent.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Last expanded dock height, restored when the dock is reopened; starts equal to the XAML
        /// row height.
        /// </summary>
        private GridLength _dockHeight = new GridLength(200);
        public ApartmentsWindow(UIDocument uidoc)
        {
            AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
            InitializeComponent();
            CommandBindings.Add(new CommandBinding(OpenSectionCommand, OpenSection_Executed, OpenSection_CanExecute));
            CommandBindings.Add(new CommandBinding(OpenPrepCommand, OpenPrep_Executed));

            _vm = new ApartmentsViewModel(uidoc) { OwnerWindow = this };
            _vm.Presets.OwnerWindow = this;
            DataContext = _vm;

            try
            {
                DocTitle.Text = uidoc?.Document?.Title ?? string.Empty;
            }
            catch
            {
                // The title is only a source of context; the window is fine without it.
            }

            // With locked sections the window opens in preparation, and a stage tab left selected
            // is swapped for the settings page the guard asks for.
            _prep = _vm.SectionsLocked;
            if (!_prep)
            {
                SetTab(CheckTab);
            }
            else if (_vm.SelectedTab >= CheckTab)
            {
                SetTab(LockedTab());
            }

            _vm.PropertyChanged += OnModelChanged;
            _vm.Presets.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == StringTable.GetString432())
                {
                    ShowProfile();
                }
            };
            ShowProfile();
            ApplyMode();

            Dock.CollapseRequested += (s, e) => SetDockCollapsed(!Dock.Collapsed);
            WorkBody.SizeChanged += (s, e) => ApplyCardLimit();
            ApplyStageWidth();

            PreviewKeyDown += OnPreviewKeyDown;

            Loaded += (s, e) =>
            {
                // Loaded can fire again if the window is re-parented; the flag keeps the open
                // count and OnWindowLoaded to one call per opening.
                if (_opened) return;
                _opened = true;
                ApartmentsSession.WindowOpened();
                _vm.OnWindowLoaded();
            };

            Closed += (s, e) =>
            {
                if (_opened) ApartmentsSession.WindowClosed();
                _opened = false;
                _vm.TableShown = false;
                _vm.OnWindowClosed();
            };

            try
            {
                Icon = PlanIconFactory.CreatePlanIcon(32);
            }
            catch
            {
                // A failed icon only leaves the title bar plain.
            }
        }

        /// <summary>Keeps the window's mode in step with deliberate changes of the view model.</summary>
        private void OnModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "SelectedTab":
                    if (!_syncing)
                    {
                        FollowTab();
                    }

                    break;
                case "SelectedStage":
                    // Runs even during synced changes, since the column width depends only on the
                    // stage and not on who changed it.
                    ApplyStageWidth();

                    if (!_syncing)
                    {
                        FollowStage();
                    }

                    break;
                case "SectionsLocked":
                    ApplyMode();
                    break;
            }
        }

        /// <summary>A tab change made outside the window moves the window to the matching mode.</summary>
        private void FollowTab()
        {
            var tab = _vm.SelectedTab;
            if (tab < CheckTab)
            {
                // Settings tabs belong to preparation.
                _prep = true;
            }
            else if (tab == EditorTab)
            {
                // The editor, opened from preparation or from work mode, is shown as a section.
                _prep = false;
                _section = true;
            }
            else if (tab == ClassifyTab)
            {
                // In preparation the classify tab is a settings page, so it only selects the
                // classify stage in work mode.
                if (!_prep)
                {
                    SetStage(RemarkStage.Classify);
                }
            }
            else
            {
                // A stage tab switches to work mode and selects its stage.
                _prep = false;
                var stage = StageOf(tab);
                if (stage.HasValue)
                {
                    SetStage(stage.Value);
                }
            }

            ApplyMode();
        }

        /// <summary>Follows a stage change made outside the window, e.g. by the card's buttons.</summary>
        private void FollowStage()
        {
            if (_prep)
            {
                return;
            }

            var tab = TabOf(_vm.SelectedStage);
            if (tab.HasValue)
            {
                SetTab(tab.Value);
            }

            ApplyMode();
        }

        /// <summary>Shows the preparation layout or the work layout, and the editor section when asked.</summary>
        private void ApplyMode()
        {
            // Work layout means neither preparation nor an open section; either of those shows
            // SectionHost instead of the table.
            var work = !_prep && !_section;

            PrepHeader.Visibility = Show(_prep);
            PrepButtons.Visibility = Show(_prep);
            WorkButtons.Visibility = Show(!_prep);
            StageStrip.Visibility = Show(!_prep);
            RunAllButton.Visibility = Show(!_prep);
            SectionBar.Visibility = Show(_section && !_prep);

            WorkBody.Visibility = Show(work);
            SectionHost.Visibility = Show(!work);
            SectionTitle.Text = SectionName(_vm.SelectedTab);

            // Selecting the matching TabItem raises SelectionChanged; the flag stops
            // PrepTabs_SelectionChanged from treating it as a click. Stage tabs have no TabItem,
            // so nothing is selected for them.
            _syncing = true;
            try
            {
                var wanted = _vm.SelectedTab.ToString(CultureInfo.InvariantCulture);
                foreach (var item in PrepTabs.Items)
                {
                    if (item is TabItem tab && Equals(tab.Tag, wanted))
                    {
                        PrepTabs.SelectedItem = tab;
                        break;
                    }
                }
            }
            finally
            {
                _syncing = false;
            }

            // The table is reported as shown only when it is both visible and unlocked, so it does
            // not count as shown behind a section or in preparation.
            _vm.TableShown = work && _vm.SectionsUnlocked;
        }

        /// <summary>Keeps the apartment card below a full-height stage panel from spilling over the dock.</summary>
        private void ApplyCardLimit()
        {
            // Room left for the card once the stage row takes its minimum. Example: body 600,
            // MinHeight 160, top margin 8 gives a limit of 432; a body shorter than 168 clamps the
            // limit to 0.
            var limit = WorkBody.ActualHeight - StageRow.MinHeight - ApartmentCardHost.Margin.Top;
            ApartmentCardHost.MaxHeight = Math.Max(0, limit);
        }

        /// <summary>Gives the numbering stage a wider stage column.</summary>
        private void ApplyStageWidth()
        {
            StageColumn.Width = new GridLength(_vm.SelectedStage == RemarkStage.Numbering ? 420 : 352);
        }

        /// <summary>Returns to the settings pages. With no tab a settings tab stays selected, otherwise the page the guard requires opens.</summary>
        private void OpenPrep(int? tab)
        {
            _prep = true;
            _section = false;

            var wanted = _vm.SelectedTab;
            // Without a requested tab, a settings page or the classify tab already selected stays
            // selected; any stage tab is swapped for the page LockedTab picks.
            var target = tab ?? (wanted < CheckTab || wanted == ClassifyTab ? wanted : LockedTab());
            SetTab(target);
            // SelectedTab reads back differently when the view model rejects the assignment, which
            // is how a refusal shows up here.
            if (_vm.SelectedTab != target)
            {
                // The guard refused the tab, so the parameters page opens instead.
                SetTab(ParamsTab);
            }

            ApplyMode();
        }

        /// <summary>Leaves the settings pages; guarded tabs make it a no-op until the settings are complete.</summary>
        private void ToWork()
        {
            if (_vm.SectionsLocked)
            {
                return;
            }

            _prep = false;
            _section = false;
            // Without a selected stage the check tab opens.
            SetTab(TabOf(_vm.SelectedStage) ?? CheckTab);
            ApplyMode();
        }

        /// <summary>Opens the advanced section of the selected stage; without a stage nothing happens.</summary>
        private void OpenSection()
        {
            var tab = TabOf(_vm.SelectedStage);
            if (!tab.HasValue)
            {
                return;
            }

            _section = true;
            SetTab(tab.Value);
            ApplyMode();
        }

        /// <summary>Returns from the section to the work pane of its stage.</summary>
        private void BackToTable()
        {
            _section = false;
            // The editor tab has no stage, so leaving it goes back to the tab of the selected
            // stage; a stage tab stays as it is.
            if (_vm.SelectedTab == EditorTab)
            {
                SetTab(TabOf(_vm.SelectedStage) ?? CheckTab);
            }

            ApplyMode();
        }

        /// <summary>Picks the settings page the guard requires on the way to data work.</summary>
        private int LockedTab()
        {
            // Missing parameters send the user to the parameters page ahead of the general
            // settings.
            return _vm.MissingCount > 0 ? ParamsTab : SettingsTab;
        }

        /// <summary>Selects a tab without letting the programmatic change turn the window into another mode.</summary>
        private void SetTab(int tab)
        {
            _syncing = true;
            try
            {
                _vm.SelectedTab = tab;
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>Selects a stage without letting the programmatic change turn the window into another mode.</summary>
        private void SetStage(RemarkStage stage)
        {
            _syncing = true;
            try
            {
                _vm.SelectedStage = stage;
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>
        /// TabOf and StageOf must stay inverse for tabs 3, 4, 5, 7 and 8; null means no stage, or a
        /// tab that has no stage.
        /// </summary>
        private static int? TabOf(RemarkStage? stage)
        {
            if (stage.HasValue)
            {
                switch (stage.Value)
                {
                    case RemarkStage.Check: return CheckTab;
                    case RemarkStage.Assembly: return 4;
                    case RemarkStage.Calc: return 5;
                    case RemarkStage.Numbering: return 7;
                    case RemarkStage.Classify: return ClassifyTab;
                }
            }

            return null;
        }

        private static RemarkStage? StageOf(int tab)
        {
            switch (tab)
            {
                case CheckTab: return RemarkStage.Check;
                case 4: return RemarkStage.Assembly;
                case 5: return RemarkStage.Calc;
                case 7: return RemarkStage.Numbering;
                case ClassifyTab: return RemarkStage.Classify;
                default: return null;
            }
        }

        /// <summary>
        /// Titles for the section bar; the literals match the tab constants above.
        /// </summary>
        private static string SectionName(int tab)
        {
            switch (tab)
            {
                case 3: return StringTable.GetString30();
                case 4: return StringTable.GetString3110();
                case 5: return StringTable.GetString32();
                case 6: return StringTable.GetString3310();
                case 7: return StringTable.GetString34();
                case 8: return StringTable.GetString3510();
                default: return string.Empty;
            }
        }

        private static Visibility Show(bool visible)
        {
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Mirrors the selected profile's name in the title bar button, or the default caption without one.</summary>
        private void ShowProfile()
        {
            var name = _vm.Presets.Selected;
            ProfileButton.Content = string.IsNullOrEmpty(name) ? StringTable.GetString374() : StringTable.GetString36() + name;
        }

        /// <summary>Collapses the problem dock to its header, or restores its last height.</summary>
        private void SetDockCollapsed(bool collapsed)
        {
            if (collapsed == Dock.Collapsed)
            {
                return;
            }

            if (collapsed)
            {
                // When the row is already at or below its minimum, the earlier height is kept, so
                // restoring never shrinks the dock to 28.
                _dockHeight = DockRow.ActualHeight > DockRow.MinHeight ? new GridLength(DockRow.ActualHeight) : _dockHeight;
                DockRow.Height = GridLength.Auto;
            }
            else
            {
                DockRow.Height = _dockHeight;
            }

            Dock.Collapsed = collapsed;
            DockSplitter.Visibility = Show(!collapsed);
        }

        /// <summary>Switches between preparation and work.</summary>
        private void Prep_Click(object sender, RoutedEventArgs e)
        {
            if (_prep)
            {
                ToWork();
            }
            else
            {
                OpenPrep(null);
            }
        }

        private void ToWork_Click(object sender, RoutedEventArgs e)
        {
            ToWork();
        }

        private void BackToTable_Click(object sender, RoutedEventArgs e)
        {
            BackToTable();
        }

        /// <summary>Handles tab clicks in preparation mode only; programmatic selections are ignored.</summary>
        private void PrepTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // OriginalSource is checked because SelectionChanged bubbles up from nested selectors
            // such as lists inside a tab.
            if (_syncing || e.OriginalSource != PrepTabs || !_prep)
            {
                return;
            }

            if (PrepTabs.SelectedItem is TabItem tab && int.TryParse(tab.Tag as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
            {
                SetTab(index);
                ApplyMode();
            }
        }

        private void OpenSection_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _vm.SelectedStage.HasValue;
        }

        private void OpenSection_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            OpenSection();
        }

        private void OpenPrep_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The tab index comes as a number or as a numeric string.
            int? tab = null;
            if (e.Parameter is int index)
            {
                tab = index;
            }
            else if (e.Parameter is string text && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                tab = parsed;
            }

            OpenPrep(tab);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With Alt held WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var modifiers = Keyboard.Modifiers;

            if (key == Key.Escape && modifiers == ModifierKeys.None)
            {
                if (ProfilePopup.IsOpen)
                {
                    ProfilePopup.IsOpen = false;
                    e.Handled = true;
                    return;
                }

                // Escape closes the profile popup before it leaves a section, so a single press
                // only ever does one of the two.
                if (_section && !_prep)
                {
                    BackToTable();
                    e.Handled = true;
                }

                return;
            }

            if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && key == Key.E)
            {
                Run(_vm.ReportCommand);
                e.Handled = true;
                return;
            }

            if (modifiers != ModifierKeys.Control)
            {
                return;
            }

            // Ctrl+1 to Ctrl+5 select stages by position; this assumes RemarkStage values 0 to 4
            // are in stage order.
            if ((key >= Key.D1 && key <= Key.D5) || (key >= Key.NumPad1 && key <= Key.NumPad5))
            {
                if (_prep || _vm.SectionsLocked)
                {
                    return;
                }

                // Example: Ctrl+NumPad3 gives NumPad3 - NumPad1 = 2, the third stage.
                var stage = (RemarkStage)(((int)key) - (int)(key >= Key.NumPad1 ? Key.NumPad1 : Key.D1));
                _vm.SelectedStage = stage;
                e.Handled = true;
                return;
            }

            if (key == Key.Return)
            {
                if (_prep)
                {
                    return;
                }

                Run(MainCommand(_vm.SelectedStage));
                e.Handled = true;
            }
            else if (key == Key.P)
            {
                if (_prep)
                {
                    ToWork();
                }
                else
                {
                    OpenPrep(null);
                }

                e.Handled = true;
            }
            else if (key == Key.F && !_prep && !_section && !_vm.SectionsLocked)
            {
                Table.FocusSearch();
                e.Handled = true;
            }
        }

        private ICommand MainCommand(RemarkStage? stage)
        {
            if (stage.HasValue)
            {
                switch (stage.Value)
                {
                    case RemarkStage.Check: return _vm.CheckCommand;
                    case RemarkStage.Assembly: return _vm.AssembleCommand;
                    case RemarkStage.Calc: return _vm.CalculateCommand;
                    case RemarkStage.Numbering: return _vm.ApplyNumbersCommand;
                    case RemarkStage.Classify: return _vm.ApplyClassifyCommand;
                }
            }

            return null;
        }

        /// <summary>
        /// A null command means no stage is selected; commands that cannot run are skipped without
        /// any message.
        /// </summary>
        private static void Run(ICommand command)
        {
            if (command != null && command.CanExecute(null))
            {
                command.Execute(null);
            }
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            AlraDex.Core.Themes.ThemeManager.TitleBar(this);
        }
    }
}
