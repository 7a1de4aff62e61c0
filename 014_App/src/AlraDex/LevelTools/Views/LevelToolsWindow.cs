using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Markup;
using Autodesk.Revit.UI;
using App.Regions;
using App.Strings;

namespace AlraDex.LevelTools.Views
{
	public class LevelToolsWindow : Window, IComponentConnector
	{
		private readonly LevelViewModel _vm;

		private bool _contentLoaded;

		public LevelToolsWindow(UIDocument uidoc, RegionAction tool)
		{
			AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
			InitializeComponent();
			_vm = new LevelViewModel(uidoc, tool)
			{
				OwnerWindow = this
			};
			base.DataContext = _vm;
			_vm.ScanModel();
			try
			{
				base.Icon = IconFactory.RenderIcon(tool, 32);
			}
			catch
			{
			}
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			AlraDex.Core.Themes.ThemeManager.TitleBar(this);
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
		public void InitializeComponent()
		{
			if (!_contentLoaded)
			{
				_contentLoaded = true;
				Uri resourceLocator = new Uri(StringTable.GetText25(), UriKind.Relative);
				Application.LoadComponent(this, resourceLocator);
			}
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
		internal Delegate _CreateDelegate(Type delegateType, string handler)
		{
			return Delegate.CreateDelegate(delegateType, this, handler);
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		void IComponentConnector.Connect(int connectionId, object target)
		{
			_contentLoaded = true;
		}
	}
}
