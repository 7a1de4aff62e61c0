/*
 * Fills the form from a HistorySettings object, keeps a status line in step with the two
 * checkboxes, can test the typed connection off the UI thread, and on save writes the form back
 * into that object and persists it. _settings is changed only in Save_Click, so closing the window
 * any other way leaves the object as it was.
 */
using System;
using System.Globalization;
using System.Windows;
using App.Localization;
using ChangeTracking;
using ChangeTracking.B;
using Autodesk.Revit.UI;
using AlraDex.Core.Db;
using AlraDex.Core.Themes;
using AlraDex.ModelHistory.Models;
using TextBox = System.Windows.Controls.TextBox;
using BackgroundRunner = Background.BackgroundWork;

namespace AlraDex.ModelHistory.Views;

/// <summary>
/// Where the history lives and what gets recorded.
/// </summary>
public partial class HistorySettingsWindow
{
    private readonly HistorySettings _settings;

    public HistorySettingsWindow(HistorySettings settings)
    {
        ThemeManager.EnsureInitialized();

        InitializeComponent();

        // A null argument falls back to the stored settings from HistorySettings.Load.
        _settings = settings ?? HistorySettings.Load();

        EnabledCheck.IsChecked = _settings.Enabled;
        OnlyModelCheck.IsChecked = _settings.OnlyModelElements;
        HostBox.Text = _settings.Connection.Host;
        PortBox.Text = _settings.Connection.Port.ToString(CultureInfo.InvariantCulture);
        DatabaseBox.Text = _settings.Connection.Database;
        UserBox.Text = _settings.Connection.User;
        PasswordBox.Password = _settings.Connection.Password;
        // A negative stored value is shown as zero, so -5 displays as "0".
        RetentionBox.Text = Math.Max(0, _settings.RetentionDays).ToString(CultureInfo.InvariantCulture);

        EnabledCheck.Checked += (_, _) => UpdateRecordText();
        EnabledCheck.Unchecked += (_, _) => UpdateRecordText();
        OnlyModelCheck.Checked += (_, _) => UpdateRecordText();
        OnlyModelCheck.Unchecked += (_, _) => UpdateRecordText();
        // Run once here so the text matches the initial checkbox state before any event fires.
        UpdateRecordText();
    }

    /// <summary>Whether recording is switched on.</summary>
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

    /// <summary>Refreshes the line under the checkboxes: what saving will do.</summary>
    private void UpdateRecordText()
    {
        // Recording off picks Text009 whatever ModelOnly says. Recording on picks Text008 when
        // only model elements are recorded, and Text007 otherwise.
        RecordText.Text = !Recording
            ? StringTable.Text009()
            : ModelOnly ? StringTable.Text008() : StringTable.Text007();
    }

    /// <summary>Reads the database fields into a connection definition.</summary>
    private DbSettings Collect()
    {
        var port = (PortBox.Text ?? string.Empty).Trim();
        // An empty, non-numeric, zero or negative port falls back to 3306, so "abc" or "-1" both
        // become 3306. Text fields are trimmed but the password is kept exactly as typed.
        if (!int.TryParse(port, out var number) || number <= 0)
        {
            number = 3306;
        }

        return new DbSettings
        {
            Host = (HostBox.Text ?? string.Empty).Trim(),
            Port = number,
            Database = (DatabaseBox.Text ?? string.Empty).Trim(),
            User = (UserBox.Text ?? string.Empty).Trim(),
            Password = PasswordBox.Password
        };
    }

    /// <summary>Checks the connection on a background thread.</summary>
    private void Check_Click(object sender, RoutedEventArgs e)
    {
        // The fields are read here on the UI thread, because the work lambda below runs in the
        // background and must not touch controls.
        var connection = Collect();
        var button = sender as System.Windows.UIElement;
        if (button != null)
        {
            button.IsEnabled = false;
        }

        StatusText.Text = StringTable.Text010();
        BackgroundRunner.Run(
            this,
            () =>
            {
                // A non-null result from the tester is reported with Text206 and the probe is
                // skipped. Only a null result goes on to ConnectionProbe.
                var current = ConnectionTester.Check(connection);
                if (current != null)
                {
                    return StringTable.Text206() + current;
                }

                var missing = ConnectionProbe.Probe(connection);
                return missing.Ok
                    ? StringTable.Text208() + missing.Summary()
                    : StringTable.Text207() + missing.Error;
            },
            result =>
            {
                // The result callback shows the outcome and turns the button back on.
                StatusText.Text = result;
                if (button != null)
                {
                    button.IsEnabled = true;
                }
            },
            error => error.Message);
    }

    /// <summary>Saves the settings and closes.</summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _settings.Enabled = EnabledCheck.IsChecked == true;
        _settings.OnlyModelElements = OnlyModelCheck.IsChecked == true;
        _settings.Connection = Collect();

        // Unparsable retention text leaves the previous RetentionDays unchanged. A parsed value
        // goes through ClampRetentionDays first.
        if (int.TryParse((RetentionBox.Text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var days))
        {
            _settings.RetentionDays = Retention.ClampRetentionDays(days);
        }

        _settings.Save();
        // Setting DialogResult closes a window opened with ShowDialog and reports success to the
        // caller.
        DialogResult = true;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Called after the base method, once the native window exists, so the title bar can be
        // styled.
        ThemeManager.TitleBar(this);
    }
}
