using System.Windows;
using Autodesk.Revit.UI;
using AlraDex.Materials.ViewModels;

namespace AlraDex.Materials.Views
{
    /// <summary>Окно «Материалы»: список материалов модели и действия над выбранным.</summary>
    public partial class MaterialsWindow : Window
    {
        private readonly MaterialsViewModel _vm;

        public MaterialsWindow(UIDocument uidoc)
        {
            InitializeComponent();
            _vm = new MaterialsViewModel(uidoc) { OwnerWindow = this };
            DataContext = _vm;
            // The command opens the window in Revit's turn, so the model is read here at once.
            _vm.Load();
        }
    }
}
