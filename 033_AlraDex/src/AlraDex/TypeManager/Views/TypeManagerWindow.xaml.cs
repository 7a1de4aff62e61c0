using System.Windows;
using Autodesk.Revit.UI;
using AlraDex.TypeManager.ViewModels;

namespace AlraDex.TypeManager.Views
{
    /// <summary>The type manager window: the view model does the work, the window only shows it.</summary>
    public partial class TypeManagerWindow : Window
    {
        private readonly TypeManagerViewModel _vm;

        public TypeManagerWindow(UIDocument uidoc)
        {
            InitializeComponent();
            _vm = new TypeManagerViewModel(uidoc) { OwnerWindow = this };
            DataContext = _vm;
            // Made inside the command, in Revit's turn, so the first reading needs no queue.
            _vm.Load();
        }
    }
}
