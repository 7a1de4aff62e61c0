using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using AlraDex.Core.Themes;
using AlraDex.TableImport.Models;
using AlraDex.Core.Watch;
using AlraDex.TableImport.ViewModels;
using ImportSourceTracking;
using TableImport.Host;
using TableRowViewModel = ImportSourceTracking.ImportViewItem;
using TableLinkStatus = ImportSourceTracking.ValidationStatus;
using TableMode = ImportSourceTracking.OutputKind;
using Keyboard = System.Windows.Input.Keyboard;

namespace AlraDex.TableImport.Views
{
    /// <summary>
    /// Excel-import window code-behind is pure UI glue: it forwards input and renders the result.
    /// All rules live in <see cref="TableImportViewModel"/>.
    /// </summary>
    public partial class TableImportWindow : Window
    {
        /// <summary>How long a *non-warning* toast stays up before fading. Warnings stay until
        /// dismissed or replaced.</summary>
        private const int ToastSeconds = 5;

        private readonly TableImportViewModel _vm;
        private readonly FileWatch _files;
        private DispatcherTimer? _toastTimer;

        /// <summary>
        /// The window only forwards input and shows results. The view model decides what each
        /// action does.
        /// </summary>
        public TableImportWindow(UIDocument uidoc, long startKey = 0)
        {
            // This runs before InitializeComponent so the theme is set up before the XAML loads.
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            // A modeless dialog opened by a ribbon button does not inherit the app window icon, so
            // it shows Revit's blue cube on the title bar and taskbar. Give it ours.
            try { Icon = ToolbarIcon.RenderIcon(32); } catch { }

            _vm = new TableImportViewModel(new RevitImportService(this, uidoc), ImportSettingsStore.Load());
            DataContext = _vm;

            // A change on disk only queues a refresh. The watcher is given this window's
            // dispatcher.
            _files = new FileWatch(_ => _vm.RecheckSources(), Dispatcher);
            // Subscribe before ReloadBook so that SourceFiles and Toast changes raised by the
            // reload reach this window.
            _vm.PropertyChanged += OnModelChanged;
            _vm.Load(startKey);
            // This runs after the reload, so the watcher follows the files the reload settled on.
            _files.Watch(_vm.SourceFiles);

            SheetGrid.RangePicked += (_, re) => _vm.PickRange(re.RowFrom, re.ColFrom, re.RowTo, re.ColTo);
            SheetGrid.UsedCellsRequested += (_, _) =>
            {
                // The grid can ask for this while the command is disabled. The request is then
                // dropped.
                if (_vm.UsedCellsCommand.CanExecute(null)) _vm.UsedCellsCommand.Execute(null);
            };

            PreviewKeyDown += OnPreviewKeyDown;
            KeyDown += OnKeyDown;
            DragOver += OnDragOver;
            Drop += OnDrop;

            // The watcher is disposed before the view model, so no refresh is queued into a
            // disposed model.
            Closed += (_, _) =>
            {
                _toastTimer?.Stop();
                _files.Dispose();
                _vm.PropertyChanged -= OnModelChanged;
                _vm.Close();
            };
        }

        private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A new file set re-points the watcher. Nothing else depends on this property.
            if (e.PropertyName == nameof(TableImportViewModel.SourceFiles))
            {
                _files.Watch(_vm.SourceFiles);
                return;
            }

            if (e.PropertyName == nameof(TableImportViewModel.Toast))
                ShowToast();
        }

        /// <summary>
        /// Shows the latest toast and, for anything that is not a warning, schedules it to fade.
        /// A new message replaces the one before it and restarts the clock.
        /// </summary>
        private void ShowToast()
        {
            // Stop the previous timer first, or its tick would hide the toast that replaces it.
            _toastTimer?.Stop();

            // An empty toast hides the bar. Its timer is already stopped.
            if (string.IsNullOrEmpty(_vm.Toast))
            {
                ToastBar.Visibility = Visibility.Collapsed;
                return;
            }

            // Open shows only for a view key above zero. Zero or less means the toast has no view
            // behind it.
            ToastOpen.Visibility = _vm.ToastViewKey > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Warning brush for problems, accent for everything else — and the X only exists for those.
            string accent = _vm.ToastWarns ? "WarningBrush" : "AccentBrush";
            ToastBar.SetResourceReference(Border.BorderBrushProperty, accent);
            ToastDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, accent);
            ToastClose.Visibility = _vm.ToastWarns ? Visibility.Visible : Visibility.Collapsed;

            ToastBar.Visibility = Visibility.Visible;

            // A problem stays until the user gets rid of it. Anything else fades on its own.
            if (_vm.ToastWarns)
                return;

