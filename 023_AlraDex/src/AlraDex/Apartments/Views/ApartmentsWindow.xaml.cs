/*
 * Code-behind for the apartments window, which switches between preparation tabs, work mode
 * (table, card and stage strip) and an opened section. The mode lives in _prep and _section. The
 * view model holds SelectedTab and SelectedStage, and a change to either is mirrored onto the
 * other through TabOf and StageOf. Writes made from here go through SetTab and SetStage, which
 * raise _syncing so OnModelChanged and PrepTabs_SelectionChanged ignore the echo. The transitions
 * end in ApplyMode, which sets panel visibility, selects the matching prep tab and decides
 * TableShown. Buttons, routed commands and the PreviewKeyDown handler all feed into the same few
 * transitions.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ApartmentImport;
using ApartmentRooms;
using Autodesk.Revit.UI;
using AlraDex.Apartments.Services;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views
{
    /// <summary>Реестр квартир — единое окно: работа (таблица + карточка) и подготовка по шагам.</summary>
    public partial class ApartmentsWindow : Window
    {
        /// <summary>
        /// Enabled only while a stage is selected; see OpenSection_CanExecute.
        /// </summary>
        public static readonly RoutedUICommand OpenSectionCommand = new(
            "Открыть раздел", nameof(OpenSectionCommand), typeof(ApartmentsWindow));

        /// <summary>Открыть шаг подготовки; параметр команды — индекс вкладки.</summary>
        public static readonly RoutedUICommand OpenPrepCommand = new(
            "К параметру", nameof(OpenPrepCommand), typeof(ApartmentsWindow));

        // Индексы вкладок TabControl (порядок вкладок в XAML).
        private const int SettingsTab = 0;
        private const int ParamsTab = 1;
        private const int SourcesTab = 2;
        /// <summary>
        /// Tabs below CheckTab are preparation. From CheckTab up, TabOf and StageOf map 3 Check, 4
        /// Assembly, 5 Calc, 7 Numbering and 8 Classify, and tab 6 is the editor, which has no
        /// stage.
        /// </summary>
        private const int CheckTab = 3;
        private const int EditorTab = 6;
        private const int ClassifyTab = 8;

        private readonly ApartmentViewModel _vm;
        /// <summary>
        /// _opened pairs BeginWindow with EndWindow. _prep and _section hold the mode. _syncing is
        /// raised while this code writes the view model or the prep tabs, so the resulting change
        /// notifications are ignored.
        /// </summary>
        private bool _opened, _prep, _section, _syncing;
        /// <summary>
        /// The last expanded dock height, restored on expand. It stays at 200 until the first
        /// collapse records a larger one.
        /// </summary>
        private GridLength _dockHeight = new(200);

        public ApartmentsWindow(UIDocument uidoc)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            CommandBindings.Add(new CommandBinding(OpenSectionCommand, OpenSection_Executed, OpenSection_CanExecute));
            CommandBindings.Add(new CommandBinding(OpenPrepCommand, OpenPrep_Executed));

            _vm = new ApartmentViewModel(uidoc) { OwnerWindow = this };
            _vm.Presets.OwnerWindow = this;
            DataContext = _vm;

            try { DocTitle.Text = uidoc?.Document?.Title ?? string.Empty; }
            catch { /* Документ мог закрыться до открытия окна. */ }

            // Starting mode: with sections unlocked the window opens in work mode on the Check
            // tab. When locked, it stays in preparation and a saved work tab is replaced by
            // LockedTab. This runs before the PropertyChanged subscription below.
            _prep = _vm.SectionsLocked;
            if (!_prep) SetTab(CheckTab);
            else if (_vm.SelectedTab >= CheckTab) SetTab(LockedTab());

            _vm.PropertyChanged += OnModelChanged;
            _vm.Presets.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(_vm.Presets.Selected)) ShowProfile(); };
            ShowProfile();
            ApplyMode();

            Dock.CollapseRequested += (_, _) => SetDockCollapsed(!Dock.Collapsed);
            // Recomputed on every resize so the card never overlaps the stage panel's minimum
            // height.
            WorkBody.SizeChanged += (_, _) => ApplyCardLimit();
            ApplyStageWidth();
            PreviewKeyDown += OnPreviewKeyDown;

            Loaded += (_, _) =>
            {
                if (_opened) return;
                _opened = true;
                UpdaterHost.BeginWindow();
                _vm.Start();
            };

            ContentRendered += (_, _) => _vm.Start2();

            Closed += (_, _) =>
            {
                if (_opened) UpdaterHost.EndWindow();
                _opened = false;
                // TableShown is cleared before Stop, so the table is no longer marked visible when
                // the view model stops.
                _vm.TableShown = false;
                _vm.Stop();
            };

            try { Icon = AppIconLoader.Load(32); } catch { /* иконка окна не обязательна */ }
        }

        /// <summary>Реагирует на смену шага или вкладки, чтобы UI только следовал за моделью.</summary>
        private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_vm.SelectedTab))
            {
                // Ignores echoes of SetTab, so a tab change triggered here does not re-run
                // FollowTab.
                if (_syncing) return;
                FollowTab();
            }
            else if (e.PropertyName == nameof(_vm.SelectedStage))
            {
                // The width follows the stage however it changed, so this runs before the echo
                // check.
                ApplyStageWidth();
                if (_syncing) return;
                FollowStage();
            }
            else if (e.PropertyName == nameof(_vm.SectionsLocked))
            {
                // A lock change can switch TableShown and the prep controls, so visibility is
                // recomputed.
                ApplyMode();
            }
        }

        /// <summary>Выбранная вкладка влечёт нужный режим.</summary>
        private void FollowTab()
        {
            int tab = _vm.SelectedTab;
            // Tab 0–2 enters preparation. The editor opens as a section. Classify keeps the
            // current mode. Any other tab enters work mode and moves the stage. For example, tab 5
            // selects Calc, while an unmapped index leaves the stage unchanged.
            if (tab < CheckTab)
            {
                _prep = true;
            }
            else if (tab == EditorTab)
            {
                // The editor tab opens as a section, from preparation or from work mode.
                _prep = false;
                _section = true;
            }
            else if (tab == ClassifyTab)
            {
                // Classify also counts as a preparation tab (see OpenPrep), so in preparation the
                // stage is left alone.
                if (!_prep) SetStage(RemarkStage.Classify);
            }
            else
            {
                _prep = false;
                RemarkStage? stage = StageOf(tab);
                if (stage is { } s) SetStage(s);
            }
            ApplyMode();
        }

        /// <summary>Выбранный шаг влечёт вкладку; в подготовке ничего не меняется.</summary>
        private void FollowStage()
        {
            // In preparation the tab belongs to the prep steps, so a stage change does not move
            // it.
            if (_prep) return;
            int? tab = TabOf(_vm.SelectedStage);
            if (tab is { } t) SetTab(t);
            ApplyMode();
        }

        /// <summary>Распределить режимы: подготовка, работа и открытый общий раздел не делят место между собой.</summary>
        private void ApplyMode()
        {
            // Work mode means neither preparation nor an opened section. SectionHost shows
            // whenever the body is not the work table, in preparation as well as in a section.
            bool work = !_prep && !_section;
            PrepHeader.Visibility = Show(_prep);
            PrepButtons.Visibility = Show(_prep);
            WorkButtons.Visibility = Show(!_prep);
            StageStrip.Visibility = Show(!_prep);
            RunAllButton.Visibility = Show(!_prep);
            SectionBar.Visibility = Show(_section && !_prep);
            WorkBody.Visibility = Show(work);
            SectionHost.Visibility = Show(!work);
            SectionTitle.Text = SectionName(_vm.SelectedTab);

            // Selecting a PrepTabs item raises SelectionChanged. The flag makes
            // PrepTabs_SelectionChanged return early. Tags are compared as invariant strings, e.g.
            // tab 1 matches "1", and when no tag matches the selection is left as it was.
            _syncing = true;
            try
            {
                string tag = _vm.SelectedTab.ToString(System.Globalization.CultureInfo.InvariantCulture);
                foreach (var item in PrepTabs.Items)
                    if (item is System.Windows.Controls.TabItem ti && Equals(ti.Tag, tag)) { PrepTabs.SelectedItem = ti; break; }
            }
            finally { _syncing = false; }

            // The table is reported as shown only in work mode and only while sections are
            // unlocked.
            _vm.TableShown = work && _vm.SectionsUnlocked;
        }

        /// <summary>Карточка не выше места, которое остаётся под панелью шага.</summary>
        private void ApplyCardLimit()
        {
            // Example: a 600-high body, a StageRow.MinHeight of 200 and a top margin of 8 give a
            // card limit of 392. A negative result is clamped to 0.
            double available = WorkBody.ActualHeight - StageRow.MinHeight - ApartmentCardHost.Margin.Top;
            ApartmentCardHost.MaxHeight = Math.Max(0, available);
        }

        /// <summary>Широкая панель — только на шаге нумерации.</summary>
        private void ApplyStageWidth() => StageColumn.Width = new GridLength(
            _vm.SelectedStage == RemarkStage.Numbering ? 420 : 352);

        /// <summary>Открыть шаг подготовки (null — текущий шаг подготовки или первый доступный).</summary>
        private void OpenPrep(int? tab)
        {
            _prep = true;
            _section = false;
            // With no index, the current tab is kept if it is a preparation tab (0–2) or Classify.
            // Otherwise LockedTab chooses between Params and Settings.
            int t = tab ?? (_vm.SelectedTab is < CheckTab or ClassifyTab
                ? _vm.SelectedTab : LockedTab());
            SetTab(t);
            // If the view model did not take the requested index, falls back to the parameters
            // tab.
            if (_vm.SelectedTab != t) SetTab(ParamsTab);
            ApplyMode();
        }

        /// <summary>К реестру — только когда настройка разделов уже задана.</summary>
        private void ToWork()
        {
            // While sections are locked, the window stays in preparation.
            if (_vm.SectionsLocked) return;
            _prep = false;
            _section = false;
            // Returns to the tab of the current stage, or to Check when no stage is selected.
            SetTab(TabOf(_vm.SelectedStage) ?? CheckTab);
            ApplyMode();
        }

        /// <summary>Общий раздел открывается из шапки стадии, а не из верхней вкладки.</summary>
        private void OpenSection()
        {
            int? tab = TabOf(_vm.SelectedStage);
            // With no stage there is no section to open, so the mode is left unchanged.
            if (tab is not { } t) return;
            _section = true;
            SetTab(t);
            ApplyMode();
        }

        private void BackToTable()
        {
            _section = false;
            // The editor tab has no stage, so leaving it returns to the stage's tab, or to Check.
            if (_vm.SelectedTab == EditorTab)
                SetTab(TabOf(_vm.SelectedStage) ?? CheckTab);
            ApplyMode();
        }

        /// <summary>
        /// Missing parameters send preparation to the parameters tab (1); otherwise it goes to
        /// settings (0).
        /// </summary>
        private int LockedTab() => _vm.MissingCount > 0 ? ParamsTab : SettingsTab;

        /// <summary>Переключить вкладку без обратного отклика.</summary>
        private void SetTab(int tab)
        {
            // try/finally ensures an exception in the setter cannot leave _syncing stuck on and
            // silence every later notification.
            _syncing = true;
            try { _vm.SelectedTab = tab; }
            finally { _syncing = false; }
        }

        private void SetStage(RemarkStage stage)
        {
            _syncing = true;
            try { _vm.SelectedStage = stage; }
            finally { _syncing = false; }
        }

        /// <summary>
        /// TabOf and StageOf are inverses over the five stages. The editor tab and unknown values
        /// map to null.
        /// </summary>
        private static int? TabOf(RemarkStage? stage) => stage switch
        {
            RemarkStage.Check => CheckTab,
            RemarkStage.Assembly => CheckTab + 1,
            RemarkStage.Calc => CheckTab + 2,
            RemarkStage.Numbering => CheckTab + 4,
            RemarkStage.Classify => ClassifyTab,
            _ => null,
        };

        private static RemarkStage? StageOf(int tab) => tab switch
        {
            CheckTab => RemarkStage.Check,
            CheckTab + 1 => RemarkStage.Assembly,
            CheckTab + 2 => RemarkStage.Calc,
            CheckTab + 4 => RemarkStage.Numbering,
            ClassifyTab => RemarkStage.Classify,
            _ => null,
        };

        /// <summary>Заголовок открытого раздела по индексу вкладки.</summary>
        private static string SectionName(int tab) => tab switch
        {
            CheckTab => LocalizedText.Messages.SectionCheck(),
            CheckTab + 1 => LocalizedText.Messages.SectionAssembly(),
            CheckTab + 2 => LocalizedText.Messages.SectionCalc(),
            EditorTab => LocalizedText.Messages.SectionEditor(),
            CheckTab + 4 => LocalizedText.Messages.SectionNumbering(),
            ClassifyTab => LocalizedText.Messages.SectionClassify(),
            _ => string.Empty,
        };

        private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Имя выбранного профиля на кнопке профиля.</summary>
        private void ShowProfile()
        {
            string name = _vm.Presets.Selected;
            ProfileButton.Content = string.IsNullOrEmpty(name) ? LocalizedText.Messages.ProfileNotSelected() : LocalizedText.Messages.ProfilePrefix() + name;
        }

        /// <summary>Свернуть панель: сначала запоминается рабочая высота.</summary>
        private void SetDockCollapsed(bool collapsed)
        {
            // A request for the current state is a no-op, so the stored height is not overwritten.
            if (collapsed == Dock.Collapsed) return;
            if (collapsed)
            {
                // The height is remembered only while the row is above its minimum; otherwise the
                // previous value is kept. Auto lets the row shrink to the collapsed dock.
                _dockHeight = DockRow.ActualHeight > DockRow.MinHeight
                    ? new GridLength(DockRow.ActualHeight) : _dockHeight;
                DockRow.Height = GridLength.Auto;
            }
            else DockRow.Height = _dockHeight;
            Dock.Collapsed = collapsed;
            DockSplitter.Visibility = Show(!collapsed);
        }

        private void Prep_Click(object sender, RoutedEventArgs e)
        {
            // Повторный клик возвращает обратно, если разделы не заблокированы.
            if (_prep) ToWork(); else OpenPrep(null);
        }

        private void ToWork_Click(object sender, RoutedEventArgs e) => ToWork();

        /// <summary>Назад к таблице из открытого раздела.</summary>
        private void BackToTable_Click(object sender, RoutedEventArgs e) => BackToTable();

        /// <summary>Переключение вкладок подготовки.</summary>
        private void PrepTabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Skips echoes from ApplyMode, SelectionChanged events bubbling up from nested
            // selectors, and changes made outside preparation.
            if (_syncing || !ReferenceEquals(e.OriginalSource, PrepTabs) || !_prep) return;
            if (PrepTabs.SelectedItem is not System.Windows.Controls.TabItem ti || ti.Tag is not string tag) return;
            // A tag that is not an invariant integer is ignored.
            if (!int.TryParse(tag, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int tab)) return;
            SetTab(tab);
            ApplyMode();
        }

        private void OpenSection_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _vm.SelectedStage is not null;
        }

        private void OpenSection_Executed(object sender, ExecutedRoutedEventArgs e) => OpenSection();

        private void OpenPrep_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The parameter may be an int or a numeric string. Anything else becomes null and lets
            // OpenPrep choose the tab.
            int? index = e.Parameter switch
            {
                int i => i,
                string s when int.TryParse(s, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int i) => i,
                _ => null,
            };
            OpenPrep(index);
        }

        /// <summary>Единая клавиатура реестра: применение шага, таблица, подготовка и возврат из раздела.</summary>
        private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Системные сочетания приходят как Key.System — берём настоящую клавишу.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            ModifierKeys mods = Keyboard.Modifiers;

            // Escape first closes the profile popup, then leaves an open section. Otherwise it
            // stays unhandled and reaches the focused control.
            if (key == Key.Escape && mods == ModifierKeys.None)
            {
                if (ProfilePopup.IsOpen)
                {
                    ProfilePopup.IsOpen = false;
                    e.Handled = true;
                }
                else if (_section && !_prep)
                {
                    BackToTable();
                    e.Handled = true;
                }
            }
            else if (mods == (ModifierKeys.Control | ModifierKeys.Shift) && key == Key.E)
            {
                // Ctrl+Shift+E runs the report command, subject to its CanExecute.
                Run(_vm.ReportCommand);
                e.Handled = true;
            }
            else if (mods == ModifierKeys.Control)
            {
                // Ctrl+1..5 works from both the digit row and the numpad.
                if ((key >= Key.D1 && key <= Key.D5) || (key >= Key.NumPad1 && key <= Key.NumPad5))
                {
                    // In preparation or while locked, the key is left unhandled and passes on.
                    if (_prep || _vm.SectionsLocked) return;
                    // The key offset is cast to RemarkStage by numeric value: Ctrl+1 gives 0 and
                    // Ctrl+NumPad3 gives 2. The NumPad keys come after the digit keys in the Key
                    // enum, so the comparison picks the right base.
                    RemarkStage stage = (RemarkStage)(key >= Key.NumPad1 ? key - Key.NumPad1 : key - Key.D1);
                    // Assigned directly rather than through SetStage, so OnModelChanged runs
                    // FollowStage and the tab moves with the stage.
                    _vm.SelectedStage = stage;
                    e.Handled = true;
                }
                else if (key == Key.Enter)
                {
                    if (_prep) return;
                    // With no stage, MainCommand returns null and Run does nothing, but the key is
                    // still marked handled.
                    Run(MainCommand(_vm.SelectedStage));
                    e.Handled = true;
                }
                else if (key == Key.P)
                {
                    // Ctrl+P toggles the same way as the Prep button.
                    if (_prep) ToWork();
                    else OpenPrep(null);
                    e.Handled = true;
                }
                else if (key == Key.F)
                {
                    // Search focus applies only to the work table, so the key passes on in every
                    // other mode.
                    if (_prep || _section || _vm.SectionsLocked) return;
                    Table.FocusSearch();
                    e.Handled = true;
                }
            }
        }

        /// <summary>Основное действие текущего шага.</summary>
        private System.Windows.Input.ICommand? MainCommand(RemarkStage? stage) => stage switch
        {
            RemarkStage.Check => _vm.CheckCommand,
            RemarkStage.Assembly => _vm.AssembleCommand,
            RemarkStage.Calc => _vm.CalculateCommand,
            RemarkStage.Numbering => _vm.ApplyNumbersCommand,
            RemarkStage.Classify => _vm.ApplyClassifyCommand,
            _ => null,
        };

        private static void Run(ICommand? command)
        {
            // Commands run with a null parameter and only when CanExecute allows it.
            if (command is not null && command.CanExecute(null)) command.Execute(null);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Applied once the window handle exists, as in the view-crop window.
            ThemeManager.TitleBar(this);
        }
    }
}
