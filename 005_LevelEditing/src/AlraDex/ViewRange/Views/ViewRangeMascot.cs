/*
 * Shows a MascotArt scene that takes neither keyboard focus nor mouse hits.
 */
using System.Windows.Controls;
using AlraDex.Core.Views;

namespace AlraDex.ViewRange.Views
{
    public sealed class ViewRangeMascot : ContentControl
    {
        public ViewRangeMascot()
        {
            this.IsTabStop = false;
            this.Focusable = false;
            this.Content = new MascotArt
            {
                Scene = UiStrings.h(),
                IsHitTestVisible = false
            };
        }
    }
}
