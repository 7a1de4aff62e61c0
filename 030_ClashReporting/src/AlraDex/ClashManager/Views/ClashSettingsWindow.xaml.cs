/*
 * Edits a clash-manager settings object through a form: Fill copies the settings into the
 * controls, and Collect copies them back with numbers clamped when OK or the connection test is
 * pressed. A small picture shows a gap rectangle, a box grown around it by the margin, and a
 * neighbouring strip, and UpdateScheme redraws it whenever the margin text or the hide check
 * changes. Dragging the corner handle turns the pointer offset back into millimetres, snaps it and
 * writes it into the margin text, so text and picture stay in step through one path. Database
 * fields can be filled from a found configuration and tested on a background task.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AlraDex.ClashManager.Models;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using ClashReporting;
using AlraDex.ClashManager.Services;
using Background;
using TelretiaDialog = AlraDex.Core.Views.TelretiaDialog;
using Strings;

namespace AlraDex.ClashManager.Views
{
	/// <summary>
	/// The clash manager's settings form. Edits the given settings object and closes with a positive result on OK.
	/// </summary>
	public partial class ClashSettingsWindow : Window
	{
		/// <summary>
		/// The object is edited in place; the constructor uses a fresh default instance when given
		/// null.
		/// </summary>
		private readonly ClashManagerSettings _settings;

		// ---------------------------------------------------------------- schema picture geometry

		private const double GabLeft = 90;
		/// <summary>
		/// Edges of the gap in canvas pixels; the box grows outward from these by the band width.
		/// </summary>
		private const double GabTop = 62;
		private const double GabRight = 150;
		private const double GabBottom = 98;

		/// <summary>
		/// Edges of the neighbouring strip; it reaches into the box only once the box bottom passes
		/// 104, that is, with a band above 6 px.
		/// </summary>
		private const double OtherLeft = 8;
		private const double OtherTop = 104;
		private const double OtherRight = 232;
		private const double OtherBottom = 109;

		/// <summary>
		/// Thinnest and thickest band around the gap, in drawing pixels, and the band at the changeover.
		/// </summary>
		private const double MinPx = 3, KneePx = 32, MaxPx = 42;

		/// <summary>
		/// Margin at the changeover between the two linear segments of the slider, and the largest margin, in millimetres.
		/// </summary>
		private const double KneeMm = 1000;
		/// <summary>
		/// Top of the margin range; Collect, UpdateScheme and MarginPx all clamp to it.
		/// </summary>
		private const double MaxMm = 20000;

		/// <summary>
		/// True from a mouse down that captured the mouse until the mouse up or a lost capture.
		/// </summary>
		private bool _dragging;

		public ClashSettingsWindow(ClashManagerSettings settings)
		{
			AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
			InitializeComponent();
			// Ends the drag if capture is taken away without a mouse up, so later moves are
			// ignored.
			BoxHandle.LostMouseCapture += BoxHandle_LostCapture;
			_settings = settings ?? new ClashManagerSettings();
			// Runs after InitializeComponent so that every named control exists.
			Fill();

			FromTelretiaConfigButton.ToolTip = DbConfigLoader.BuildConfigStatusMessage(null);
			FromTelretiaConfigButton.ToolTipOpening += FromTelretiaConfig_ToolTipOpening;

			// A failure to render the icon is swallowed and the window opens without one.
			try { Icon = IconRenderer.RenderIcon(32); } catch { }
		}

		private void Fill()
		{
			HideOthersCheck.IsChecked = _settings.HideOthers;
			// Shown in the current culture; Number accepts either a comma or a dot when reading it
			// back.
			MarginBox.Text      = _settings.BoxMarginMm.ToString(StringTable.GetString9(), CultureInfo.CurrentCulture);
			UserBox.Text        = _settings.UserName;
			SharedBox.Text      = _settings.SharedFolder;
			HostBox.Text        = _settings.TelretiaHost;
			// Port and limit are written invariantly, which matches how Number parses them.
			PortBox.Text        = _settings.TelretiaPort.ToString(CultureInfo.InvariantCulture);
			UserDbBox.Text      = _settings.TelretiaUser;
			PasswordBox.Password = _settings.TelretiaPassword;
			DatabaseBox.Text    = _settings.TelretiaDatabase;
			LimitBox.Text       = _settings.LoadLimit.ToString(CultureInfo.InvariantCulture);

			UpdateScheme();
		}

		private void Collect()
		{
			_settings.HideOthers = HideOthersCheck.IsChecked ?? false;
			// Clamped to 0..20000 mm; unparsable text keeps the previous value.
			_settings.BoxMarginMm = Number(MarginBox.Text, _settings.BoxMarginMm, 0, MaxMm);

			// A blank user name falls back to the Windows login name.
			_settings.UserName     = string.IsNullOrWhiteSpace(UserBox.Text) ? Environment.UserName : UserBox.Text.Trim();
			_settings.SharedFolder = (SharedBox.Text ?? string.Empty).Trim();
			_settings.TelretiaHost      = (HostBox.Text ?? string.Empty).Trim();
			// Clamped to 1..65535, so "70000" becomes 65535; the cast drops any fraction, so
			// "80.7" gives 80.
			_settings.TelretiaPort      = (int)Number(PortBox.Text, _settings.TelretiaPort, 1, 65535);
			_settings.TelretiaUser      = (UserDbBox.Text ?? string.Empty).Trim();
			_settings.TelretiaPassword  = PasswordBox.Password;
			_settings.TelretiaDatabase  = (DatabaseBox.Text ?? string.Empty).Trim();
			_settings.LoadLimit    = (int)Number(LimitBox.Text, _settings.LoadLimit, 100, 500000);
		}

		private static double Number(string text, double fallback, double min, double max)
		{
			// Commas become dots before the invariant parse, so "12,5" reads as 12.5; a parsed
			// value is clamped into [min, max], while a failed parse returns the fallback
			// unclamped.
			return double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float,
				               CultureInfo.InvariantCulture, out double value)
				       ? Math.Min(max, Math.Max(min, value))
				       : fallback;
		}

		public bool HideOthers
		{
			// Reads the check box directly, so the picture follows the unsaved state.
			get => HideOthersCheck.IsChecked ?? false;
			set => HideOthersCheck.IsChecked = value;
		}

		/// <summary>
		/// Band width in drawing pixels for a margin in millimetres: one linear slope up to <see cref="KneeMm"/>, a flatter
		/// one above it.
		/// </summary>
		internal static double MarginPx(double mm)
		{
			// Two linear pieces: 0 mm gives 3 px, 500 mm gives 3 + 500·29/1000 = 17.5 px, 1000 mm
			// gives 32 px and 20000 mm gives 42 px.
			mm = Math.Min(MaxMm, Math.Max(0, mm));
			return mm <= KneeMm ? MinPx + mm * (KneePx - MinPx) / KneeMm : KneePx + (mm - KneeMm) * (MaxPx - KneePx) / (MaxMm - KneeMm);
		}

		/// <summary>
		/// Margin in millimetres from a band width in drawing pixels — inverse of <see cref="MarginPx"/>.
		/// </summary>
		internal static double MarginMm(double px)
		{
			// Clamped to 3..42 px, then each piece is inverted: 17.5 px gives 14.5·1000/29 = 500
			// mm, and 37 px gives 1000 + 5·19000/10 = 10500 mm.
			px = Math.Min(MaxPx, Math.Max(MinPx, px));
			return px <= KneePx ? (px - MinPx) * KneeMm / (KneePx - MinPx) : KneeMm + (px - KneePx) * (MaxMm - KneeMm) / (MaxPx - KneePx);
		}

		// ---------------------------------------------------------------- schema picture

		/// <summary>
		/// Draws the box round the gap with its margin, the dimension, the label and the handle on the box's corner.
		/// </summary>
		private void UpdateScheme()
		{
			// Returns while the named elements are still null, as when TextChanged fires during
			// InitializeComponent.
			if (BoxScheme == null || MarginBox == null) return;

			// Reads the box text, not the settings, so the picture shows unsaved edits; 500
			// applies only before the settings are assigned.
			double mm = Number(MarginBox.Text, _settings?.BoxMarginMm ?? 500, 0, MaxMm);
			double band = MarginPx(mm);

			// The gap is grown by the band on every side; with a 17.5 px band the right edge is
			// 167.5 and the bottom 115.5.
			double l = GabLeft - band, t = GabTop - band, r = GabRight + band, b = GabBottom + band;
			Canvas.SetLeft(BoxFrame, l); Canvas.SetTop(BoxFrame, t);
			BoxFrame.Width = r - l; BoxFrame.Height = b - t;

			BoxDimension.Points  = new PointCollection { new Point(GabRight, GabBottom), new Point(r, GabBottom) };
			BoxDimension.Offset  = band + 8;
			// The dimension is hidden below a 6 px band, which is about 103 mm.
			BoxDimension.Visibility = band >= 6 ? Visibility.Visible : Visibility.Hidden;

			BoxLabel.Text = mm.ToString(StringTable.GetString9(), CultureInfo.CurrentCulture);
			Canvas.SetLeft(BoxLabel, r + 5);
			// The label sits under the box, but never less than 13 px below the gap.
			Canvas.SetTop(BoxLabel, Math.Max(b + 1, GabBottom + 13));

			Canvas.SetLeft(BoxHandle, r - BoxHandle.Width / 2);
			Canvas.SetTop(BoxHandle, b - BoxHandle.Height / 2);

			// The part of the neighbour that falls inside the box.
			double il = Math.Max(OtherLeft, l), it = Math.Max(OtherTop, t),
				ir = Math.Min(OtherRight, r), ib = Math.Min(OtherBottom, b);
			// Overlap needs a positive width and height; with a 17.5 px band the shaded part spans
			// 72.5..167.5 by 104..109. Checking HideOthers hides it.
			bool overlap = !(HideOthers) && ir > il && ib > it;
			OtherInside.Visibility = overlap ? Visibility.Visible : Visibility.Hidden;
			if (overlap)
			{
				Canvas.SetLeft(OtherInside, il);     Canvas.SetTop(OtherInside, it);
				OtherInside.Width = ir - il;         OtherInside.Height = ib - it;
			}
		}

		private void MarginBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateScheme();
		private void HideOthers_Changed(object sender, RoutedEventArgs e) => UpdateScheme();

		/// <summary>
		/// Mouse down starts the drag; capturing the mouse keeps the drag alive outside the handle too.
		/// </summary>
		private void BoxHandle_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// The drag starts only if the capture succeeds.
			_dragging = ((IInputElement)sender).CaptureMouse();
			e.Handled = true;
		}

		private void BoxHandle_MouseMove(object sender, MouseEventArgs e)
		{
			if (!_dragging) return;
			Point p = e.GetPosition(BoxScheme);
			// The handle sits on the box corner, out by the band on both axes, so the mean of dx
			// and dy estimates the band width.
			double dx = p.X - GabRight, dy = p.Y - GabBottom;
			double mm = MarginMm((dx + dy) / 2);
			// Snaps to 50 mm below 1000 mm and to 500 mm above it; for example, 732 becomes 750
			// and 10320 becomes 10500.
			int step = mm < KneeMm ? 50 : 500;
			mm = Math.Round(mm / step) * step;
			string text = mm.ToString(StringTable.GetString9(), CultureInfo.CurrentCulture);
			if (MarginBox.Text != text) MarginBox.Text = text; // the picture follows through TextChanged
		}

		private void BoxHandle_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (!_dragging) return;
			// Cleared before the release; releasing also raises LostMouseCapture, which clears it
			// too.
			_dragging = false;
			((IInputElement)sender).ReleaseMouseCapture();
			e.Handled = true;
		}

		private void BoxHandle_LostCapture(object sender, MouseEventArgs e) => _dragging = false;

		private void BrowseShared_Click(object sender, RoutedEventArgs e)
		{
			string folder = FolderPicker.Pick(StringTable.GetString10(), SharedBox.Text);
			// A cancelled or empty pick leaves the current text as it is.
			if (!string.IsNullOrEmpty(folder)) SharedBox.Text = folder;
		}

		private void FromTelretiaConfig_Click(object sender, RoutedEventArgs e)
		{
			// Null when no valid configuration is found; on success the warning becomes the status
			// tooltip.
			var settings = DbConfigLoader.LoadFirstValid(out string warning, null);
			FromTelretiaConfigButton.ToolTip = DbConfigLoader.BuildConfigStatusMessage(null);
			// Shows the detail and leaves the fields untouched.
			if (settings == null) { TelretiaDialog.Message(this, DbConfigLoader.BuildConfigStatusDetail(null), Title); return; }

			HostBox.Text     = settings.Host;
			PortBox.Text     = settings.Port.ToString(CultureInfo.InvariantCulture);
			UserDbBox.Text   = settings.User;
			// A null password becomes empty.
			PasswordBox.Password = settings.Password ?? string.Empty;
			DatabaseBox.Text = settings.Database;
			ConnectionText.Text = StringTable.GetString11();
			ConnectionText.ToolTip = warning;
		}

		private void FromTelretiaConfig_ToolTipOpening(object sender, ToolTipEventArgs e)
			=> FromTelretiaConfigButton.ToolTip = DbConfigLoader.BuildConfigStatusMessage(null);

		/// <summary>
		/// Pings the server off the dispatcher and reports the outcome in the status line.
		/// </summary>
		private void TestConnection_Click(object sender, RoutedEventArgs e)
		{
			// Copies the form first, so ToDbSettings sees the typed values.
			Collect();
			ConnectionText.Text = StringTable.GetString12();
			ConnectionText.ToolTip = null;
			var button = sender as UIElement;
			// Disabled until the completion callback turns it back on, which blocks repeated
			// clicks.
			if (button != null) button.IsEnabled = false;

			var db = _settings.ToDbSettings();

			// The test runs off the dispatcher; the callback gets null on success or the text that
			// the last lambda makes from the exception.
			BackgroundWork.Run(
				this,
				() => ZalviNexDatabase.TestConnection(db),
				error =>
				{
					if (button != null) button.IsEnabled = true;
					ConnectionText.Text = error == null ? StringTable.GetString531() : StringTable.GetString530();
					// The dialog appears only if the window is still shown when the test ends.
					if (error != null && IsVisible)
						TelretiaDialog.Message(this, StringTable.GetString532() + error, Title);
				},
				ex => ex.Message);
		}

		private void Ok_Click(object sender, RoutedEventArgs e)
		{
			// Values go into the settings before the positive result, so the caller reads them
			// once ShowDialog returns.
			Collect();
			DialogResult = true;
			Close();
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			// Runs once the window handle exists, which the title-bar theming needs.
			ThemeManager.TitleBar(this);
		}
	}
}
