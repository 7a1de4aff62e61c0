using System.Windows.Controls;
using System.Windows.Input;

namespace AlraDex.Apartments.Views.Shell
{
    public partial class CheckedPanel : UserControl
    {
        public CheckedPanel() { InitializeComponent(); }

        // Один клик по полю значения → курсор ввода и всё значение выделено для замены.
        // Клик уже внутри работающего поля не перехватываем – можно ставить курсор стрелками.
        private void AreaBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null || box.IsKeyboardFocusWithin) return;
            // Marking the click handled stops the default caret placement, which would otherwise
            // clear the selection made on focus.
            e.Handled = true;
            box.Focus();
        }

        /// <summary>
        /// Runs for mouse and keyboard focus alike, so tabbing in also selects the whole value.
        /// </summary>
        private void AreaBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }
    }
}
