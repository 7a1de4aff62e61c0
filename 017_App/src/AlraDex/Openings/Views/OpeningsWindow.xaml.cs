/*
 * Hosts either the full openings tool over an OpeningsViewModel built from the Revit document, or
 * only the merge section over a MergeOpeningsViewModel, collapsing the other section's scroll
 * area. The scheme handles share one drag protocol. Mouse-down sets _dragging and captures the
 * mouse. Mouse-move passes the pointer's X, measured on the scheme canvas, to the view model while
 * the left button stays down. Mouse-up or lost capture ends the drag. On close, Cleanup runs only
 * when the DataContext is an OpeningsViewModel.
 */
using System;
using System.Windows;
using System.Windows.Input;
using AlraDex.Openings.ViewModels;
using Autodesk.Revit.UI;
using Imaging;
using AlraDex.Core.Themes;

namespace AlraDex.Openings.Views {
    public partial class OpeningsWindow : Window {
        /// <summary>
        /// One flag serves every handle, so only one drag can be active at a time.
        /// </summary>
        private bool _dragging;

        public OpeningsWindow(UIDocument uidoc) {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            // Both the view model and its Presets get this window as OwnerWindow before it is
            // shown.
            OpeningsViewModel viewModel = new OpeningsViewModel(uidoc);
            DataContext = viewModel;
            viewModel.OwnerWindow = this;
            viewModel.Presets.OwnerWindow = this;
            MergeScroll.Visibility = Visibility.Collapsed;
            // A failing icon factory is ignored and the window opens without an icon.
            try {
                Icon = ToolIcons.CreateIcon(32);
            } catch {
            }
        }

        /// <summary>
        /// The merge section alone («Объединить кубики»), over its own view model; the search
        /// section is hidden.
        /// </summary>
        public OpeningsWindow(MergeOpeningsViewModel viewModel) {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            Title = "Объединить кубики";
            SettingsScroll.Visibility = Visibility.Collapsed;
            DataContext = viewModel;
            viewModel.OwnerWindow = this;
            // Load runs only after DataContext and OwnerWindow are set.
            viewModel.Load();
            try {
                Icon = ToolIcons.CreateIcon(32);
            } catch {
            }
        }

        /// <summary>
        /// Capturing the mouse keeps move events coming to the handle even when the pointer leaves
        /// it during the drag.
        /// </summary>
        private void Handle_MouseDown(object sender, MouseButtonEventArgs e) {
            FrameworkElement element = sender as FrameworkElement;
            if (element == null) {
                return;
            }
            _dragging = true;
            element.CaptureMouse();
            e.Handled = true;
        }

        private void Clearance_MouseMove(object sender, MouseEventArgs e) {
            if (Dragging(sender, e)) {
                (DataContext as OpeningsViewModel)?.DragClearance(e.GetPosition(SchemeCanvas).X);
            }
        }

        private void MinSize_MouseMove(object sender, MouseEventArgs e) {
            if (Dragging(sender, e)) {
                (DataContext as OpeningsViewModel)?.DragMinSize(e.GetPosition(SchemeCanvas).X);
            }
        }

        /// <summary>
        /// Returns true only while a drag is active and the left button is still pressed. If the
        /// button was released without a mouse-up reaching the handle, this clears the flag and
        /// releases capture instead.
        /// </summary>
        private bool Dragging(object sender, MouseEventArgs e) {
            if (!_dragging) {
                return false;
            }
            if (e.LeftButton == MouseButtonState.Pressed) {
                return true;
            }
            _dragging = false;
            (sender as FrameworkElement)?.ReleaseMouseCapture();
            return false;
        }

        /// <summary>
        /// Capture can be lost without a mouse-up, so the flag is cleared here too. Otherwise a
        /// later move with the button down would resume the drag.
        /// </summary>
        private void Handle_LostCapture(object sender, MouseEventArgs e) {
            _dragging = false;
        }

        /// <summary>
        /// The merge halo handle reuses the shared press and release logic.
        /// </summary>
        private void MergeHalo_MouseDown(object sender, MouseButtonEventArgs e) {
            Handle_MouseDown(sender, e);
        }

        private void MergeHalo_MouseMove(object sender, MouseEventArgs e) {
            if (Dragging(sender, e)) {
                (DataContext as MergeOpeningsViewModel)?.DragHalo(e.GetPosition(MergeSchemeCanvas).X);
            }
        }

        private void MergeHalo_MouseUp(object sender, MouseButtonEventArgs e) {
            Handle_MouseUp(sender, e);
        }

        private void MergeHalo_LostCapture(object sender, MouseEventArgs e) {
            _dragging = false;
        }

        /// <summary>
        /// Ignores releases that did not start a drag, so clicks on other elements stay unhandled.
        /// </summary>
        private void Handle_MouseUp(object sender, MouseButtonEventArgs e) {
            if (!_dragging) {
                return;
            }
            _dragging = false;
            (sender as FrameworkElement)?.ReleaseMouseCapture();
            e.Handled = true;
        }

        /// <summary>
        /// In merge-only mode the DataContext is a MergeOpeningsViewModel, so no cleanup is called.
        /// </summary>
        protected override void OnClosed(EventArgs e) {
            base.OnClosed(e);
            (DataContext as OpeningsViewModel)?.Cleanup();
        }

        /// <summary>
        /// Title bar theming runs once the native window source exists.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e) {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }
    }
}
