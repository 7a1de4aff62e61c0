/*
 * Hosts the room finish window. The constructor binds a RoomFinishViewModel built from the Revit
 * document to the view, and the mouse handlers turn drags on the vertical scheme into offset
 * changes on that view model. A drag runs Down, then Move while the handle holds mouse capture,
 * then Up, and the three share the _dragName, _dragStartY and _dragStartMm fields. Key parameter
 * combo boxes commit their typed text on Enter or when their drop-down closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.UI;
using AlraDex.RoomFinish.ViewModels;
using Planning;
using AlraDex.Core.Themes;

namespace AlraDex.RoomFinish.Views
{
	public partial class RoomFinishWindow: Window
	{
		public RoomFinishWindow(UIDocument uidoc)
		{
			// Runs before InitializeComponent, so theme setup is already in place when the XAML
			// loads.
			ThemeManager.EnsureInitialized();
			this.InitializeComponent();
			RoomFinishViewModel viewModel = new RoomFinishViewModel(uidoc);
			this.DataContext = viewModel;
			viewModel.OwnerWindow = this;
			viewModel.Presets.OwnerWindow = this;
			// Any failure while building the icon is swallowed, and the window keeps its default
			// icon.
			try{ this.Icon = ToolIcons.CreateIcon(FinishAction.Finish, 32); } catch {}
		}
		private void SchemeHandle_Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			System.Windows.FrameworkElement element = sender as System.Windows.FrameworkElement;
			RoomFinishViewModel viewModel = this.DataContext as RoomFinishViewModel;
			if (element == null || viewModel == null)
			{
				return;
			}
			// The Tag names which offset is dragged, and Y is measured relative to FinishScheme so
			// Move can compute a delta in the same coordinates.
			this._dragName = (element.Tag as string);
			this._dragStartY = e.GetPosition(this.FinishScheme).Y;
			this._dragStartMm = viewModel.SchemeOffsetMm(this._dragName);
			// Capturing the mouse keeps Move and Up coming to this handle even after the cursor
			// leaves it.
			element.CaptureMouse();
			e.Handled = true;
		}
		private void SchemeHandle_Move(object sender, System.Windows.Input.MouseEventArgs e)
		{
			System.Windows.FrameworkElement element = sender as System.Windows.FrameworkElement;
			RoomFinishViewModel viewModel = this.DataContext as RoomFinishViewModel;
			if (this._dragName == null || element == null || viewModel == null || !element.IsMouseCaptured)
			{
				return;
			}
			// Passes the starting value and the total pixel delta since Down, not the step since
			// the last Move, so repeated moves do not add up error.
			viewModel.DragSchemeOffset(this._dragName, this._dragStartMm, e.GetPosition(this.FinishScheme).Y - this._dragStartY);
		}
		private void SchemeHandle_Up(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this._dragName = null;
			(sender as System.Windows.FrameworkElement)?.ReleaseMouseCapture();
		}

		private void KeyParameter_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key != System.Windows.Input.Key.Return || Keyboard.Modifiers != ModifierKeys.None)
				return;
			Apply(sender as ComboBox);
		}

		private void KeyParameter_Closed(object sender, System.EventArgs e)
		{
			Apply(sender as ComboBox);
		}

		/// <summary>
		/// Writes the ComboBox text to its bound source at once; boxes without a Text binding are
		/// left alone.
		/// </summary>
		private static void Apply(ComboBox box)
		{
			if (box == null) return;
			BindingExpression be = BindingOperations.GetBindingExpression(box, ComboBox.TextProperty);
			if (be != null) be.UpdateSource();
		}

		protected override void OnSourceInitialized(System.EventArgs e)
		{
			base.OnSourceInitialized(e);
			ThemeManager.TitleBar(this);
		}

		private string _dragName;

		private double _dragStartY;

		private double _dragStartMm;
	}
}
