/*
 * Holds a fixed drag rectangle together with the action name and tooltip for the handle over it.
 */
namespace AlraDex.Dimensions.Views
{
    /// <summary>
    /// Зона перетаскивания и ручка над ней.
    /// </summary>
    public sealed class SketchZone
    {
        /// <summary>
        /// Values are stored exactly as given; unlike SketchChain.Zone, width and height are not
        /// clamped.
        /// </summary>
        public SketchZone(double left, double top, double width, double height,
            string action, string tip)
        {
            this.Left = left;
            this.Top = top;
            this.Width = width;
            this.Height = height;
            this.Action = action;
            this.Tip = tip;
        }

        public double Left { get; }
        public double Top { get; }
        public double Width { get; }
        public double Height { get; }
        public string Action { get; }
        public string Tip { get; }
    }
}
