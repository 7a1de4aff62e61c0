/*
 * Turns an editable ComboBox into a field that searches its items by the words of the typed text
 * and shows the matches in its own popup instead of the built-in drop-down. Setting the attached
 * Enabled property creates a Session and stores it in a private attached property. The session
 * hooks the template's editable text box and refills a PickList through PickMatch on each user
 * edit. It shows that list in a Popup hosting PickDropdown. On Enter, on focus loss, or when the
 * built-in drop-down closes, Resolve decides whether the text is cleared, taken and pushed to the
 * binding source, or reverted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// Редактируемый ComboBox со своим выпадающим списком найденного:
    /// ищет по словам набранного, а не только с начала строки.
    /// </summary>
    public static class PickBox
    {
        /// <summary>
        /// Result of Resolve: Clear for blank text, Take when exactly one item matches, Revert for
        /// anything else.
        /// </summary>
        public enum Outcome { Clear, Take, Revert }

        /// <summary>
        /// Only a ComboBox reacts to this switch; on any other element the change handler returns
        /// at once. The default is false.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(PickBox),
                new PropertyMetadata(false, OnEnabledChanged));

        public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
        public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

        /// <summary>
        /// Keeps each combo's Session so the change handler can find it and detach it later.
        /// </summary>
        private static readonly DependencyProperty SessionProperty =
            DependencyProperty.RegisterAttached("Session", typeof(Session), typeof(PickBox));

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var combo = d as ComboBox;
            if (combo == null) return;

            // Any existing session is detached before the new value is checked, so setting true
            // twice replaces the session rather than stacking a second set of handlers.
            var old = combo.GetValue(SessionProperty) as Session;
            if (old != null) { old.Detach(); combo.ClearValue(SessionProperty); }
            // False or a non-bool value leaves the combo with no session at all.
            if (!(e.NewValue is bool on) || !on) return;

            combo.SetValue(SessionProperty, new Session(combo));
        }

        // ---- решение по тому, что сделал ввод ---------------------------

        public static Outcome Resolve(IEnumerable<string> items, string text, out string value)
        {
            // Whitespace-only text counts as empty, so "  " gives value string.Empty and Clear.
            if (string.IsNullOrWhiteSpace(text)) { value = string.Empty; return Outcome.Clear; }
            // Exact returns null when no item matches, or when several items match after
            // normalization; null becomes Revert.
            value = PickMatch.Exact(items, text);
            return value == null ? Outcome.Revert : Outcome.Take;
        }

        // ------------------------------------------------------------------
        //  Один сеанс = один ComboBox, пока он на экране
        // ------------------------------------------------------------------

        private sealed class Session
        {
            private readonly ComboBox _combo;
            /// <summary>
            /// The list outlives each popup opening and serves as the dropdown view's DataContext.
            /// </summary>
            private readonly PickList _list = new PickList();

            /// <summary>
            /// _view and _popup are built on the first Open and then reused. _window is set only
            /// while the popup is open, so Close knows which window handlers to remove.
            /// </summary>
            private PickDropdown _view;
            private Popup _popup;
            private TextBox _box;
            private Window _window;

            // программная запись в поле: не должна поднимать подбор вновь
            private bool _suppress;

            // текст поля на входе в фокус - к нему вернёмся, если ввод не прошёл
            private string _entered;

            public Session(ComboBox combo)
            {
                _combo = combo;
                // Editable is forced so the template provides a text box to hook, and text search
                // is turned off so built-in prefix completion does not rewrite the typed text.
                _combo.IsEditable = true;
                _combo.IsTextSearchEnabled = false;

                _combo.Loaded += OnLoaded;
                _combo.Unloaded += OnUnloaded;
                _combo.DropDownOpened += OnDropDownOpened;
                _combo.DropDownClosed += OnDropDownClosed;
                _combo.PreviewKeyDown += OnKeyDown;

                // A combo that is already loaded will not raise Loaded again, so it is attached
                // here.
                if (_combo.IsLoaded) Attach();
            }

            public void Detach()
            {
                // Close comes first so the window handlers are removed before the combo and text
                // box handlers are unhooked.
                Close();
                _combo.Loaded -= OnLoaded;
                _combo.Unloaded -= OnUnloaded;
                _combo.DropDownOpened -= OnDropDownOpened;
                _combo.DropDownClosed -= OnDropDownClosed;
                _combo.PreviewKeyDown -= OnKeyDown;
                Release();
            }

            private void OnLoaded(object sender, RoutedEventArgs e) => Attach();
            /// <summary>
            /// Unloading only closes the popup and releases the text box. The combo handlers stay,
            /// so a later Loaded attaches again.
            /// </summary>
            private void OnUnloaded(object sender, RoutedEventArgs e) { Close(); Release(); }

            // ---- поле ввода ComboBox (PART_EditableTextBox) ----------------

            private void Attach()
            {
                // ApplyTemplate makes the template parts exist before FindName runs. Without a
                // template, box is null and nothing is hooked.
                _combo.ApplyTemplate();
                var box = _combo.Template?.FindName("PART_EditableTextBox", _combo) as TextBox;
                // If the same box is already hooked, nothing happens, so repeated Loaded events
                // add no duplicate handlers. A different box, such as after a template change,
                // first releases the old one.
                if (box == null || box == _box) return;

                Release();
                _box = box;
                _box.TextChanged += OnTextChanged;
                _box.GotKeyboardFocus += OnGotFocus;
                _box.LostKeyboardFocus += OnLostFocus;
            }

            private void Release()
            {
                if (_box == null) return;
                _box.TextChanged -= OnTextChanged;
                _box.GotKeyboardFocus -= OnGotFocus;
                _box.LostKeyboardFocus -= OnLostFocus;
                _box = null;
            }

            private IEnumerable<string> Names()
            {
                // ItemsSource wins over Items. Each item becomes its ToString text and null items
                // stay null; Find and Exact skip them later. The result is materialized into a
                // list.
                var source = _combo.ItemsSource ?? _combo.Items;
                return source.Cast<object>().Select(o => o == null ? null : o.ToString()).ToList();
            }

            /// <summary>
            /// Refers to this session's own popup, not the combo's built-in drop-down
            /// (IsDropDownOpen).
            /// </summary>
            private bool IsOpen => _popup != null && _popup.IsOpen;

            // ---- фокус -----------------------------------------------------

            private void OnGotFocus(object sender, KeyboardFocusChangedEventArgs e)
            {
                // Revert falls back to this text when ComboBox.Text has no binding.
                _entered = _combo.Text;
            }

            private void OnTextChanged(object sender, TextChangedEventArgs e)
            {
                // Ignores changes written by SetText or Revert (_suppress), changes made while the
                // text box lacks keyboard focus, and changes made while the built-in drop-down is
                // open.
                if (_suppress || _box == null || !_box.IsKeyboardFocused || _combo.IsDropDownOpen) return;
                string text = _box.Text;
                // Blank text hides the popup without refilling the list.
                if (string.IsNullOrWhiteSpace(text)) { Close(); return; }
                _list.Update(Names(), text);
                Open();
            }

            private void OnKeyDown(object sender, KeyEventArgs e)
            {
                // While the built-in drop-down is open, its own key handling is left alone.
                if (_combo.IsDropDownOpen) return;
                switch (e.Key)
                {
                    case Key.Enter:
                        // With the popup open, Enter takes the highlighted row and is always
                        // swallowed, even when no row is selected. With the popup closed, Enter
                        // commits the text and is not marked handled.
                        if (IsOpen)
                        {
                            if (_list.Selected != null) Choose(_list.Selected);
                            e.Handled = true;
                        }
                        else Commit();
                        break;
                    case Key.Escape:
                        // Escape acts only while the popup is open: it hides the popup and
                        // restores the earlier text. Otherwise it passes through.
                        if (IsOpen) { Close(); Revert(); e.Handled = true; }
                        break;
                    case Key.Up:
                    case Key.Down:
                        // Открытый список ведут стрелками; закрытый, стоя прямо
                        // на поле, стрелка вниз поднимает целиком.
                        if (IsOpen)
                        {
                            _list.Move(e.Key == Key.Down ? 1 : -1);
                            _view?.ShowSelected();
                            e.Handled = true;
                        }
                        else if (e.Key == Key.Down && (_box == null || _box.IsKeyboardFocused))
                        {
                            // Lists every non-empty item with the current text preselected if
                            // present. The popup opens only if there are rows, but the key is
                            // consumed either way.
                            _list.ShowAll(Names(), _combo.Text);
                            if (_list.HasRows) { Open(); _view?.ShowSelected(); }
                            e.Handled = true;
                        }
                        break;
                }
            }

            private void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
            {
                // Leaving the field hides the popup and then resolves the text through Commit.
                Close();
                Commit();
            }

            /// <summary>
            /// Opening the built-in drop-down hides this popup. Closing it commits whatever the
            /// selection put into Text.
            /// </summary>
            private void OnDropDownOpened(object sender, EventArgs e) => Close();
            private void OnDropDownClosed(object sender, EventArgs e) => Commit();

            // ---- подбор ----------------------------------------------------

            private void Choose(string name)
            {
                // Text is written under _suppress, so the popup does not reopen. Remember then
                // pushes the chosen name to the binding source.
                Close();
                SetText(name);
                Remember();
            }

            // Уход с поля: а) содержимое есть во множестве - берём его,
            // б) пусто - очищаем, в) иначе откатываемся к тому, что было.
            private void Commit()
            {
                // With items {"1/100", "1/200"}: "1/200" gives Take, "" gives Clear, and "xyz"
                // gives Revert to the previous text.
                switch (Resolve(Names(), _combo.Text, out var value))
                {
                    case Outcome.Clear: SetText(string.Empty); Remember(); break;
                    case Outcome.Take: SetText(value); Remember(); break;
                    default: Revert(); break;
                }
            }

            private void Revert()
            {
                // If Text is bound, UpdateTarget reloads the source value into the field.
                // Otherwise, the text remembered on focus entry is written back.
                var be = BindingOperations.GetBindingExpression(_combo, ComboBox.TextProperty);
                // The flag stops the TextChanged raised by this write from reopening the popup.
                // The finally block resets it even if the write throws.
                _suppress = true;
                try
                {
                    // привязка вернёт старое значение сама; иначе подставляем запомненное
                    if (be != null) be.UpdateTarget(); else _combo.Text = _entered ?? string.Empty;
                    // The caret moves to the end of the restored text.
                    if (_box != null) _box.CaretIndex = _box.Text.Length;
                }
                finally { _suppress = false; }
            }

            private void SetText(string text)
            {
                _suppress = true;
                try
                {
                    // Text is only written when it actually differs.
                    if (_combo.Text != text) _combo.Text = text;
                    if (_box != null) _box.CaretIndex = _box.Text.Length;   // курсор в конец
                }
                finally { _suppress = false; }
            }

            private void Remember()
            {
                // Pushes Text to the bound source explicitly. When Text has no binding, the
                // expression is null and nothing happens.
                BindingOperations.GetBindingExpression(_combo, ComboBox.TextProperty)?.UpdateSource();
            }

            // ---- окно выпадающего списка -----------------------------------

            private void Open()
            {
                // A row click in the view goes straight to Choose.
                if (_popup == null)
                {
                    _view = new PickDropdown { DataContext = _list };
                    _view.RowClicked += Choose;
                    // StaysOpen true stops the popup from closing itself. Closing happens only
                    // through Close: on focus loss, Escape, an outside click, or the window being
                    // deactivated or moved.
                    _popup = new Popup
                    {
                        PlacementTarget = _combo,
                        Placement = PlacementMode.Bottom,
                        StaysOpen = true,            // закрывают сами - по фокусу/Esc/щелчку мимо
                        AllowsTransparency = true,
                        Focusable = false,           // фокус остаётся в поле
                        Child = _view
                    };
                }
                // The width is matched on every call, including when the popup is already open, so
                // a resized combo is followed.
                _view.MatchWidth(_combo.ActualWidth);    // по ширине того, что под ними
                // Returning here when already open keeps the window handlers from being added
                // twice.
                if (_popup.IsOpen) return;

                _popup.IsOpen = true;
                // With no containing window, outside clicks and deactivation are not watched.
                _window = Window.GetWindow(_combo);
                if (_window != null)
                {
                    _window.PreviewMouseDown += OnWindowMouseDown;
                    _window.Deactivated += OnWindowDeactivated;
                    // Moving the window closes the popup through the same handler as deactivation.
                    _window.LocationChanged += OnWindowDeactivated;
                }
            }

            private void Close()
            {
                // Close can be called repeatedly: the popup is hidden only if open, and clearing
                // _window makes the handlers come off only once.
                if (_popup != null && _popup.IsOpen) _popup.IsOpen = false;

                if (_window == null) return;
                _window.PreviewMouseDown -= OnWindowMouseDown;
                _window.Deactivated -= OnWindowDeactivated;
                _window.LocationChanged -= OnWindowDeactivated;
                _window = null;
            }

            private void OnWindowDeactivated(object sender, EventArgs e) => Close();

            // щелчок мимо поля и списка закрывает список
            private void OnWindowMouseDown(object sender, MouseButtonEventArgs e)
            {
                // Clicks whose source lies inside the combo or the dropdown view leave the popup
                // open, so a row click can still reach PickDropdown.
                if (e.OriginalSource is DependencyObject node &&
                    (IsInside(node, _combo) || (_view != null && IsInside(node, _view))))
                    return;
                Close();
            }

            /// <summary>
            /// Walks up from node until it reaches root or runs out of parents.
            /// </summary>
            private static bool IsInside(DependencyObject node, DependencyObject root)
            {
                while (node != null)
                {
                    if (ReferenceEquals(node, root)) return true;
                    node = Parent(node);
                }
                return false;
            }

            private static DependencyObject Parent(DependencyObject node)
            {
                // The visual parent is preferred, with the logical parent as fallback. Non-visual
                // elements and nodes with no visual parent can then still climb.
                if (node is Visual || node is Visual3D)
                    return VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node);
                return LogicalTreeHelper.GetParent(node);
            }
        }
    }
}
