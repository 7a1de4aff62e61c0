/*
 * Hosts the room-finish tool window. It builds a RoomFinishViewModel for the given Revit document,
 * binds it as DataContext, and redraws the layer sketch canvas from the model's Sketch whenever
 * that property changes. Dragging a scheme handle up or down passes the pointer offset into the
 * model through SchemeValue and ApplyScheme. A close request while the model is running becomes a
 * stop request instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.UI;
using App.WallCutting;
using Planning;
using AlraDex.Core.Themes;

namespace AlraDex.RoomFinish.Views
{
    public partial class RoomFinishWindow : Window
    {
        public RoomFinishWindow(UIDocument uidoc)
        {
            // This runs before InitializeComponent, so theme setup is finished before the XAML
            // content is loaded.
            ThemeManager.EnsureInitialized();
            InitializeComponent();

            RoomFinishViewModel m = new RoomFinishViewModel(uidoc);
            DataContext = m;
            m.OwnerWindow = this;
            m.Presets.OwnerWindow = this;
            // The canvas is redrawn only for Sketch changes, and the direct call after the
            // subscription draws the initial state.
            m.PropertyChanged += delegate(object s, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName == Strings.SketchProp)
                {
                    SchemeCanvasBuilder.PopulateCanvas(LayerSketchCanvas, m.Sketch);
                }
            };
            SchemeCanvasBuilder.PopulateCanvas(LayerSketchCanvas, m.Sketch);
            // While work is running, the close is cancelled and Stop is requested, so the window
            // stays open until a later close finds IsRunning false.
            Closing += delegate(object s, System.ComponentModel.CancelEventArgs e)
            {
                if (!m.IsRunning)
                {
                    return;
                }
                e.Cancel = true;
                m.Stop();
            };
            // An icon failure is swallowed so the window still opens without an icon.
            try
            {
                Icon = ToolIcons.CreateIcon(FinishAction.Finish, 32);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Drag state holds the handle's Tag, the pointer Y at press measured against FinishScheme,
        /// and the model value at press; a null _dragName means no drag is active.
        /// </summary>
        private string _dragName;
        private double _dragStartY;
        private double _dragStartMm;

        private void SchemeHandle_Down(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement handle = sender as FrameworkElement;
            RoomFinishViewModel m = DataContext as RoomFinishViewModel;
            if (handle == null || m == null)
            {
                return;
            }
            _dragName = handle.Tag as string;
            _dragStartY = e.GetPosition(FinishScheme).Y;
            _dragStartMm = m.SchemeValue(_dragName);
            // Capturing the mouse keeps Move and Up events coming to this handle even when the
            // pointer leaves it.
            handle.CaptureMouse();
            e.Handled = true;
        }

        private void SchemeHandle_Move(object sender, MouseEventArgs e)
        {
            FrameworkElement handle = sender as FrameworkElement;
            RoomFinishViewModel m = DataContext as RoomFinishViewModel;
            if (_dragName == null || handle == null || m == null || !handle.IsMouseCaptured)
            {
                return;
            }
            // The offset is the total distance since the press and is applied to the start value,
            // not the current one, so repeated moves don't accumulate. For example, a press at Y
            // 100 and a pointer now at Y 140 always pass 40.
            m.ApplyScheme(_dragName, _dragStartMm, e.GetPosition(FinishScheme).Y - _dragStartY);
        }

        private void SchemeHandle_Up(object sender, MouseButtonEventArgs e)
        {
            _dragName = null;
            FrameworkElement handle = sender as FrameworkElement;
            if (handle != null)
            {
                handle.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// The title bar is styled here because the native window handle only exists once the
        /// source is initialized.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }
    }
}
