using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AlraDex.Apartments.ViewModels;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views.Sections
{
    /// <summary>The check register: its selection goes to the view model, which can hand rows back to reselect.</summary>
    public partial class CheckSection : UserControl
    {
        private ApartmentsViewModel _vm;

        public CheckSection()
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            // Selection changes made before an ApartmentsViewModel is the DataContext are not
            // passed on.
            IssuesList.SelectionChanged += (s, e) => _vm?.SetCheckSelection(IssuesList.SelectedItems);
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooks the old model so a replaced context no longer reselects rows here.
            if (_vm != null) _vm.CheckSelectionKept -= KeepSelection;
            _vm = DataContext as ApartmentsViewModel;
            if (_vm != null) _vm.CheckSelectionKept += KeepSelection;
        }

        /// <summary>Puts the given rows back into the selection.</summary>
        private void KeepSelection(IList<CheckIssueRow> rows)
        {
            if (rows == null) return;
            // Rows are only added, never removed, and rows already selected are skipped so none is
            // added twice. Each addition raises SelectionChanged, which sends the selection back
            // to the model.
            foreach (var r in rows)
                if (!IssuesList.SelectedItems.Contains(r)) IssuesList.SelectedItems.Add(r);
        }
    }
}
