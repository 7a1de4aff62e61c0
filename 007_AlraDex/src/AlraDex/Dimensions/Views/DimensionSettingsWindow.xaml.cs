/*
 * Edits the grid dimensioning settings in a window whose values are kept in sync with the settings
 * store. The typed values and the dimension type are validated and saved on every edit. Dragging
 * the handle borders on the three schemes also changes the values directly, and the result is
 * saved when the drag ends. The _loading flag lets the code rewrite the text boxes without its own
 * edits firing Changed back into Commit. A drag runs Drag_Down (capture), then Drag_Move (update
 * and redraw), then Drag_Up (release), then Drag_Lost (clear and save).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.GridDimensioning;
using Autodesk.Revit.DB;
using Resources;

namespace AlraDex.Dimensions.Views
{
    /// <summary>
    /// Задание параметров отрисовки размеров по осям: отступ от осей, шаг сдвига, длина выноски
    /// высотной отметки и тип размера; значения задаются и мышью на схемах.
    /// </summary>
    public partial class DimensionSettingsWindow : Window
    {
        /// <summary>
        /// Live settings object: replaced by Load, changed by Commit and by drags, and written back
        /// to the store after each.
        /// </summary>
        private DimensionSettings _settings;
        /// <summary>
        /// Names of the document's linear dimension types, with empty names dropped; it is both the
        /// combo source and the list a typed name is checked against.
        /// </summary>
        private readonly List<string> _types;
        private bool _loading;
        /// <summary>
        /// The handle border that holds mouse capture, or null when no drag is in progress.
        /// </summary>
        private FrameworkElement _dragging;

        public DimensionSettingsWindow(Document doc)
        {
            AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
            InitializeComponent();
            _types = Services.GridDimensionService.LinearTypes(doc).Select(t => t.Name)
                .Where(n => !string.IsNullOrEmpty(n)).ToList();
            TypeBox.ItemsSource = _types;
            Load();
            // Closing commits the current text once more, so a pending edit is saved; it is
            // skipped while loading, before settings exist and during a drag, and its error text
            // is discarded.
            Closing += (s, e) => { if (!_loading && _settings != null && _dragging == null) Commit(false); };
            // Each drag ends through LostMouseCapture, which fires both on a normal release and
            // when the system takes capture away.
            foreach (Border h in new Border[] { OffsetTopHit, OffsetLeftHit, StepHit, LeaderHit })
                h.LostMouseCapture += Drag_Lost;
            // A failure to render the icon is swallowed and the window opens without one.
            try { Icon = ToolIcons.Render(ToolKind.Grids, 32); }
            catch { }
        }

        private void Load()
        {
            _loading = true;
            try
            {
                _settings = DimensionSettingsStore.Load();
                GridOffsetBox.Text = Text(_settings.GridOffsetMm);
                MoveStepBox.Text = Text(_settings.MoveStepMm);
                SpotLeaderBox.Text = Text(_settings.SpotLeaderMm);
                TypeBox.Text = _settings.GridDimensionType ?? string.Empty;
            }
            finally { _loading = false; }
            // Runs after _loading is reset, so it redraws the schemes and handles from the freshly
            // loaded values.
            ShowState();
            // A problem reported by the store while loading replaces the default status that
            // ShowState just wrote.
            var said = DimensionSettingsStore.TakeProblem();
            if (!string.IsNullOrEmpty(said)) StatusText.Text = said;
        }

        private void Changed(object sender, RoutedEventArgs e)
        {
            if (_loading || _settings == null) return;
            // Only a combo SelectionChanged passes true, so that case reads the picked item itself
            // rather than the box text.
            var said = Commit(e is SelectionChangedEventArgs);
            // ShowState writes the stored values back into the boxes, so a rejected field reverts
            // to its last accepted value while its error stays in the status line.
            ShowState(said);
        }

        private string Commit(bool fromSelection)
        {
            var errors = new List<string>();
            // Each field is checked on its own within its range (offset 0–500, step −500–500,
            // leader 0–200), so valid fields are kept even when another fails.
            var error = SheetValueValidator.ValidateSheetValue(GridOffsetBox.Text, StringTable.GetString85(), 0, 500, out var offset);
            if (error == null) _settings.GridOffsetMm = offset;
            else errors.Add(error);

            error = SheetValueValidator.ValidateSheetValue(MoveStepBox.Text, StringTable.GetString86(), -500, 500, out var step);
            if (error == null) _settings.MoveStepMm = step;
            else errors.Add(error);

            error = SheetValueValidator.ValidateSheetValue(SpotLeaderBox.Text, StringTable.GetString87(), 0, 200, out var leader);
            if (error == null) _settings.SpotLeaderMm = leader;
            else errors.Add(error);

            // For example, selecting "A" passes SelectedItem "A"; a typed " A " falls back to Text
            // and is trimmed to "A".
            var chosen = fromSelection ? TypeBox.SelectedItem as string : null;
            if (chosen == null) chosen = TypeBox.Text ?? string.Empty;
            var typeName = chosen.Trim();
            // The name is accepted when it is empty, when the document has no types, or when it
            // matches exactly and case-sensitively; otherwise the previous type stays and the
            // message names both.
            if (typeName.Length == 0 || _types.Count == 0 || _types.Contains(typeName, StringComparer.Ordinal))
                _settings.GridDimensionType = typeName;
            else
                errors.Add(StringTable.GetString88() + typeName + StringTable.GetString89() + (string.IsNullOrEmpty(_settings.GridDimensionType)
                    ? StringTable.GetString92()
                    : StringTable.GetString90() + _settings.GridDimensionType + StringTable.GetString91()) + StringTable.GetString69());

            // Saving happens even after field errors, so the accepted fields persist, and a save
            // problem joins the list.
            if (!DimensionSettingsStore.Save(_settings, out var problem)) errors.Add(problem);
            return errors.Count > 0 ? string.Join(StringTable.GetString53(), errors) : null;
        }

        private void ShowState(string said = null)
        {
            _loading = true;
            try
            {
                GridOffsetBox.Text = Text(_settings.GridOffsetMm);
                MoveStepBox.Text = Text(_settings.MoveStepMm);
                SpotLeaderBox.Text = Text(_settings.SpotLeaderMm);
            }
            finally { _loading = false; }
            OffsetScheme.Mm = _settings.GridOffsetMm;
            StepScheme.Mm = _settings.MoveStepMm;
            LeaderScheme.Mm = _settings.SpotLeaderMm;
            Place(OffsetTopHit, OffsetScheme.Handle);
            Place(OffsetLeftHit, OffsetScheme.LeftHandle);
            Place(StepHit, StepScheme.Handle);
            Place(LeaderHit, LeaderScheme.Handle);
            // Status priority: the passed message first, then the settings' GostWarning, then the
            // default text.
            StatusText.Text = said ?? _settings.GostWarning() ?? StringTable.GetString93();
        }

        private static void Place(FrameworkElement hit, System.Windows.Point center)
        {
            // Centres the border on the point; for example, width 12 at X = 100 gives Left 94.
            Canvas.SetLeft(hit, center.X - hit.Width / 2);
            Canvas.SetTop(hit, center.Y - hit.Height / 2);
        }

        // ── перетаскивание ──

        private void Drag_Down(object sender, MouseButtonEventArgs e)
        {
            if (_settings == null) return;
            _dragging = (FrameworkElement) sender;
            // Capture keeps moves and the release coming to this border even when the cursor
            // leaves it, and Handled stops the press going further.
            _dragging.CaptureMouse();
            e.Handled = true;
        }

        private void Drag_Move(object sender, MouseEventArgs e)
        {
            if (_dragging == null || !ReferenceEquals(sender, _dragging)) return;
            // Reads the position relative to the handle's parent, the same space that Place
            // positions the handles in.
            IInputElement over = (IInputElement) _dragging.Parent;
            var at = e.GetPosition(over);
            var tag = (string) _dragging.Tag;
            if (tag == StringTable.GetString94())
            {
                // Two tags drive the same offset value, and DragLeft tells the scheme which of its
                // handles to measure from.
                OffsetScheme.DragLeft = false;
                _settings.GridOffsetMm = Math.Min(500, OffsetScheme.MmAt(at));
            }
            else if (tag == StringTable.GetString95())
            {
                OffsetScheme.DragLeft = true;
                _settings.GridOffsetMm = Math.Min(500, OffsetScheme.MmAt(at));
            }
            else if (tag == StringTable.GetString96())
            {
                // The step is the only value clamped on both sides, to the same −500–500 range
                // Commit checks.
                _settings.MoveStepMm = Math.Min(500, Math.Max(-500, StepScheme.MmAt(at)));
            }
            else if (tag == StringTable.GetString97())
            {
                _settings.SpotLeaderMm = Math.Min(200, LeaderScheme.MmAt(at));
            }
            // Redraws without saving, because ShowState sets _loading; the save waits for
            // Drag_Lost.
            ShowState();
        }

        private void Drag_Up(object sender, MouseButtonEventArgs e)
        {
            if (_dragging == null) return;
            // Releasing capture raises LostMouseCapture, and Drag_Lost does the cleanup.
            _dragging.ReleaseMouseCapture();
            e.Handled = true;
        }

        private void Drag_Lost(object sender, MouseEventArgs e)
        {
            if (_dragging == null || !ReferenceEquals(sender, _dragging)) return;
            // Cleared before saving, so Closing can commit normally again after the drag.
            _dragging = null;
            if (!DimensionSettingsStore.Save(_settings, out var problem)) StatusText.Text = problem;
        }

        // ── кнопки ──

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            var fresh = new DimensionSettings();
            // Defaults are saved first and then read back through Load, so the window shows what
            // the store returns.
            var saved = DimensionSettingsStore.Save(fresh, out var problem);
            Load();
            StatusText.Text = saved ? StringTable.GetString98() : problem;
        }

        /// <summary>
        /// Formats with the validator's own formatter, so the shown text parses back to the same
        /// value.
        /// </summary>
        private static string Text(double value) { return SheetValueValidator.FormatValue(value); }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            AlraDex.Core.Themes.ThemeManager.TitleBar(this);
        }
    }
}
