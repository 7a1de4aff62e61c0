/*
 * Hosts the view range window and binds it to a view model. It rebinds when the model raises
 * Switched or when Revit activates another view that has its own model. Dragging a plane element
 * vertically captures the mouse and nudges that plane's offset by the pixel movement times
 * MmPerPixel until the button is released. The window also tracks a Pressing flag on the model
 * across press, release, lost capture and re-entry.
 */
using System.Windows;
using System.Windows.Input;
using AlraDex.ViewRange.Assets;
using AlraDex.ViewRange.ViewModels;

namespace AlraDex.ViewRange.Views
{
	public partial class ViewRangeWindow : System.Windows.Window ,AlraDex.Core.Watch.IFollowsRevit
	{
		/// <summary>
		/// _dragging is set only between a plane's mouse down and mouse up, and _dragLastY is the
		/// last window y already applied as a nudge.
		/// </summary>
		ViewRangeViewModel _vm;
		PlaneViewModel _dragging;
		double _dragLastY;

		public ViewRangeWindow(Autodesk.Revit.UI.UIDocument uidoc)
		{
			AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
			this.InitializeComponent();
			Attach(new ViewRangeViewModel(uidoc));
			this.PreviewMouseLeftButtonDown += delegate {_vm.Pressing = true;};
			this.PreviewMouseLeftButtonUp += delegate {_vm.Pressing = false;};
			// Lost capture clears Pressing only when the button is actually up, so capture changes
			// during a press keep it set.
			this.LostMouseCapture += delegate { if (System.Windows.Input.Mouse.LeftButton != System.Windows.Input.MouseButtonState.Pressed) _vm.Pressing = false; };
			// Entering with the button up clears a Pressing flag left by a release outside the
			// window.
			this.MouseEnter += delegate(object s, System.Windows.Input.MouseEventArgs e) { if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) _vm.Pressing = false; };
			try { this.Icon = ViewRangeIcon.Create(32); } catch { }
		}

		void Attach(ViewRangeViewModel vm)
		{
			if (vm == null) return;
			// Unsubscribing the old model means only the current model can switch the window, and
			// because Attach is its own Switched handler, chained switches keep following.
			if (_vm != null) _vm.Switched -= Attach;
			_vm = vm;
			_vm.OwnerWindow = this;
			if (_vm.Presets != null) _vm.Presets.OwnerWindow = this;
			_vm.Switched += Attach;
			DataContext = _vm;
		}

		public void RevitChanged(AlraDex.Core.Watch.RevitChange change)
		{
			// Only view activation or a return counts, and a plain activation also needs the
			// window in front.
			if (change == null || _vm == null || (!change.ViewActivated && !change.Returned)) return;
			if (!change.Returned && !change.InFront) return;
			var o = _vm.ForView(change.ActiveView);
			if (o != null) Attach(o);
		}

		public void AfterClose() { _vm.Release(); }

		void Plane_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Planes whose offset is disabled cannot be dragged.
			if ((sender as FrameworkElement)?.DataContext is PlaneViewModel n
				&& n.OffsetEnabled == false) return;
			if ((sender as FrameworkElement)?.DataContext is PlaneViewModel p2)
			{
				_dragging = p2;
				p2.IsHot = true;
				_dragLastY = e.GetPosition(this).Y;
				(sender as FrameworkElement).CaptureMouse();
				e.Handled = true;
				return;
			}
		}

		void Plane_MouseMove(object sender, MouseEventArgs e)
		{
			if (_dragging == null) return;
			double y = e.GetPosition(this).Y;
			double dy = y - _dragLastY;
			// Moves under 1 px leave _dragLastY unchanged, so small moves add up until they reach
			// a whole pixel.
			if (System.Math.Abs(dy) < 1) return;
			_dragLastY = y;
			// Screen y grows downward, so the sign is flipped: moving up 5 px at 10 mm per pixel
			// nudges the offset by +50.
			_dragging.Nudge(-dy * _vm.MmPerPixel);
		}

		void Plane_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (_dragging == null) return;
			var dragged = _dragging;
			_dragging = null;
			(sender as FrameworkElement)?.ReleaseMouseCapture();
			// The plane stays highlighted after the drag only if the pointer is still over it.
			dragged.IsHot = (sender as FrameworkElement)?.IsMouseOver == true;
			e.Handled = true;
		}

		void Plane_MouseEnter(object sender, MouseEventArgs e) { if ((sender as FrameworkElement)?.DataContext is PlaneViewModel r) r.IsHot = true; }
		/// <summary>
		/// Leaving does not clear the highlight of the plane being dragged.
		/// </summary>
		void Plane_MouseLeave(object sender, MouseEventArgs e) { if ((sender as FrameworkElement)?.DataContext is PlaneViewModel d && d != _dragging) d.IsHot = false; }

		void Offset_LostFocus(object sender, RoutedEventArgs e)
		{
			if ((sender as System.Windows.Controls.TextBox)?.DataContext is PlaneViewModel nd) nd.NormalizeText();
		}

		protected override void OnSourceInitialized(System.EventArgs e)
		{
			base.OnSourceInitialized(e);
			AlraDex.Core.Themes.ThemeManager.TitleBar(this);
		}
	}
}
