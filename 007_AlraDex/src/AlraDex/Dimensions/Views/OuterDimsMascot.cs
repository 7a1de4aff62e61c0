using System.Windows;
using System.Windows.Controls;
using Resources;
using AlraDex.Core.Views;

namespace AlraDex.Dimensions.Views
{
    /// <summary>
    /// The outer dimensions dialog's mascot drawing. It takes no focus and no
    /// clicks.
    /// </summary>
    public sealed class OuterDimsMascot : ContentControl
    {
        public OuterDimsMascot()
        {
            // Neither tabbing nor clicks stop on the picture, so keyboard focus moves straight
            // through the dialog.
            IsTabStop = false;
            Focusable = false;
            // The art itself is made transparent to hits as well, so clicks pass to what lies
            // beneath.
            Content = new MascotArt
            {
                Scene = StringTable.GetString83(),
                IsHitTestVisible = false,
            };
        }
    }
}
