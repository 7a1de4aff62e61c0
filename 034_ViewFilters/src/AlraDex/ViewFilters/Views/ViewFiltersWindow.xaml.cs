using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Themes;
using AlraDex.ViewFilters.Assets;
using AlraDex.ViewFilters.Services;
using AlraDex.ViewFilters.ViewModels;

namespace AlraDex.ViewFilters.Views;

public partial class ViewFiltersWindow : System.Windows.Window
{
	private readonly ViewFiltersViewModel _vm;

	public ViewFiltersWindow(UIDocument uidoc, FilterTool tool)
	{
		ThemeManager.EnsureInitialized();
		InitializeComponent();
		_vm = new ViewFiltersViewModel(uidoc, tool)
		{
			OwnerWindow = this
		};
		base.DataContext = _vm;
		_vm.Load();
		// The sample shows what the button under the pointer would do.
		ApplyButton.MouseEnter += (s, e) => _vm.SampleHover = SampleHover.Apply;
		RemoveButton.MouseEnter += (s, e) => _vm.SampleHover = SampleHover.Remove;
		ApplyButton.MouseLeave += (s, e) => _vm.SampleHover = SampleHover.None;
		RemoveButton.MouseLeave += (s, e) => _vm.SampleHover = SampleHover.None;
		try
		{
			base.Icon = ViewFilterIcons.Create(tool, 32);
		}
		catch
		{
		}
	}

	protected override void OnSourceInitialized(EventArgs e)
	{
		base.OnSourceInitialized(e);
		ThemeManager.TitleBar(this);
	}
}
