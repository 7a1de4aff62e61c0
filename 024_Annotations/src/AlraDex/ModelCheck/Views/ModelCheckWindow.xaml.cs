using System;
using System.Windows;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Themes;
using AlraDex.Core.Watch;
using AlraDex.ModelCheck.Models;
using AlraDex.ModelCheck.ViewModels;

namespace AlraDex.ModelCheck.Views
{
    /// <summary>Окно проверок модели: находки выбранной проверки, поиск, категории, переход к элементам, выгрузка.</summary>
    public partial class ModelCheckWindow : Window
    {
        private readonly ModelCheckViewModel _vm;

        public ModelCheckWindow(UIDocument uidoc, CheckKind kind)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            _vm = new ModelCheckViewModel(uidoc, kind) { OwnerWindow = this };
            DataContext = _vm;
            // The list follows the model while the window is open.
            if (uidoc != null) ModelWatch.Attach(this, uidoc.Document);
            // The first check runs in Revit's turn, once the window is there to show it.
            Loaded += (s, e) => RevitQueue.Post(this, app => _vm.Run(), "проверка модели");
            Closed += (s, e) =>
            {
                _vm.OnWindowClosed();
                ModelWatch.Detach(this);
            };
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }
    }
}
