/*
 * A stage panel whose constructor calls ThemeManager.EnsureInitialized before loading its XAML
 * markup.
 */
using System.Windows.Controls;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views.Stages;

public partial class CalcStage : UserControl
{
	public CalcStage()
	{
		AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
		InitializeComponent();
	}
}
