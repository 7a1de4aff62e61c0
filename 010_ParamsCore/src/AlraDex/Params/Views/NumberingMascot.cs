/*
 * A decorative, click-through viewbox that only scales its art down to fit within 180 by 120, and
 * collapses to nothing once the scaled height would drop under 56.
 */
using System.Windows;
using System.Windows.Controls;
using App.Strings;
using AlraDex.Core.Views;

namespace AlraDex.Params.Views
{
    public sealed class NumberingMascot : Viewbox
    {
        public NumberingMascot()
        {
            MaxWidth = 180;
            MaxHeight = 120;
            StretchDirection = StretchDirection.DownOnly;
            IsHitTestVisible = false;
            Child = new MascotArt {Scene = App.Strings.ResourceStrings.GetCachedString8()};
        }

        public bool TooTight { get; private set; }

        protected override Size MeasureOverride(Size constraint)
        {
            var size = base.MeasureOverride(constraint);
            // Example: if the art scales to 40 high, TooTight is set, measure reports 0 by 0 and
            // the child is arranged at zero size.
            TooTight = size.Height < 56;
            return TooTight ? new Size(0, 0) : size;
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            return TooTight ? base.ArrangeOverride(new Size(0, 0)) : base.ArrangeOverride(arrangeSize);
        }
    }
}
