/*
 * Shows one check box per profile name passed in and hands back the ticked ones. The constructor
 * builds the boxes and keeps them both in _checks and in ProfilesList. Ok_Click later reads
 * _checks back, rebuilds SelectedNames from it and sets a true dialog result.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Wpf = System.Windows.Controls;

namespace AlraDex.ModelExport.Views
{
    /// <summary>
    /// Lists the profiles with a check box each; OK closes the dialog once at least one is ticked.
    /// </summary>
    public partial class ProfilesRunWindow : Window
    {
        private readonly List<Wpf.CheckBox> _checks = new List<Wpf.CheckBox>();

        /// <summary>The ticked profile names, in list order.</summary>
        public List<string> SelectedNames { get; } = new List<string>();

        public ProfilesRunWindow(IList<string> profileNames)
        {
            AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
            InitializeComponent();
            // A null list gives a dialog with no boxes, where Ok_Click can never set a dialog
            // result.
            foreach (var name in profileNames ?? new List<string>())
            {
                var check = new Wpf.CheckBox { Content = name };
                _checks.Add(check);
                ProfilesList.Items.Add(check);
            }
            try { Icon = App.IconFactory.CreateIcon(32); }
            catch { }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            SelectedNames.Clear();
            foreach (var check in _checks)
                if (check.IsChecked == true && check.Content is string name) SelectedNames.Add(name);
            // With nothing ticked, OK leaves the dialog open and SelectedNames empty.
            if (SelectedNames.Count == 0) return;
            DialogResult = true;
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            AlraDex.Core.Themes.ThemeManager.TitleBar(this);
        }
    }
}
