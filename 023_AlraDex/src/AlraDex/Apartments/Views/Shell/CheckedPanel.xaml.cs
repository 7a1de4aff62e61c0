using System.Windows.Controls;
using System.Windows.Input;

namespace AlraDex.Apartments.Views.Shell;

public partial class CheckedPanel : UserControl
{
    public CheckedPanel()
    {
        InitializeComponent();
    }

    // Click to focus and select: the field behaves like an entry, not a drag handle.
    private void AreaBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The first click only focuses, and the TextBox never sees it, so the SelectAll from
        // GotKeyboardFocus stays. Later clicks place the caret.
        if (!(sender is TextBox tb) || tb.IsKeyboardFocusWithin) return;
        e.Handled = true;
        tb.Focus();
    }

    private void AreaBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        (sender as TextBox)?.SelectAll();
    }
}
