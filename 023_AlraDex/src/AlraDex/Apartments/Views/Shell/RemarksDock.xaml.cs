/*
 * Remarks panel that passes the list selection to an ApartmentViewModel and raises
 * CollapseRequested instead of collapsing itself, so the host sets Collapsed. Each row's more
 * button builds a context menu on the fly from that row's actions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ApartmentRooms;

namespace AlraDex.Apartments.Views.Shell;

/// <summary>Remarks panel; the host decides when it collapses.</summary>
public partial class RemarksDock : UserControl
{
    public RemarksDock()
    {
        InitializeComponent();
    }

    public event EventHandler CollapseRequested;

    public bool Collapsed
    {
        // Read back from Body's visibility, so there is no separate field to fall out of step.
        get => Body.Visibility != Visibility.Visible;
        set
        {
            Body.Visibility    = value ? Visibility.Collapsed : Visibility.Visible;
            CollapseButton.Content = value ? Strings.ExpandPanel : Strings.CollapsePanel;
        }
    }

    private void Collapse_Click(object sender, RoutedEventArgs e)
    {
        CollapseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RemarkList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Without an ApartmentViewModel as DataContext, selection changes are not passed on.
        if (DataContext is ApartmentViewModel vm)
            vm.SelectRemarks(RemarkList.SelectedItems);
    }

    // The ⋮ button lives in the item template, so it carries its own DataContext
    // (the issue) and builds its own menu.
    private void More_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is FrameworkElement fe) || !(fe.DataContext is IssueRowViewModel view)) return;

        // The menu opens below the clicked button, and each item reuses its action's command and
        // parameter.
        var menu = new ContextMenu { PlacementTarget = fe, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var action in view.More)
            menu.Items.Add(new MenuItem
            {
                Header = action.Text, ToolTip = action.Tip,
                Command = action.Command, CommandParameter = action.Parameter,
            });
        menu.IsOpen = true;
    }
}
