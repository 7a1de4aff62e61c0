using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Autodesk.Revit.UI;
using AlraDex.TableImport.Models;
using System.Windows.Threading;
using System.Reflection;
using AlraDex.Core.Themes;
using ImportSourceTracking;
using TableImport.Host;
using App.Strings;

namespace AlraDex.TableImport.Views
{
    public class TableImportWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        private const int ToastSeconds = 5;
        private readonly IImportOwner _vm;
        private readonly FileChangeWatcher _files;
        private DispatcherTimer _toastTimer;
        internal Border TablesBadge;
        internal Border ChangedBadge;
        internal Border MissingBadge;
        internal Button ListMenuButton;
        internal TextBox SearchBox;
        internal ListBox TablesList;
        internal StackPanel NoTables;
        internal StackPanel NothingFound;
        internal Border CenterHost;
        internal SheetGridView SheetGrid;
        internal Border TargetHost;
        internal Border ToastBar;
        internal System.Windows.Shapes.Ellipse ToastDot;
        internal TextBlock ToastText;
        internal Button ToastOpen;
        internal Button ToastClose;
        internal TextBlock FooterText;
        internal TextBlock MainReasonText;
        internal Button MainButton;

        public TableImportWindow(UIDocument uidoc, long startKey = 0)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();

            try { Icon = ToolbarIcon.RenderIcon(32); } catch { }

            _vm = new IImportOwner(new RevitImportService(this, uidoc), ImportSettingsStore.Load(), true);
            DataContext = _vm;

            _files = new FileChangeWatcher(new Action<IList<string>>(_ => _vm.Q()), Dispatcher);
            _vm.PropertyChanged += OnModelChanged;
            _vm.B(startKey);
            _files.A(_vm.SourceFiles);

            SheetGrid.RangePicked += (s, e) => _vm.A(e.RowFrom, e.ColFrom, e.RowTo, e.ColTo);
            SheetGrid.UsedCellsRequested += (s, e) =>
            {
                if (_vm.UsedCellsCommand.CanExecute(null)) _vm.UsedCellsCommand.Execute(null);
            };

            PreviewKeyDown += OnPreviewKeyDown;

            KeyDown += OnKeyDown;

            // A dragged workbook lands here.
            DragOver += OnDragOver;
            Drop += OnDrop;

            Closed += (s, e) =>
            {
                _toastTimer?.Stop();
                _files.Dispose();
                _vm.PropertyChanged -= OnModelChanged;
                _vm.i();
            };
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }

        private void OnModelChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == StringTable.LoadString27())
            {
                _files.A(_vm.SourceFiles);
                return;
            }
            if (e.PropertyName != StringTable.LoadString28()) return;
            ShowToast();
        }

        /// <summary>
        /// Short-lived successes close with a click or on their own;
        /// anything that needs reading stays until read.
        /// </summary>
        private void ShowToast()
        {
            _toastTimer?.Stop();
            if (string.IsNullOrEmpty(_vm.Toast))
            {
                ToastBar.Visibility = Visibility.Collapsed;
                return;
            }
            ToastOpen.Visibility = _vm.ToastViewKey > 0
                ? Visibility.Visible : Visibility.Collapsed;
            string brush = _vm.ToastWarns ? StringTable.LoadString30() : StringTable.LoadString29();
            ToastBar.SetResourceReference(Border.BorderBrushProperty, brush);
            ToastDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brush);
            ToastClose.Visibility = _vm.ToastWarns ? Visibility.Visible : Visibility.Collapsed;
            ToastBar.Visibility = Visibility.Visible;
            if (_vm.ToastWarns) return; // stays visible until it is read

            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ToastSeconds) };
            _toastTimer.Tick += (s, e) =>
            {
                _toastTimer.Stop();
                ToastBar.Visibility = Visibility.Collapsed;
            };
            _toastTimer.Start();
        }

        private void ToastOpen_Click(object sender, RoutedEventArgs e)
        {
            _toastTimer?.Stop();
            ToastBar.Visibility = Visibility.Collapsed;
        }

        private void ToastClose_Click(object sender, RoutedEventArgs e) { ToastOpen_Click(sender, e); }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

            if (control && e.Key == Key.F)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
                return;
            }

            if (!control || e.Key != Key.Tab || !_vm.FormEnabled) return;

            if (!shift)
            {
                if (_vm.NextSheetCommand.CanExecute(null)) _vm.NextSheetCommand.Execute(null);
            }
            else
            {
                PreviousSheet();
            }
            e.Handled = true;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete || Keyboard.Modifiers != ModifierKeys.None) return;
            if (!FocusHelper.A(Keyboard.FocusedElement)) return;

            if (_vm.UnlinkCommand.CanExecute(null)) _vm.UnlinkCommand.Execute(null);
            e.Handled = true;
        }

        private void PreviousSheet()
        {
            List<string> sheets = _vm.Sheets?.ToList();
            if (sheets == null || sheets.Count < 2) return;
            int at = sheets.IndexOf(_vm.Sheet);
            _vm.Sheet = sheets[(at <= 0 ? sheets.Count : at) - 1];
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement source = sender as FrameworkElement;
            if (source?.ContextMenu == null) return;
            source.ContextMenu.PlacementTarget = source;
            source.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            source.ContextMenu.IsOpen = true;
            e.Handled = true;
        }

        private void TablesList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem container = ItemsControl.ContainerFromElement(
                TablesList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (!(container?.DataContext is ImportViewItem item) || item.IsDraft) return;
            if (_vm.OpenViewCommand.CanExecute(item)) _vm.OpenViewCommand.Execute(item);
        }

        private void ResetSearch_Click(object sender, RoutedEventArgs e)
        {
            _vm.Search = string.Empty;
            SearchBox.Focus();
        }

        private void ShowAll_Click(object sender, RoutedEventArgs e)
        {
            _vm.StatusFilter = null;
        }

        private void TablesBadge_Click(object sender, MouseButtonEventArgs e)
        {
            _vm.StatusFilter = null;
        }

        private void ChangedBadge_Click(object sender, MouseButtonEventArgs e)
        {
            Toggle(ValidationStatus.Changed);
        }

        private void MissingBadge_Click(object sender, MouseButtonEventArgs e)
        {
            Toggle(ValidationStatus.Missing);
        }

        private void Toggle(ValidationStatus status)
        {
            _vm.StatusFilter = _vm.StatusFilter == status ? (ValidationStatus?)null : status;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // ── Dragging a workbook ──────────────────────────────────────────────

        private void OnDragOver(object sender, DragEventArgs e)
        {
            e.Effects = BookOf(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            string path = BookOf(e);
            if (path == null) return;

            if (!_vm.FormEnabled || _vm.Mode != OutputKind.Draft) _vm.L();

            _vm.a(path);
            e.Handled = true;
        }

        /// <summary>One workbook, not while busy.</summary>
        private string BookOf(DragEventArgs e)
        {
            if (_vm.IsBusy || !e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length != 1) return null;
            if (!string.Equals(Path.GetExtension(paths[0]), StringTable.LoadString31(), StringComparison.OrdinalIgnoreCase)) return null;
            return paths[0];
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri(StringTable.LoadString32(), System.UriKind.Relative);

#line 1 "..\..\..\Views\TableImportWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

#line default
#line hidden
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler)
        {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.TablesBadge = ((System.Windows.Controls.Border)(target));
#line 177 "..\..\..\Views\TableImportWindow.xaml"
                    this.TablesBadge.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.TablesBadge_Click);

#line default
#line hidden
                    return;
                case 2:
                    this.ChangedBadge = ((System.Windows.Controls.Border)(target));
#line 182 "..\..\..\Views\TableImportWindow.xaml"
                    this.ChangedBadge.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.ChangedBadge_Click);

#line default
#line hidden
                    return;
                case 3:
                    this.MissingBadge = ((System.Windows.Controls.Border)(target));
#line 187 "..\..\..\Views\TableImportWindow.xaml"
                    this.MissingBadge.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.MissingBadge_Click);

