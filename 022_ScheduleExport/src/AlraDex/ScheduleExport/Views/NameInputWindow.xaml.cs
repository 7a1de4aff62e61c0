/*
 * Modal dialog that asks for one name: it shows a message, pre-fills the initial text and selects
 * it once loaded, and on OK hands back the trimmed name through ResultName with DialogResult set
 * to true.
 */
using AlraDex.Core.Themes;
using System;
using System.Windows;

namespace AlraDex.ScheduleExport.Views
{
    public partial class NameInputWindow : Window
    {
        public string? ResultName { get; private set; }

        public NameInputWindow(string message, string? initial)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            MessageText.Text = message;
            NameBox.Text = initial ?? string.Empty;
            Loaded += (s, e) => { NameBox.Focus(); NameBox.SelectAll(); };
            try { Icon = global::ScheduleExport.IconFactory.CreateIcon(32); } catch { }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Blank or whitespace-only input keeps the dialog open and leaves ResultName
            // unchanged, so callers only ever get a non-empty trimmed name.
            var name = (NameBox.Text ?? string.Empty).Trim();
            if (name.Length == 0) return;
            ResultName = name;
            DialogResult = true;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }
    }
}
