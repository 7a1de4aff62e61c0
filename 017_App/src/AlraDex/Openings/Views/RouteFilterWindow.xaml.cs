/*
 * A modal dialog that edits a FilterSet over a list of OpeningRecord. The constructor is private,
 * so Edit is the only entry point. Edit returns the view model's Result after OK, and null when
 * the dialog is closed any other way.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using App.Model;
using App.Relations;
using Imaging;
using AlraDex.Core.Themes;

namespace AlraDex.Openings.Views {
    public partial class RouteFilterWindow : Window {
        private readonly FilterViewModel _vm;

        private RouteFilterWindow(IList<OpeningRecord> infos, FilterSet current) {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            _vm = new FilterViewModel(infos, current);
            DataContext = _vm;
            try {
                Icon = ToolIcons.CreateIcon(32);
            } catch {
            }
        }

        /// <summary>
        /// ShowDialog returns false or null on cancel or close; GetValueOrDefault treats both as
        /// "no change".
        /// </summary>
        public static FilterSet Edit(Window owner, IList<OpeningRecord> infos, FilterSet current) {
            RouteFilterWindow dialog = new RouteFilterWindow(infos, current) { Owner = owner };
            if (!dialog.ShowDialog().GetValueOrDefault()) {
                return null;
            }
            return dialog._vm.Result;
        }

        private void Ok_Click(object sender, RoutedEventArgs e) {
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }

        protected override void OnSourceInitialized(EventArgs e) {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }
    }
}
