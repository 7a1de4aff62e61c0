/*
 * A dialog that edits a ScheduleSettings: the constructor fills the controls from the caller's
 * object and then raises _ready. Every later change to a control goes to UpdatePreview, which
 * builds a fresh draft with Collect. It then refreshes the repeat hint, the week diagram with its
 * two grips, and the list of upcoming runs. Dragging a grip on the diagram writes into TimeBox or
 * WindowCombo, and those controls' own change handlers redraw the preview. The caller's object is
 * written only in Ok_Click, after every validation check has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Strings;
using ExportCore;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using AlraDex.ModelExport.Models;

namespace AlraDex.ModelExport.Views
{
    /// <summary>
    /// The schedule editor — when to launch, how often to repeat it,
    /// and (optionally) which prepared profiles to run.
    /// </summary>
    public partial class ScheduleWindow
    {
        /// <summary>
        /// Used as the caption of every validation message shown by Ok_Click.
        /// </summary>
        private const string DialogTitle = "AlraDex: Запуск по времени";
        /// <summary>
        /// How many upcoming runs the preview lists for Daily and Weekly modes; Once mode asks for
        /// a single run.
        /// </summary>
        private const int PreviewCount = 4;

        /// <summary>Repeat intervals offered to the user, in minutes.</summary>
        private static readonly int[] StepMinutes = { 15, 30, 60, 90, 120, 180, 240, 360, 480, 720 };

        /// <summary>Repeat window lengths offered to the user, in minutes.</summary>
        private static readonly int[] WindowMinutes = { 60, 120, 180, 240, 360, 480, 600, 720, 900, 1080, 1440 };

        /// <summary>
        /// The object the caller passed in, or a fresh one when it was null. Until Ok_Click copies
        /// the draft into it, the controls only hold a draft.
        /// </summary>
        private readonly ScheduleSettings _orig;
        /// <summary>
        /// One checkbox per profile name, in the caller's order; Ok_Click reads each name back from
        /// its Content.
        /// </summary>
        private readonly List<CheckBox> _profileChecks = new List<CheckBox>();
        /// <summary>
        /// Seven toggles; the button at index i stands for ScheduleCalculator.IndexToDay(i), and
        /// its Tag holds that DayOfWeek for Collect to read.
        /// </summary>
        private readonly List<System.Windows.Controls.Primitives.ToggleButton> _dayButtons =
            new List<System.Windows.Controls.Primitives.ToggleButton>();
        /// <summary>
        /// Stays false while the constructor sets controls. Their change events can fire then, and
        /// UpdatePreview returns early instead of reading half-filled controls.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Tag of the grip being dragged ("start" or "end"), or null when no drag is in progress.
        /// </summary>
        private string _drag;

        /// <summary>A combo entry holding a minute value and its label.</summary>
        private sealed class MinuteOption
        {
            public MinuteOption(int minutes, string text) { Minutes = minutes; Text = text; }
            public int Minutes { get; }
            public string Text { get; }

            /// <summary>
            /// The combo boxes show items through ToString, so this makes them display the label.
            /// </summary>
            public override string ToString() { return Text; }
        }

        /// <summary>Loads the editor with the given rule and the available profiles.</summary>
        public ScheduleWindow(ScheduleSettings settings, IList<string> profileNames)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();

            _orig = settings ?? new ScheduleSettings();

            // A blank stored time is shown as 09:00.
            TimeBox.Text = string.IsNullOrWhiteSpace(_orig.StartTime) ? "09:00" : _orig.StartTime;
            // Each radio is set on its own. If Mode matches none of them, none is checked and
            // Collect then reads the mode as Once.
            OnceRadio.IsChecked = _orig.Mode == ScheduleMode.Once;
            DailyRadio.IsChecked = _orig.Mode == ScheduleMode.Daily;
            WeeklyRadio.IsChecked = _orig.Mode == ScheduleMode.Weekly;

            var selected = ScheduleCalculator.ParseDays(_orig.Days);
            for (var i = 0; i < 7; i++)
            {
                var day = ScheduleCalculator.IndexToDay(i);
                var button = new System.Windows.Controls.Primitives.ToggleButton
                {
                    Content = ScheduleCalculator.DayNames[i],
                    Style = (Style)FindResource("DayToggle"),
                    IsChecked = selected.Contains(day),
                    Tag = day,
                    ToolTip = "Нажмите, чтобы включить или отключить точку на диаграмме",
                };
                // Both directions redraw the preview, so a toggle made through SetDays or Day_Down
                // also refreshes it.
                button.Checked += Rule_Changed;
                button.Unchecked += Rule_Changed;
                _dayButtons.Add(button);
                DaysPanel.Children.Add(button);
            }

            foreach (var step in StepMinutes)
            {
                EveryCombo.Items.Add(new MinuteOption(step, ScheduleCalculator.FormatMinutes(step)));
            }
            foreach (var window in WindowMinutes)
            {
                WindowCombo.Items.Add(new MinuteOption(window, ScheduleCalculator.FormatMinutes(window)));
            }

            RepeatCheck.IsChecked = _orig.Repeat;
            // Falls back when the stored value is not a preset; e.g. a stored 45 selects 120.
            Select(EveryCombo, _orig.RepeatEveryMinutes, 120);
            Select(WindowCombo, _orig.RepeatWindowMinutes, 480);

            QueueCheck.IsChecked = _orig.UseProfileQueue;
            // Matching ignores case. Stored names with no matching profile get no checkbox, so
            // they are dropped on OK.
            var chosen = new HashSet<string>(_orig.ProfileNames ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var name in profileNames ?? new List<string>())
            {
                var check = new CheckBox { Content = name, IsChecked = chosen.Contains(name) };
                _profileChecks.Add(check);
                ProfilesList.Items.Add(check);
            }

            if (_profileChecks.Count == 0)
            {
                // Nothing to queue — make that plain instead of silently ignoring the choice.
                QueueCheck.IsChecked = false;
                QueueCheck.IsEnabled = false;
                QueueCheck.ToolTip = "Сначала создайте профили экспорта";
            }

            // The first full redraw happens here, once every control holds its starting value.
            _ready = true;
            UpdatePreview();

            try
            {
                // The icon is set after the preview is drawn, so a failure here only leaves the
                // window without an icon.
                Icon = App.IconFactory.CreateIcon(32);
            }
            catch
            {
                // If the icon can't be loaded, the dialog stays usable without one.
            }
        }

        /// <summary>Selects the entry with the given value, else the fallback value, else the first one.</summary>
        private static void Select(ComboBox combo, int minutes, int fallback)
        {
            // Tries three steps in order: the exact value, then the fallback, then the first item.
            // The casts expect every item to be a MinuteOption.
            foreach (MinuteOption choice in combo.Items)
            {
                if (choice.Minutes == minutes) { combo.SelectedItem = choice; return; }
            }

            foreach (MinuteOption choice in combo.Items)
            {
                if (choice.Minutes == fallback) { combo.SelectedItem = choice; return; }
            }

            // An empty combo keeps no selection, and Minutes then returns its own fallback.
            if (combo.Items.Count > 0) { combo.SelectedIndex = 0; }
        }

        /// <summary>The minutes currently chosen in a combo box.</summary>
        private static int Minutes(ComboBox combo, int fallback)
        {
            // Returns the fallback when nothing is selected.
            return combo.SelectedItem is MinuteOption choice ? choice.Minutes : fallback;
        }

        /// <summary>Sets every day chip from a predicate over the day index (0 = Monday).</summary>
        private void SetDays(Func<int, bool> on)
        {
            // Each assignment raises Checked or Unchecked, so the preview can redraw up to seven
            // times per shortcut.
            for (var i = 0; i < _dayButtons.Count; i++)
            {
                _dayButtons[i].IsChecked = on(i);
            }
        }

        /// <summary>Selects Monday through Friday.</summary>
        private void Workdays_Click(object sender, RoutedEventArgs e)
        {
            // Indices 0 to 4 cover Monday to Friday.
            SetDays(i => i < 5);
        }

        /// <summary>Selects Saturday and Sunday.</summary>
        private void Weekend_Click(object sender, RoutedEventArgs e)
        {
            SetDays(i => i >= 5);
        }

        /// <summary>Selects every day of the week.</summary>
        private void AllDays_Click(object sender, RoutedEventArgs e)
        {
            SetDays(i => true);
        }

        /// <summary>Clears every day chip.</summary>
        private void NoDays_Click(object sender, RoutedEventArgs e)
        {
            SetDays(i => false);
        }

        /// <summary>Any rule change redraws the preview.</summary>
        private void Rule_Changed(object sender, RoutedEventArgs e)
        {
            UpdatePreview();
        }

        /// <summary>A combo selection change redraws the preview.</summary>
        private void Rule_Selected(object sender, SelectionChangedEventArgs e)
        {
            UpdatePreview();
        }

        /// <summary>Typing the time redraws the preview.</summary>
        private void Rule_Typed(object sender, TextChangedEventArgs e)
        {
            UpdatePreview();
        }

        /// <summary>Redraws the human readable preview of when the rule will fire.</summary>
        private void UpdatePreview()
        {
            if (!_ready)
            {
                return;
            }

            // The draft reflects the controls only. It is not stored anywhere, and its profile
            // fields stay unset.
            var draft = Collect();
            var once = draft.Mode == ScheduleMode.Once;

            // Repeat options are disabled in Once mode. The grid additionally needs Repeat to be
            // checked.
            RepeatCheck.IsEnabled = !once;
            RepeatGrid.IsEnabled = !once && draft.Repeat;

            var every = Minutes(EveryCombo, 120);
            var window = Minutes(WindowCombo, 480);
            // The launch count is window / every + 1 with integer division, counting the launch at
            // the start; e.g. every 120 with a window of 480 gives 4 + 1 = 5. The every > window
            // case is caught before the division, and every comes from StepMinutes or the fallback
            // 120, so it is never zero.
            RepeatHint.Text = once
                ? "Выполнится один раз в установленное время."
                : !draft.Repeat
                    ? "Выполнится один раз в установленное время."
                    : every > window
                        ? "Интервал длиннее периода — будет запуск только в начале."
                        : StringTable.TextEntry272() + (window / every + 1).ToString() + StringTable.TextEntry143();

            // The diagram updates before the time check, so it follows the draft even while the
            // typed time is invalid. UpdateWeek hides the start grip in that case.
            UpdateWeek(draft);

            TimeSpan start;
            if (!ScheduleCalculator.TryParseTime(TimeBox.Text, out start))
            {
                PreviewText.Text = "Укажите время в формате ЧЧ:ММ.";
                return;
            }

            // Counts from the current moment: one run for Once, PreviewCount otherwise.
            var next = ScheduleCalculator.GetUpcomingRuns(DateTime.Now, draft, once ? 1 : PreviewCount);
            if (next.Count == 0)
            {
                // The message depends on the mode: only Weekly mode asks for a day.
                PreviewText.Text = draft.Mode == ScheduleMode.Weekly
                    ? "Выберите хотя бы один день недели."
                    : "Недопустимо.";
                return;
            }

            // The trailing ellipsis marks that recurring modes go on past the listed runs.
            PreviewText.Text = string.Join(", ", next.Select(When))
                               + (draft.Mode == ScheduleMode.Once ? string.Empty : "…");
        }

        /// <summary>Pushes the draft rule and the current pickup grips onto the week diagram.</summary>
        private void UpdateWeek(ScheduleSettings draft)
        {
            Week.Now = DateTime.Now;
            Week.Rule = draft;

            TimeSpan startSpan;
            var startValid = ScheduleCalculator.TryParseTime(draft.StartTime, out startSpan);
            StartGrip.Visibility = startValid ? Visibility.Visible : Visibility.Hidden;
            if (startValid)
            {
                // Subtracting half the width centres the grip on the start time's X.
                Canvas.SetLeft(StartGrip, ScheduleWeekScheme.XOf(startSpan.TotalMinutes) - StartGrip.Width / 2d);
            }

            // The window end is where repeats stop.
            int lane;
            double endX;
            DateTime stop;
            // TryWindowEnd gives the lane and X where repeats stop. The end grip is hidden when it
            // returns false.
            var endValid = Week.TryWindowEnd(out lane, out endX, out stop);
            EndGrip.Visibility = endValid ? Visibility.Visible : Visibility.Hidden;
            if (endValid)
            {
                Canvas.SetLeft(EndGrip, endX - EndGrip.Width / 2d);
                // The lane sets the grip's vertical position, one unit above the lane's Y.
                Canvas.SetTop(EndGrip, ScheduleWeekScheme.LaneY(lane) - 1d);
            }

            // Only weekly editing uses the day chips — the day cells' tooltips say so.
            var weekly = draft.Mode == ScheduleMode.Weekly;
            // Day cells are the Border children whose Tag is a single digit; only their tooltips
            // change.
            foreach (var cell in WeekCanvas.Children.OfType<Border>())
            {
                var tag = cell.Tag as string;
                if (tag != null && tag.Length == 1 && char.IsDigit(tag[0]))
                {
                    cell.ToolTip = weekly
                        ? "Нажмите, чтобы включить или отключить точку"
                        : "Ежедневно — полоса активна для всех дней";
                }
            }
        }

        /// <summary>Toggles a day straight from the diagram while weekly editing is active.</summary>
        private void Day_Down(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the diagram toggle days only in Weekly mode.
            if (WeeklyRadio.IsChecked != true)
            {
                return;
            }

            var cell = sender as FrameworkElement;
            int bit;
            // The cell Tag is parsed as a number. Week.DayOf maps it to a day, and DayToIndex maps
            // that day to its button.
            if (cell == null || !int.TryParse(cell.Tag as string, out bit))
            {
                return;
            }

            var button = _dayButtons[ScheduleCalculator.DayToIndex(Week.DayOf(bit))];
            // A null state counts as unchecked. The toggle raises Checked or Unchecked, which
            // redraws the preview.
            button.IsChecked = !(button.IsChecked ?? false);
            e.Handled = true;
        }

        /// <summary>Grabbing a pickup grip starts dragging it along the timeline.</summary>
        private void Grip_Down(object sender, MouseButtonEventArgs e)
        {
            var grip = sender as FrameworkElement;
            if (grip == null)
            {
                return;
            }

            // Capturing the mouse keeps Move and Up events coming to the grip even after the
            // cursor leaves it.
            _drag = grip.Tag as string;
            grip.CaptureMouse();
            // Snapping right on press makes a plain click move the grip too.
            Drag(e.GetPosition(WeekCanvas));
            e.Handled = true;
        }

        /// <summary>Dragging a grip follows the cursor.</summary>
        private void Grip_Move(object sender, MouseEventArgs e)
        {
            if (_drag == null)
            {
                return;
            }

            // A button released without an Up event reaching the grip still ends the drag here.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                // Passes null arguments, which Grip_Up checks before marking the event handled.
                Grip_Up(sender, null);
                return;
            }

            Drag(e.GetPosition(WeekCanvas));
        }

        /// <summary>Releasing a grip drops it.</summary>
        private void Grip_Up(object sender, MouseButtonEventArgs e)
        {
            _drag = null;
            (sender as UIElement)?.ReleaseMouseCapture();
            if (e != null)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves the grip being dragged to the point's time. The time snaps to a
        /// quarter hour; the window snaps to the nearest preset.
        /// </summary>
        private void Drag(Point at)
        {
            if (_drag == "start")
            {
                var raw = ScheduleWeekScheme.MinutesAt(at.X);
                // Rounds to the nearest 15 minutes and wraps at a day; e.g. 607 gives 40.47,
                // rounded to 40, so 600 and 10:00. A raw 1435 rounds to 1440, and % 1440 makes it
                // 00:00.
                var snapped = TimeSpan.FromMinutes((int)(Math.Round(raw / 15d) * 15d) % 1440);
                var text = ScheduleCalculator.FormatTime(snapped);
                // Writing only on a change avoids extra TextChanged events; a real change still
                // redraws through Rule_Typed.
                if (TimeBox.Text != text)
                {
                    TimeBox.Text = text;
                }
            }
            else if (_drag == "end")
            {
                // The window is measured from its start to the drop point.
                int lane;
                double startX;
                DateTime startAt;
                // Without a window end on the diagram the drag changes nothing.
                if (!Week.TryWindowEnd(out lane, out startX, out startAt))
                {
                    return;
                }

                // Vertical position picks a lane; outside the lanes it clamps to the first or last one.
                var dropLane = ScheduleWeekScheme.LaneAt(at.Y);
                if (dropLane < 0)
                {
                    // Outside the lanes, points above Y 16 go to lane 0 and all others to lane 6.
                    dropLane = at.Y < 16d ? 0 : 6;
                }

                // The drop moment is today plus the lane's day offset plus the minutes at X; e.g.
                // lane 1 at 600 minutes means tomorrow at 10:00.
                var dropMoment = DateTime.Now.Date.AddDays(dropLane)
                                     .AddMinutes(ScheduleWeekScheme.MinutesAt(at.X));
                var length = (dropMoment - startAt).TotalMinutes;
                // Picks the nearest preset. OrderBy keeps array order on ties, so a length of 540
                // (60 from both 480 and 600) picks 480.
                var preset = WindowMinutes.OrderBy(w => Math.Abs(w - length)).First();
                if (Minutes(WindowCombo, 480) != preset)
                {
                    // Selecting raises SelectionChanged, which redraws the preview through
                    // Rule_Selected.
                    Select(WindowCombo, preset, 480);
                }
            }
        }

        /// <summary>Describes a launch moment for the preview.</summary>
        private static string When(DateTime at)
        {
            // Dates other than today and tomorrow show the day name and the day and month.
            var time = at.Date == DateTime.Today
                ? "сегодня"
                : at.Date == DateTime.Today.AddDays(1)
                    ? "завтра"
                    : ScheduleCalculator.DayNames[ScheduleCalculator.DayToIndex(at.DayOfWeek)] + " " + at.ToString("dd.MM");

            return time + " " + at.ToString("HH:mm");
        }

        /// <summary>Reads the chosen schedule out of the controls.</summary>
        private ScheduleSettings Collect()
        {
            var days = new List<DayOfWeek>();
            foreach (var button in _dayButtons)
            {
                // Only checked buttons whose Tag holds a DayOfWeek are collected.
                if ((button.IsChecked ?? false) && button.Tag is DayOfWeek d)
                {
                    days.Add(d);
                }
            }

            // StartTime holds the raw text here; Ok_Click stores the parsed and formatted form
            // instead. For the mode, Weekly wins, then Daily, else Once.
            return new ScheduleSettings
            {
                StartTime = TimeBox.Text,
                Mode = WeeklyRadio.IsChecked == true
                    ? ScheduleMode.Weekly
                    : DailyRadio.IsChecked == true ? ScheduleMode.Daily : ScheduleMode.Once,
                Days = ScheduleCalculator.FormatDays(days),
                Repeat = RepeatCheck.IsChecked ?? false,
                RepeatEveryMinutes = Minutes(EveryCombo, 120),
                RepeatWindowMinutes = Minutes(WindowCombo, 480),
            };
        }

        /// <summary>Validates the input and writes the result back into the caller's object.</summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            TimeSpan start;
            // The time is checked first; focusing and selecting the text lets the user retype it
            // at once.
            if (!ScheduleCalculator.TryParseTime(TimeBox.Text, out start))
            {
                TelretiaDialog.Message(this, "Укажите время в формате ЧЧ:ММ.", DialogTitle);
                TimeBox.Focus();
                TimeBox.SelectAll();
                return;
            }

            var draft = Collect();
            // Weekly mode needs at least one day, read back through the same ParseDays the
            // constructor uses.
            if (draft.Mode == ScheduleMode.Weekly && ScheduleCalculator.ParseDays(draft.Days).Count == 0)
            {
                TelretiaDialog.Message(this, "Выберите хотя бы один день недели.", DialogTitle);
                return;
            }

            var queue = QueueCheck.IsChecked ?? false;
            var names = new List<string>();
            foreach (var check in _profileChecks)
            {
                if (check.IsChecked ?? false)
                {
                    var name = check.Content as string;
                    if (name != null)
                    {
                        names.Add(name);
                    }
                }
            }

            // A queued run needs at least one checked profile.
            if (queue && names.Count == 0)
            {
                TelretiaDialog.Message(this, "Не выбран ни один профиль.", DialogTitle);
                return;
            }

            // Reached only after every check passed, so a failed check leaves the caller's object
            // unchanged.
            _orig.StartTime = ScheduleCalculator.FormatTime(start);
            _orig.Mode = draft.Mode;
            _orig.Days = draft.Days;
            _orig.Repeat = draft.Repeat;
            _orig.RepeatEveryMinutes = draft.RepeatEveryMinutes;
            _orig.RepeatWindowMinutes = draft.RepeatWindowMinutes;
            _orig.UseProfileQueue = queue;
            // The checked names replace the previous list entirely.
            _orig.ProfileNames = names;

            // Setting DialogResult closes the dialog and reports success to the caller.
            DialogResult = true;
        }

        /// <summary>Applies the theme to the title bar.</summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Applied after the base call, once the window's native handle has been created.
            ThemeManager.TitleBar(this);
        }
    }
}
