using System.Windows;
using Autodesk.Revit.UI;
using AlraDex.CadManager.ViewModels;

namespace AlraDex.CadManager.Views
{
    /// <summary>Окно «CAD Менеджер»: список CAD-вставок модели с фильтрами и действиями над ними.</summary>
    public partial class CadManagerWindow : Window
    {
        public CadManagerWindow(UIDocument uidoc)
        {
            InitializeComponent();
            DataContext = new CadManagerViewModel(uidoc) { OwnerWindow = this };
        }
    }
}
