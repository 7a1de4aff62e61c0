/*
 * Card that shows or hides its body according to the selected stage of an ApartmentsViewModel, and
 * lets the user toggle it from the header or a button. The view model is wired only while the card
 * is loaded: Loaded attaches the current DataContext, Unloaded detaches it, and DataContext
 * changes while loaded re-attach. Each attach sets the collapsed state from the stage, and every
 * later SelectedStage change resets it, overriding any manual toggle.
 */
using AlraDex.Apartments.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlraDex.Apartments.Services;

namespace AlraDex.Apartments.Views.Shell;

public partial class ApartmentCard : UserControl
{
    private ApartmentsViewModel _vm;
    private bool _collapsed;

    public ApartmentCard()
    {
        InitializeComponent();

        Loaded      += (s, e) => Attach(DataContext as ApartmentsViewModel);
        Unloaded    += (s, e) => Attach(null);
        DataContextChanged += (s, e) => { if (IsLoaded) Attach(e.NewValue as ApartmentsViewModel); };
    }

    /// <summary>Collapsed to its header strip.</summary>
    public bool Collapsed
    {
        get => _collapsed;
        set
        {
            _collapsed = value;
            BodyHost.Visibility          = value ? Visibility.Collapsed : Visibility.Visible;
            VerticalAlignment            = value ? VerticalAlignment.Top : VerticalAlignment.Stretch;
            CollapseButton.Content       = value ? Glyph(0xE70D) : Glyph(0xE70E);
            CollapseButton.ToolTip       = value ? Strings.Expand : Strings.Collapse;
        }
    }

    /// <summary>
    /// Turns a code point into a one-character string used as the button content.
    /// </summary>
    private static string Glyph(int code) => ((char)code).ToString();

    // VM wiring

    private void Attach(ApartmentsViewModel vm)
    {
        // Attaching the same view model again returns early, so OnModelChanged is never subscribed
        // twice.
        if (ReferenceEquals(_vm, vm)) return;

        if (_vm != null) _vm.PropertyChanged -= OnModelChanged;
        _vm = vm;
        if (_vm == null) return;

        _vm.PropertyChanged += OnModelChanged;
        // A null SelectedStage is treated as the enum's default value here.
        Collapsed = _vm.SelectedStage.GetValueOrDefault() == RemarkStage.Numbering;
    }

    private void OnModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A stage move reshapes the card.
        if (e.PropertyName == nameof(_vm.SelectedStage))
            Collapsed = _vm.SelectedStage.GetValueOrDefault() == RemarkStage.Numbering;
    }

    // Interaction

    private void Header_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        Collapsed = !Collapsed;
    }

    private void Collapse_Click(object sender, RoutedEventArgs e)
    {
        Collapsed = !Collapsed;
    }

    // Click to focus and select: the field behaves like an entry, not a drag handle.
    private void AreaBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A press on an unfocused box is marked handled so the default mouse handling is skipped;
        // the box is focused instead, and GotKeyboardFocus then selects all its text.
        if (!(sender is TextBox tb) || tb.IsKeyboardFocusWithin) return;
        e.Handled = true;
        tb.Focus();
    }

    private void AreaBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        (sender as TextBox)?.SelectAll();
    }
}
