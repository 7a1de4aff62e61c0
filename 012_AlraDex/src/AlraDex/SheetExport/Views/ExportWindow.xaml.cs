using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Export.Core;
using AlraDex.SheetExport.ViewModels;
using AlraDex.Core.Themes;

namespace AlraDex.SheetExport.Views
{
    // Окно экспорта листов.
    public partial class ExportWindow : Window
    {
        // Имена групп, свёрнутых пользователем.
        // Хранить в HashSet по имени группы, а не в самом UI — у VirtualizingPanel
        // контейнеры переиспользуются при скролле, и состояние Expander.IsExpanded
        // трудно удержать только в XAML/ItemsSource.
        private readonly HashSet<string> _collapsedGroups = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Takes the view model and makes this window its OwnerWindow. Closing is vetoed while an
        /// export runs, and a cancel is requested instead, so the user has to close again once the
        /// run stops.
        /// </summary>
        public ExportWindow(ExportViewModel vm)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            DataContext = vm;
            vm.OwnerWindow = this;
            // A failed icon build leaves the default window icon in place and never blocks the
            // window from opening.
            try { Icon = ThumbnailFactory.CreateIcon(32); } catch { }
            Closing += (s, e) =>
            {
                if (!vm.IsRunning) return;
                // Cancelling the close keeps the window alive until the running export has noticed
                // the cancel request.
                e.Cancel = true;
                vm.RequestCancel();
            };
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Runs here rather than in the constructor because the window handle exists only after
            // the source is initialized.
            ThemeManager.TitleBar(this);
        }

        // Клик по строке переключает выбор листа.
        // Клики по флажкам, спискам, полям ввода и переключателям внутри строки
        // обрабатывают сами контролы, поэтому такие клики пропускаем.
        private void SheetRow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.Handled) return;
            // Placeholder and group rows carry no SheetItem, so clicks on them toggle nothing.
            if (!(sender is DataGridRow row) || !(row.Item is SheetItem r)) return;
            if (e.OriginalSource is DependencyObject d)
            {
                if (FindAncestor<CheckBox>(d) != null
                    || FindAncestor<ComboBox>(d) != null
                    || FindAncestor<TextBox>(d) != null
                    || FindAncestor<System.Windows.Controls.Primitives.ToggleButton>(d) != null)
                    return;
            }
            r.IsSelected = !r.IsSelected;
        }

        private void GroupExpander_Loaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is Expander ex)) return;
            // Expanders are recreated as rows scroll, so each new one restores the collapsed state
            // saved for its group name.
            var key = GroupKey(ex);
            if (key != null && _collapsedGroups.Contains(key))
                ex.IsExpanded = false;
        }

        private void GroupExpander_Toggled(object sender, RoutedEventArgs e)
        {
            // Учитываем только события самого Expander-а, а не вложенных в него.
            if (!(sender is Expander ex) || e.OriginalSource != ex) return;
            var key = GroupKey(ex);
            if (key == null) return;
            if (ex.IsExpanded) _collapsedGroups.Remove(key);
            else _collapsedGroups.Add(key);
        }

        private static string GroupKey(FrameworkElement el)
        {
            // Null when the group name is not a string, so such groups never keep their collapsed
            // state.
            return (el?.DataContext as CollectionViewGroup)?.Name as string;
        }

        // Флажок в шапке группы: если выбраны все строки группы — снимает выбор,
        // иначе выбирает всю группу.
        private void GroupHeaderCheck_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox cb) || !(cb.DataContext is CollectionViewGroup grp)) return;
            var vm = DataContext as ExportViewModel;
            if (vm == null) return;
            var rows = grp.Items.OfType<SheetItem>().ToList();
            // An empty group counts as not all checked, so a click selects (a no-op on no rows).
            var allChecked = rows.Count > 0 && rows.All(r => r.IsSelected);
            vm.SetGroupSelection(rows, !allChecked);
            // Marked handled so the click does not also reach the row and toggle a single sheet.
            e.Handled = true;
        }

        private static T FindAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null)
            {
                if (d is T t) return t;
                var parent = VisualTreeHelper.GetParent(d);
                // Content elements such as Run have no visual parent, so the walk falls back to
                // the logical parent.
                if (parent == null && d is FrameworkElement fe) parent = fe.Parent;
                d = parent;
            }
            return null;
        }
    }
}
