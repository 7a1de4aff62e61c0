namespace Planning
{
    /// <summary>Раскладывает прямоугольники рядами слева направо и сверху вниз в заданных
    /// границах. Не поместившийся по ширине переходит в новый ряд; не поместившийся по
    /// высоте не кладётся, кроме первого в свежей раскладке.</summary>
    public sealed class RowPacker
    {
        private readonly double _left;
        private readonly double _right;
        private readonly double _bottom;
        private readonly double _gap;
        /// <summary>
        /// Left edge for the next item, in the same units as the bounds.
        /// </summary>
        private double _x;
        /// <summary>
        /// Top of the current row. Y decreases downward, so top must be greater than bottom.
        /// </summary>
        private double _y;
        /// <summary>
        /// Tallest item in the current row, which sets the step down to the next row.
        /// </summary>
        private double _rowHeight;
        public RowPacker(double left, double right, double top, double bottom, double gap, bool fresh) { _left = left; _right = right; _bottom = bottom; _gap = gap; _x = left; _y = top; Fresh = fresh; }
        public bool Fresh { get; private set; }
        public int Placed { get; private set; }
        public bool TryPlace(double width, double height, out double placedX, out double placedY)
        {
            // The method works on copies so that a refused placement leaves the layout unchanged.
            double x = _x, y = _y, rowHeight = _rowHeight;
            // It wraps only when the row already has items, so an item wider than the band is
            // still placed alone at the row start.
            if (x > _left && x + width > _right)
            {
                x = _left;
                // Example: y 100, row height 10, gap 2 puts the next row at 88.
                y -= rowHeight + _gap;
                rowHeight = 0;
            }
            // Only the very first item of a fresh layout may cross the bottom, so an oversized
            // first item is never lost.
            if (y - height < _bottom) { if (!Fresh || Placed != 0) { placedX = placedY = 0; return false; } }
            placedX = x;
            placedY = y;
            _x = x + width + _gap;
            _y = y;
            _rowHeight = height > rowHeight ? height : rowHeight;
            Placed++;
            Fresh = false;
            return true;
        }
    }
}
