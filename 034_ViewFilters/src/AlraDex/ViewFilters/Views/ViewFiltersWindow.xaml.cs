using System;
using System.Diagnostics;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Themes;
using AlraDex.ViewFilters.Assets;
using AlraDex.ViewFilters.Services;
using AlraDex.ViewFilters.ViewModels;

namespace AlraDex.ViewFilters.Views;

public class ViewFiltersWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
{
	private readonly ViewFiltersViewModel _vm;

	internal AlraDex.Core.Views.MascotScene HeaderScene;

	internal ContentControl FiltersEmpty;

	internal Button ApplyButton;

	internal Button RemoveButton;

	internal ContentControl OverridesEmpty;

	private bool _contentLoaded;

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

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
	public void InitializeComponent()
	{
		if (!_contentLoaded)
		{
			_contentLoaded = true;
			System.Uri resourceLocator = new System.Uri(Localization.Labels.J(), System.UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocator);
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
	{
		switch (connectionId)
		{
			case 1:
				HeaderScene = (AlraDex.Core.Views.MascotScene)target;
				break;
			case 2:
				FiltersEmpty = (ContentControl)target;
				break;
			case 3:
				ApplyButton = (Button)target;
				break;
			case 4:
				RemoveButton = (Button)target;
				break;
			case 5:
				OverridesEmpty = (ContentControl)target;
				break;
			default:
				_contentLoaded = true;
				break;
		}
	}
}
