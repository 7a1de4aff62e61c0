using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using AlraDex.Core.Themes;

namespace AlraDex.Core.Views
{
    /// <summary>A small dialog that asks for one name: a prompt, a text field, OK and Cancel.</summary>
    public static class NameInput
    {
        /// <summary>The text entered, or null when the dialog was cancelled.</summary>
        public static string Ask(Window owner, string prompt, string initial, string title)
        {
            ThemeManager.EnsureInitialized();
            var box = new TextBox { Text = initial ?? string.Empty, Margin = new Thickness(0, 8, 0, 12), MinWidth = 320 };
            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
            var cancel = new Button { Content = "Отмена", IsCancel = true, MinWidth = 80 };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            var body = new StackPanel { Margin = new Thickness(16) };
            body.Children.Add(new TextBlock { Text = prompt ?? string.Empty, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 });
            body.Children.Add(box);
            body.Children.Add(buttons);
            var window = new Window
            {
                Title = title ?? string.Empty,
                Content = body,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Owner = owner != null && owner.IsVisible ? owner : null,
            };
            body.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
            window.SetResourceReference(Control.BackgroundProperty, "CardBrush");
            ok.Click += (s, e) => window.DialogResult = true;
            window.Loaded += (s, e) => { box.SelectAll(); Keyboard.Focus(box); };
            window.SourceInitialized += (s, e) => ThemeManager.TitleBar(window);
            return window.ShowDialog() == true ? box.Text : null;
        }
    }
}
