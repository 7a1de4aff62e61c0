using AlraDex.Apartments.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using App.Localization;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views
{
    /// <remarks>
    /// Inline hint placed at the top of a configuration section. The user can
    /// dismiss the hint via its button; dismissal is routed through the view
    /// model in the DataContext.
    /// </remarks>
    public partial class SectionHint : UserControl
    {
        /// <remarks>
        /// Identifier of the section whose hint this control shows.
        /// </remarks>
        public static readonly DependencyProperty SectionKeyProperty =
            DependencyProperty.Register(
                StringTable.GetString542(),
                typeof(string),
                typeof(SectionHint),
                new PropertyMetadata(string.Empty));

        /// <remarks>Hint message displayed inside the banner.</remarks>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                StringTable.GetString552(),
                typeof(string),
                typeof(SectionHint),
                new PropertyMetadata(string.Empty));

        /// <remarks>Creates a new instance.</remarks>
        public SectionHint()
        {
            // This runs before InitializeComponent, so the theme setup is done before the XAML is
            // loaded.
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            // Visibility is re-evaluated whenever the DataContext is swapped.
            DataContextChanged += OnDataContextChanged;
        }

        /// <remarks>
        /// Section identifier. Backs <see cref="SectionKeyProperty"/>.
        /// </remarks>
        public string SectionKey
        {
            get { return (string)GetValue(SectionKeyProperty); }
            set { SetValue(SectionKeyProperty, value); }
        }

        /// <remarks>Hint message — see <see cref="TextProperty"/>.</remarks>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing from the previous context stops it from keeping this control alive and
            // from driving its visibility after the swap.
            if (e.OldValue is INotifyPropertyChanged oldProject)
                oldProject.PropertyChanged -= OnViewModelPropertyChanged;

            if (e.NewValue is INotifyPropertyChanged newProject)
                newProject.PropertyChanged += OnViewModelPropertyChanged;

            // A new context raises no change event of its own, so visibility is computed right
            // away.
            UpdateVisibility();
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means all properties changed, by the
            // INotifyPropertyChanged convention, so it also triggers a refresh.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == StringTable.GetString522())
                UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            ApartmentsViewModel vm = DataContext as ApartmentsViewModel;
            // The hint is collapsed only when the context is an ApartmentsViewModel and f returns
            // true for this key. Any other context, or none, leaves it visible.
            Visibility = vm != null && vm.IsHintHidden(SectionKey)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// This does not hide the control directly. It collapses only when the view model raises
        /// the property change handled above. With no ApartmentsViewModel, the click does nothing.
        /// </summary>
        private void HideClick(object sender, RoutedEventArgs e)
        {
            (DataContext as ApartmentsViewModel)?.HideHint(SectionKey);
        }
    }
}
