/*
 * Code-behind for the room elevations window: it builds the view model, sets the icon, and turns
 * mouse drags on handle elements into calls on that view model. A press stores the handle's Tag as
 * the drag key and the value DragStart returns; each move sends both with the offset from the
 * press point; release clears the key, ending the drag.
 */
using System;
using Autodesk.Revit.UI;
using Planning;
using AlraDex.Core.Themes;

namespace AlraDex.RoomFinish.Views;

/// <summary>
/// Room Elevations dialog.
/// </summary>
public partial class RoomElevationsWindow
{
    // Drag state, captured at the press.
    private string _drag;
    private System.Windows.Point _dragFrom;
    private double _dragMm;

    public RoomElevationsWindow(UIDocument uidoc)
    {
        ThemeManager.EnsureInitialized();
        InitializeComponent();
        RoomElevationsViewModel viewModel = new(uidoc) { OwnerWindow = this };
        DataContext = viewModel;
        try
        {
            // If icon creation throws, the window keeps its default icon.
            Icon = ToolIcons.CreateIcon(FinishAction.Elevations, 32);
        }
        catch
        {
            /* leave the default icon */
        }
    }

    private void Handle_Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement box || DataContext is not RoomElevationsViewModel viewModel)
        {
            return;
        }

        _drag = box.Tag as string;
        _dragFrom = e.GetPosition(SchemeCanvas);
        _dragMm = viewModel.DragStart(_drag);
        // Capturing keeps move and release events coming to this handle after the pointer leaves
        // it.
        box.CaptureMouse();
        e.Handled = true;
    }

    private void Handle_Move(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_drag == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
        {
            return;
        }

        // The offset is measured from the press point, not the previous move, so each Drag call
        // receives the whole displacement so far.
        System.Windows.Point point = e.GetPosition(SchemeCanvas);
        (DataContext as RoomElevationsViewModel)?.Drag(_drag, _dragMm, point.X - _dragFrom.X, point.Y - _dragFrom.Y);
    }

    private void Handle_Up(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_drag == null)
        {
            return;
        }

        _drag = null;
        (sender as System.Windows.UIElement)?.ReleaseMouseCapture();
        e.Handled = true;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Applied here because the window's native handle exists by this point.
        ThemeManager.TitleBar(this);
    }
}
