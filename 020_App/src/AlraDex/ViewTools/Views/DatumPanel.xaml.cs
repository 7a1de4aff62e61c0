using System.Windows.Controls;

namespace AlraDex.ViewTools.Views
{
    /// <summary>The grid/level 2D↔3D panel; its DataContext is App.FieldEditor.AxisPanelViewModel.</summary>
    public partial class DatumPanel : StackPanel
    {
        public DatumPanel()
        {
            InitializeComponent();
        }
    }
}
