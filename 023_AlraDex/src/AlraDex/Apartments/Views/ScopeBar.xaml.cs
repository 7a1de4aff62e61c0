/*
 * A filter bar with a caption property, whose button opens a popup that Escape closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views;

public partial class ScopeBar : UserControl
{
	/// <summary>
	/// When the caption is not set, it defaults to a localized text.
	/// </summary>
	public static readonly DependencyProperty CaptionProperty =
		DependencyProperty.Register(LocalizedText.Messages.Z(), typeof(string), typeof(ScopeBar), new(LocalizedText.Messages.z()));

	public ScopeBar()
	{
		AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
		InitializeComponent();
	}

	public string Caption
	{
		get => (string)GetValue(CaptionProperty);
		set => SetValue(CaptionProperty, value);
	}

	private void FilterButton_Click(object sender, RoutedEventArgs e) => FilterPopup.IsOpen = true;

	private void FilterPanel_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Escape)
		{
			return;
		}

		FilterPopup.IsOpen = false;
		// Marking the event handled stops the bubbling key event from going further up the tree.
		e.Handled = true;
	}
}
