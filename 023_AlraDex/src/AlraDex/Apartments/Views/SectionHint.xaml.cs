/*
 * A hint line tied to an ApartmentViewModel through DataContext. It follows the view model's
 * property changes and hides itself while agh returns true for its SectionKey. Its button passes
 * SectionKey to G.
 */
using System.Windows;
using System.Windows.Controls;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views;

/// <summary>A lead-in line above a panel plus the button that turns it off.</summary>
public partial class SectionHint : UserControl
{
	public static readonly DependencyProperty SectionKeyProperty =
		DependencyProperty.Register(LocalizedText.Messages.aB(), typeof(string), typeof(SectionHint), new(string.Empty));

	public static readonly DependencyProperty TextProperty =
		DependencyProperty.Register(LocalizedText.Messages.ab(), typeof(string), typeof(SectionHint), new(string.Empty));

	public SectionHint()
	{
		AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
		InitializeComponent();
		DataContextChanged += OnDataContextChanged;
	}

	public string SectionKey
	{
		get => (string)GetValue(SectionKeyProperty);
		set => SetValue(SectionKeyProperty, value);
	}

	public string Text
	{
		get => (string)GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		// A re-bound host page gets a new view model: stop listening to the old one, start listening to the new.
		if (e.OldValue is System.ComponentModel.INotifyPropertyChanged oldModel)
		{
			oldModel.PropertyChanged -= OnViewModelPropertyChanged;
		}

		if (e.NewValue is System.ComponentModel.INotifyPropertyChanged newModel)
		{
			newModel.PropertyChanged += OnViewModelPropertyChanged;
		}

		// This also runs for a null or non-matching context, which leaves the hint visible.
		UpdateVisibility();
	}

	private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// A null or empty property name means any property may have changed, so it is treated like
		// the specific one.
		if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == LocalizedText.Messages.aA())
		{
			UpdateVisibility();
		}
	}

	/// <summary>
	/// Hidden rather than Collapsed keeps the hint's space, so the panel below does not shift.
	/// </summary>
	private void UpdateVisibility() => Visibility = DataContext is ApartmentRooms.ApartmentViewModel model && model.agh(SectionKey) ? Visibility.Hidden : Visibility.Visible;

	/// <summary>
	/// Visibility is not set here; it waits for the next matching property change or context
	/// change.
	/// </summary>
	private void HideClick(object sender, RoutedEventArgs e) => (DataContext as ApartmentRooms.ApartmentViewModel)?.G(SectionKey);
}
