using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlraDex.Apartments.Revit;
using AlraDex.Apartments.Services;

namespace AlraDex.Apartments.Views
{
    /// <summary>
    /// Квартиры выделенных помещений (по ID квартиры, со всеми уровнями): их помещения выделяются
    /// сразу, а в списке можно оставить только нужные квартиры.
    /// </summary>
    public partial class SelectApartmentWindow : Window
    {
        private readonly UIDocument _uidoc;
        private readonly List<SelectedApartment> _apartments;

        public SelectApartmentWindow(UIDocument uidoc, Store store, IList<Room> picked)
        {
            InitializeComponent();
            _uidoc = uidoc;
            _apartments = SelectedApartment.Of(uidoc.Document, picked, store.Settings);
            ApartmentList.ItemsSource = _apartments;
            ApartmentList.SelectAll();
            Select(_apartments);
        }

        private void Select(IEnumerable<SelectedApartment> apartments)
        {
            _uidoc.Selection.SetElementIds(apartments.SelectMany(a => a.Rooms).Select(r => r.Id).ToList());
        }

        private void OnSelect(object sender, RoutedEventArgs e)
        {
            Select(ApartmentList.SelectedItems.Cast<SelectedApartment>());
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