            // Each non-warning toast gets its own timer. The Tick handler stops the timer in the
            // field, which is always this one because older timers were stopped above.
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ToastSeconds) };
            _toastTimer.Tick += (_, _) =>
            {
                _toastTimer.Stop();
                ToastBar.Visibility = Visibility.Collapsed;
            };
            _toastTimer.Start();
        }

        /// <summary>The Open button on a saved-view toast: the toast goes away.</summary>
        private void ToastOpen_Click(object sender, RoutedEventArgs e)
        {
            _toastTimer?.Stop();
            ToastBar.Visibility = Visibility.Collapsed;
        }

        private void ToastClose_Click(object sender, RoutedEventArgs e)
        {
            // The X dismisses exactly as Open does: timer stopped, bar hidden.
            ToastOpen_Click(sender, e);
        }

        /// <summary>Ctrl+F → search; Ctrl+Tab / Ctrl+Shift+Tab → next/previous sheet.</summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

            // This is handled in Preview, before the focused control gets the key. Otherwise
            // Ctrl+Tab would move focus instead.
            if (ctrl && e.Key == Key.F)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
            }
            else if (ctrl && e.Key == Key.Tab && _vm.FormEnabled)
            {
                // Previous is worked out here and next goes through the command. Handled is set
                // either way, so Ctrl+Tab never falls through to focus navigation.
                if (shift) PreviousSheet();
                else if (_vm.NextSheetCommand.CanExecute(null)) _vm.NextSheetCommand.Execute(null);
                e.Handled = true;
            }
        }

        /// <summary>A key press on the window main content. Delete alone unlinks whatever is
        /// selected, and does nothing in a text entry.</summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Delete with any modifier is left alone.
            if (e.Key != Key.Delete || Keyboard.Modifiers != ModifierKeys.None)
                return;

            // In a text entry Delete edits the text.
            if (!DeleteKey.Unlinks(Keyboard.FocusedElement))
                return;

            if (_vm.UnlinkCommand.CanExecute(null))
                _vm.UnlinkCommand.Execute(null);

            // Handled is set even when unlink cannot run, so Delete does nothing further here.
            e.Handled = true;
        }

        private void PreviousSheet()
        {
            List<string>? sheets = _vm.Sheets?.ToList();
            // With fewer than two sheets there is nothing to cycle.
            if (sheets == null || sheets.Count < 2) return;

            // IndexOf gives -1 when the current sheet is not listed. Both -1 and 0 wrap to the
            // last sheet: with 3 sheets, index 0 or -1 goes to 2, and 2 goes to 1.
            int index = sheets.IndexOf(_vm.Sheet);
            _vm.Sheet = sheets[index <= 0 ? sheets.Count - 1 : index - 1];
        }

        /// <summary>
        /// The list row's menu button sits inside the item, which is also a selection target —
        /// opening a menu must not change which table is selected.
        /// </summary>
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            // A button without a menu does nothing.
            if (sender is not FrameworkElement fe || fe.ContextMenu == null) return;

            // The menu opens under the button that was clicked. Handled stops the click from
            // bubbling further.
            fe.ContextMenu.PlacementTarget = fe;
            fe.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            fe.ContextMenu.IsOpen = true;
            e.Handled = true;
        }

        private void TablesList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click on empty list space has no row and does nothing. Draft rows never
            // open a view.
            if (TablesList.ContainerFromElement(e.OriginalSource as DependencyObject) is ListBoxItem item
                && item.DataContext is TableRowViewModel view
                && !view.IsDraft
                && _vm.OpenViewCommand.CanExecute(view))
            {
                _vm.OpenViewCommand.Execute(view);
            }
        }

        private void ResetSearch_Click(object sender, RoutedEventArgs e)
        {
            _vm.Search = string.Empty;
            SearchBox.Focus();
        }

        /// <summary>"Show all": clears the status filter.</summary>
        private void ShowAll_Click(object sender, RoutedEventArgs e) => _vm.StatusFilter = null;

        /// <summary>The Tables badge: clears the status filter, same as "Show all".</summary>
        private void TablesBadge_Click(object sender, MouseButtonEventArgs e) => _vm.StatusFilter = null;

        private void ChangedBadge_Click(object sender, MouseButtonEventArgs e) => Toggle(TableLinkStatus.Changed);
        private void MissingBadge_Click(object sender, MouseButtonEventArgs e) => Toggle(TableLinkStatus.Missing);

        /// <summary>
        /// Clicking the active status clears the filter. Any other click sets it: Changed, then
        /// Changed again, gives null.
        /// </summary>
        private void Toggle(TableLinkStatus status)
            => _vm.StatusFilter = _vm.StatusFilter == status ? null : status;

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>A single book dragged in is taken as the source — one file only, never a batch.</summary>
        private void OnDragOver(object sender, DragEventArgs e)
        {
            // None gives the no-drop cursor. DragOver and Drop both go through BookOf, so they
            // accept the same drops.
            e.Effects = BookOf(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            if (BookOf(e) is not { } path)
                return;

            // A draft table is invented from the file it is given, so it cannot be blank and then pick
            // one up. Open one first; from then on the file is just a new source into the open table.
            if (!_vm.FormEnabled || _vm.Mode != TableMode.Draft)
                _vm.NewDraft();

            _vm.SetFile(path);
            e.Handled = true;
        }

        /// <summary>The dropped path when it is exactly one Excel book and nothing else is going on.
        /// Anything else — nothing, several files, or a file that is not a sheet — is none of our business.</summary>
        private string? BookOf(DragEventArgs e)
        {
            // Nothing is accepted while the model is busy.
            if (_vm.IsBusy || !e.Data.GetDataPresent(DataFormats.FileDrop))
                return null;

            // The payload must be a string array with exactly one path.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length != 1)
                return null;

            // Only .xlsx is accepted, in any case: "A.XLSX" passes, while ".xls" and ".xlsm" do
            // not.
            return string.Equals(Path.GetExtension(files[0]), ".xlsx", StringComparison.OrdinalIgnoreCase) ? files[0] : null;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists from this point, which the title bar theming needs.
            ThemeManager.TitleBar(this);
        }
    }
}
