using System.Windows;
using Autodesk.Revit.UI;
using AlraDex.BatchRename.ViewModels;

namespace AlraDex.BatchRename.Views
{
    /// <summary>The rename window: the view model does the work, the window only shows it.</summary>
    public partial class BatchRenameWindow : Window
    {
        private readonly BatchRenameViewModel _vm;

        public BatchRenameWindow(UIDocument uidoc)
        {
            InitializeComponent();
            _vm = new BatchRenameViewModel(uidoc);
            _vm.OwnerWindow = this;
            DataContext = _vm;
            // The rules are kept for the next opening.
            Closing += (s, e) => _vm.OnClosing();
        }
    }
}
