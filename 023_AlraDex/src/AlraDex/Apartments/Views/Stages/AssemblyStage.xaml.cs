/*
 * A stage view that calls ThemeManager.EnsureInitialized before InitializeComponent loads its
 * XAML.
 */
using System.Windows.Controls;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views.Stages;

public partial class AssemblyStage : UserControl
{
	public AssemblyStage()
	{
		AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
		InitializeComponent();
	}
}
