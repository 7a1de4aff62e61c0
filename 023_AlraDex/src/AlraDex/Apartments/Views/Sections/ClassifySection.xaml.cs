/*
 * Keeps the plan and classification lists scrolled to their selection and moves keyboard focus
 * when the ApartmentsViewModel in DataContext raises its focus events. The three handlers are
 * detached from the old view model and attached to the new one on every DataContext change, so
 * only the current view model drives focus. Focus work is queued at ContextIdle priority so that
 * it runs after layout, once the target row's container and template have been generated.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AlraDex.Apartments.ViewModels;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views.Sections
{
    public partial class ClassifySection : UserControl
    {
        public ClassifySection()
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            PlanList.SelectionChanged += (s, e) =>
            {
                if (PlanList.SelectedItem != null)
                    PlanList.ScrollIntoView(PlanList.SelectedItem);
            };
            ClassifyRowsList.SelectionChanged += (s, e) =>
            {
                // Scrolls only when a single row is selected, so extending a multi-selection does
                // not make the list jump.
                if (ClassifyRowsList.SelectedItem != null
                    && ClassifyRowsList.SelectedItems.Count == 1)
                    ClassifyRowsList.ScrollIntoView(ClassifyRowsList.SelectedItem);
            };

            DataContextChanged += (s, e) =>
            {
                if (e.OldValue is ApartmentsViewModel old)
                {
                    old.ClassifyRowAdded -= FocusResult;
                    old.ClassifyCellRequested -= FocusCell;
                    old.ClassifyTargetRequested -= FocusTarget;
                }
                if (e.NewValue is ApartmentsViewModel vm)
                {
                    vm.ClassifyRowAdded += FocusResult;
                    vm.ClassifyCellRequested += FocusCell;
                    vm.ClassifyTargetRequested += FocusTarget;
                }
            };
        }

        private void FocusResult(AlraDex.Apartments.ViewModels.ClassificationRowViewModel row)
        {
            FocusIn(row, row, false);
        }

        private void FocusCell(AlraDex.Apartments.ViewModels.ClassificationRowViewModel row,
            AlraDex.Apartments.ViewModels.ConditionViewModel condition)
        {
            // With no condition, focus goes to the row's own text box instead. The caret is then
            // moved to the end of the text.
            FocusIn(row, (object)condition ?? row, true);
        }

        private void FocusTarget()
        {
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ContextIdle,
                new System.Action(() =>
                {
                    TargetBox.Focus();
                    Keyboard.Focus(TargetBox);
                }));
        }

        private void FocusIn(AlraDex.Apartments.ViewModels.ClassificationRowViewModel row,
            object owner, bool toEnd)
        {
            if (row == null) return;
            // Scrolling first lets the list generate a container for a row that may be off-screen.
            // The container lookup is queued because that container may only exist after layout.
            // If no container or box is found, focus stays where it was.
            ClassifyRowsList.ScrollIntoView(row);
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ContextIdle,
                new System.Action(() =>
                {
                    var cont = ClassifyRowsList.ItemContainerGenerator.ContainerFromItem(row)
                               as DependencyObject;
                    var box = cont == null ? null : FindBox(cont, owner);
                    if (box == null) return;
                    box.Focus();
                    Keyboard.Focus(box);
                    if (toEnd) box.CaretIndex = (box.Text ?? string.Empty).Length;
                }));
        }

        /// <summary>
        /// Depth-first search of the visual tree for the first visible TextBox whose DataContext is
        /// the very object passed as owner. Text boxes templated inside a ComboBox are skipped.
        /// Returns null if none matches.
        /// </summary>
        private static TextBox FindBox(DependencyObject parent, object owner)
        {
            int n = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is TextBox tb
                    && ReferenceEquals(tb.DataContext, owner)
                    && tb.IsVisible
                    && !(tb.TemplatedParent is ComboBox))
                    return tb;

                var found = FindBox(child, owner);
                if (found != null) return found;
            }
            return null;
        }
    }
}
