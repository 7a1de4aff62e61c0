using System.Windows;
using Autodesk.Revit.UI;

namespace AlraDex.Graphics.Views
{
    /// <summary>Окно «Штриховка»: выделенные помещения и тип заполненной области.</summary>
    public partial class HatchWindow : Window
    {
        public HatchWindow(UIDocument uidoc)
        {
            InitializeComponent();
            // The view model reads the types and the selected rooms when it is made, in Revit's turn.
            DataContext = new HatchViewModel(uidoc) { Owner = this };
        }
    }
}
