using System.Windows;
using Autodesk.Revit.UI;
using Helpers;
using AlraDex.ModelHistory.ViewModels;
using AlraDex.Core.Themes;

namespace AlraDex.ModelHistory.Views
{
    /// <summary>
    /// The record of what has changed in this model, bound to a
    /// <see cref="HistoryViewModel"/>.
    /// </summary>
    public partial class HistoryWindow : Window
    {
        private readonly HistoryViewModel _vm;

        public HistoryWindow(UIDocument uidoc)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();

            _vm = new HistoryViewModel(uidoc);
            DataContext = _vm;
            // Set before Loaded so Opened can already use the owner window.
            _vm.OwnerWindow = this;

            // Opened and Closed are paired with the window's lifetime, so handlers hooked by
            // Opened are released when it closes.
            Loaded += delegate { _vm.Opened(); };
            Closed += delegate { _vm.Closed(); };

            try
            {
                // Icon failures are swallowed: the window opens without an icon rather than
                // failing.
                Icon = HistoryIcon.CreateIcon(32);
            }
            catch { /* cosmetic */ }
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }
    }
}
