/*
 * Small dialog that shows a message and pre-fills an editable name, selecting it on load for quick
 * replacement. OK accepts only non-blank trimmed text, stores it in ResultName and closes by
 * setting DialogResult.
 */
using System;
using System.Windows;
using ExportCore;

namespace AlraDex.ModelExport.Views
{
    public partial class NameInputWindow : Window
    {
        /// <summary>
        /// Stays null unless OK accepted a name.
        /// </summary>
        public string ResultName { get; private set; }

        public NameInputWindow(string message, string initial)
        {
            AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
            InitializeComponent();
            MessageText.Text = message;
            NameBox.Text = initial ?? string.Empty;
            Loaded += (s, e) => { NameBox.Focus(); NameBox.SelectAll(); };
            try { Icon = App.IconFactory.CreateIcon(32); } catch { }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            string n = (NameBox.Text ?? string.Empty).Trim();
            // Blank or whitespace-only input keeps the dialog open.
            if (n.Length == 0) return;
            ResultName = n;
            DialogResult = true;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            AlraDex.Core.Themes.ThemeManager.TitleBar(this);
        }
    }
}
