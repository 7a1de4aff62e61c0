/*
 * Drives a dialog that edits a ScheduleSettings object: day toggle buttons, minute combo boxes and
 * profile check boxes are built in the constructor and seeded from the passed settings. Every rule
 * change goes through UpdatePreview, which builds a throw-away draft with Collect, refreshes the
 * repeat hint, the week canvas grips and a list of upcoming run times. Dragging the start or end
 * grip on the canvas writes back into TimeBox or WindowCombo, which again triggers the preview.
 * Only Ok_Click validates and copies the draft into the caller's object before closing with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using App;
using App.Strings;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using AlraDex.ModelExport.Models;

namespace AlraDex.ModelExport.Views
{
    public partial class ScheduleWindow : Window
    {
        private const string DialogTitle = "AlraDex: Запуск по времени";
        private const int PreviewCount = 4;

        /// <summary>
        /// Fixed choices for the two combo boxes; a stored value outside these lists cannot be
        /// shown and Select falls back to a default instead.
        /// </summary>
        private static readonly int[] StepMinutes = { 15, 30, 60, 90, 120, 180, 240, 360, 480, 720 };
        private static readonly int[] WindowMinutes = { 60, 120, 180, 240, 360, 480, 600, 720, 900, 1080, 1440 };

        /// <summary>
        /// The object handed in by the caller; it is mutated in place only after Ok_Click passes
        /// validation, so Cancel leaves it untouched.
        /// </summary>
        private readonly ScheduleSettings _orig;
        private readonly List<CheckBox> _profileChecks = new List<CheckBox>();
        private readonly List<ToggleButton> _dayButtons = new List<ToggleButton>();
        /// <summary>
        /// Stays false while the constructor fills the controls, so handlers that fire from those
        /// assignments skip UpdatePreview and the preview is built once from complete state.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Tag of the grip currently being dragged, compared in Drag against two table strings;
        /// null means no drag is in progress.
        /// </summary>
        private string _drag;

        public ScheduleWindow(ScheduleSettings settings, IList<string> profileNames)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();

            _orig = settings ?? new ScheduleSettings();

            TimeBox.Text = string.IsNullOrWhiteSpace(_orig.StartTime) ? StringTable.StringAt268() : _orig.StartTime;

            OnceRadio.IsChecked = _orig.Mode == ScheduleMode.Once;
            DailyRadio.IsChecked = _orig.Mode == ScheduleMode.Daily;
            WeeklyRadio.IsChecked = _orig.Mode == ScheduleMode.Weekly;

            // Each of the 7 buttons gets its day in Tag, which Collect later reads back, and
            // starts checked if that day is in the stored set.
            var days = r.A(_orig.Days);
            for (var i = 0; i < 7; i++)
            {
                var day = r.A(i);
                var b = new ToggleButton
                {
                    Content = r.DayNames[i],
                    Style = (Style)FindResource(StringTable.StringAt269()),
                    IsChecked = days.Contains(day),
                    Tag = day,
                    ToolTip = StringTable.StringAt270()
                };
                // Handlers are attached after IsChecked is set in the initializer, so building the
                // buttons raises no change events.
                b.Checked += Rule_Changed;
                b.Unchecked += Rule_Changed;
                _dayButtons.Add(b);
                DaysPanel.Children.Add(b);
            }

            foreach (var m in StepMinutes)
            {
                EveryCombo.Items.Add(new MinuteOption(m, r.a(m)));
            }
            foreach (var m in WindowMinutes)
            {
                WindowCombo.Items.Add(new MinuteOption(m, r.a(m)));
            }

            RepeatCheck.IsChecked = _orig.Repeat;
            // For example a stored 45 minutes is not in StepMinutes, so the combo shows 120
            // instead.
            Select(EveryCombo, _orig.RepeatEveryMinutes, 120);
            Select(WindowCombo, _orig.RepeatWindowMinutes, 480);

            QueueCheck.IsChecked = _orig.UseProfileQueue;
            // Case-insensitive, so a stored "main" still checks a profile listed as "Main".
            var chosen = new HashSet<string>(_orig.ProfileNames ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var name in profileNames ?? new List<string>())
            {
                var c = new CheckBox { Content = name, IsChecked = chosen.Contains(name) };
                _profileChecks.Add(c);
                ProfilesList.Items.Add(c);
            }
            // With no profiles the queue option cannot be turned on, which also keeps Ok_Click's
            // empty-queue check from blocking the user.
            if (_profileChecks.Count == 0)
            {
                QueueCheck.IsChecked = false;
                QueueCheck.IsEnabled = false;
                QueueCheck.ToolTip = StringTable.StringAt271();
            }

            _ready = true;
            UpdatePreview();

            // Any failure creating the icon is swallowed, so the window still opens, just without
            // an icon.
            try
            {
                Icon = IconFactory.CreateIcon(32);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries the requested value first, then the fallback, then the first item, so the combo
        /// ends with a selection whenever it has items.
        /// </summary>
        private static void Select(ComboBox combo, int minutes, int fallback)
        {
            foreach (MinuteOption it in combo.Items)
            {
                if (it.Minutes == minutes)
                {
                    combo.SelectedItem = it;
                    return;
                }
            }
            foreach (MinuteOption it in combo.Items)
            {
                if (it.Minutes == fallback)
                {
                    combo.SelectedItem = it;
                    return;
                }
            }
            if (combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns the fallback when nothing is selected; the 120/480 defaults match those used in
        /// the constructor.
        /// </summary>
        private static int Minutes(ComboBox combo, int fallback)
        {
            return combo.SelectedItem is MinuteOption it ? it.Minutes : fallback;
        }

        /// <summary>
        /// Setting IsChecked raises each button's Checked or Unchecked handler, so the preview
        /// refreshes once per changed button.
        /// </summary>
        private void SetDays(Func<int, bool> on)
        {
            for (var i = 0; i < _dayButtons.Count; i++)
            {
                _dayButtons[i].IsChecked = on(i);
            }
        }

        private void Workdays_Click(object sender, RoutedEventArgs e)
        {
            SetDays(i => i < 5);
        }

        private void Weekend_Click(object sender, RoutedEventArgs e)
        {
            SetDays(i => i >= 5);
        }

        private void AllDays_Click(object sender, RoutedEventArgs e)
        {
            SetDays(i => true);
        }

        private void NoDays_Click(object sender, RoutedEventArgs e)
        {
            SetDays(i => false);
        }

        private void Rule_Changed(object sender, RoutedEventArgs e)
        {
            UpdatePreview();
        }

        private void Rule_Selected(object sender, SelectionChangedEventArgs e)
        {
            UpdatePreview();
        }

        private void Rule_Typed(object sender, TextChangedEventArgs e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            if (!_ready)
            {
                return;
            }

            var draft = Collect();
            var once = draft.Mode == ScheduleMode.Once;

            RepeatCheck.IsEnabled = !once;
            RepeatGrid.IsEnabled = !once && draft.Repeat;

            var every = Minutes(EveryCombo, 120);
            var window = Minutes(WindowCombo, 480);
            // The count is window / every + 1 with integer division: every 120 and window 480 give
            // 480/120+1 = 5 runs; every 90 and window 480 give 5+1 = 6.
            RepeatHint.Text = once ? StringTable.StringAt275()
                : !draft.Repeat ? StringTable.StringAt274()
                : every > window ? StringTable.StringAt273()
                : StringTable.StringAt272() + (window / every + 1) + StringTable.StringAt143();

            UpdateWeek(draft);

            if (!r.A(TimeBox.Text, out var start))
            {
                PreviewText.Text = StringTable.StringAt276();
                return;
            }

            // Once mode asks for a single occurrence; other modes for PreviewCount.
            var list = r.A(DateTime.Now, draft, once ? 1 : PreviewCount);
            if (list.Count == 0)
            {
                // An empty result gets a different message in Weekly mode than in the other modes.
                PreviewText.Text = draft.Mode == ScheduleMode.Weekly ? StringTable.StringAt278() : StringTable.StringAt277();
                return;
            }

            PreviewText.Text = string.Join(StringTable.StringAt279(), list.Select(When)) + (draft.Mode == ScheduleMode.Once ? string.Empty : StringTable.StringAt280());
        }

        private void UpdateWeek(ScheduleSettings draft)
        {
            // Week reads Now and Rule when asked for the window end below, so both are set before
            // TryWindowEnd is called.
            Week.Now = DateTime.Now;
            Week.Rule = draft;

            var hasStart = r.A(draft.StartTime, out var st);
            StartGrip.Visibility = hasStart ? Visibility.Visible : Visibility.Collapsed;
            if (hasStart)
            {
                // Subtracting half the grip width centres the grip on the start time's X position
                // rather than aligning its left edge there.
                Canvas.SetLeft(StartGrip, ScheduleWeekScheme.XOf(st.TotalMinutes) - StartGrip.Width / 2d);
            }

            var hasEnd = Week.TryWindowEnd(out var row, out var endX, out _);
            EndGrip.Visibility = hasEnd ? Visibility.Visible : Visibility.Collapsed;
            if (hasEnd)
            {
                Canvas.SetLeft(EndGrip, endX - EndGrip.Width / 2d);
                Canvas.SetTop(EndGrip, ScheduleWeekScheme.LaneY(row) - 1);
            }

            var weekly = draft.Mode == ScheduleMode.Weekly;
            foreach (var b in WeekCanvas.Children.OfType<Border>())
            {
                // Only borders whose Tag is a single digit get the mode-dependent tooltip.
                if (b.Tag is string tag && tag.Length == 1 && char.IsDigit(tag[0]))
                {
                    b.ToolTip = weekly ? StringTable.StringAt282() : StringTable.StringAt281();
                }
            }
        }

        /// <summary>
        /// Clicking a day lane in the week view toggles the matching toggle button; ignored outside
        /// Weekly mode or when the Tag is not an integer. Handled stops the click from reaching the
        /// grip or canvas handlers.
        /// </summary>
        private void Day_Down(object sender, MouseButtonEventArgs e)
        {
            if (WeeklyRadio.IsChecked != true || !(sender is FrameworkElement el))
            {
                return;
            }
            if (!int.TryParse(el.Tag as string, out var lane))
            {
                return;
            }

            var box = _dayButtons[r.A(Week.DayOf(lane))];
            box.IsChecked = box.IsChecked != true;
            e.Handled = true;
        }

        private void Grip_Down(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement el))
            {
                return;
            }
            _drag = el.Tag as string;
            // Capturing the mouse keeps Grip_Move and Grip_Up arriving even when the pointer
            // leaves the small grip.
            el.CaptureMouse();
            Drag(e.GetPosition(WeekCanvas));
            e.Handled = true;
        }

        private void Grip_Move(object sender, MouseEventArgs e)
        {
            if (_drag == null)
            {
                return;
            }
            // If the button was released without a MouseUp reaching the grip, the drag is ended
            // here; Grip_Up is passed null, which is why it checks e before setting Handled.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                Grip_Up(sender, null);
                return;
            }
            Drag(e.GetPosition(WeekCanvas));
        }

        private void Grip_Up(object sender, MouseButtonEventArgs e)
        {
            _drag = null;
            (sender as UIElement)?.ReleaseMouseCapture();
            if (e != null)
            {
                e.Handled = true;
            }
        }

        private void Drag(Point at)
        {
            if (_drag == StringTable.StringAt283())
            {
                // Snaps to 15-minute steps and wraps at midnight: X giving 1437.6 minutes becomes
                // 1437.6/15 = 95.84, rounded to 96, times 15 = 1440, and 1440 % 1440 = 0.
                var t = r.A(TimeSpan.FromMinutes((int)(Math.Round(ScheduleWeekScheme.MinutesAt(at.X) / 15d) * 15d) % 1440));
                // Writing only on change avoids a TextChanged and preview rebuild for every mouse
                // move inside the same 15-minute step.
                if (TimeBox.Text != t)
                {
                    TimeBox.Text = t;
                }
            }
            else if (_drag == StringTable.StringAt284())
            {
                if (!Week.TryWindowEnd(out var row, out _, out var from))
                {
                    return;
                }

                var lane = ScheduleWeekScheme.LaneAt(at.Y);
                // A negative lane is clamped to the first row when the pointer is above y = 16 and
                // to the last row (6) otherwise.
                if (lane < 0)
                {
                    lane = at.Y < 16d ? 0 : 6;
                }

                var to = DateTime.Now.Date.AddDays(lane).AddMinutes(ScheduleWeekScheme.MinutesAt(at.X));
                var length = (to - from).TotalMinutes;

                // Snaps the dragged length to the nearest allowed window: 500 minutes becomes 480;
                // on a tie such as 540 the smaller 480 wins because OrderBy keeps the array order.
                var best = WindowMinutes.OrderBy(m => Math.Abs(m - length)).First();
                if (Minutes(WindowCombo, 480) != best)
                {
                    Select(WindowCombo, best, 480);
                }
            }
        }

        /// <summary>
        /// Labels a run as today, tomorrow, or day name plus date, then appends the time.
        /// </summary>
        private static string When(DateTime at)
        {
            var day = at.Date == DateTime.Today ? StringTable.StringAt287()
                : at.Date == DateTime.Today.AddDays(1) ? StringTable.StringAt286()
                : r.DayNames[r.A(at.DayOfWeek)] + StringTable.StringAt141() + at.ToString(StringTable.StringAt285());
            return day + StringTable.StringAt141() + at.ToString(StringTable.StringAt288());
        }

        /// <summary>
        /// Builds the rule from the current controls without touching _orig; mode precedence is
        /// Weekly, then Daily, otherwise Once. Profile fields are not part of the draft.
        /// </summary>
        private ScheduleSettings Collect()
        {
            var days = new List<DayOfWeek>();
            foreach (var b in _dayButtons)
            {
                if (b.IsChecked == true && b.Tag is DayOfWeek d)
                {
                    days.Add(d);
                }
            }

            return new ScheduleSettings
            {
                StartTime = TimeBox.Text,
                Mode = WeeklyRadio.IsChecked == true ? ScheduleMode.Weekly : DailyRadio.IsChecked == true ? ScheduleMode.Daily : ScheduleMode.Once,
                Days = r.A(days),
                Repeat = RepeatCheck.IsChecked == true,
                RepeatEveryMinutes = Minutes(EveryCombo, 120),
                RepeatWindowMinutes = Minutes(WindowCombo, 480)
            };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order time, weekly days, profile queue, and the first failure shows a
            // message and returns before anything is written.
            if (!r.A(TimeBox.Text, out var start))
            {
                TelretiaDialog.Message(this, StringTable.StringAt276(), StringTable.StringAt289());
                TimeBox.Focus();
                TimeBox.SelectAll();
                return;
            }

            var rule = Collect();
            if (rule.Mode == ScheduleMode.Weekly && r.A(rule.Days).Count == 0)
            {
                TelretiaDialog.Message(this, StringTable.StringAt290(), StringTable.StringAt289());
                return;
            }

            var queue = QueueCheck.IsChecked == true;
            var names = new List<string>();
            foreach (var c in _profileChecks)
            {
                if (c.IsChecked == true && c.Content is string name)
                {
                    names.Add(name);
                }
            }
            if (queue && names.Count == 0)
            {
                TelretiaDialog.Message(this, StringTable.StringAt291(), StringTable.StringAt289());
                return;
            }

            // StartTime is written from the value produced by the successful check above, not from
            // the raw TimeBox text.
            _orig.StartTime = r.A(start);
            _orig.Mode = rule.Mode;
            _orig.Days = rule.Days;
            _orig.Repeat = rule.Repeat;
            _orig.RepeatEveryMinutes = rule.RepeatEveryMinutes;
            _orig.RepeatWindowMinutes = rule.RepeatWindowMinutes;
            _orig.UseProfileQueue = queue;
            _orig.ProfileNames = names;

            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }

        private sealed class MinuteOption
        {
            public MinuteOption(int minutes, string text)
            {
                Minutes = minutes;
                Text = text;
            }

            public int Minutes { get; }

            public string Text { get; }

            /// <summary>
            /// ComboBox displays items through ToString, so the Text appears while Minutes stays
            /// available for lookups.
            /// </summary>
            public override string ToString()
            {
                return Text;
            }
        }
    }
}
