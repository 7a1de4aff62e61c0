/*
 * A themed WPF message and confirmation dialog with static entry points. Build creates the dialog,
 * attaches an owner through AttachOwner, and fills in icon, title and text; it then shows either
 * the single OK button or Yes/No, plus an optional remember checkbox. Callers call ShowDialog and
 * then read _result and Remember, which the button handlers set before closing. TrayAnswer is the
 * ownerless, topmost variant and can show a list of changes. It logs how the window was closed,
 * and after the first render it raises the window and starts a one-second guard timer that keeps
 * it on screen. The static DefaultOwner, DefaultOwnerHandle and DefaultIcon delegates are
 * process-wide fallbacks shared by every dialog.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using AlraDex.Core.Themes;
using AlraDex.Updater;

namespace AlraDex.Core.Views
{
	public partial class TelretiaDialog : Window
	{
		/// <summary>
		/// SetWindowPos flags, combined below as 3 (no size, no move) and 19 (1 | 2 | 16, which
		/// also avoids activating the window).
		/// </summary>
		private const uint SwpNoSize = 1u;

		private const uint SwpNoMove = 2u;

		private const uint SwpNoActivate = 16u;

		/// <summary>
		/// Index for reading the extended window style with GetWindowLong; bit 8 of that style
		/// marks a topmost window.
		/// </summary>
		private const int GwlExStyle = -20;

		private const int WsExTopmost = 8;

		/// <summary>
		/// ShowWindow command that shows the window without activating it; KeepVisible passes it as
		/// the literal 8.
		/// </summary>
		private const int SwShowNa = 8;

		/// <summary>
		/// Insert-after value that places the window in the topmost band.
		/// </summary>
		private static readonly IntPtr HwndTopmost = new IntPtr(-1);

		/// <summary>
		/// OkButton_Click and YesButton_Click set this to true and NoButton_Click sets it to false;
		/// closing by Esc or by the caption button leaves it false.
		/// </summary>
		private bool _result;

		/// <summary>
		/// Asked by AttachOwner when the passed owner can't be used; the result gets the same
		/// loaded and not-self checks, and exceptions are swallowed.
		/// </summary>
		public static Func<Window> DefaultOwner;

		/// <summary>
		/// Native owner handle, tried only when no usable WPF owner was found.
		/// </summary>
		public static Func<IntPtr> DefaultOwnerHandle;

		/// <summary>
		/// Icon source used by Build when the owner gave no icon.
		/// </summary>
		public static Func<ImageSource> DefaultIcon;

		[DllImport("user32.dll", EntryPoint = "SetWindowPos")]
		private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

		[DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
		private static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll", EntryPoint = "GetWindowLong")]
		private static extern int GetWindowLong(IntPtr hWnd, int index);

		[DllImport("user32.dll", EntryPoint = "IsIconic")]
		private static extern bool IsIconic(IntPtr hWnd);

		[DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
		private static extern bool IsWindowVisible(IntPtr hWnd);

		[DllImport("user32.dll", EntryPoint = "ShowWindow")]
		private static extern bool ShowWindow(IntPtr hWnd, int cmd);

		[DllImport("user32.dll", EntryPoint = "GetWindowRect")]
		private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

		/// <summary>
		/// Yes/No dialog with caller-supplied captions; returns true only when the confirm button
		/// was clicked.
		/// </summary>
		internal static bool ConfirmButtons(Window owner, string message, string title, string confirmText, string cancelText)
		{
			TelretiaDialog telretiaDialog = Build(owner, title, message, yesNo: true, null);
			telretiaDialog.YesButton.Content = confirmText;
			telretiaDialog.NoButton.Content = cancelText;
			telretiaDialog.ShowDialog();
			return telretiaDialog._result;
		}

		/// <summary>
		/// Ownerless, taskbar-visible, topmost answer window; the what argument is used only in the
		/// "shown" log line.
		/// </summary>
		internal static bool TrayAnswer(string message, string title, string actionText, string closeText, string what, IList<ReleaseChanges> changes = null)
		{
			// An empty actionText gives an OK-only window whose result is always false; see the
			// return below.
			bool closes = !string.IsNullOrEmpty(actionText);
			TelretiaDialog telretiaDialog = Build(null, title, message, closes, null);
			AddChanges(telretiaDialog, changes);
			Button button;
			if (closes)
			{
				telretiaDialog.YesButton.Content = actionText;
				telretiaDialog.NoButton.Content = closeText;
				button = telretiaDialog.NoButton;
			}
			else
			{
				telretiaDialog.OkButton.Content = closeText;
				button = telretiaDialog.OkButton;
			}
			// The dismiss button is the default, so Enter closes the window rather than triggering
			// the action.
			button.IsDefault = true;
			telretiaDialog.ShowInTaskbar = true;
			telretiaDialog.Topmost = true;
			// closedBy stays null when the window is closed by its caption button, and the closing
			// log line then uses its fallback text.
			string closedBy = null;
			string byKey = string.Empty;
			// A mouse press clears the key marker, so a click that follows an Enter or Space press
			// is not logged as a key press.
			telretiaDialog.PreviewMouseDown += delegate
			{
				byKey = string.Empty;
			};
			// Enter and Space only tag the next button click in the log. Esc records its own
			// reason, marks the key handled and closes the window directly.
			telretiaDialog.PreviewKeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e)
			{
				if (e.Key == System.Windows.Input.Key.Return)
				{
					byKey = " (Enter)";
				}
				else if (e.Key == System.Windows.Input.Key.Space)
				{
					byKey = " (пробел)";
				}
				else if (e.Key == System.Windows.Input.Key.Escape)
				{
					closedBy = "клавишей Esc";
					e.Handled = true;
					telretiaDialog.Close();
				}
			};
			button.Click += delegate
			{
				closedBy = "кнопкой «" + closeText + "»" + byKey;
			};
			if (closes)
			{
				telretiaDialog.YesButton.Click += delegate
				{
					closedBy = "кнопкой «" + actionText + "»" + byKey;
				};
			}
			// Each tick calls KeepVisible. guardLogged is shared across ticks, so only the first
			// restoration is reported.
			System.Windows.Threading.DispatcherTimer guard = new System.Windows.Threading.DispatcherTimer
			{
				Interval = TimeSpan.FromSeconds(1.0)
			};
			bool guardLogged = false;
			guard.Tick += delegate
			{
				KeepVisible(telretiaDialog, ref guardLogged);
			};
			// By ContentRendered the native handle exists and the window has been drawn, so
			// raising it and logging its placement give real values.
			telretiaDialog.ContentRendered += delegate
			{
				button.Focus();
				bool foreground = BringForward(telretiaDialog);
				LogShown(telretiaDialog, what, foreground);
				guard.Start();
			};
			// Stopping the timer here means it never ticks against a closed window.
			telretiaDialog.Closed += delegate
			{
				guard.Stop();
			};
			telretiaDialog.ShowDialog();
			Log.Info("окно ответа: закрыто " + (closedBy ?? "крестиком окна"));
			// OkButton_Click also sets _result to true, so in OK-only mode the closes test forces
			// the return value to false.
			return closes && telretiaDialog._result;
		}

		/// <summary>
		/// Puts the window in the topmost band without moving or resizing it (3), then activates
		/// it. It reports whether it actually became the foreground window; on any exception it
		/// logs a warning and returns false.
		/// </summary>
		private static bool BringForward(Window d)
		{
			try
			{
				IntPtr intPtr = new WindowInteropHelper(d).Handle;
				SetWindowPos(intPtr, HwndTopmost, 0, 0, 0, 0, 3u);
				d.Activate();
				return GetForegroundWindow() == intPtr;
			}
			catch (Exception ex)
			{
				Log.Warn("окно ответа: подъём не удался: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Runs once per guard tick. It restores a minimized window through WindowState, shows a
		/// hidden one without activating it, and puts the window back in the topmost band without
		/// moving, sizing or activating it (19). It collects the reasons, logs them only while the
		/// shared flag is false, and skips a zero handle.
		/// </summary>
		private static void KeepVisible(Window d, ref bool logged)
		{
			try
			{
				IntPtr hWnd = new WindowInteropHelper(d).Handle;
				if (!(hWnd == IntPtr.Zero))
				{
					string text = string.Empty;
					if (IsIconic(hWnd))
					{
						text += " свёрнуто;";
						d.WindowState = WindowState.Normal;
					}
					if (!IsWindowVisible(hWnd))
					{
						text += " скрыто;";
						ShowWindow(hWnd, 8);
					}
					if ((GetWindowLong(hWnd, -20) & 8) == 0)
					{
						text += " не поверх всех;";
						SetWindowPos(hWnd, HwndTopmost, 0, 0, 0, 0, 19u);
					}
					if (text.Length > 0 && !logged)
					{
						logged = true;
						Log.Warn("окно ответа: было" + text.TrimEnd(';') + ", возвращаю на экран");
					}
				}
			}
			catch (Exception ex)
			{
				Log.Warn("окно ответа: сбой стража: " + ex.Message);
			}
		}

		/// <summary>
		/// Logs the monitor device name, then width x height and the top-left corner from the
		/// window rectangle. For example, edges 100,200,500,400 are logged as 400x200+100+200,
		/// followed by the topmost bit and the BringForward result.
		/// </summary>
		private static void LogShown(Window d, string what, bool foreground)
		{
			try
			{
				IntPtr hwnd = new WindowInteropHelper(d).Handle;
				System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromHandle(hwnd);
				RECT rect;
				GetWindowRect(hwnd, out rect);
				Log.Info(string.Format("окно ответа: показано ({0}; монитор {1}, {2}x{3}+{4}+{5}, Topmost={6}, передний план={7})", what, screen.DeviceName, rect.Right - rect.Left, rect.Bottom - rect.Top, rect.Left, rect.Top, (GetWindowLong(hwnd, -20) & 8) != 0, foreground ? "да" : "нет"));
			}
			catch (Exception ex)
			{
				Log.Warn("окно ответа: сбой записи о показе: " + ex.Message);
			}
		}

		/// <summary>
		/// When ChangesView.Build returns a list, this wraps MessageText and the list in a
		/// StackPanel placed in the same Grid row. The panel takes the text's old margin, and the
		/// text keeps an 8 px gap below it. Nothing changes if there are no changes to show or if
		/// MessageText's parent is not a Grid.
		/// </summary>
		private static void AddChanges(TelretiaDialog d, IList<ReleaseChanges> changes)
		{
			ScrollViewer scrollViewer = global::AlraDex.Updater.ChangesView.Build(changes, 320.0);
			if (scrollViewer == null)
			{
				return;
			}
			Grid grid = d.MessageText.Parent as Grid;
			if (grid == null)
			{
				return;
			}
			int row = Grid.GetRow(d.MessageText);
			Thickness margin = d.MessageText.Margin;
			// The text must leave the Grid before the StackPanel can take it, because a WPF
			// element has only one logical parent.
			grid.Children.Remove(d.MessageText);
			d.MessageText.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
			StackPanel stackPanel = new StackPanel
			{
				Margin = margin
			};
			stackPanel.Children.Add(d.MessageText);
			stackPanel.Children.Add(scrollViewer);
			Grid.SetRow(stackPanel, row);
			grid.Children.Add(stackPanel);
			WheelRelay.Attach(d, () => scrollViewer);
		}

		/// <summary>
		/// Holds the checkbox state as it was when Yes or No was clicked; it stays false for any
		/// other way of closing the window.
		/// </summary>
		public bool Remember
		{
			get;
			private set;
		}

		private TelretiaDialog()
		{
			ThemeManager.EnsureInitialized();
			InitializeComponent();
			MergeControls();
		}

		/// <summary>
		/// Loads Themes/Controls.xaml from this dialog's own assembly with a relative pack URI; if
		/// loading fails, the dialog keeps its existing resources.
		/// </summary>
		private void MergeControls()
		{
			try
			{
				string name = typeof(TelretiaDialog).Assembly.GetName().Name;
				ResourceDictionary value = (ResourceDictionary)Application.LoadComponent(new Uri("/" + name + ";component/Themes/Controls.xaml", UriKind.Relative));
				base.Resources.MergedDictionaries.Add(value);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Title bar styling runs here because the native window handle exists from this point on.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			ThemeManager.TitleBar(this);
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			_result = true;
			Close();
		}

		private void YesButton_Click(object sender, RoutedEventArgs e)
		{
			_result = true;
			Remember = RememberCheck.IsChecked.GetValueOrDefault();
			Close();
		}

		private void NoButton_Click(object sender, RoutedEventArgs e)
		{
			_result = false;
			Remember = RememberCheck.IsChecked.GetValueOrDefault();
			Close();
		}

		/// <summary>
		/// Chooses the owner in this order: the given owner if it is loaded and is not the dialog
		/// itself, then DefaultOwner under the same checks, then a native handle from
		/// DefaultOwnerHandle. If all of these fail, the dialog is centered on the screen and made
		/// topmost.
		/// </summary>
		public static void AttachOwner(Window dialog, Window owner)
		{
			if (dialog == null)
			{
				return;
			}
			Window window = (owner != null && owner.IsLoaded && owner != dialog) ? owner : null;
			if (window == null && DefaultOwner != null)
			{
				try
				{
					Window window2 = DefaultOwner();
					if (window2 != null && window2.IsLoaded && window2 != dialog)
					{
						window = window2;
					}
				}
				catch
				{
				}
			}
			IntPtr intPtr;
			if (window != null)
			{
				dialog.Owner = window;
				// The dialog copies the owner's topmost state, from either the WPF property or the
				// native style bit, so a topmost owner doesn't cover it.
				dialog.Topmost = window.Topmost || OnTop.Of(window);
				return;
			}
			intPtr = IntPtr.Zero;
			if (DefaultOwnerHandle != null)
			{
				try
				{
					intPtr = DefaultOwnerHandle();
				}
				catch
				{
					intPtr = IntPtr.Zero;
				}
			}
			if (intPtr != IntPtr.Zero)
			{
				try
				{
					// If setting the native owner fails, the handle is reset to zero, which sends
					// control to the centered, topmost branch.
					new WindowInteropHelper(dialog).Owner = intPtr;
				}
				catch
				{
					intPtr = IntPtr.Zero;
				}
			}
			if (intPtr != IntPtr.Zero)
			{
				dialog.Topmost = OnTop.Of(intPtr);
			}
			else
			{
				dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
				dialog.Topmost = true;
			}
		}

		/// <summary>
		/// Icon falls back from the owner's icon to DefaultIcon; an empty title becomes "AlraDex"
		/// and is shown both in the caption and in the header.
		/// </summary>
		private static TelretiaDialog Build(Window owner, string title, string message, bool yesNo, string rememberText)
		{
			TelretiaDialog d = new TelretiaDialog();
			AttachOwner(d, owner);
			if (owner != null)
			{
				try
				{
					d.Icon = owner.Icon;
				}
				catch
				{
				}
			}
			if (d.Icon == null && DefaultIcon != null)
			{
				try
				{
					d.Icon = DefaultIcon();
				}
				catch
				{
				}
			}
			d.Title = (string.IsNullOrEmpty(title) ? "AlraDex" : title);
			d.TitleText.Text = d.Title;
			d.MessageText.Text = (message ?? string.Empty);
			// Only this branch changes button visibility; when yesNo is false, the XAML defaults
			// stay as they are.
			if (yesNo)
			{
				d.OkButton.Visibility = Visibility.Collapsed;
				d.YesButton.Visibility = Visibility.Visible;
				d.NoButton.Visibility = Visibility.Visible;
			}
			// The remember checkbox appears only when its caption is non-empty.
			if (!string.IsNullOrEmpty(rememberText))
			{
				d.RememberCheck.Content = rememberText;
				d.RememberCheck.Visibility = Visibility.Visible;
			}
			return d;
		}

		public static void Message(Window owner, string message, string title = "AlraDex")
		{
			TelretiaDialog d = Build(owner, title, message, yesNo: false, null);
			d.ShowDialog();
		}

		public static void Message(Window owner, string message, string title, UIElement picture)
		{
			TelretiaDialog d = Build(owner, title, message, yesNo: false, null);
			// A null picture leaves PictureBox as it is.
			if (picture != null)
			{
				d.PictureBox.Child = picture;
				d.PictureBox.Visibility = Visibility.Visible;
			}
			d.ShowDialog();
		}

		public static bool Confirm(Window owner, string message, string title = "AlraDex")
		{
			TelretiaDialog telretiaDialog = Build(owner, title, message, yesNo: true, null);
			telretiaDialog.ShowDialog();
			return telretiaDialog._result;
		}

		public static bool ConfirmRemember(Window owner, string message, string rememberText, out bool remember, string title = "AlraDex")
		{
			// Passing null captions keeps the default Yes/No button texts.
			return ConfirmRemember(owner, message, rememberText, out remember, title, null, null);
		}

		public static bool ConfirmRemember(Window owner, string message, string rememberText, out bool remember, string title, string yesText, string noText)
		{
			TelretiaDialog telretiaDialog = Build(owner, title, message, yesNo: true, rememberText);
			if (!string.IsNullOrEmpty(yesText))
			{
				telretiaDialog.YesButton.Content = yesText;
			}
			if (!string.IsNullOrEmpty(noText))
			{
				telretiaDialog.NoButton.Content = noText;
			}
			telretiaDialog.ShowDialog();
			// The checkbox state is copied out only after ShowDialog returns, once a button
			// handler has stored it.
			remember = telretiaDialog.Remember;
			return telretiaDialog._result;
		}

		/// <summary>
		/// Reads the topmost bit from a window's extended style. A zero handle or any exception
		/// yields false; so does a WPF window that has no native handle yet.
		/// </summary>
		private static class OnTop
		{
			private const int ExStyleIndex = -20;

			private const int TopmostBit = 8;

			[DllImport("user32.dll", EntryPoint = "GetWindowLong")]
			private static extern int GetWindowLong(IntPtr hwnd, int index);

			public static bool Of(Window window)
			{
				try
				{
					return Of(new WindowInteropHelper(window).Handle);
				}
				catch
				{
					return false;
				}
			}

			public static bool Of(IntPtr hwnd)
			{
				if (hwnd == IntPtr.Zero)
				{
					return false;
				}
				try
				{
					return (GetWindowLong(hwnd, ExStyleIndex) & TopmostBit) != 0;
				}
				catch
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Field order matches the Win32 RECT that GetWindowRect fills with screen coordinates of
		/// the window's edges.
		/// </summary>
		private struct RECT
		{
			public int Left;

			public int Top;

			public int Right;

			public int Bottom;
		}
	}
}
