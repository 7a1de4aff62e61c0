/*
 * Hosts the title block field editor. It wraps a TitleBlockEditor and the loaded user settings in
 * a FieldEditorViewModel, binds that as the DataContext and seeds it with the preselected ids.
 * Sheet clicks and per-field revert clicks from the XAML are routed to the view model or to the
 * row.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.UI;
using AlraDex.Core.Themes;
using AlraDex.ViewTools.Models;
using App.FieldEditor;

namespace AlraDex.ViewTools.Views
{
    public partial class TitleBlocksWindow : Window
    {
		private readonly FieldEditorViewModel _vm;

        public TitleBlocksWindow(UIDocument uidoc, IEnumerable<long> preselected)
        {
			ThemeManager.EnsureInitialized();
			InitializeComponent();
			// Any failure while building the icon is swallowed, so the window still opens without
			// it.
			try { Icon = ViewOrganizer.ViewToolIconRenderer.CreateIcon(ViewTool.TitleBlocks, 32); }
			catch { }
			_vm = new FieldEditorViewModel(new TitleBlockEditor(this, uidoc), UserSettings.Load());
			_vm.CloseRequested += Close;
			DataContext = _vm;
			_vm.RefreshWithPreselection(preselected);
			// Unsubscribing on close stops the view model from keeping a reference to this window.
			Closed += delegate { _vm.CloseRequested -= Close; };
        }

		protected override void OnSourceInitialized(System.EventArgs e)
		{
			base.OnSourceInitialized(e);
			ThemeManager.TitleBar(this);
		}

		private void OnSheetClick(object sender, RoutedEventArgs e)
		{
			if(!((sender as FrameworkElement)?.DataContext is SheetRow item)) return;
			// A held Shift key is passed as true, asking the view model for a range toggle.
			_vm.ToggleSheetWithRange(item, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
		}

		private void OnRevertField(object sender, RoutedEventArgs e)
		{
			if((sender as FrameworkElement)?.DataContext is SheetField field) field.Revert();
		}
	}
}
