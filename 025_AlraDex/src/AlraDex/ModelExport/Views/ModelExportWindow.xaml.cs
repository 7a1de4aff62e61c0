/*
 * Drives the export window around a view model passed in and set as DataContext. Closing goes
 * through the view model: a running export is cancelled, otherwise the user must confirm before
 * shutdown. The constructor also starts the schedule timer once loaded, keeps the log scrolled to
 * its end and scrolls the active model into view. The model list handlers spread a check state
 * across a multi-selection, and the context menu acts on the selected models (check, uncheck, run,
 * open folder, copy paths, remove).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Strings;
using ExportCore;
using Themes = AlraDex.Core.Themes.ThemeManager;

namespace AlraDex.ModelExport.Views
{
    /// <summary>
    /// The main export window: model list + log.
    /// </summary>
    public partial class ModelExportWindow : Window
    {
        public ModelExportWindow(ExportViewModel vm)
        {
            Themes.EnsureInitialized();
            InitializeComponent();

            // Hook the model list context menu's "Opened" event.
            if (ModelsList.ContextMenu != null)
                ModelsList.ContextMenu.Opened += ModelsMenu_Opened;

            DataContext = vm;
            vm.OwnerWindow = this;
            try { Icon = App.IconFactory.CreateIcon(32); } catch { }

            Closing += (s, c) =>
            {
                // While an export runs, the close is refused and only a cancel is requested, so
                // the user has to close again once the run has stopped.
                if (vm.IsRunning)
                {
                    c.Cancel = true;
                    vm.CancelRun();
                }
                else if (!vm.ConfirmClose())
                {
                    c.Cancel = true;
                }
                else
                {
                    // Shutdown is reached only after the user confirmed the close.
                    vm.Shutdown();
                }
            };

            // The schedule timer starts when the window has loaded rather than at construction.
            Loaded += (c, d) => vm.StartScheduleTimer();

            // keep the newest log line in view
            vm.Log.CollectionChanged += (s, c) =>
            {
                // Scroll failures are swallowed so a log update never throws out of the handler.
                try { LogScroll.ScrollToEnd(); } catch { }
            };

            // When the active model changes, bring it into view in the model list.
            vm.ActiveModelChanged += m =>
            {
                try
                {
                    int idx = vm.Models.IndexOf(m);
                    // A model not found in the list (index -1) leaves the scroll position
                    // unchanged.
                    if (idx < 0) return;
                    // Forces a layout pass so the list's visual tree, including its ScrollViewer,
                    // exists before it is searched.
                    ModelsList.UpdateLayout();
                    var sv = FindScrollViewer(ModelsList);
                    // The index is used as the offset, which matches item positions when the list
                    // scrolls item by item: index 5 puts the sixth model at the top. Without a
                    // ScrollViewer, ScrollIntoView is used instead.
                    if (sv != null)
                        sv.ScrollToVerticalOffset(idx);
                    else
                        ModelsList.ScrollIntoView(m);
                }
                catch { }
            };
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first ScrollViewer found, the
        /// root included, or null when there is none.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject root)
        {
            if (root is ScrollViewer sv) return sv;
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var s = FindScrollViewer(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
                if (s != null) return s;
            }
            return null;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            AlraDex.Core.Themes.ThemeManager.TitleBar(this);
        }

        // ---- models list-------------------
        // With several models *selected*, toggling a checkbox inside the selection applies to all of them.

        private void ModelCheck_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.CheckBox cb)) return;
            var clicked = cb.DataContext as PathItem;
            if (clicked == null) return;
            // This applies only when two or more items are selected and the clicked box belongs to
            // one of them. For example, unchecking one of three selected models unchecks all
            // three.
            if (ModelsList.SelectedItems.Count < 2 || !ModelsList.SelectedItems.Contains(clicked)) return;
            bool on = cb.IsChecked == true;
            foreach (object o in ModelsList.SelectedItems)
                if (o is PathItem m) m.IsChecked = on;
        }

        private void ModelsList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Space) return;
            var focused = ModelsList.SelectedItem as PathItem;
            if (focused == null) return;
            // The new state is the inverse of SelectedItem's state. If that item is checked, Space
            // unchecks every selected model.
            bool on = !focused.IsChecked;
            foreach (object o in ModelsList.SelectedItems)
                if (o is PathItem m) m.IsChecked = on;
            // Marking the key handled stops the list's default Space behaviour.
            e.Handled = true;
        }
        private ExportViewModel Vm
        {
            // Null whenever DataContext is not an ExportViewModel, so callers use null-conditional
            // access.
            get { return DataContext as ExportViewModel; }
        }

        // Selected models
        private List<PathItem> SelectedModels()
        {
            return ModelsList.SelectedItems.OfType<PathItem>().ToList();
        }

        // Keep a multi selection when right clicking inside it; re select the item under the mouse otherwise.
        private void ModelsList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = ModelsList.ContainerFromElement(e.OriginalSource as DependencyObject) as ListBoxItem;
            // Clicking empty list space finds no container and leaves the selection as it is.
            if (item == null) return;
            if (!item.IsSelected)
            {
                ModelsList.SelectedItems.Clear();
                item.IsSelected = true;
            }
        }

        private void MenuCheck_Click(object sender, RoutedEventArgs e)
        {
            foreach (var m in SelectedModels()) m.IsChecked = true;
        }

        private void MenuUncheck_Click(object sender, RoutedEventArgs e)
        {
            foreach (var m in SelectedModels()) m.IsChecked = false;
        }

        private void MenuRunSelected_Click(object sender, RoutedEventArgs e)
        {
            var cmd = Vm?.RunSelectedCommand;
            var sel = SelectedModels();
            // The same list is passed to CanExecute and Execute, and an empty selection runs
            // nothing.
            if (cmd != null && sel.Count > 0 && cmd.CanExecute(sel)) cmd.Execute(sel);
        }

        // "Open containing folder" acts on the first selected model: reveal the exported file (selected in Explorer)
        // once it exists, or open the output folder if the export hasn't produced the file yet.
        private void ModelsMenu_Opened(object sender, RoutedEventArgs e)
        {
            var m = SelectedModels().FirstOrDefault();
            bool hasPath = m != null && App.PathHelper.IsUsablePath(m.Path);
            OpenFolderItem.IsEnabled = hasPath;
            // With a selected model whose path is unusable, the item is disabled and shows the
            // alternate header. With no selection it is disabled with the default header.
            OpenFolderItem.Header = (m != null && !hasPath) ? StringTable.TextEntry106() : StringTable.TextEntry105();
        }

        private void MenuOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            var m = SelectedModels().FirstOrDefault();
            // Repeats the path check because the selection may have changed since the menu opened.
            if (m == null || !App.PathHelper.IsUsablePath(m.Path)) return;
            try
            {
                // Model was exported: select the file in Explorer.
                if (File.Exists(m.Path))
                {
                    Process.Start(StringTable.TextEntry107(), StringTable.TextEntry108() + m.Path + StringTable.TextEntry109());
                    return;
                }
                // Not exported yet: open the output folder so the user can see what will be produced.
                string dir = Path.GetDirectoryName(m.Path);
                if (Directory.Exists(dir))
                    Process.Start(StringTable.TextEntry107(), StringTable.TextEntry109() + dir + StringTable.TextEntry109());
            }
            catch { }
        }

        private void MenuCopyPath_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelectedModels();
            if (sel.Count == 0) return;
            // Paths are joined one per line, and clipboard errors are ignored.
            try { Clipboard.SetText(string.Join(Environment.NewLine, sel.Select(m => m.Path))); } catch { }
        }

        private void MenuRemove_Click(object sender, RoutedEventArgs e)
        {
            Vm?.RemoveModels(SelectedModels());
        }
    }
}
