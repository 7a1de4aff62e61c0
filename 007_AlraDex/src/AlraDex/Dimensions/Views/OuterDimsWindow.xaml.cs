/*
 * Opens the outer-dimensions dialog for a Revit document: theming starts before the XAML loads, a
 * view model that knows this window becomes the data context, and the title bar is themed after
 * the window source exists.
 */
using System;
using System.Windows;
using App.GridDimensioning;
using Autodesk.Revit.UI;
using AlraDex.Core.Themes;

namespace AlraDex.Dimensions.Views {
  public partial class OuterDimsWindow : Window {
    public OuterDimsWindow(UIDocument uidoc) {
      ThemeManager.EnsureInitialized();
      InitializeComponent();
      var vm = new OuterDimsViewModel(uidoc) { OwnerWindow = this };
      DataContext = vm;
      // If rendering the icon throws, the exception is swallowed and the window keeps its default
      // icon.
      try { Icon = ToolIcons.Render(ToolKind.Outer, 32); } catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

    protected override void OnSourceInitialized(EventArgs e) {
      base.OnSourceInitialized(e);
      ThemeManager.TitleBar(this);
    }
  }
}
