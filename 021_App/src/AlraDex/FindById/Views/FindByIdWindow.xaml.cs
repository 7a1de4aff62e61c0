using System.Linq;
using System.Windows;
using App.Navigation;
using Autodesk.Revit.UI;
using AlraDex.FindById.ViewModels;

namespace AlraDex.FindById.Views
{
    /// <summary>Окно «ID элементов»: слева полученные Id, справа поиск по вставленным.</summary>
    public partial class FindByIdWindow : Window
    {
        private readonly FindByIdViewModel _vm;

        public FindByIdWindow(UIDocument uidoc)
        {
            InitializeComponent();
            _vm = new FindByIdViewModel(uidoc) { OwnerWindow = this };
            DataContext = _vm;
        }

        private void CopyGot_Click(object sender, RoutedEventArgs e)
        {
            _vm.CopyRows(GotList.SelectedItems.Cast<ElementLookup>());
        }

        private void CopyResults_Click(object sender, RoutedEventArgs e)
        {
            _vm.CopyRows(ResultList.SelectedItems.Cast<ElementLookup>());
        }
    }
}
