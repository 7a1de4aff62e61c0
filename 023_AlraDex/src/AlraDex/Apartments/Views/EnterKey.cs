/*
 * Runs a command when Enter is pressed with no modifiers. Setting the attached Command hooks
 * PreviewKeyDown. The handler flushes the text binding of a TextBox or ComboBox, then executes the
 * command with the attached Parameter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;

namespace AlraDex.Apartments.Views;

public static class EnterKey
{
	public static readonly DependencyProperty CommandProperty =
		DependencyProperty.RegisterAttached(LocalizedText.Messages.w(), typeof(ICommand), typeof(EnterKey), new(null, OnCommandChanged));

	public static readonly DependencyProperty ParameterProperty =
		DependencyProperty.RegisterAttached(LocalizedText.Messages.X(), typeof(object), typeof(EnterKey));

	public static ICommand GetCommand(DependencyObject element) => (ICommand)element.GetValue(CommandProperty);

	public static void SetCommand(DependencyObject element, ICommand value) => element.SetValue(CommandProperty, value);

	public static object GetParameter(DependencyObject element) => element.GetValue(ParameterProperty);

	public static void SetParameter(DependencyObject element, object value) => element.SetValue(ParameterProperty, value);

	private static void OnCommandChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
	{
		if (element is not UIElement uiElement)
		{
			return;
		}

		// Removing first keeps a single subscription when one command replaces another, and leaves
		// none when the command becomes null.
		uiElement.PreviewKeyDown -= OnPreviewKeyDown;
		if (e.NewValue != null)
		{
			uiElement.PreviewKeyDown += OnPreviewKeyDown;
		}
	}

	private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None)
		{
			return;
		}

		if (sender is not DependencyObject element)
		{
			return;
		}

		// An open drop-down keeps Enter for picking an item.
		if (element is ComboBox comboBox && comboBox.IsDropDownOpen)
		{
			return;
		}

		if (GetCommand(element) is not { } command)
		{
			return;
		}

		var property = element switch
		{
			ComboBox => ComboBox.TextProperty,
			TextBox => TextBox.TextProperty,
			_ => null
		};
		if (property != null)
		{
			// A binding that updates on focus loss has not written the typed text yet, so this
			// push lets the command see it.
			BindingOperations.GetBindingExpression(element, property)?.UpdateSource();
		}

		var parameter = GetParameter(element);
		if (!command.CanExecute(parameter))
		{
			return;
		}

		command.Execute(parameter);
		// This is set only after execution, so a refused command leaves Enter to the element.
		e.Handled = true;
	}
}
