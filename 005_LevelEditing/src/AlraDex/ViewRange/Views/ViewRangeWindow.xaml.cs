/*
 * Code-behind for the view range window. It binds a PlanRangeEditor as DataContext and swaps it
 * when the editor raises Switched or when Revit activates another view. The editor's Pressing flag
 * tracks whether the left button is held anywhere in the window. Plane handlers share _dragging
 * and _dragLastY: MouseDown captures the mouse, MouseMove turns vertical pixel motion into
 * millimetres through MmPerPixel, and MouseUp releases capture.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.UI;
using LevelEditing;
using AlraDex.Core.Themes;
using AlraDex.Core.Watch;

namespace AlraDex.ViewRange.Views
{
    public partial class ViewRangeWindow : Window, IFollowsRevit
    {
        private PlanRangeEditor _vm;
        /// <summary>
        /// The level plane being dragged, or null when no drag is running.
        /// </summary>
        private LevelEditor _dragging;
        /// <summary>
        /// Window y of the last applied drag step.
        /// </summary>
        private double _dragLastY;

        public ViewRangeWindow(UIDocument uidoc)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            Attach(new PlanRangeEditor(uidoc));

            PreviewMouseLeftButtonDown += delegate { _vm.Pressing = true; };
            PreviewMouseLeftButtonUp += delegate { _vm.Pressing = false; };
            LostMouseCapture += delegate
            {
                if (Mouse.LeftButton != MouseButtonState.Pressed) // чужой захват, не конец кнопки
                {
                    _vm.Pressing = false;
                }
            };
            // A release outside the window never reaches PreviewMouseLeftButtonUp, so coming back
            // in with the button up clears Pressing.
            MouseEnter += delegate (object s, MouseEventArgs e)
            {
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    _vm.Pressing = false;
                }
            };

            try
            {
                Icon = RibbonIconFactory.CreateIcon(32);
            }
            catch
            {
                // значок — не повод обрывать окно: Revit его покажет общий
            }
        }

        /// <summary>
        /// A null editor is ignored. The previous editor is unhooked before the new one is hooked,
        /// so only the current editor can hand over a replacement through Switched.
        /// </summary>
        private void Attach(PlanRangeEditor vm)
        {
            if (vm == null)
            {
                return;
            }

            if (_vm != null)
            {
                _vm.Switched -= Attach;
            }

            _vm = vm;
            _vm.OwnerWindow = this;
            if (_vm.Presets != null)
            {
                _vm.Presets.OwnerWindow = this;
            }

            _vm.Switched += Attach;
            DataContext = _vm;
        }

        public void RevitChanged(a.a change)
        {
            // Only a view activation or a return is considered; a mere activation must also have
            // the window in front.
            if (change == null || _vm == null || !change.ViewActivated && !change.Returned)
            {
                return;
            }

            if (!change.Returned && !change.InFront)
            {
                return;
            }

            // A null result keeps the current editor.
            PlanRangeEditor next = _vm.CheckOtherView(change.ActiveView);
            if (next != null)
            {
                Attach(next);
            }
        }

        public void AfterClose()
        {
            _vm.dd();
        }

        private void Plane_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only planes bound to a LevelEditor with OffsetEnabled start a drag.
            LevelEditor m0 = (sender as FrameworkElement)?.DataContext as LevelEditor;
            if (m0 == null || !m0.OffsetEnabled)
            {
                return;
            }

            _dragging = m0;
            m0.IsHot = true;
            // Positions are measured against the window, so each delta does not depend on where
            // the plane itself is drawn.
            _dragLastY = e.GetPosition(this).Y;
            ((FrameworkElement)sender).CaptureMouse();
            e.Handled = true;
        }

        private void Plane_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragging == null)
            {
                return;
            }

            double y = e.GetPosition(this).Y;
            double diff = y - _dragLastY;
            // Moves under a pixel leave _dragLastY unchanged, so small motions add up until they
            // reach 1 px.
            if (Math.Abs(diff) < 1)
            {
                return;
            }

            _dragLastY = y;
            // Screen y grows downward, so the delta is negated. Moving up 5 px at 20 mm per pixel
            // nudges the offset by +100 mm.
            _dragging.NudgeOffset(-diff * _vm.MmPerPixel);
        }

        private void Plane_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragging == null)
            {
                return;
            }

            LevelEditor m0 = _dragging;
            _dragging = null;
            (sender as FrameworkElement)?.ReleaseMouseCapture();
            // After the drag the plane stays hot only if the pointer is still over it.
            m0.IsHot = (sender as FrameworkElement)?.IsMouseOver == true;
            e.Handled = true;
        }

        private void Plane_MouseEnter(object sender, MouseEventArgs e)
        {
            LevelEditor m0 = (sender as FrameworkElement)?.DataContext as LevelEditor;
            if (m0 != null)
            {
                m0.IsHot = true;
            }
        }

        private void Plane_MouseLeave(object sender, MouseEventArgs e)
        {
            LevelEditor m0 = (sender as FrameworkElement)?.DataContext as LevelEditor;
            // A plane being dragged keeps its hot state even when the pointer leaves it.
            if (m0 != null && m0 != _dragging)
            {
                m0.IsHot = false;
            }
        }

        private void Offset_LostFocus(object sender, RoutedEventArgs e)
        {
            LevelEditor m0 = (sender as TextBox)?.DataContext as LevelEditor;
            if (m0 != null)
            {
                // Asks the editor to rewrite the offset text once editing ends.
                m0.RefreshOffsetText();
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The native window exists from this point on, so title-bar styling is applied here
            // rather than in the constructor.
            ThemeManager.TitleBar(this);
        }
    }
}
