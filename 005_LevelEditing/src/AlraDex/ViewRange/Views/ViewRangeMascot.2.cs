using System.Windows.Controls;
using AlraDex.Core.Views;
using StringTables;

namespace AlraDex.ViewRange.Views
{
    /// <summary>
    /// Hosts a <see cref="MascotArt"/> scene in a plain ContentControl.
    /// </summary>
    public sealed class ViewRangeMascot : ContentControl
    {
        public ViewRangeMascot()
        {
            // Decoration only: it is kept out of the tab order and focus, and clicks pass through
            // the art.
            IsTabStop = false;
            Focusable = false;
            Content = new MascotArt
            {
                Scene = StringTable.GetString15(),
                IsHitTestVisible = false,
            };
        }
    }
}
