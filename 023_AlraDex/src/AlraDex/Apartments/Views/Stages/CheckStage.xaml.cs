/*
 * A stage control that ensures theme initialization first, then loads its XAML content.
 */
using System.Windows.Controls;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views.Stages;

public partial class CheckStage : UserControl
{
	public CheckStage()
	{
		AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
		InitializeComponent();
	}
}
