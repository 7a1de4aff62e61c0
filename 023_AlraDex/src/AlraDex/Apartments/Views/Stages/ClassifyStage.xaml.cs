/*
 * Stage view that initializes the theme manager before building its XAML content.
 */
using System.Windows.Controls;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views.Stages;

public partial class ClassifyStage : UserControl
{
    public ClassifyStage() { ThemeManager.EnsureInitialized(); InitializeComponent(); }
}