#line default
#line hidden
                    return;
                case 4:
                    this.ListMenuButton = ((System.Windows.Controls.Button)(target));

#line 199 "..\..\..\Views\TableImportWindow.xaml"
                    this.ListMenuButton.Click += new System.Windows.RoutedEventHandler(this.MenuButton_Click);

#line default
#line hidden
                    return;
                case 5:
                    this.SearchBox = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 6:

#line 242 "..\..\..\Views\TableImportWindow.xaml"
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ShowAll_Click);

#line default
#line hidden
                    return;
                case 7:
                    this.TablesList = ((System.Windows.Controls.ListBox)(target));

#line 251 "..\..\..\Views\TableImportWindow.xaml"
                    this.TablesList.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.TablesList_DoubleClick);

#line default
#line hidden
                    return;
                case 9:
                    this.NoTables = ((System.Windows.Controls.StackPanel)(target));
                    return;
                case 10:
                    this.NothingFound = ((System.Windows.Controls.StackPanel)(target));
                    return;
                case 11:

#line 270 "..\..\..\Views\TableImportWindow.xaml"
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ResetSearch_Click);

#line default
#line hidden
                    return;
                case 12:
                    this.CenterHost = ((System.Windows.Controls.Border)(target));
                    return;
                case 13:
                    this.SheetGrid = ((AlraDex.TableImport.Views.SheetGridView)(target));
                    return;
                case 14:
                    this.TargetHost = ((System.Windows.Controls.Border)(target));
                    return;
                case 15:
                    this.ToastBar = ((System.Windows.Controls.Border)(target));
                    return;
                case 16:
                    this.ToastDot = ((System.Windows.Shapes.Ellipse)(target));
                    return;
                case 17:
                    this.ToastText = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 18:
                    this.ToastOpen = ((System.Windows.Controls.Button)(target));

#line 442 "..\..\..\Views\TableImportWindow.xaml"
                    this.ToastOpen.Click += new System.Windows.RoutedEventHandler(this.ToastOpen_Click);

#line default
#line hidden
                    return;
                case 19:
                    this.ToastClose = ((System.Windows.Controls.Button)(target));

#line 454 "..\..\..\Views\TableImportWindow.xaml"
                    this.ToastClose.Click += new System.Windows.RoutedEventHandler(this.ToastClose_Click);

#line default
#line hidden
                    return;
                case 20:
                    this.FooterText = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 21:
                    this.MainReasonText = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 22:
                    this.MainButton = ((System.Windows.Controls.Button)(target));
                    return;
                case 23:

#line 597 "..\..\..\Views\TableImportWindow.xaml"
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Close_Click);

#line default
#line hidden
                    return;
            }
            this._contentLoaded = true;
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target)
        {
            if (connectionId == 8)
            {
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.MenuButton_Click);
            }
        }

        private bool _contentLoaded;
    }
}
