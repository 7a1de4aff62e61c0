/*
 * Edits the history settings and writes them back: recording switches, database connection and
 * retention days. The constructor copies the settings into the controls and keeps a hint line in
 * step with the two check boxes. Check_Click reads the connection fields, then probes the server
 * and prepares the schema through background and result delegates. Save_Click copies the controls
 * back into the same settings object, saves it and closes the dialog. Because the caller's
 * instance is stored rather than replaced, the caller sees the edited values after Save_Click.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Helpers;
using AlraDex.Core;
using AlraDex.Core.Db;
using AlraDex.Core.Themes;
using AlraDex.ModelHistory.Models;

namespace AlraDex.ModelHistory.Views
{
    /// <summary>
    /// The history settings window: whether and what to record, the database
    /// connection and how many days to keep.
    /// </summary>
    public partial class HistorySettingsWindow : Window
    {
        private readonly HistorySettings _settings;

        /// <summary>Whether changes are recorded at all.</summary>
        public bool Recording
        {
            get { return EnabledCheck.IsChecked == true; }
            set { EnabledCheck.IsChecked = value; }
        }

        /// <summary>Whether only model elements are recorded.</summary>
        public bool ModelOnly
        {
            get { return OnlyModelCheck.IsChecked == true; }
            set { OnlyModelCheck.IsChecked = value; }
        }

        public HistorySettingsWindow(HistorySettings settings)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            // A null argument loads stored settings instead; otherwise the caller's own object is
            // the one Save_Click changes.
            _settings = settings ?? HistorySettings.Load();

            EnabledCheck.IsChecked = _settings.Enabled;
            OnlyModelCheck.IsChecked = _settings.OnlyModelElements;
            HostBox.Text = _settings.Connection.Host;
            PortBox.Text = _settings.Connection.Port.ToString(CultureInfo.InvariantCulture);
            DatabaseBox.Text = _settings.Connection.Database;
            UserBox.Text = _settings.Connection.User;
            PasswordBox.Password = _settings.Connection.Password;
            // A negative stored value shows as 0, for example -5 becomes "0".
            RetentionBox.Text = Math.Max(0, _settings.RetentionDays).ToString(CultureInfo.InvariantCulture);

            // The four handlers are attached only after the boxes were filled above, so that
            // filling triggers none of them.
            EnabledCheck.Checked += delegate { UpdateRecordText(); };
            EnabledCheck.Unchecked += delegate { UpdateRecordText(); };
            OnlyModelCheck.Checked += delegate { UpdateRecordText(); };
            OnlyModelCheck.Unchecked += delegate { UpdateRecordText(); };
            // The first hint has to be set by hand, since no handler ran while the boxes were
            // filled.
            UpdateRecordText();
        }

        private void UpdateRecordText()
        {
            // Recording off takes precedence, so ModelOnly changes the hint only while recording
            // is on.
            RecordText.Text = !Recording ? Str.Message.HistorySetttingsRecordOffHint :
                ModelOnly ? Str.Message.HistorySetttingsRecordOnlyModelHint :
                                      Str.Message.HistorySetttingsRecordDefaultHint;
        }

        /// <summary>
        /// Host, database and user are trimmed and a null becomes empty; the password is taken
        /// exactly as typed.
        /// </summary>
        private DbSettings Collect()
        {
            int port;
            // Empty, non-numeric, zero or negative input falls back to 3306: " 5432 " gives 5432,
            // "abc" or "0" gives 3306.
            if (!int.TryParse((PortBox.Text ?? string.Empty).Trim(), out port) || port <= 0) port = 3306;
            return new DbSettings
            {
                Host = (HostBox.Text ?? string.Empty).Trim(),
                Port = port,
                Database = (DatabaseBox.Text ?? string.Empty).Trim(),
                User = (UserBox.Text ?? string.Empty).Trim(),
                Password = PasswordBox.Password
            };
        }

        private void Check_Click(object sender, RoutedEventArgs e)
        {
            // Probed off the UI thread: the handler can take a while when the
            // server is slow to refuse.
            var connection = Collect();
            var button = sender as UIElement;
            // The button stays disabled until the result delegate enables it again; a sender that
            // is not a UIElement skips both steps.
            if (button != null) button.IsEnabled = false;
            StatusText.Text = Str.Message.HistorySetttingsConnecting;
            // The first delegate returns a status message, the second shows it, and the third
            // turns an exception into its message text.
            AsyncHelper.OnBackground(this,
                delegate
                {
                    // A non-null probe error ends the check before any schema work.
                    var error = SqlHelper.Probe(connection);
                    if (error != null) return Str.Message.HistorySetttingsFailed + error;

                    // Not merely reachable: the schema must also initialize.
                    var prepared = HistoryRepository.InitializeSchema(connection);
                    if (!prepared.Ok) return Str.Message.HistorySetttingsStoreFailed + prepared.Error;

                    return Str.Message.HistorySetttingsSucceded + prepared.Schema();
                },
                delegate(string message)
                {
                    StatusText.Text = message;
                    if (button != null) button.IsEnabled = true;
                },
                delegate(Exception ex) { return ex.Message; });
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            _settings.Enabled = EnabledCheck.IsChecked == true;
            // Saved even with recording off.
            _settings.OnlyModelElements = OnlyModelCheck.IsChecked == true;

            // The port falls back to 3306 here under the same rule as in Collect.
            _settings.Connection = Collect();

            // Unparseable retention text leaves RetentionDays unchanged; a parsed number is first
            // passed through RetentionPolicy.Clamp.
            int days;
            if (int.TryParse((RetentionBox.Text ?? string.Empty).Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out days))
                _settings.RetentionDays = RetentionPolicy.Clamp(days);

            _settings.Save();
            // This runs only after Save, and setting DialogResult closes a window shown with
            // ShowDialog.
            DialogResult = true;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The title bar theming runs here because the native window handle exists by this
            // point.
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }
    }
}
