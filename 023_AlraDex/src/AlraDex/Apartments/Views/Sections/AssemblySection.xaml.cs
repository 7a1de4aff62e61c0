/*
 * User control that initializes the theme manager before building its XAML content.
 */
using System.Windows.Controls;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views.Sections;

public partial class AssemblySection : UserControl
{
    public AssemblySection() { ThemeManager.EnsureInitialized(); InitializeComponent(); }
}
